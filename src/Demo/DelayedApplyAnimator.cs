/*
 * Eases a node's position and rotation offsets toward targets after a randomized wait. Trigger
 * stores six targets and arms curDelay. Update counts that wait down and only then blends the
 * current values toward the targets on each call. Apply adds the current values onto the node's
 * pos and rot.
 */
using System;
using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo
{ 
    public class DelayedApplyAnimator : Animator
    {
        public float smoothing;
        public float delay;
        public float randomDelayRange;

        private float targetPx;
        private float targetPy;
        private float targetPz;

        private float targetRx;
        private float targetRy;
        private float targetRz;

        private float currentPx;
        private float currentPy;
        private float currentPz;

        private float currentRx;
        private float currentRy;
        private float currentRz;

        /// <summary>
        /// Remaining wait, in the same units as dt. It is 0 before any Trigger, so Update smooths
        /// from its first call.
        /// </summary>
        private double curDelay;

        public DelayedApplyAnimator(float smoothing, float delay, float randomDelay)
        {
            this.smoothing = smoothing;
            this.randomDelayRange = randomDelay;
            this.delay = delay;
        }

        public void Trigger(float px, float py, float pz, float rx, float ry, float rz)
        {
            targetPx = px;
            targetPy = py;
            targetPz = pz;
            
            targetRx = rx;
            targetRy = ry;
            targetRz = rz;

            // The wait is spread around delay: with delay 1, randomDelayRange 2 and a random value
            // of 0.25, curDelay is (0.25 - 0.5) * 2 + 1 = 0.5.
            curDelay = (Math.Random() - 0.5) * randomDelayRange + delay;
        }
        
        public override void Update( double dt ) {
            // A call that finds time left only subtracts dt and returns, so even the call that
            // crosses zero skips blending.
            if(curDelay > 0) {
                curDelay -= dt;
                return;
            }
            
            // Exponential blend: with smoothing 0.9, current 0 and target 10, successive calls
            // give 1, 1.9, 2.71. Smoothing 0 jumps straight to the target.
            currentPx = currentPx * smoothing + (1.0f - smoothing) * targetPx;
            currentPy = currentPy * smoothing + (1.0f - smoothing) * targetPy;
            currentPz = currentPz * smoothing + (1.0f - smoothing) * targetPz;

            currentRx = currentRx * smoothing + (1.0f - smoothing) * targetRx;
            currentRy = currentRy * smoothing + (1.0f - smoothing) * targetRy;
            currentRz = currentRz * smoothing + (1.0f - smoothing) * targetRz;
        }

        public override void Apply( SceneNode target ) {
            // Adds instead of assigning, so these offsets stack on whatever the node already
            // holds.
            target.pos.x = target.pos.x + currentPx;
            target.pos.y = target.pos.y + currentPy;
            target.pos.z = target.pos.z + currentPz;
            
            target.rot.x = target.rot.x + currentRx;
            target.rot.y = target.rot.y + currentRy;
            target.rot.z = target.rot.z + currentRz;
        }
    }
}
