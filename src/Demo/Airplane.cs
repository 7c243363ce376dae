using System.Security.Cryptography;
using Microsoft.Win32;
using MoonSharp.Interpreter;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Mixed;
using Syvidor.Daltavia.Stubble.Video;
using Syvidor.Demo;

namespace Syvidor.Demo
{
	public partial class Airplane
	{
		/// <summary>
		/// This part holds only the scene state; no field here gets a value beyond its initializer,
		/// so every unset reference starts as null.
		/// </summary>
		SceneNode[] cameras;
		SceneObject root;
		#region scene nodes used by lua scripts
		// scenenodes
		SceneNode logo;
		SceneNode cloudsource;
		SceneNode lightpos_inflight;
		SceneNode runway;
		SceneNode lightpos_outside;
		SceneNode lightpos_cockpit;
		/// <summary>
		/// The cameras array is a field separate from cam1 to cam29, so filling one does not fill
		/// the other.
		/// </summary>
		SceneNode cam1;
		SceneNode cam2;
		SceneNode cam3;
		SceneNode cam4;
		SceneNode cam5;
		SceneNode cam6;
		SceneNode cam7;
		SceneNode cam8;
		SceneNode cam9;
		SceneNode cam10;
		SceneNode cam11;
		SceneNode cam12;
		SceneNode cam13;
		SceneNode cam14;
		SceneNode cam15;
		SceneNode cam16;
		SceneNode cam17;
		SceneNode cam18;
		SceneNode cam19;
		SceneNode cam20;
		SceneNode cam21;
		SceneNode cam22;
		SceneNode cam23;
		SceneNode cam24;
		SceneNode cam25;
		SceneNode cam26;
		SceneNode cam27;
		SceneNode cam28;
		SceneNode cam29;
		
		// lights
		
		LightNode light;
		
		// decora nodes (they represent a complete hierarchy)
		
		SceneNode airplane;
		
		// objectnodes
		
		ObjectNode birdyplane;

		#endregion
		public Syvidor.Daltavia.Stubble.Runtime.IPlayerSession session;
		public Syvidor.Daltavia.Stubble.ILog log;
		public PlatformUserData platform;
		/// <summary>
		/// A const, so its value is copied into every place that reads it at compile time.
		/// </summary>
		const string RootShaderName = "phong_reflections";
        SpasselAnimatorC2 camSpassel = null;
        double lastTime = 0;
        int lastLean = 0;
        ParticleSystem flowerParticles = null;
        ParticleSystem heartParticles1 = null;
        ParticleSystem heartParticles2 = null;
        ParticleSystem pukeParticles = null;
        SceneNode kevin;
        private SpasselAnimatorSmootherC2 kevinHeadSmoother;
        private SpasselAnimatorSmootherC2 kevinArmLSmoother;
        private SpasselAnimatorSmootherC2 kevinArmRSmoother;
        SceneNode cloner;
        SceneNode nosegirl;
        ObjectNode nosegirlparticlehideplane;
        SceneNode nosegirlparticlesource;
        SceneNode pukeParticleSource;
        SceneNode pukeBoy;
        private DelayedApplyAnimator girlLeftArmAnimator = null;
        private DelayedApplyAnimator girlRightArmAnimator = null;
        private DelayedApplyAnimator girlMouthAnimator = null;
        private SpasselAnimator planeShakePosAnimator = null;
        private SpasselAnimator planeShakeRotAnimator = null;
        private float teethtimer = 0;
        #region custom methods section
        /// <summary>
        /// Starts at 1, not the int default of 0, unlike lastLean, lastTime and teethtimer.
        /// </summary>
        private int wasKeyDown = 1;
        #endregion

    }
}
