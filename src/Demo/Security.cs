/*
 * Builds a scene graph of cameras, a light, a queue of characters and props, animates it from
 * input pins each frame and renders it twice. The first pass renders from the scanner camera into
 * an offscreen framebuffer that becomes the monitor screen's texture. The second renders from the
 * selected camera into the input multisample framebuffer, which is blitted to a session-cached
 * output. Initialize must run after platform and session are set and before Execute, and Shutdown
 * releases both framebuffers. characterNodes and the two leg-animator lists share indices, with
 * kevin_0 at index 2, and several fields carry smoothing and step state from one Execute to the
 * next.
 */
using System.Collections.Concurrent;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor.Daltavia.Stubble.InteropTypes;
using MoonSharp.Interpreter;
using Syvidor.Daltavia.Stubble.Video;
using System;
using System.Collections.Generic;

namespace Syvidor.Demo
{
  public partial class Security
  {
    /// <summary>
    /// cameras holds 17 camera nodes in creation order; index 14 is camScanner, so cam16 and cam17
    /// sit at indices 15 and 16 and no cam15 exists.
    /// </summary>
    SceneNode[] cameras; SceneObject root; ObjectNode flowerBase, securitygroundplane; SceneNode dupe_2, dupe_1, dupe;
    SceneNode monitorrow;
    SceneNode separators, boxes, securitybelt;
    SceneNode cam1, cam2, cam3, cam4,cam5, cam6, cam7, cam8,cam9, cam10, cam11, cam12,cam13, cam14, camScanner, cam16, cam17;
    LightNode light;SceneNode cloner;
    SceneNode mcpelvis;
    SceneNode securitytable;
    SceneNode scanner;
    public IPlayerSession session;
    public ILog log;
    public PlatformUserData platform;


    const string RootShaderName = "phong_reflections";

    /// <summary>
    /// A single animator instance, added in Initialize to every camera except camScanner.
    /// </summary>
    SpasselAnimatorC2 camSpassel;

    /// <summary>
    /// Points at the kevinScaler node beneath kevin_0, not at kevin_0 itself; Execute shows or
    /// hides only this subtree through the kevinable pin.
    /// </summary>
    private SceneNode kevin;

    /// <summary>
    /// Its trx, try_ and trz fields are written from the khead pins every frame, before
    /// root.Update.
    /// </summary>
    SpasselAnimatorSmootherC2 kevinHeadSmoother;

    /// <summary>
    /// Platform elapsed time seen by the previous Execute; it starts at 0, so the first frame's
    /// step is the whole elapsed time.
    /// </summary>
    double lastTime = 0;

    /// <summary>
    /// Last seen queuestep and curcharstep values; leg animators are triggered only when a pin
    /// differs from these, not on every frame it holds a value.
    /// </summary>
    int lastQueueStep = 0;
    int lastCurCharStep = 0;

    /// <summary>
    /// Per-frame terms of the two smoothers in Execute; they persist across frames and across
    /// changes of the current character or camera.
    /// </summary>
    float curArmRotDelta;
    /// <summary>
    /// Smoothed shake level; its per-frame change, not the level itself, becomes the camera
    /// rotation.
    /// </summary>
    float camShake;
    float curShakeDelta;
    /// <summary>
    /// Fixed 1280x720 target of the scanner pass; its colour texture is bound to the monitor screen
    /// every frame.
    /// </summary>
    Framebuffer scannerFbo;
    /// <summary>
    /// Created with pose "arms1" and switched each frame to "arms" followed by the pelarms value,
    /// so a pin value of 1 selects "arms1" again.
    /// </summary>
    PoseMorphAnimator pelvisArmPoseAnim;

		public Pins inputs = new Pins {
			// Inputs.

			// The framebuffer to render to.
			["fbo"] = new Pin<MultisampleFramebuffer>(null),

			// Camera to use.
			["cam"] = new Pin<int>(0),

			// Pelvis wingflaps
			["pelarms"] = new Pin<float>(0.0f),

			// Pelvis head controls
			["pelheadx"] = new Pin<float>(0.0f),
			["pelheady"] = new Pin<float>(0.0f),
			["pelmouth"] = new Pin<float>(0.0f),

			// Queue animation controls
			["queuestep"] = new Pin<int>(0),
			["queueoffset"] = new Pin<float>(0.0f),

			// Current character controls
			["curchar"] = new Pin<int>(0),
			["curcharstep"] = new Pin<int>(0),
			["curcharoffset"] = new Pin<float>(0.0f),
			["curchararms"] = new Pin<float>(0.0f),

			// Camera controls
			["camx"] = new Pin<float>(0.0f),
			["camy"] = new Pin<float>(0.0f),
			["camz"] = new Pin<float>(0.0f),
			["camfov"] = new Pin<float>(24f),

			// Scanner monitor zoom
			["scannerzoom"] = new Pin<float>(1f),

			// Kevin head controls
			["khead_rx"] = new Pin<float>(0f),
			["khead_ry"] = new Pin<float>(0f),
			["khead_rz"] = new Pin<float>(0f),

			// Kevin eye controls
			["keyes_x"] = new Pin<float>(0f),
			["keyes_y"] = new Pin<float>(0f),

			// Alarm level
			["alarm"] = new Pin<float>(0.0f),

			// Camshake
			["punch"] = new Pin<int>(0),

			// Kevin
			["kevinable"] = new Pin<int>(0)
		};
		/// <summary>
		/// White clear for the main pass; the scanner pass uses only its alpha and clears to opaque
		/// black.
		/// </summary>
		private static readonly vec4 ClearColor = new vec4(1.0f, 1.0f, 1.0f, 1.0f);

