using System;
using Syvidor.Daltavia.Stubble.InteropTypes;


namespace Syvidor.Demo {
	/// <summary>
	/// Adds a second smoothing stage to SpasselAnimator: each axis eases toward its random target
	/// through an intermediate value (ct*), and the visible value (c*) then eases toward that
	/// intermediate value.
	/// </summary>
	public class SpasselAnimatorC2 : SpasselAnimator {
		public float sc;
		public float ctpx;
		public float ctpy;
		public float ctpz;
		public float ctrx;
		public float ctry;
		public float ctrz;
		public float ctsc;
		public override void Update(double dt) {
			this.delay = (float)(this.delay - dt);
			if (this.delay <= 0f) {
				// Only axes with a nonzero range get new targets or smoothing, so their current
				// values stay unchanged.
				if (this.dpx != 0f) {
					this.tpx = (float)(Math.Random() - 0.5) * this.dpx;
				}
				if (this.dpy != 0f) {
					this.tpy = (float)(Math.Random() - 0.5) * this.dpy;
				}
				if (this.dpz != 0f) {
					this.tpz = (float)(Math.Random() - 0.5) * this.dpz;
				}
				if (this.drx != 0f) {
					this.trx = (float)(Math.Random() - 0.5) * this.drx;
				}
				if (this.dry != 0f) {
					this.try_ = (float)(Math.Random() - 0.5) * this.dry;
				}
				if (this.drz != 0f) {
					this.trz = (float)(Math.Random() - 0.5) * this.drz;
				}
				if (this.dsc != 0f) {
					// Scale jitter is centred on 1, so it multiplies around the unscaled size
					// rather than around zero.
					this.tsc = (float)(1.0 + (Math.Random() - 0.5) * (double)this.dsc);
				}
				// The next retarget comes after iat, varied by up to half of ir either way.
				this.delay = (float)((double)this.iat + (Math.Random() - 0.5) * (double)this.ir);
			}
			float num = this.sc;
			float num2 = 1f - num;
			float num3 = this.s;
			float num4 = 1f - num3;
			// The blend factors apply once per call and are not scaled by dt. With sc 0.9, ctpx 0
			// and tpx 10, ctpx becomes 1 after one frame.
			if (this.dpx != 0f) {
				this.ctpx = this.ctpx * num + num2 * this.tpx;
				this.cpx = this.cpx * num3 + num4 * this.ctpx;
			}
			if (this.dpy != 0f) {
				this.ctpy = this.ctpy * num + num2 * this.tpy;
				this.cpy = this.cpy * num3 + num4 * this.ctpy;
			}
			if (this.dpz != 0f) {
				this.ctpz = this.ctpz * num + num2 * this.tpz;
				this.cpz = this.cpz * num3 + num4 * this.ctpz;
			}
			if (this.drx != 0f) {
				this.ctrx = this.ctrx * num + num2 * this.trx;
				this.crx = this.crx * num3 + num4 * this.ctrx;
			}
			if (this.dry != 0f) {
				this.ctry = this.ctry * num + num2 * this.try_;
				this.cry = this.cry * num3 + num4 * this.ctry;
			}
			if (this.drz != 0f) {
				this.ctrz = this.ctrz * num + num2 * this.trz;
				this.crz = this.crz * num3 + num4 * this.ctrz;
			}
			if (this.dsc != 0f) {
				this.ctsc = this.ctsc * num + num2 * this.tsc;
				this.csc = this.csc * num3 + num4 * this.ctsc;
			}
		}
	}
}
