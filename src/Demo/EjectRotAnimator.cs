/*
 * Integrates a simple throw for a node. Each Update lowers dpy by grv times dt, then advances the
 * cp and cr offsets by their velocities. Apply adds those offsets onto the node and scales it by
 * csc, so a csc of 1 keeps its size.
 */
using Syvidor.Daltavia.Stubble.InteropTypes;


namespace Syvidor.Demo {
	public class EjectRotAnimator : Animator {
		public float dpx;
		public float dpy;
		public float dpz;
		public float drx;
		public float dry;
		public float drz;
		public float grv;
		public float cpx;
		public float cpy;
		public float cpz;
		public float crx;
		public float cry;
		public float crz;
		public float csc;
		public override void Update(double dt) {
			// Only the y velocity feels grv; the rotation rates drx, dry and drz stay constant.
			this.dpy -= (float)(dt * this.grv);
			this.cpx += (float)(this.dpx * dt);
			this.cpy += (float)(this.dpy * dt);
			this.cpz += (float)(this.dpz * dt);
			this.crx += (float)(this.drx * dt);
			this.cry += (float)(this.dry * dt);
			this.crz += (float)(this.drz * dt);
		}
		public override void Apply(SceneNode target) {
			target.pos.x = target.pos.x + this.cpx;
			target.pos.y = target.pos.y + this.cpy;
			target.pos.z = target.pos.z + this.cpz;
			target.rot.x = target.rot.x + this.crx;
			target.rot.y = target.rot.y + this.cry;
			target.rot.z = target.rot.z + this.crz;
			target.scale = target.scale * this.csc;
		}
	}
}
