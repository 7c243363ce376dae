/*
 * Runs the same two-stage smoothing as SpasselAnimatorC2 on all seven channels on every call. It
 * never counts down delay or picks new targets, so values only settle toward the t values already
 * held.
 */
using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo {
	public class SpasselAnimatorSmootherC2 : SpasselAnimatorC2 {
		public override void Update(double dt) {
			float factor = this.sc;
			float inv = 1f - factor;
			this.ctpx = this.ctpx * factor + inv * this.tpx;
			this.ctpy = this.ctpy * factor + inv * this.tpy;
			this.ctpz = this.ctpz * factor + inv * this.tpz;
			this.ctrx = this.ctrx * factor + inv * this.trx;
			this.ctry = this.ctry * factor + inv * this.try_;
			this.ctrz = this.ctrz * factor + inv * this.trz;
			// Unlike the base class, this also smooths channels whose range is zero.
			this.ctsc = this.ctsc * factor + inv * this.tsc;
			factor = this.s;
			inv = 1f - factor;
			this.cpx = this.cpx * factor + inv * this.ctpx;
			this.cpy = this.cpy * factor + inv * this.ctpy;
			this.cpz = this.cpz * factor + inv * this.ctpz;
			this.crx = this.crx * factor + inv * this.ctrx;
			this.cry = this.cry * factor + inv * this.ctry;
			this.crz = this.crz * factor + inv * this.ctrz;
			this.csc = this.csc * factor + inv * this.ctsc;
		}
	}
}