		public Pins outputs = new Pins {
			// Outputs.

			// Multisampling result framebuffer.
			["fbo"] = new Pin<Framebuffer>(null)
		};

		/// <summary>
		/// Shared by both render methods, each overwriting it with its target's width over height;
		/// a target with a zero dimension reuses the last value.
		/// </summary>
		private float aspectRatio = 16.0f / 9.0f;

		/// <summary>
		/// Twelve entries each, filled in Initialize at the same indices as characterNodes, so the
		/// animator at index i moves the character at index i.
		/// </summary>
		private List<DelayedApplyAnimator> leftLegAnimators = new List<DelayedApplyAnimator>();
		private List<DelayedApplyAnimator> rightLegAnimators = new List<DelayedApplyAnimator>();

		/// <summary>
		/// Index 2 holds kevin_0; the others hold earboy0 to earboy10 in order, so index i maps to
		/// earboy i for i below 2 and earboy i-1 above 2.
		/// </summary>
		private List<SceneNode> characterNodes = new List<SceneNode>();

		Random rnd = new Random();

		/// <summary>
		/// Walks the subtree depth-first through each node's children dictionary and sets
		/// toonShading to 1 on every ObjectNode; other node types are only traversed.
		/// </summary>
		void enableToonShading(SceneNode node)
		{
			if(node is ObjectNode)
				(node as ObjectNode).toonShading = 1.0f;

			foreach (var kvp in node.children)
			{
				enableToonShading(kvp.Value);
			}
		}

		/// <summary>
		/// Returns min when val is below it, max when above, otherwise val; Clamp(7, 0, 3) gives 3.
		/// </summary>
		int Clamp(int val, int min, int max)
		{
			if(val.CompareTo(min) < 0) return min;
			if(val.CompareTo(max) > 0) return max;
			return val;
		}
		/// <summary>
		/// The scene export that wrote this method is missing; it builds, as the export names
		/// them (an object's mesh is its name + "_obj", its texture "_empty_texture"), exactly the
		/// nodes this class reads and declares: the cameras with camScanner, the light, the queue
		/// of earboy0..earboy10 and kevin_0 under cloner, the pelvis head, the security table's
		/// monitor, the ground plane and the groups of the hall.
		/// </summary>
		void InitializeNodes()
		{
			const string TextureName = "_empty_texture";
			Func<SceneNode, string, SceneNode> node = Jco.NewNull;
			Func<SceneNode, string, ObjectNode> part = (parent, name) => Jco.NewObject(parent, name, name + "_obj", TextureName);
			// Nests three parts: name_001 under the parent, name_002 under it, name_003 under
			// that; Execute later reaches the arm segments by walking this exact nesting.
			Func<SceneNode, string, SceneNode> chain = (parent, name) =>
				part(part(part(parent, name + "_001"), name + "_002"), name + "_003");

			root = Jco.MakeSceneObject("Security", RootShaderName, true);
			cameras = new SceneNode[17];
			// Only index 14 breaks the "cam" + (i + 1) naming.
			for (int i = 0; i < cameras.Length; i++)
				cameras[i] = Jco.NewCamera(root, i == 14 ? "camScanner" : "cam" + (i + 1));
			cam1 = cameras[0]; cam2 = cameras[1]; cam3 = cameras[2]; cam4 = cameras[3]; cam5 = cameras[4]; cam6 = cameras[5];
			cam7 = cameras[6]; cam8 = cameras[7]; cam9 = cameras[8]; cam10 = cameras[9]; cam11 = cameras[10]; cam12 = cameras[11];
			cam13 = cameras[12]; cam14 = cameras[13]; camScanner = cameras[14]; cam16 = cameras[15]; cam17 = cameras[16];
			light = Jco.NewPointlight(root, "light");

			cloner = node(root, "cloner");
			// Eleven queue figures; together with kevin_0 they fill the twelve character slots set
			// up in Initialize.
			for (int i = 0; i <= 10; i++)
			{
				var body = part(node(cloner, "earboy" + i), "geo_earboy_body");
				// The matte plane, which writes no depth, is drawn before the parts that do.
				if (i < 2)
					part(body, "geo_smugglingplane");
				var head = part(body, "geo_earboy_head");
				part(head, "geo_earboy_cap");
				part(head, "geo_earboy_ear_l");
				part(head, "geo_earboy_ear_r");
				chain(body, "geo_earboy_arm_l");
				chain(body, "geo_earboy_arm_r");
				chain(body, "geo_earboy_leg_l");
				chain(body, "geo_earboy_leg_r");
			}
			// The head, limbs and matte plane of kevin_0 sit one level down, under kevinScaler.
			kevin = node(node(cloner, "kevin_0"), "kevinScaler");
			part(kevin, "geo_smugglingplane");
			var kevinHead = part(kevin, "head");
			var teeth = node(kevinHead, "teeth");
			// Teeth are numbered 1 to 13 to match the rnd.Next(13) + 1 pick in Execute.
			for (int i = 1; i <= 13; i++)
				part(teeth, "tooth_" + i);
			part(kevinHead, "eye_L");
			part(kevinHead, "eye_R");
			foreach (var limb in new[] { "arm_L", "arm_R", "leg_L", "leg_R" })
				part(kevin, limb);

			mcpelvis = node(root, "mcpelvis");
			part(part(node(mcpelvis, "torso"), "pelvisHead"), "chin");
			securitytable = node(root, "securitytable");
			part(securitytable, "geo_securitytable_monitorscreen_active");
			securitygroundplane = part(root, "securitygroundplane");
			flowerBase = part(root, "flowerBase");
			dupe = node(root, "dupe"); dupe_1 = node(root, "dupe_1"); dupe_2 = node(root, "dupe_2");
			monitorrow = node(root, "monitorrow"); separators = node(root, "separators"); boxes = node(root, "boxes");
			securitybelt = node(root, "securitybelt"); scanner = node(root, "scanner");
		}

