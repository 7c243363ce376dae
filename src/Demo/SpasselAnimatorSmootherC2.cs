using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo {
	public class SpasselAnimatorSmootherC2 : SpasselAnimatorC2 {
		/// <summary>
		/// Never picks random targets and ignores the ranges and the delay. It smooths every axis
		/// toward t* values set from outside.
		/// </summary>
		public override void Update(double dt) {
			float num = this.sc;
			float num2 = 1f - num;
			this.ctpx = this.ctpx * num + num2 * this.tpx;
			this.ctpy = this.ctpy * num + num2 * this.tpy;
			this.ctpz = this.ctpz * num + num2 * this.tpz;
			this.ctrx = this.ctrx * num + num2 * this.trx;
			this.ctry = this.ctry * num + num2 * this.try_;
			this.ctrz = this.ctrz * num + num2 * this.trz;
			this.ctsc = this.ctsc * num + num2 * this.tsc;
			// The inner stage runs first, so the outer stage follows this frame's intermediate
			// values.
			num = this.s;
			num2 = 1f - num;
			this.cpx = this.cpx * num + num2 * this.ctpx;
			this.cpy = this.cpy * num + num2 * this.ctpy;
			this.cpz = this.cpz * num + num2 * this.ctpz;
			this.crx = this.crx * num + num2 * this.ctrx;
			this.cry = this.cry * num + num2 * this.ctry;
			this.crz = this.crz * num + num2 * this.ctrz;
			this.csc = this.csc * num + num2 * this.ctsc;
		}
	}
}
