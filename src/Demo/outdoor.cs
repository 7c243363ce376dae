using Syvidor.Daltavia.Stubble.Animation;
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor.Daltavia.Stubble.Audio;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Execute;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Mixed;
using Veldrid;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using Syvidor.Daltavia.Stubble.Rendering;


namespace Syvidor.Demo
{
    public partial class Outdoor
    {
        /// <summary>
        /// Public and without initializers, so each stays null until a caller assigns it.
        /// </summary>
        public IPlayerSession session;
        public ILog log;
        public PlatformUserData platform;
        
        private SceneNode greetings;
        private ObjectNode khead_repl;
        private SceneNode terrain;
        private SceneNode partystuff;
        private SceneNode mcpelvis;
        private SceneNode kevin_0;
        private SceneNode lightpos1;
        private SceneNode lightpos2;
        private SceneNode lightpos3;
        private SceneNode lightpos4;
        private SceneNode lightpos5;
        private SceneNode lightpos6;
        private SceneNode cam1;
        private SceneNode cam2;
        private SceneNode cam3;
        private SceneNode cam4;
        private SceneNode cam5;
        private SceneNode cam6;
        private SceneNode cam7;
        private SceneNode cam8;
        private SceneNode cam9;
        private SceneNode cam10;
        private SceneNode cam11;
        private SceneNode cam12;
        private SceneNode cam13;
        private SceneNode cam14;
        private SceneNode cam15;
        private SceneNode cam16;
        private SceneNode cam17;
        private SceneNode cam18;
        private SceneNode cam19;
        private SceneNode cam20;
        private SceneNode cam21;
        private SceneNode cam22;
        private SceneNode cam23;
        private SceneNode cam24;
        private SceneNode cam25;
        private SceneNode cam26;
        private SceneNode cam27;
        private SceneNode cam28;
        private SceneNode cam29;
        private SceneNode cam30;
        private SceneNode cam31;
        private SceneNode cam32;

        /// <summary>
        /// Declared apart from cam1 to cam32 and with no initializer, so it stays null until an
        /// array is assigned; its length is fixed by whatever array is assigned.
        /// </summary>
        private SceneNode[] cameras;

        private SceneObject root;

        /// <summary>
        /// A const is fixed at compile time and cannot be set per instance.
        /// </summary>
        private const string RootShaderName = "phong_reflections";

        private SpasselAnimatorC2 camSpassel;
        private PoseMorphAnimator pelvisPoseAnim;
        private SceneNode kevin;
        private SpasselAnimatorSmootherC2 kevinHeadSmoother;
        private SpasselAnimatorSmootherC2 kevinArmLSmoother;
        private SpasselAnimatorSmootherC2 kevinArmRSmoother;
        private SpasselAnimatorSmootherC2 kevinLegSmoother;

        private LightNode thelight;

        /// <summary>
        /// These four have no initializers, so they start at zero.
        /// </summary>
        private double lastTime;
        private float camShake;
        private float curShakeDelta;
        private int curGreetShuffle;

        private SceneNode nosegirl;
        private DelayedApplyAnimator girlLeftArmAnimator;
        private DelayedApplyAnimator girlRightArmAnimator;
        private DelayedApplyAnimator girlMouthAnimator;
        private SceneNode soccer;

        /// <summary>
        /// Like every node field here, these start null until assigned.
        /// </summary>
        private SceneNode flamescloner;
        private SceneNode clonerHead;
        private SceneNode clonerParts;
    }
}