		public void Initialize()
		{
			Jco.Resources = platform.resources;

			InitializeNodes();

			securitygroundplane.color = vec4.make(0.0f, 0.0f, 0.0f, 1.0f);

			camSpassel = Jco.NewAnimatorSpasselC2(
				1.0f,
				1.0f,
				0.0f,

				0.005f,
				0.005f,
				0.005f,

				0.0f,
				0.1f, 0.1f,
				0.9f, 0.9f);


			// camScanner is skipped, so the scanner view gets none of this shared camera motion.
			foreach (var child in cameras)
			{
				if(child.name != "camScanner")
					child.AddAnimator(camSpassel);
			}

			pelvisArmPoseAnim = (PoseMorphAnimator)Jco.NewAnimatorPosemorph("arms1", 0.8f);
			mcpelvis.AddAnimator(pelvisArmPoseAnim, true);

			// Toon shading is applied only to kevin_0's subtree; the earboys keep default shading.
			enableToonShading(cloner.children["kevin_0"]);

			// Twelve slots: slot 2 is kevin_0, and earBoyCount advances only in the other slots,
			// so slots 0, 1 and 3 to 11 get earboy0 to earboy10. Every slot gets its own left and
			// right animator, and slot 2's use the smaller 0.05 values.
			int earBoyCount = 0;
			for (int i = 0; i < 12; i++)
			{
				DelayedApplyAnimator leftLegAnimator = new DelayedApplyAnimator(0.6f,
														i != 2? 0.15f : 0.05f,
														i != 2? 0.10f : 0.05f
				);


				DelayedApplyAnimator rightLegAnimator = new DelayedApplyAnimator(0.6f,
														i != 2? 0.15f : 0.05f,
														i != 2? 0.10f : 0.05f
				);
				leftLegAnimators.Add(leftLegAnimator);
				rightLegAnimators.Add(rightLegAnimator);

				// The left animator drives the left leg chain, left upper arm and head, and the
				// right animator drives the mirrored parts, so the head receives both.
				if (i != 2)
				{
					cloner.children["earboy" + earBoyCount].AddAnimatorTo(rightLegAnimator, "geo_earboy_leg_r_001");
					cloner.children["earboy" + earBoyCount].AddAnimatorTo(rightLegAnimator, "geo_earboy_leg_r_002");
					cloner.children["earboy" + earBoyCount].AddAnimatorTo(rightLegAnimator, "geo_earboy_leg_r_003");

					cloner.children["earboy" + earBoyCount].AddAnimatorTo(leftLegAnimator, "geo_earboy_leg_l_001");
					cloner.children["earboy" + earBoyCount].AddAnimatorTo(leftLegAnimator, "geo_earboy_leg_l_002");
					cloner.children["earboy" + earBoyCount].AddAnimatorTo(leftLegAnimator, "geo_earboy_leg_l_003");

					cloner.children["earboy" + earBoyCount].AddAnimatorTo(leftLegAnimator, "geo_earboy_arm_l_001");
					cloner.children["earboy" + earBoyCount].AddAnimatorTo(rightLegAnimator, "geo_earboy_arm_r_001");

					cloner.children["earboy" + earBoyCount].AddAnimatorTo(leftLegAnimator, "geo_earboy_head");
					cloner.children["earboy" + earBoyCount].AddAnimatorTo(rightLegAnimator, "geo_earboy_head");


					// Head, cap, ears and the middle arm segments get spassel animators with
					// differing values, so they move out of step with each other.
					var body = cloner.children["earboy" + earBoyCount].children["geo_earboy_body"];
					body.children["geo_earboy_head"].AddAnimator(
						Jco.NewAnimatorSpassel(	0.0f, 0.0f, 0.0f,
												0f, 0f,
												0.2f,
												0.0f,
												0.25f, 0.2f,
												0.95f)
					);

					body.children["geo_earboy_head"].children["geo_earboy_cap"].AddAnimator(
						Jco.NewAnimatorSpassel(	0.0f, 0.0f, 0.0f,
												0f, 0f,
												0.15f,
												0.0f,
												0.5f, 0.25f,
												0.95f)
					);

					body.children["geo_earboy_head"].children["geo_earboy_ear_l"].AddAnimator(
						Jco.NewAnimatorSpassel(	0.0f, 0.0f, 0.0f,
												0f, 0f,
												0.2f,
												0.0f,
												0.5f, 0.25f,
												0.95f)
					);

					body.children["geo_earboy_head"].children["geo_earboy_ear_r"].AddAnimator(
						Jco.NewAnimatorSpassel(	0.0f, 0.0f, 0.0f,
												0f, 0f,
												0.3f,
												0.0f,
												1.5f, 0.25f,
												0.95f)
					);

					body.children["geo_earboy_arm_l_001"].children["geo_earboy_arm_l_002"].AddAnimator(
						Jco.NewAnimatorSpassel(	0.0f, 0.0f, 0.0f,
												0f, 0f,
												0.1f,
												0.0f,
												0.5f, 0.25f,
												0.95f), true
					);

					body.children["geo_earboy_arm_r_001"].children["geo_earboy_arm_r_002"].AddAnimator(
						Jco.NewAnimatorSpassel(	0.0f, 0.0f, 0.0f,
												0f, 0f,
												0.1f,
												0.0f,
												0.5f, 0.25f,
												0.95f),
						true
					);

					// Added in the same iteration as the animators, so a character's index in
					// characterNodes equals the slot index i.
					characterNodes.Add(cloner.children["earboy" + earBoyCount]);
					earBoyCount++;
				}
				else
				{
					// kevin_0 receives only the leg animators, on its leg_R and leg_L parts.
					cloner.children["kevin_0"].AddAnimatorTo(rightLegAnimator, "leg_R");
					cloner.children["kevin_0"].AddAnimatorTo(leftLegAnimator, "leg_L");
					characterNodes.Add(cloner.children["kevin_0"]);
				}
			}

			// Matte planes
			((cloner.children["earboy0"]
			  .children["geo_earboy_body"]
			  .children["geo_smugglingplane"] as ObjectNode)).model.depthWrite = false;
			((cloner.children["earboy1"]
			  .children["geo_earboy_body"]
			  .children["geo_smugglingplane"] as ObjectNode)).model.depthWrite = false;
			((cloner.children["kevin_0"]
			  .children["kevinScaler"]
			  .children["geo_smugglingplane"] as ObjectNode)).model.depthWrite = false;

			// Binds kevin again to the same kevinScaler node InitializeNodes stored.
			kevin = cloner.children["kevin_0"].children["kevinScaler"];

			// The head stacks three animators in this order: this spassel, a roll variant and the
			// C2 smoother whose targets Execute writes.
			SpasselAnimator kevinHeadSpassel = Jco.NewAnimatorSpassel(10f, 10f, 10f,
															0f, 0f, 0f,
															0f,
															1f, 0.25f,
															0.95f
			);

			SpasselAnimator kevinHeadRoll = Jco.NewAnimatorSpassel(
															0f, 0f,
															10f,
															0.1f, 0.1f, 0.1f,
															0f,
															0.5f, 0.25f,
															0.95f
			);

			kevin.children["head"].AddAnimator(kevinHeadSpassel);
			kevin.children["head"].AddAnimator(kevinHeadRoll);
			kevinHeadSmoother = Jco.NewAnimatorSmootherC2(0.25f, 0.8f);
			kevin.children["head"].AddAnimator(kevinHeadSmoother);

			// Motion on the whole kevinScaler subtree, on top of the per-limb animators added
			// below.
			SpasselAnimatorC2 kevinScalerSpassel = Jco.NewAnimatorSpasselC2(0f, 0f, 0f,
															0.05f, 0f,
															0.05f,
															0f, 0.1f, 0.1f,
															0.9f, 0f);

			kevin.AddAnimator(kevinScalerSpassel);

			SpasselAnimator kevinArmLSpassel = Jco.NewAnimatorSpassel(0.0f, 0.0f, 0.0f,
															0.5f, 0.0f,
															0.0f,
															0.0f, 1.5f,
															0.25f, 0.9f);

			kevin.children["arm_L"].AddAnimator(kevinArmLSpassel);


			SpasselAnimator kevinArmRSpassel = Jco.NewAnimatorSpassel(0.0f, 0.0f, 0.0f,
															0.5f, 0.0f,
															 0.0f,
															  0.0f, 1.5f,
															  0.25f, 0.9f);

			kevin.children["arm_R"].AddAnimator(kevinArmRSpassel);

			SpasselAnimator kevinLegLSpassel = Jco.NewAnimatorSpassel(0.0f, 0.0f, 0.0f,
															0.2f, 0.0f,
															 0.0f,
															  0.0f, 0.3f, 0.1f, 0.9f);

			kevin.children["leg_L"].AddAnimator(kevinLegLSpassel);

			SpasselAnimator kevinLegRSpassel = Jco.NewAnimatorSpassel(0.0f, 0.0f, 0.0f,
															0.2f, 0.0f,
																 0.0f,
																  0.0f, 0.25f, 0.1f, 0.9f);

			kevin.children["leg_R"].AddAnimator(kevinLegRSpassel);

			// Starts at mcpelvis's children, so mcpelvis itself is never name-tested.
			foreach (var kvp in mcpelvis.children)
			{
				SpasselThePelvis(kvp.Value);
			}
			// Created after the scene is built and discarded in Shutdown.
			scannerFbo = Framebuffer.make(1280, 720);
		}

