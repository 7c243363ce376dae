/*
 * Drives per-frame jitter of scene nodes: SceneNode.Update calls Update, then Apply.
 * SpasselAnimator draws a new random target per axis whenever its countdown runs out and eases a
 * current value toward it. Apply adds the position and rotation values to the node and multiplies
 * its scale.
 */
using System;

namespace Syvidor.Demo
{
	public class Animator
	{
		/// <summary>
		/// SceneNode.Update compares this with frame_index so an instance shared by several nodes
		/// updates once per frame.
		/// </summary>
		public int last_frame;
		
		public virtual void Update(double dt) {}
		public virtual void Apply(SceneNode target) {}
	}
	
	public class SpasselAnimator : Animator
	{
		public float dpx, dpy, dpz, drx, dry, drz, dsc;
		public float tpx, tpy, tpz, trx, try_, trz, tsc;
		public float cpx, cpy, cpz, crx, cry, crz, csc;
		public float iat, ir, s, delay;
		
		public override void Update(double dt) {
			var source = this;
			
			source.delay = (float)(source.delay - dt);
			
			if (source.delay <= 0) {
				// Only axes with a non-zero range get new targets; dpx 2 with Math.Random 0.8
				// gives tpx 0.6.
				if (source.dpx != 0) { source.tpx = (float)(Math.Random() - 0.5) * source.dpx; }
				if (source.dpy != 0) { source.tpy = (float)(Math.Random() - 0.5) * source.dpy; }
				if (source.dpz != 0) { source.tpz = (float)(Math.Random() - 0.5) * source.dpz; }
				if (source.drx != 0) { source.trx = (float)(Math.Random() - 0.5) * source.drx; }
				if (source.dry != 0) { source.try_ = (float)(Math.Random() - 0.5) * source.dry; }
				if (source.drz != 0) { source.trz = (float)(Math.Random() - 0.5) * source.drz; }
				if (source.dsc != 0) { source.tsc = (float)(1 + (Math.Random() - 0.5) * source.dsc); }
				// The countdown restarts near iat, spread by ir.
				source.delay = (float)(source.iat + (Math.Random() - 0.5) * source.ir);
			}
			
			float inv = 1 - s;
			
			// Exponential easing, not scaled by dt: s 0.9, cpx 0 and tpx 1 give 0.1 after one
			// call.
			if (source.dpx != 0) { source.cpx = source.cpx * s + inv * source.tpx; }
			if (source.dpy != 0) { source.cpy = source.cpy * s + inv * source.tpy; }
			if (source.dpz != 0) { source.cpz = source.cpz * s + inv * source.tpz; }
			if (source.drx != 0) { source.crx = source.crx * s + inv * source.trx; }
			if (source.dry != 0) { source.cry = source.cry * s + inv * source.try_; }
			if (source.drz != 0) { source.crz = source.crz * s + inv * source.trz; }
			if (source.dsc != 0) { source.csc = source.csc * s + inv * source.tsc; }
		}
		
		public override void Apply(SceneNode target) {
			var source = this;
			
			target.pos.x += source.cpx;
			target.pos.y += source.cpy;
			target.pos.z += source.cpz;
			target.rot.x += source.crx;
			target.rot.y += source.cry;
			target.rot.z += source.crz;
			target.scale *= source.csc;
		}
	}
}
