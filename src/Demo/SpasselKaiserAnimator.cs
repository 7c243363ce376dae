/*
 * Wobbles a node around y. When delay expires, Update picks a random target scaled by dr and eases
 * cr toward it with s; Apply adds cr to rot.y.
 */
using System;
using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo {
	public class SpasselKaiserAnimator : Animator {
		public float dr;
		public float tr;
		public float cr;
		public float iat;
		public float ir;
		public float s;
		public float delay;
		public override void Update(double dt) {
			this.delay -= (float)dt;
			if (this.delay <= 0f) {
				this.tr = (float)(Math.Random() - 0.5) * this.dr;
				this.delay = (float)(this.iat + (Math.Random() - 0.5) * this.ir);
			}
			this.cr = this.cr * this.s + (1f - this.s) * this.tr;
		}
		public override void Apply(SceneNode target) {
			target.rot.y = target.rot.y + this.cr;
		}
	}
}