		/// <summary>
		/// Adds one spassel animator to each node whose name begins with arm, palm, thumb, finger,
		/// eye or pelvis, then recurses into every child whether or not it matched; the test is
		/// case-sensitive, so a name like "Arm" is skipped.
		/// </summary>
		void SpasselThePelvis(SceneNode node)
		{
			if (node.name.StartsWith("arm")
			|| node.name.StartsWith("palm")
			|| node.name.StartsWith("thumb")
			|| node.name.StartsWith("finger")
			|| node.name.StartsWith("eye")
			|| node.name.StartsWith("pelvis")
			)
			{
				node.AddAnimator(
					Jco.NewAnimatorSpassel(
						0.0f, 0.0f, 0.0f,
						0.1f, 0.1f, 0.1f,
						0.0f,
						0.25f, 0.2f,
						0.95f
					)
				);

			}

			foreach (var kvp in node.children)
			{
				SpasselThePelvis(kvp.Value);
			}
		}

		/// <summary>
		/// Binds and clears the multisample target to white, sets a perspective projection from
		/// camfov with near 10 and far 10000, renders all of root with whatever camera Execute set,
		/// then unbinds. A 1920x1080 target gives an aspect of about 1.778.
		/// </summary>
		void RenderSceneTo(MultisampleFramebuffer inFbo)
		{
			inFbo.bind();
			inFbo.clear(ClearColor);

			// Overall aspect ratio.
			if (inFbo.height > 0 && inFbo.width > 0)
			{
				aspectRatio = (float)inFbo.width / inFbo.height;
			}

			root.SetProjectionMatrix(mat4.perspective(inputs.Get<float>("camfov"), aspectRatio, 10.0f, 10000.0f));
			root.Render();

			inFbo.unbind();
		}

