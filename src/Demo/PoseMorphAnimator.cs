/*
 * Blends a node from a snapshot of its matrix to a named pose. SetPose queues a change, the next
 * Apply starts it, and Update eases pr from 0 toward 1.
 */
using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo {
	public class PoseMorphAnimator : Animator {
		public string tp;
		public string rp;
		public float rs;
		public float s;
		public float pr;
		public bool sfl;
		public void SetPose(string newpose, float newsmoothing) {
			// Asking again for the current pose cancels any pending switch.
			if (newpose != this.tp) {
				this.sfl = true;
				this.rs = newsmoothing;
				this.rp = newpose;
				return;
			}
			this.sfl = false;
		}
		public override void Update(double dt) {
			// A switch that last frame's Apply calls started is no longer pending.
			if (this.tp == this.rp)
				this.sfl = false;
			// With s 0.5, pr goes 0, 0.5, 0.75 across Updates.
			this.pr = this.pr * this.s + (1f - this.s);
		}
		public override void Apply(SceneNode target) {
			if (target.has_poses) {
				// sfl stays set until the next Update, so every node applied this frame that has
				// the pose takes its own snapshot. If no node has it, the request stays pending.
				if (this.sfl && target.pmatrices.ContainsKey(this.rp)) {
					this.pr = 0f;
					this.tp = this.rp;
					this.s = this.rs;
					target.pmatrix_prev = target.amatrix;
				}
				if (target.pmatrices.ContainsKey(this.tp) && target.pmatrix_prev != null) {
					target.amatrix = mat4.interpolateSrt((mat4)target.pmatrix_prev, target.pmatrices[this.tp], this.pr);
				}
			}
		}
	}
}
