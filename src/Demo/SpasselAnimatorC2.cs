/*
 * Jitters a node with smoothed random offsets. When delay runs out, Update picks new random
 * targets for each channel whose range is nonzero and schedules the next pick. It then drives each
 * such channel through two smoothing stages: ct toward the target with sc, then c toward ct with
 * s.
 */
using System;
using Syvidor.Daltavia.Stubble.InteropTypes;


namespace Syvidor.Demo {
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
			// Only one retarget happens per call, however far below zero delay has fallen.
			if (this.delay <= 0f) {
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
					// Scale targets center on 1: dsc 0.4 and a random value of 0.75 give 1 + 0.25
					// * 0.4 = 1.1.
					this.tsc = (float)(1.0 + (Math.Random() - 0.5) * this.dsc);
				}
				this.delay = (float)(this.iat + (Math.Random() - 0.5) * this.ir);
			}
			float changeFactor = this.sc;
			float changeInv = 1f - changeFactor;
			float factor = this.s;
			float inv = 1f - factor;
			// Channels with zero range are skipped, so their c values do not change here.
			if (this.dpx != 0f) {
				this.ctpx = this.ctpx * changeFactor + changeInv * this.tpx;
				// With sc and s both 0.9 and tpx jumping from 0 to 10, ctpx goes 1, 1.9 while cpx
				// goes 0.1, 0.28, starting more gently than a single stage would.
				this.cpx = this.cpx * factor + inv * this.ctpx;
			}
			if (this.dpy != 0f) {
				this.ctpy = this.ctpy * changeFactor + changeInv * this.tpy;
				this.cpy = this.cpy * factor + inv * this.ctpy;
			}
			if (this.dpz != 0f) {
				this.ctpz = this.ctpz * changeFactor + changeInv * this.tpz;
				this.cpz = this.cpz * factor + inv * this.ctpz;
			}
			if (this.drx != 0f) {
				this.ctrx = this.ctrx * changeFactor + changeInv * this.trx;
				this.crx = this.crx * factor + inv * this.ctrx;
			}
			if (this.dry != 0f) {
				this.ctry = this.ctry * changeFactor + changeInv * this.try_;
				this.cry = this.cry * factor + inv * this.ctry;
			}
			if (this.drz != 0f) {
				this.ctrz = this.ctrz * changeFactor + changeInv * this.trz;
				this.crz = this.crz * factor + inv * this.ctrz;
			}
			if (this.dsc != 0f) {
				this.ctsc = this.ctsc * changeFactor + changeInv * this.tsc;
				this.csc = this.csc * factor + inv * this.ctsc;
			}
		}
	}
}