		/// <summary>
		/// Scanner pass: clears to opaque black, with a field of view of 32 times scannerzoom, near
		/// 100 and far 350. Zoom 1 gives 32 and zoom 0.5 gives 16, and the fixed 1280x720 target
		/// gives an aspect of about 1.778.
		/// </summary>
		void RenderSceneToScanner(Framebuffer inFbo)
		{
			inFbo.bind();
			inFbo.clear(0f, 0f, 0f, ClearColor.w);

			// Overall aspect ratio.
			if (inFbo.height > 0 && inFbo.width > 0)
			{
				aspectRatio = (float)inFbo.width / inFbo.height;
			}

			root.SetProjectionMatrix(mat4.perspective(32 * inputs.Get<float>("scannerzoom"), aspectRatio, 100.0f, 350.0f));
			root.Render();

			inFbo.unbind();
		}

		/// Finds/creates an output framebuffer, based on the current available
		/// dimensions of the multisample buffer input framebuffer. It's possible
		/// to specify custom dimensions, but compatibility checks would then not be
		/// possible, since the next invocation would invariably use the multisample
		/// buffer's dimensions again...
		Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo)
		{
			// The session holds the cached buffer under this key, and Shutdown removes the same
			// key.
			return session.GetOrCreate<Framebuffer>("Security_out_fbo",
				() => Framebuffer.make(inFbo.width, inFbo.height),
				fbo => (fbo==null) || (fbo.width != inFbo.width) || (fbo.height != inFbo.height),
				fbo => fbo?.discard()
			);
		}

