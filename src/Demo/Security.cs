using System.Collections.Concurrent;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor.Daltavia.Stubble.InteropTypes;
using MoonSharp.Interpreter;

using Syvidor.Daltavia.Stubble.Video;

namespace Syvidor.Demo
{
  public partial class Security
  {
    SceneNode[] cameras; SceneObject root; ObjectNode flowerBase, securitygroundplane; SceneNode dupe_2, dupe_1, dupe;
    SceneNode monitorrow;
    SceneNode separators, boxes, securitybelt;
    SceneNode cam1, cam2, cam3, cam4,cam5, cam6, cam7, cam8,cam9, cam10, cam11, cam12,cam13, cam14, camScanner, cam16, cam17;
    LightNode light;SceneNode cloner;
    SceneNode mcpelvis;
    SceneNode securitytable;
    SceneNode scanner;
    /// <summary>
    /// Public so the host can supply session, log and platform from outside; they are declared with
    /// no initial value, so they stay null until set.
    /// </summary>
    public IPlayerSession session;
    public ILog log;
    public PlatformUserData platform;


    /// <summary>
    /// As a const, the shader name is fixed at compile time.
    /// </summary>
    const string RootShaderName = "phong_reflections";

    SpasselAnimatorC2 camSpassel;

    private SceneNode kevin;

    SpasselAnimatorSmootherC2 kevinHeadSmoother;

    double lastTime = 0;

    int lastQueueStep = 0;
    int lastCurCharStep = 0;

    float curArmRotDelta;
    float camShake;
    float curShakeDelta;
    Framebuffer scannerFbo;
    PoseMorphAnimator pelvisArmPoseAnim;
  }
}