		public void Execute(double time)
		{
			// Without an input framebuffer nothing is animated or rendered, and outputs keep their
			// previous value.
			var msaaFBO = inputs.Get<MultisampleFramebuffer>("fbo");
			if (msaaFBO == null || cameras.Length == 0)
				return;

			// Abs keeps the step non-negative if elapsed time goes backwards; this value feeds
			// root.Update.
			var dTime = System.Math.Abs(platform.ElapsedSeconds - lastTime);
			lastTime = platform.ElapsedSeconds;

			//Leg movement
			float moveOffset = 0f;

			//Pelvis posemorph
			pelvisArmPoseAnim.SetPose("arms" + inputs.Get<float>("pelarms"), 0.8f);
			// The pelvis head and chin rotations are written directly from pins every frame.
			mcpelvis.children["torso"].children["pelvisHead"].rot.x = inputs.Get<float>("pelheadx");
			mcpelvis.children["torso"].children["pelvisHead"].rot.y = inputs.Get<float>("pelheady");
			mcpelvis.children["torso"].children["pelvisHead"].children["chin"].rot.x = inputs.Get<float>("pelmouth");

			// Only slots 0 to 3 can be current; the slots after curChar form the queue behind it.
			int curChar = Clamp(inputs.Get<int>("curchar"), 0, 3);

			// Fires once per change of queuestep. Both lists are triggered for every queued slot:
			// left with -0.5 when the step is 1, right with 0.5 when it is 2, and 0 otherwise.
			if (lastQueueStep != inputs.Get<int>("queuestep"))
			{
				lastQueueStep = inputs.Get<int>("queuestep");
				float pm = (lastQueueStep == 1) ? -0.5f : 0.0f, pp = (lastQueueStep == 2) ? 0.5f : 0.0f;
				for (int i = curChar + 1; i < 12; i++)
				{
					leftLegAnimators[i].Trigger(0f, 0f, 0f, 0f, 0f, pm);
					rightLegAnimators[i].Trigger(0f, 0f, 0f, 0f, 0f, pp);
				}

			}

			// Every queued character gets the same pos.z from queueoffset and mirrored arm angles:
			// the left chain is negative and the right positive for earboys, and arm_R is negated
			// against arm_L for kevin_0.
			for (int i = curChar + 1; i < 12; i++)
			{
				characterNodes[i].pos.z = inputs.Get<float>("queueoffset");

				float queueMoveOffset = moveOffset;

				if (i != 2)
				{
					characterNodes[i].children["geo_earboy_body"].children["geo_earboy_arm_l_001"].rot.z = -queueMoveOffset;
					characterNodes[i].children["geo_earboy_body"].children["geo_earboy_arm_l_001"].children["geo_earboy_arm_l_002"].rot.z = -queueMoveOffset;
					characterNodes[i].children["geo_earboy_body"].children["geo_earboy_arm_l_001"].children["geo_earboy_arm_l_002"].children["geo_earboy_arm_l_003"].rot.z = -queueMoveOffset;

					characterNodes[i].children["geo_earboy_body"].children["geo_earboy_arm_r_001"].rot.z = queueMoveOffset;
					characterNodes[i].children["geo_earboy_body"].children["geo_earboy_arm_r_001"].children["geo_earboy_arm_r_002"].rot.z = queueMoveOffset;
					characterNodes[i].children["geo_earboy_body"].children["geo_earboy_arm_r_001"].children["geo_earboy_arm_r_002"].children["geo_earboy_arm_r_003"].rot.z = queueMoveOffset;
				}
				else
				{
					// Kevin buzzbody motion
					characterNodes[i].children["kevinScaler"].children["arm_L"].rot.x = queueMoveOffset;
					characterNodes[i].children["kevinScaler"].children["arm_R"].rot.x = queueMoveOffset * -1;
				}
			}

			// The same change trigger for the current character only; for kevin_0 in slot 2, the
			// fourth argument also gets the negated value.
			if (lastCurCharStep != inputs.Get<int>("curcharstep"))
			{
				lastCurCharStep = inputs.Get<int>("curcharstep");
				float tm = (lastCurCharStep == 1) ? -0.5f : 0.0f, tp = (lastCurCharStep == 2) ? 0.5f : 0.0f;
				if (curChar == 2)
				{
					leftLegAnimators[curChar].Trigger(0f, 0f, 0f, -tm, 0f, tm);
					rightLegAnimators[curChar].Trigger(0f, 0f, 0f, -tp, 0f, tp);
				}
				else
				{
					leftLegAnimators[curChar].Trigger(0f, 0f, 0f, 0f, 0f, tm);
					rightLegAnimators[curChar].Trigger(0f, 0f, 0f, 0f, 0f, tp);
				}

			}

			// Cur char arm smoothing
			float armsrSmoother = 1.1f;
			float armsrSmootherRel = 0.75f;
			SceneNode curCharNode = characterNodes[curChar];
			curCharNode.pos.z = inputs.Get<float>("curcharoffset");

			// The current angle is read back from the node (right upper arm rot.z, or arm_L rot.x
			// for kevin_0), so the smoother follows whatever value the scene holds at this point.
			float curArmRot = inputs.Get<float>("curchararms"),
					character1ArmRot = curChar != 2 ? curCharNode.children["geo_earboy_body"].children["geo_earboy_arm_r_001"].rot.z : curCharNode.children["kevinScaler"].children["arm_L"].rot.x;
			float armsDelta = (curArmRot - character1ArmRot) * armsrSmoother;

			// A damped follow, per frame: the delta keeps 75% of its old value plus 25% of 1.1
			// times the gap. Going from 0 towards 1 with a delta of 0, the gap term is 1.1, the
			// delta 0.275 and the new angle 0.275; on the next frame the gap term is 0.7975, the
			// delta about 0.4056 and the angle about 0.681.
			curArmRotDelta = curArmRotDelta * armsrSmootherRel + (1f - armsrSmootherRel) * armsDelta;

			float newArmRot = character1ArmRot + curArmRotDelta;

			if (curChar != 2)
			{
				curCharNode.children["geo_earboy_body"].children["geo_earboy_arm_l_001"].rot.z = -newArmRot;
				curCharNode.children["geo_earboy_body"].children["geo_earboy_arm_l_001"].children["geo_earboy_arm_l_002"].rot.z = -newArmRot;
				curCharNode.children["geo_earboy_body"].children["geo_earboy_arm_l_001"].children["geo_earboy_arm_l_002"].children["geo_earboy_arm_l_003"].rot.z = -newArmRot;

				curCharNode.children["geo_earboy_body"].children["geo_earboy_arm_r_001"].rot.z = newArmRot;
				curCharNode.children["geo_earboy_body"].children["geo_earboy_arm_r_001"].children["geo_earboy_arm_r_002"].rot.z = newArmRot;
				curCharNode.children["geo_earboy_body"].children["geo_earboy_arm_r_001"].children["geo_earboy_arm_r_002"].children["geo_earboy_arm_r_003"].rot.z = newArmRot;
			}
			else
			{
				// Kevin buzzbody motion
				curCharNode.children["kevinScaler"].children["arm_L"].rot.x = newArmRot;
				curCharNode.children["kevinScaler"].children["arm_R"].rot.x = newArmRot * -1;

				float charOffset = inputs.Get<float>("curcharoffset");

				// Past an offset of 226, kevin_0 slides sideways in proportion: an offset of 244
				// gives 18 * 0.11111131, about 2.0; at or below 226, x stays 0.
				if (charOffset > 226f)
					curCharNode.pos.x = (charOffset - 226f) * 0.11111131f;
				else
					curCharNode.pos.x = 0f;
			}


			// rnd.Next(13) returns 0 to 12, so the pick is 1 to 13; only that tooth is jittered
			// this frame, and the others keep their last angles.
			int randomTooth = rnd.Next(13) + 1;
			// Each axis of the chosen tooth gets (Math.Random() - 0.5) * 0.1.
			float randomAmt1 = (float)Math.Random() - 0.5f,
					randomAmt2 = (float)Math.Random() - 0.5f,
					randomAmt3 = (float)Math.Random() - 0.5f;

			kevin.children["head"].children["teeth"].children["tooth_" + randomTooth].rot.x = randomAmt1 * 0.1f;
			kevin.children["head"].children["teeth"].children["tooth_" + randomTooth].rot.y = randomAmt2 * 0.1f;
			kevin.children["head"].children["teeth"].children["tooth_" + randomTooth].rot.z = randomAmt3 * 0.1f;

			// Head angles are handed to kevinHeadSmoother instead of being written to the head
			// node's rot.
			kevinHeadSmoother.trx = inputs.Get<float>("khead_rx");
			kevinHeadSmoother.try_ = inputs.Get<float>("khead_ry");
			kevinHeadSmoother.trz = inputs.Get<float>("khead_rz");

			// Both eyes get identical angles; each pin is scaled by 0.017453292, so 90 becomes
			// about 1.5708.
			kevin.children["head"].children["eye_L"].rot.y = inputs.Get<float>("keyes_y") * 0.017453292f;
			kevin.children["head"].children["eye_R"].rot.y = inputs.Get<float>("keyes_y") * 0.017453292f;

			kevin.children["head"].children["eye_L"].rot.x = inputs.Get<float>("keyes_x") * 0.017453292f;
			kevin.children["head"].children["eye_R"].rot.x = inputs.Get<float>("keyes_x") * 0.017453292f;

			// Clamped to 0 to 16; only the chosen camera takes the camx, camy and camz position
			// and the shake rotation, and the others keep what they last had.
			int curCam = Clamp(inputs.Get<int>("cam"), 0, cameras.Length - 1);

			//Set camera position
			cameras[curCam].pos.x = inputs.Get<float>("camx");
			cameras[curCam].pos.y = inputs.Get<float>("camy");
			cameras[curCam].pos.z = inputs.Get<float>("camz");

			// Cam shake smoothing
			float camShakeSmoother = 1.1f;
			float camShakeSmootherRel = 0.75f;

			// The same damped follow as the arms, but the level is kept in camShake instead of
			// being read back from a node.
			float curShake = inputs.Get<int>("punch");
			float cameraShake = camShake;
			float shakeDelta = (curShake - cameraShake) * camShakeSmoother;

			curShakeDelta = curShakeDelta * camShakeSmootherRel + (1f - camShakeSmootherRel) * shakeDelta;

			float shakeAmt = cameraShake + curShakeDelta;

			camShake = shakeAmt;

			// The per-frame change drives the rotation, and punch mod 3 picks the negated axis: 0
			// flips x, 1 flips z and 2 flips y. Going from punch 0 to 1 at rest gives a delta of
			// 0.275, so x and y become 0.0275 and z becomes -0.0275.
			cameras[curCam].rot.x = curShakeDelta * 0.1f * (inputs.Get<int>("punch") % 3 == 0 ? -1f : 1f);
			cameras[curCam].rot.y = curShakeDelta * 0.1f * ((inputs.Get<int>("punch") + 1) % 3 == 0 ? -1f : 1f);
			cameras[curCam].rot.z = curShakeDelta * 0.1f * ((inputs.Get<int>("punch") + 2) % 3 == 0 ? -1f : 1f);

			// Animators advance once, after all pin values are written and before both render
			// passes.
			root.rendercontext.frame_index += 1;
			root.Update(dTime);

			// Scanner pass setup: every root child except cloner is hidden, then every character
			// except the current one, and the matte planes are switched on for this pass only.
			foreach (var kvp in root.children)
			{
				if (kvp.Value.name != "cloner")
				{
					kvp.Value.enabled = false;
				}
			}

			for (int i = 0; i < 12; ++i)
			{
				if (i != curChar)
					characterNodes[i].enabled = false;
			}

			//enable matte planes
			cloner.children["earboy0"].
				children["geo_earboy_body"].
				children["geo_smugglingplane"].enabled = true;
			cloner.children["earboy1"].
				children["geo_earboy_body"].
				children["geo_smugglingplane"].enabled = true;
			cloner.children["kevin_0"].
				children["kevinScaler"].
				children["geo_smugglingplane"].enabled = true;

			// The scanner camera drops 7 units per unit of zoom above 1: zoom 2 gives y = -7, and
			// zoom 1 gives 0.
			camScanner.pos.y = (inputs.Get<float>("scannerzoom") - 1f) * -7f;
			root.SetCamera(camScanner);
			RenderSceneToScanner(scannerFbo);

			// The monitor shows the scanner pass through its texture. Its ambient shifts from
			// (0.1, 0.8, 0.1) at alarm 0 to (0.8, 0.1, 0.1) at alarm 1, while the light's green
			// and blue fall to 0.8.
			ObjectNode finalMonitor = (securitytable.children["geo_securitytable_monitorscreen_active"] as ObjectNode);
			finalMonitor.model.setTexture(0, scannerFbo.colorTexture);
			finalMonitor.color = vec4.make(0.0f, 0.0f, 0.0f, 1.0f);
			
			finalMonitor.ambient = vec4.make(0.1 + inputs.Get<float>("alarm") * 0.7, 0.8 - inputs.Get<float>("alarm") * 0.7, 0.1, 1.0);

			light.color = vec4.make(1.0f, 1.0f - inputs.Get<float>("alarm") * 0.2f, 1.0f - inputs.Get<float>("alarm") * 0.2f, 1f);

			// Main pass setup undoes the hiding: all root children come back on, the matte planes
			// go off and slots from curChar onward are shown, while slots below curChar stay
			// hidden from the scanner step.
			foreach (var kvp in root.children)
			{
				kvp.Value.enabled = true;
			}

			//disable matte planes
			cloner.children["earboy0"].
				children["geo_earboy_body"].
				children["geo_smugglingplane"].enabled = false;
			cloner.children["earboy1"].
				children["geo_earboy_body"].
				children["geo_smugglingplane"].enabled = false;
			cloner.children["kevin_0"].
				children["kevinScaler"].
				children["geo_smugglingplane"].enabled = false;

			for (int i = curChar; i < 12; ++i)
			{
				characterNodes[i].enabled = true;
			}

			// This is set after the scanner pass, so that pass sees the value this line left on
			// the previous Execute.
			kevin.enabled = inputs.Get<int>("kevinable") > 0;
			root.SetCamera(cameras[curCam]);
			RenderSceneTo(msaaFBO);

			// The multisample result is resolved into the cached plain framebuffer, which becomes
			// the fbo output.
			Framebuffer outFbo = GetOutputFramebuffer(msaaFBO);
			msaaFBO.blit(outFbo);
			outputs["fbo"] = outFbo;
		}

		/// <summary>
		/// Frees the session-cached output and the scanner buffer; call it only after Initialize,
		/// because scannerFbo is null before then and discard would throw.
		/// </summary>
		public void Shutdown()
		{
			session.Remove("Security_out_fbo");

			scannerFbo.discard();
			scannerFbo = null;
		}
  }
}
