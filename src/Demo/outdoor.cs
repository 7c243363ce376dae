/*
 * Renders one outdoor scene of a pin-driven demo into a framebuffer. Initialize builds the node
 * tree, attaches animators and fills the lookup lists. Execute then runs once per frame with a
 * multisample framebuffer on the "fbo" input pin: it reads the other pins to pick the visible
 * scene parts, steers the chosen camera, light, characters and props, and updates and renders the
 * tree. It blits the result into a framebuffer kept in the session and publishes that on the "fbo"
 * output. The "switch" pin is read twice: Execute uses it for visibility and light, and
 * RenderSceneTo uses it for clear colour, environment cubemap and projection. Shutdown frees the
 * output framebuffer under the same session key that GetOutputFramebuffer uses.
 */
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using System;
using Syvidor.Demo;
using System.Collections.Generic;
using OpenGL;

namespace Syvidor.Demo
{
    public partial class Outdoor
    {
        /// <summary>
        /// Keeps the output framebuffer between frames under the key "Outdoor_out_fbo"; it must be
        /// set before the first Execute.
        /// </summary>
        public IPlayerSession session;
        public ILog log;
        /// <summary>
        /// Supplies the resources installed into Jco.Resources at the start of Initialize, and the
        /// ElapsedSeconds clock that Execute diffs for each frame's time step.
        /// </summary>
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
        /// The 32 cameras in name order, so cam1 sits at index 0 and cam32 at index 31; the clamped
        /// "cam" pin indexes this array to pick the camera that is steered and rendered.
        /// </summary>
        private SceneNode[] cameras;

        private SceneObject root;

        private const string RootShaderName = "phong_reflections";

        /// <summary>
        /// A single animator instance added to every camera, so all 32 cameras share its state.
        /// </summary>
        private SpasselAnimatorC2 camSpassel;
        /// <summary>
        /// Starts on pose "admire1"; from then on Execute switches it each frame to "admire" plus
        /// the pelpose pin.
        /// </summary>
        private PoseMorphAnimator pelvisPoseAnim;
        /// <summary>
        /// The kevinScaler node under kevin_0, not kevin_0 itself; Execute toggles, lifts and poses
        /// this node and its head, arms, left leg, teeth, eyes and parachute.
        /// </summary>
        private SceneNode kevin;
        /// <summary>
        /// Smoothers on the main kevin's head, arms and left leg; Execute copies pin values into
        /// their fields each frame.
        /// </summary>
        private SpasselAnimatorSmootherC2 kevinHeadSmoother;
        private SpasselAnimatorSmootherC2 kevinArmLSmoother;
        private SpasselAnimatorSmootherC2 kevinArmRSmoother;
        private SpasselAnimatorSmootherC2 kevinLegSmoother;

        private LightNode thelight;

        /// <summary>
        /// Clock reading at the previous rendered frame; it starts at 0, so the first frame's step
        /// is the whole clock reading.
        /// </summary>
        private double lastTime;
        private float camShake;
        private float curShakeDelta;
        /// <summary>
        /// Last kgreet value seen; it starts at the pin default 0, so greetings are only reshuffled
        /// once kgreet changes.
        /// </summary>
        private int curGreetShuffle;

        private SceneNode nosegirl;
        /// <summary>
        /// Fed every frame from the girlarml, girlarmr and girltalk pins; the mouth animator is
        /// attached to both the mouth and the nose.
        /// </summary>
        private DelayedApplyAnimator girlLeftArmAnimator;
        private DelayedApplyAnimator girlRightArmAnimator;
        private DelayedApplyAnimator girlMouthAnimator;
        private SceneNode soccer;

        /// <summary>
        /// Parent of the three flames; its children are wrapped in FlameState objects.
        /// </summary>
        private SceneNode flamescloner;
        /// <summary>
        /// Parent of the ten broken earboy groups; each group gets a kevin head copy and adds its
        /// mouth to ebMouthNodes.
        /// </summary>
        private SceneNode clonerHead;
        /// <summary>
        /// Parent of the 70 holders and the trolley, which together with the heads make up
        /// ebPartNodes.
        /// </summary>
        private SceneNode clonerParts;

        /// <summary>
        /// The timeline inputs: each name and type as Execute reads it. Only camfov (24) and the
        /// party kevins' head scale (1, at rest) start away from zero.
        /// </summary>
        public Pins inputs = new Pins
        {
            ["fbo"] = new Pin<MultisampleFramebuffer>(null),
            ["fboucfeatures"] = new Pin<Framebuffer>(null),
            ["switch"] = new Pin<int>(0),
            ["light"] = new Pin<int>(0),
            ["cam"] = new Pin<int>(0),
            ["camx"] = new Pin<float>(0f),
            ["camy"] = new Pin<float>(0f),
            ["camz"] = new Pin<float>(0f),
            ["camrotx"] = new Pin<float>(0f),
            ["camroty"] = new Pin<float>(0f),
            ["camrotz"] = new Pin<float>(0f),
            ["camfov"] = new Pin<float>(24f),
            ["kbounce"] = new Pin<float>(0f),
            ["kgreet"] = new Pin<int>(0),
            ["ebswitch"] = new Pin<int>(0),
            ["ebdrop"] = new Pin<int>(0),
            ["ebtalk"] = new Pin<float>(0f),
            ["pelpose"] = new Pin<int>(0),
            ["kteeth"] = new Pin<float>(0f),
            ["khead_rx"] = new Pin<float>(0f),
            ["khead_ry"] = new Pin<float>(0f),
            ["khead_rz"] = new Pin<float>(0f),
            ["keyes_x"] = new Pin<float>(0f),
            ["keyes_y"] = new Pin<float>(0f),
            ["karml_rx"] = new Pin<float>(0f),
            ["karml_ry"] = new Pin<float>(0f),
            ["karmr_rx"] = new Pin<float>(0f),
            ["karmr_ry"] = new Pin<float>(0f),
            ["kleg_r"] = new Pin<float>(0f),
            ["kland"] = new Pin<float>(0f),
            ["pkhead_rx"] = new Pin<float>(0f),
            ["pkhead_ry"] = new Pin<float>(0f),
            ["pkhead_rz"] = new Pin<float>(0f),
            ["pkhead_s"] = new Pin<float>(1f),
            ["pkarms_rx"] = new Pin<float>(0f),
            ["girlarml"] = new Pin<float>(0f),
            ["girlarmr"] = new Pin<float>(0f),
            ["girltalk"] = new Pin<float>(0f),
        };

        /// <summary>
        /// The single output, set each frame to the session framebuffer that holds the blitted
        /// image.
        /// </summary>
        public Pins outputs = new Pins
        {
            ["fbo"] = new Pin<Framebuffer>(null),
        };

        /// <summary>
        /// White; used only when "switch" is outside 0 to 4.
        /// </summary>
        private static readonly vec4 ClearColor = new vec4(1.0f, 1.0f, 1.0f, 1.0f);
        /// <summary>
        /// Kept from the last framebuffer with both sides above zero, so a zero-sized framebuffer
        /// reuses the previous ratio (16:9 at start).
        /// </summary>
        private float aspectRatio = 16.0f / 9.0f;
        /// <summary>
        /// One generator shared by the flames, the greeting shuffle and the per-frame tooth pick.
        /// </summary>
        private readonly Random rnd = new Random();

        /// <summary>
        /// One entry per flamescloner child, updated only while "switch" is 1 or 2.
        /// </summary>
        private readonly List<FlameState> flameState = new List<FlameState>();
        /// <summary>
        /// Order matters to DropTheEarboys: indices 0 to 69 are holders, 70 to 79 the earboy heads,
        /// and 80 the trolley.
        /// </summary>
        private readonly List<SceneNode> ebPartNodes = new List<SceneNode>();
        /// <summary>
        /// Mouth nodes of the ten heads; all of them get the same ebtalk height.
        /// </summary>
        private readonly List<SceneNode> ebMouthNodes = new List<SceneNode>();
        /// <summary>
        /// Kevin head copies placed on the earboy heads, shown only while ebswitch is above zero.
        /// </summary>
        private readonly List<SceneNode> kevinHeadCopies = new List<SceneNode>();
        /// <summary>
        /// The kevinScaler node of each party kevin; ShuffleGreetings hangs one greeting on each of
        /// them.
        /// </summary>
        private readonly List<SceneNode> partyKevins = new List<SceneNode>();
        private readonly List<SceneNode> greetList = new List<SceneNode>();
        /// <summary>
        /// The four bouncing kevins, two from each huepfburg node, which all share one height.
        /// </summary>
        private readonly List<SceneNode> bounceKevins = new List<SceneNode>();
        /// <summary>
        /// These three lists are filled together, one entry per party kevin, and Execute writes the
        /// same pins into every entry.
        /// </summary>
        private readonly List<SpasselAnimatorSmootherC2> partyKevinHeadSmoothers = new List<SpasselAnimatorSmootherC2>();
        private readonly List<SpasselAnimatorSmootherC2> partyKevinArmLSmoothers = new List<SpasselAnimatorSmootherC2>();
        private readonly List<SpasselAnimatorSmootherC2> partyKevinArmRSmoothers = new List<SpasselAnimatorSmootherC2>();

        /// <summary>
        /// One flame's flicker: every 0.05 to 0.15 s it picks a new size between 0.7 and 1.3 of
        /// its own, and its scale eases towards that size.
        /// </summary>
        private class FlameState
        {
            /// <summary>
            /// Public so Execute can also set the flame's y rotation after Update.
            /// </summary>
            public readonly SceneNode flameNode;
            private readonly Random rnd;
            /// <summary>
            /// Node scale read at construction; all later scales are this value times the eased
            /// factor.
            /// </summary>
            private readonly double restScale;
            /// <summary>
            /// untilNext starts at 0, so the first Update picks a target at once.
            /// </summary>
            private float target = 1f, current = 1f, untilNext;

            public FlameState(Random rnd, SceneNode flameNode)
            {
                this.rnd = rnd;
                this.flameNode = flameNode;
                restScale = flameNode.scale;
            }

            public void Update(float dt)
            {
                // Counts down with the frame time; one frame longer than the wait still triggers
                // only one new pick.
                untilNext -= dt;
                if (untilNext <= 0f)
                {
                    // A new target in [0.7, 1.3) and a new wait in [0.05, 0.15) seconds.
                    target = 0.7f + (float)rnd.NextDouble() * 0.6f;
                    untilNext = 0.05f + (float)rnd.NextDouble() * 0.1f;
                }
                // Closes part of the gap each call: with dt 0.02 the factor moves 20% of the way,
                // and with dt 0.1 or more it jumps straight to the target.
                current += (target - current) * System.Math.Min(1f, dt * 10f);
                flameNode.scale = restScale * current;
            }
        }

		/// <summary>
		/// Sets toonShading to 1 on every ObjectNode in the subtree, the given node included.
		/// </summary>
		private void enableToonShading(SceneNode node) {
			if (node is ObjectNode) ((ObjectNode)node).toonShading = 1.0f;
			foreach (var child in node.children) {
				enableToonShading (child.Value);
			}
		}

		/// <summary>
		/// Returns min below the range and max above it; for example, Clamp(40, 0, 31) gives 31 and
		/// Clamp(-1, 0, 31) gives 0.
		/// </summary>
		private int Clamp(int val, int min, int max) {
			if (val.CompareTo(min) < 0) return min;
			else if (val.CompareTo(max) > 0) return max;
			return val;
		}

		/// <summary>
		/// Shows the first count entries of ebPartNodes and hides the rest. Because it runs every
		/// frame, the shown parts keep falling towards y 0 while the hidden ones wait at 500. Count
		/// is expected to be zero or more, since the second loop starts its index at count. For
		/// example, ebdrop 75 shows all 70 holders and the first five heads.
		/// </summary>
		private void DropTheEarboys(int count) {
			for (int i = 0; i < System.Math.Min (count, ebPartNodes.Count); i++) {
				ebPartNodes [i].enabled = true;
				// Halves the height on each call, so a part shown after waiting at 500 appears at
				// 250, then 125, then 62.5 and so on.
				ebPartNodes [i].pos.y = ebPartNodes [i].pos.y * 0.5f;
			}
			for (int i = count; i < ebPartNodes.Count; i++) {
				ebPartNodes [i].enabled = false;
				// Parks hidden parts at 500, so a part that is shown again restarts its fall from
				// there.
				ebPartNodes [i].pos.y = 500f;
			}
		}

		/// <summary>
		/// Writes the same value to every mouth's y position, replacing the position it had.
		/// </summary>
		private void TalkTheEarboys(float val) { foreach (var mouth in ebMouthNodes) mouth.pos.y = val; }

		/// <summary>
		/// Adds a fresh animator to every node in the subtree whose name starts with one of the
		/// listed prefixes; Initialize calls this on mcpelvis's children, not on mcpelvis.
		/// </summary>
		private void SpasselThePelvis(SceneNode node) {
			if (node.name.StartsWith ("arm") || node.name.StartsWith ("palm") || node.name.StartsWith ("thumb") || node.name.StartsWith ("finger") || node.name.StartsWith ("eye") || node.name.StartsWith ("pelvis"))
				node.AddAnimator (Jco.NewAnimatorSpassel (0f, 0f, 0f, 0.1f, 0.1f, 0.1f, 0.0f, 0.25f, 0.2f, 0.95f), false);
			foreach (var child in node.children) SpasselThePelvis (child.Value);
		}

		/// <summary>
		/// Sets each ObjectNode's ambient to its own colour times factor, across the whole subtree.
		/// </summary>
		private void ForceLuminance(SceneNode node, float factor) {
			if (node is ObjectNode) {
				var on = (ObjectNode)node;
				on.ambient = on.color * factor;
			}
			foreach (var child in node.children) ForceLuminance (child.Value, factor);
		}

		/// <summary>
		/// Returns every greeting to the greetings node and shuffles greetList. The first
		/// greetings, one per party kevin, are then moved onto the party kevins. Any greeting
		/// beyond that count stays under greetings, which Initialize disables.
		/// </summary>
		private void ShuffleGreetings() {
			foreach (var greet in greetList) greet.ChangeParent (greetings);
			int n = greetList.Count;
			// Fisher–Yates shuffle: each step swaps slot n with a random slot in 0..n, so every
			// order is equally likely.
			while (n > 1) {
				n--;
				int k = rnd.Next (n + 1);
				SceneNode value = greetList [k];
				greetList [k] = greetList [n];
				greetList [n] = value;
			}
			int i = 0;
			foreach (var greet in greetList) {
				if (i < partyKevins.Count) {
					// Sets the scale again on each greeting that moves onto a party kevin.
					greet.scale = 100;
					greet.ChangeParent (partyKevins [i]);
				}
				i++;
			}
		}

		/// <summary>
		/// The scene export that wrote this method is missing; it builds, as the export names
		/// them (an object's mesh is its name + "_obj", its texture "_empty_texture"), exactly the
		/// nodes this class reads: 32 cameras, the light and its six positions, terrain,
		/// greetings, party stuff, the pelvis, kevin, the soccer ball, the flames and the 80
		/// falling earboy parts and heads.
		/// </summary>
		private void InitializeNodes() {
			const string TextureName = "_empty_texture";
			// Helpers for building the tree: node makes an empty node, part makes an object whose
			// mesh name is derived from its own name, and kevinScaler builds a named node holding
			// a kevinScaler with five limbs.
			Func<SceneNode, string, SceneNode> node = Jco.NewNull;
			Func<SceneNode, string, ObjectNode> part = (parent, name) => Jco.NewObject (parent, name, name + "_obj", TextureName);
			Func<SceneNode, string, SceneNode> kevinScaler = (parent, name) => {
				var scaler = node (node (parent, name), "kevinScaler");
				foreach (var limb in new[] { "head", "arm_L", "arm_R", "leg_L", "leg_R" }) part (scaler, limb);
				return scaler;
			};

			root = Jco.MakeSceneObject ("Outdoor", RootShaderName, true);
			cameras = new SceneNode[32];
			// Camera i is named "cam" + (i + 1), which matches the cam1..cam32 fields assigned
			// below.
			for (int i = 0; i < cameras.Length; i++) cameras [i] = Jco.NewCamera (root, "cam" + (i + 1));
			cam1 = cameras [0]; cam2 = cameras [1]; cam3 = cameras [2]; cam4 = cameras [3]; cam5 = cameras [4]; cam6 = cameras [5]; cam7 = cameras [6]; cam8 = cameras [7];
			cam9 = cameras [8]; cam10 = cameras [9]; cam11 = cameras [10]; cam12 = cameras [11]; cam13 = cameras [12]; cam14 = cameras [13]; cam15 = cameras [14]; cam16 = cameras [15];
			cam17 = cameras [16]; cam18 = cameras [17]; cam19 = cameras [18]; cam20 = cameras [19]; cam21 = cameras [20]; cam22 = cameras [21]; cam23 = cameras [22]; cam24 = cameras [23];
			cam25 = cameras [24]; cam26 = cameras [25]; cam27 = cameras [26]; cam28 = cameras [27]; cam29 = cameras [28]; cam30 = cameras [29]; cam31 = cameras [30]; cam32 = cameras [31];
			thelight = Jco.NewPointlight (root, "light");
			lightpos1 = node (root, "lightpos1"); lightpos2 = node (root, "lightpos2"); lightpos3 = node (root, "lightpos3");
			lightpos4 = node (root, "lightpos4"); lightpos5 = node (root, "lightpos5"); lightpos6 = node (root, "lightpos6");

			terrain = node (root, "terrain");
			part (terrain, "meteorik");
			part (terrain, "crater");
			greetings = node (root, "greetings");
			for (int i = 1; i <= 3; i++) part (greetings, "greet" + i);
			khead_repl = part (root, "khead_repl");

			partystuff = node (root, "partystuff");
			part (node (partystuff, "bigscreen"), "bigscreenplane");
			var cloner = node (node (partystuff, "partykevins"), "partykevincloner");
			// Builds two party kevins; their count sets how many greetings ShuffleGreetings hangs
			// on party kevins.
			for (int i = 1; i <= 2; i++) kevinScaler (cloner, "partykevin" + i);
			var castle = node (partystuff, "huepfburg1");
			part (castle, "bouncekevin1");
			part (castle, "bouncekevin2");
			castle = node (partystuff, "huepfburg2");
			part (castle, "bouncekevin3");
			part (castle, "bouncekevin4");
			nosegirl = node (partystuff, "nosegirl");
			var girlHead = part (part (nosegirl, "geo_nosegirl_neck"), "geo_nosegirl_head");
			foreach (var piece in new[] { "geo_nosegirl_hair_side", "geo_nosegirl_hair_back", "geo_nosegirl_mouth", "geo_nosegirl_nose" }) part (girlHead, piece);
			part (nosegirl, "geo_nosegirl_arm_l_001");
			part (nosegirl, "geo_nosegirl_arm_r_001");

			mcpelvis = node (root, "mcpelvis");
			// kevinScaler returns the inner node, so kevin_0 is taken from its parent.
			kevin = kevinScaler (root, "kevin_0");
			kevin_0 = kevin.parent;
			var teeth = node (kevin.children ["head"], "teeth");
			for (int i = 1; i <= 13; i++) part (teeth, "tooth_" + i);
			part (kevin.children ["head"], "eye_L");
			part (kevin.children ["head"], "eye_R");
			part (kevin, "parachute");
			soccer = node (root, "soccer");
			part (soccer, "khead_ball");

			flamescloner = node (root, "flamescloner");
			for (int i = 1; i <= 3; i++) part (flamescloner, "flame" + i);
			// The parts and the heads together are the 80 entries before which the trolley goes.
			clonerParts = node (root, "clonerParts");
			for (int i = 1; i <= 70; i++) part (clonerParts, "holder" + i);
			part (clonerParts, "holder30trolley");
			clonerHead = node (root, "clonerHead");
			// Each of the ten heads is a chain of three nodes: an earboybroken group, its head
			// group, and the mouth inside that.
			for (int i = 1; i <= 10; i++) part (part (node (clonerHead, "earboybroken" + i), "grp_earboybroken_head"), "geo_earboybroken_a_mouth");
		}

		public void Initialize() {
			Jco.Resources = platform.resources;  // Initialize Resources to our copy so we can access it from our static methods.
			// Nodes must exist before the lookups below, which index children by name and would
			// fail on an absent key.
			InitializeNodes ();

			thelight = (LightNode)root.FindChildByName ("light");

			(partystuff.children ["bigscreen"].children ["bigscreenplane"] as ObjectNode).model.setParamIfExists (Model.Param.enable_image_overlay, 2.0f);

			foreach (var child in flamescloner.children) flameState.Add (new FlameState (rnd, child.Value));

			// Adds the holders in the order the children enumerate, leaving out the trolley, which
			// is inserted later at a fixed index.
			foreach (var child in clonerParts.children) if (child.Value.name != "holder30trolley") ebPartNodes.Add (child.Value);

			foreach (var child in clonerHead.children) {
				ebPartNodes.Add (child.Value);
				ebMouthNodes.Add (child.Value.children ["grp_earboybroken_head"].children ["geo_earboybroken_a_mouth"]);
				// Places a copy of khead_repl, named "kevin", on each earboy head, scaled to 0.9
				// and toon shaded.
				var khead = khead_repl.GetParticleCopy (child.Value.children ["grp_earboybroken_head"], "kevin");
				khead.scale = 0.9f;
				kevinHeadCopies.Add (khead);
				khead.enabled = true;
				enableToonShading (khead);
			}
			// After 70 holders and 10 heads the list holds 80 entries, so index 80 places the
			// trolley last; with fewer entries this Insert would throw.
			ebPartNodes.Insert (80, clonerParts.children ["holder30trolley"]);


			// Clamp wrap and nearest filtering are set once here on the three environment cubemaps
			// that RenderSceneTo fetches by the same names.
			var texCubeDay = Jco.Resources.GetTexture ("cubemap_midday");
			texCubeDay.setWrap (WrapMode.Clamp, WrapMode.Clamp);
			texCubeDay.setInterpolation (InterpolationMode.Nearest, InterpolationMode.Nearest);

			var texCubeApoc = Jco.Resources.GetTexture ("cubemap_apocalypse");
			texCubeApoc.setWrap (WrapMode.Clamp, WrapMode.Clamp);
			texCubeApoc.setInterpolation (InterpolationMode.Nearest, InterpolationMode.Nearest);

			var texCubeNight = Jco.Resources.GetTexture ("cubemap_night");
			texCubeNight.setWrap (WrapMode.Clamp, WrapMode.Clamp);
			texCubeNight.setInterpolation (InterpolationMode.Nearest, InterpolationMode.Nearest);

			camSpassel = Jco.NewAnimatorSpasselC2 (1f, 1f, 0.0f, 0.005f, 0.005f, 0.005f, 0.0f, 0.1f, 0.1f, 0.9f, 0.9f);
			foreach (var cam in cameras) cam.AddAnimator (camSpassel, false);

			pelvisPoseAnim = (PoseMorphAnimator)Jco.NewAnimatorPosemorph ("admire1", 0.9f);
			mcpelvis.AddAnimator (pelvisPoseAnim, true);

			// Resolves to the same kevinScaler node that InitializeNodes returned.
			kevin = kevin_0.children ["kevinScaler"];
			// The head carries two animators plus a smoother, and Execute writes the khead pins
			// into that smoother.
			SpasselAnimator headAnim1 = Jco.NewAnimatorSpassel (10f, 10f, 10f, 0f, 0f, 0f, 0.0f, 1f, 0.25f, 0.95f);
			SpasselAnimator headAnim2 = Jco.NewAnimatorSpassel (00f, 00f, 10f, 0.1f, 0.1f, 0.1f, 0.0f, 0.50f, 0.25f, 0.95f);
			kevin.children ["head"].AddAnimator (headAnim1, false);
			kevin.children ["head"].AddAnimator (headAnim2, false);
			kevinHeadSmoother = Jco.NewAnimatorSmootherC2 (0.25f, 0.8f);
			kevin.children ["head"].AddAnimator (kevinHeadSmoother, false);

			kevinArmLSmoother = Jco.NewAnimatorSmootherC2 (0.250f, 0.8f);
			kevin.children ["arm_L"].AddAnimator (kevinArmLSmoother, false);
			kevinArmRSmoother = Jco.NewAnimatorSmootherC2 (0.250f, 0.8f);
			kevin.children ["arm_R"].AddAnimator (kevinArmRSmoother, false);

			kevinLegSmoother = Jco.NewAnimatorSmootherC2 (0.250f, 0.8f);
			kevin.children ["leg_L"].AddAnimator (kevinLegSmoother, false);

			SpasselAnimatorC2 kevinBodyAnim = Jco.NewAnimatorSpasselC2 (0f, 0f, 0.0f, 0.05f, 0f, 0.05f, 0f, 0.1f, 0.1f, 0.9f, 0.0f);
			kevin.AddAnimator (kevinBodyAnim, false);

			SpasselAnimator bodyAnim1 = Jco.NewAnimatorSpassel (00f, 00f, 0.0f, 0.50f, 0f, 0f, 0.0f, 1.5f, 0.25f, 0.90f);
			kevin.children ["arm_L"].AddAnimator (bodyAnim1, false);
			SpasselAnimator bodyAnim2 = Jco.NewAnimatorSpassel (00f, 00f, 0.0f, 0.50f, 0f, 0f, 0.0f, 1.5f, 0.25f, 0.90f);
			kevin.children ["arm_R"].AddAnimator (bodyAnim2, false);
			SpasselAnimator bodyAnim3 = Jco.NewAnimatorSpassel (00f, 00f, 0.0f, 0.10f, 0f, 0f, 0.0f, 0.125f, 0.1f, 0.90f);
			kevin.children ["leg_L"].AddAnimator (bodyAnim3, false);
			SpasselAnimator bodyAnim4 = Jco.NewAnimatorSpassel (00f, 00f, 0.0f, 0.10f, 0f, 0f, 0.0f, 0.125f, 0.1f, 0.90f);
			kevin.children ["leg_R"].AddAnimator (bodyAnim4, false);

			// Each party kevin gets its own animator instances. Its smoothers go into the three
			// parallel lists, and Execute feeds them all from the shared pk pins.
			foreach (var child in partystuff.children["partykevins"].children["partykevincloner"].children) {
				var khead = child.Value.children ["kevinScaler"];
				SpasselAnimator _headAnim1 = Jco.NewAnimatorSpassel (10f, 10f, 10f, 00f, 0f, 0f, 0.0f, 1f, 0.25f, 0.95f);
				SpasselAnimator _headAnim2 = Jco.NewAnimatorSpassel (00f, 00f, 10f, 0.1f, 0.1f, 0.1f, 0.0f, 0.50f, 0.25f, 0.95f);
				khead.children ["head"].AddAnimator (_headAnim1, false);
				khead.children ["head"].AddAnimator (_headAnim2, false);

				var _headSmoother = Jco.NewAnimatorSmootherC2 (0.25f, 0.8f);
				khead.children ["head"].AddAnimator (_headSmoother, false);
				partyKevinHeadSmoothers.Add (_headSmoother);

				var _armLSmoother = Jco.NewAnimatorSmootherC2 (0.250f, 0.8f);
				khead.children ["arm_L"].AddAnimator (_armLSmoother, false);
				partyKevinArmLSmoothers.Add (_armLSmoother);

				var _armRSmoother = Jco.NewAnimatorSmootherC2 (0.250f, 0.8f);
				khead.children ["arm_R"].AddAnimator (_armRSmoother, false);
				partyKevinArmRSmoothers.Add (_armRSmoother);

				SpasselAnimatorC2 kevinBodyAnim_ = Jco.NewAnimatorSpasselC2 (0f, 0f, 0.0f, 0.05f, 0f, 0.05f, 0f, 0.1f, 0.1f, 0.9f, 0.0f);
				khead.AddAnimator (kevinBodyAnim_, false);

				SpasselAnimator __bodyAnim1 = Jco.NewAnimatorSpassel (00f, 00f, 0.0f, 0.50f, 0f, 0f, 0.0f, 1.25f, 0.5f, 0.90f);
				khead.children ["arm_L"].AddAnimator (__bodyAnim1, false);
				SpasselAnimator __bodyAnim2 = Jco.NewAnimatorSpassel (00f, 00f, 0.0f, 0.50f, 0f, 0f, 0.0f, 1.25f, 0.5f, 0.90f);
				khead.children ["arm_R"].AddAnimator (__bodyAnim2, false);
				SpasselAnimator __bodyAnim3 = Jco.NewAnimatorSpassel (00f, 00f, 0.0f, 0.10f, 0f, 0f, 0.0f, 0.125f, 0.1f, 0.90f);
				khead.children ["leg_L"].AddAnimator (__bodyAnim3, false);
				SpasselAnimator __bodyAnim4 = Jco.NewAnimatorSpassel (00f, 00f, 0.0f, 0.10f, 0f, 0f, 0.0f, 0.125f, 0.1f, 0.90f);
				khead.children ["leg_R"].AddAnimator (__bodyAnim4, false);

				partyKevins.Add (khead);
			}

			// Hides the greetings parent, so any greeting left under it stays out of view.
			greetings.enabled = false;
			foreach (var greet in greetings.children) {
				greetList.Add (greet.Value);
				// Each greeting gets scale 100, z 5 and a black colour before the first shuffle.
				greet.Value.scale = 100;
				greet.Value.pos.z = 5;
				(greet.Value as ObjectNode).color = vec4.make (0f, 0f, 0f, 1f);
			}
			ShuffleGreetings ();

			enableToonShading (kevin);
			enableToonShading (soccer.children ["khead_ball"]);
			enableToonShading (partystuff.children ["partykevins"]);
			enableToonShading (partystuff.children ["huepfburg1"]);
			enableToonShading (partystuff.children ["huepfburg2"]);

			bounceKevins.Add (partystuff.children ["huepfburg1"].children ["bouncekevin1"]);
			bounceKevins.Add (partystuff.children ["huepfburg1"].children ["bouncekevin2"]);
			bounceKevins.Add (partystuff.children ["huepfburg2"].children ["bouncekevin3"]);
			bounceKevins.Add (partystuff.children ["huepfburg2"].children ["bouncekevin4"]);

			// Reads nosegirl again from the partystuff tree, so the girl nodes below are found by
			// name under it.
			nosegirl = partystuff.FindChildByName ("nosegirl");
			nosegirl.FindChildByName ("geo_nosegirl_neck").AddAnimator (Jco.NewAnimatorSpassel (0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.05f, 0f, 0.25f, 0.2f, 0.95f), false);
			nosegirl.FindChildByName ("geo_nosegirl_head").AddAnimator (Jco.NewAnimatorSpassel (0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.05f, 0f, 0.25f, 0.2f, 0.95f), true);
			nosegirl.FindChildByName ("geo_nosegirl_hair_side").AddAnimator (Jco.NewAnimatorSpassel (0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.4f, 0f, 0.25f, 0.2f, 0.95f), false);
			nosegirl.FindChildByName ("geo_nosegirl_hair_back").AddAnimator (Jco.NewAnimatorSpassel (0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.4f, 0f, 0.25f, 0.2f, 0.95f), false);
			nosegirl.FindChildByName ("geo_nosegirl_arm_l_001").AddAnimator (Jco.NewAnimatorSpassel (0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.1f, 0f, 0.25f, 0.2f, 0.95f), true);
			nosegirl.FindChildByName ("geo_nosegirl_arm_r_001").AddAnimator (Jco.NewAnimatorSpassel (0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.1f, 0f, 0.25f, 0.2f, 0.95f), true);
			girlLeftArmAnimator = new DelayedApplyAnimator (0.75f, 0f, 0f);
			girlRightArmAnimator = new DelayedApplyAnimator (0.75f, 0f, 0f);
			girlMouthAnimator = new DelayedApplyAnimator (0.75f, 0f, 0f);
			nosegirl.FindChildByName ("geo_nosegirl_arm_l_001").AddAnimator (girlLeftArmAnimator, true);
			nosegirl.FindChildByName ("geo_nosegirl_arm_r_001").AddAnimator (girlRightArmAnimator, true);
			nosegirl.FindChildByName ("geo_nosegirl_mouth").AddAnimator (girlMouthAnimator, false);
			// The nose reuses the mouth's animator instance, so girltalk moves both together.
			nosegirl.FindChildByName ("geo_nosegirl_nose").AddAnimator (girlMouthAnimator, false);

			// Sets every girl part's ambient to half its colour.
			ForceLuminance (nosegirl, 0.5f);

			foreach (var child in mcpelvis.children) SpasselThePelvis (child.Value);
		}

		/// <summary>
		/// Returns without rendering and without touching lastTime when no input framebuffer is
		/// set, so the next rendered frame's step covers the skipped time as well.
		/// </summary>
		public void Execute(double time) {
			MultisampleFramebuffer inFbo = inputs.Get<MultisampleFramebuffer> ("fbo");
			if (inFbo == null) {
				return;
			}
			if (cameras.Length == 0) {
				return;
			}

			// Abs keeps the step from going negative if the clock reading goes backwards.
			double elapsed = System.Math.Abs(platform.ElapsedSeconds - lastTime);
			lastTime = platform.ElapsedSeconds;

			// The clamped camera is both steered by the pins and used for rendering, which keeps
			// out-of-range "cam" values from indexing outside the array.
			int syncCam = Clamp(inputs.Get<int> ("cam"), 0, cameras.Length-1);
			cameras [syncCam].pos.x = inputs.Get<float> ("camx");
			cameras [syncCam].pos.y = inputs.Get<float> ("camy");
			cameras [syncCam].pos.z = inputs.Get<float> ("camz");
			cameras [syncCam].rot.x = inputs.Get<float> ("camrotx");
			cameras [syncCam].rot.y = inputs.Get<float> ("camroty");
			cameras [syncCam].rot.z = inputs.Get<float> ("camrotz");

			// Each case sets visibility and light for one scene state; any other value leaves the
			// previous frame's settings in place.
			switch (inputs.Get<int> ("switch")) {
			case 0:
				terrain.enabled = true;
				terrain.children ["meteorik"].enabled = true;
				terrain.children ["crater"].enabled = false;
				mcpelvis.enabled = true;
				partystuff.enabled = false;
				flamescloner.enabled = false;
				kevin.enabled = false;
				soccer.enabled = false;
				thelight.color = vec4.make (1f, 1f, 1f, 1f);
				clonerHead.enabled = false;
				clonerParts.enabled = false;
				break;
			case 1:
				terrain.enabled = true;
				terrain.children ["meteorik"].enabled = false;
				terrain.children ["crater"].enabled = true;
				mcpelvis.enabled = false;
				partystuff.enabled = false;
				flamescloner.enabled = true;
				clonerHead.enabled = true;
				clonerParts.enabled = true;
				kevin.enabled = true;
				soccer.enabled = false;
				thelight.color = vec4.make (1f, 0.5f, 0.35f, 1f);
				thelight.lin_falloff = 0f;
				thelight.quad_falloff = 0f;
				foreach (var state in flameState) {
					state.Update ((float)elapsed);
					// Flames face y 1.5 only while the fourth camera (index 3) is active.
					state.flameNode.rot.y = syncCam == 3 ? 1.5f : 0f;
				}
				break;
			case 2:
				terrain.enabled = true;
				terrain.children ["meteorik"].enabled = false;
				terrain.children ["crater"].enabled = true;
				mcpelvis.enabled = false;
				partystuff.enabled = true;
				flamescloner.enabled = true;
				clonerHead.enabled = false;
				clonerParts.enabled = false;
				soccer.enabled = false;
				kevin.enabled = false;
				thelight.color = vec4.make (1f, 1f, 1f, 1f);
				thelight.lin_falloff = 0.00007f;
				thelight.quad_falloff = 0;
				foreach (var state in flameState) {
					state.Update ((float)elapsed);
					state.flameNode.rot.y = syncCam == 3 ? 1.5f : 0f;
				}
				break;
			case 3:
				terrain.enabled = true;
				terrain.children ["meteorik"].enabled = false;
				terrain.children ["crater"].enabled = false;
				mcpelvis.enabled = false;
				partystuff.enabled = false;
				flamescloner.enabled = false;
				kevin.enabled = true;
				soccer.enabled = false;
				thelight.color = vec4.make (1f, 1f, 1f, 1f);
				clonerHead.enabled = false;
				clonerParts.enabled = false;
				thelight.lin_falloff = 0f;
				thelight.quad_falloff = 0f;
				break;
			case 4:
				terrain.enabled = false;
				terrain.children ["meteorik"].enabled = true;
				terrain.children ["crater"].enabled = false;
				mcpelvis.enabled = false;
				partystuff.enabled = false;
				flamescloner.enabled = false;
				kevin.enabled = true;
				soccer.enabled = true;
				thelight.color = vec4.make (1f, 1f, 1f, 1f);
				clonerHead.enabled = false;
				clonerParts.enabled = false;
				thelight.lin_falloff = 0f;
				thelight.quad_falloff = 0f;
				break;
			}
			// Resets the global ambient every frame, whatever the switch case.
			root.rendercontext.globalAmbient = 0.01f;
			// Copies a marker node's matrix onto the light; values outside 0 to 5 keep the last
			// position.
			switch (inputs.Get<int> ("light")) {
			case 0:
				thelight.amatrix = lightpos1.amatrix;
				break;
			case 1:
				thelight.amatrix = lightpos2.amatrix;
				break;
			case 2:
				thelight.amatrix = lightpos3.amatrix;
				break;
			case 3:
				thelight.amatrix = lightpos4.amatrix;
				break;
			case 4:
				thelight.amatrix = lightpos5.amatrix;
				break;
			case 5:
				thelight.amatrix = lightpos6.amatrix;
				break;
			}

			// The height follows a parabola over kbounce modulo 2: kbounce 0 gives 0, kbounce 0.5
			// gives 37.5 and kbounce 1 gives 50. Because C# % keeps the sign, a negative kbounce
			// such as -0.5 gives -62.5.
			foreach (var bounceKevin in bounceKevins)
				bounceKevin.pos.y = ((1.0f - (float)System.Math.Pow ((inputs.Get<float> ("kbounce") % 2.0) - 1.0, 2.0))) * 50.0f;

			// Reshuffles only when kgreet changes value, in either direction.
			if (inputs.Get<int> ("kgreet") != curGreetShuffle) {
				ShuffleGreetings ();
				curGreetShuffle = inputs.Get<int> ("kgreet");
			}

			foreach (var node in kevinHeadCopies) node.enabled = inputs.Get<int> ("ebswitch") > 0;

			// For example, pelpose 2 selects pose "admire2".
			pelvisPoseAnim.SetPose ("admire" + inputs.Get<int> ("pelpose"), 0.92f);

			// Called every frame, which keeps the shown parts halving their height each frame.
			DropTheEarboys (inputs.Get<int> ("ebdrop"));
			TalkTheEarboys (inputs.Get<float> ("ebtalk"));

			// Picks one of the 13 teeth at random each frame and gives it a small random tilt and
			// a scale of 1 plus kteeth; the other teeth keep their last values.
			int tnum = rnd.Next (13) + 1;
			float rx = (float)Math.Random () - 0.5f;
			float ry = (float)Math.Random () - 0.5f;
			float rz = (float)Math.Random () - 0.5f;

			kevin.children ["head"].children ["teeth"].children ["tooth_" + tnum].rot.x = rx * 0.1f;
			kevin.children ["head"].children ["teeth"].children ["tooth_" + tnum].rot.y = ry * 0.1f;
			kevin.children ["head"].children ["teeth"].children ["tooth_" + tnum].rot.z = rz * 0.1f;
			kevin.children ["head"].children ["teeth"].children ["tooth_" + tnum].scale = (1.0f + inputs.Get<float> ("kteeth"));

			kevinHeadSmoother.trx = inputs.Get<float> ("khead_rx");
			kevinHeadSmoother.try_ = inputs.Get<float> ("khead_ry");
			kevinHeadSmoother.trz = inputs.Get<float> ("khead_rz");

			// Multiplying by π/180 turns the eye pins from degrees into radians.
			kevin.children ["head"].children ["eye_L"].rot.y = inputs.Get<float> ("keyes_y") * 0.017453292f;
			kevin.children ["head"].children ["eye_R"].rot.y = inputs.Get<float> ("keyes_y") * 0.017453292f;
			kevin.children ["head"].children ["eye_L"].rot.x = inputs.Get<float> ("keyes_x") * 0.017453292f;
			kevin.children ["head"].children ["eye_R"].rot.x = inputs.Get<float> ("keyes_x") * 0.017453292f;

			foreach (var _headSmoother in partyKevinHeadSmoothers) {
				_headSmoother.trx = inputs.Get<float> ("pkhead_rx");
				_headSmoother.try_ = inputs.Get<float> ("pkhead_ry");
				_headSmoother.trz = inputs.Get<float> ("pkhead_rz");
				_headSmoother.tsc = inputs.Get<float> ("pkhead_s");
			}
			foreach (var _armLSmoother in partyKevinArmLSmoothers) _armLSmoother.trx = inputs.Get<float> ("pkarms_rx");
			// The right arm gets the negated pkarms_rx, so the two arms mirror each other.
			foreach (var _armRSmoother in partyKevinArmRSmoothers) _armRSmoother.trx = inputs.Get<float> ("pkarms_rx") * -1f;

			kevinArmLSmoother.trz = inputs.Get<float> ("karml_ry");
			kevinArmLSmoother.trx = inputs.Get<float> ("karml_rx");
			kevinArmRSmoother.trz = inputs.Get<float> ("karmr_ry");
			kevinArmRSmoother.trx = inputs.Get<float> ("karmr_rx");
			kevinLegSmoother.trz = inputs.Get<float> ("kleg_r");
			// A positive kland lifts kevin to that height and puts the parachute at 0. Zero or
			// less leaves kevin on the ground and raises the parachute by the negated value, so
			// kland -3 puts the parachute at y 3.
			var landing = inputs.Get<float> ("kland");
			if (landing > 0.0f) {
				kevin.pos.y = landing;
				kevin.children ["parachute"].pos.y = 0;
			} else {
				kevin.pos.y = 0;
				kevin.children ["parachute"].pos.y = -1*landing;
			}

			// The girl is enabled only while the last camera (index 31, cam32) is active.
			nosegirl.enabled = (syncCam == 31);

			float girlarml = inputs.Get<float> ("girlarml");
			float girlarmr = inputs.Get<float> ("girlarmr");
			float girltalk = inputs.Get<float> ("girltalk");
			// The animators are triggered every frame with the current pin values.
			girlLeftArmAnimator.Trigger (0f, 0f, 0f, 0f, 0f, girlarml);
			girlRightArmAnimator.Trigger (0f, 0f, 0f, 0f, 0f, girlarmr);
			girlMouthAnimator.Trigger (0.0f, girltalk, 0.0f, 0f, 0f, 0f);

			// Puts the fboucfeatures colour texture on the big screen only when that pin is set,
			// so otherwise the screen keeps its last texture.
			if (inputs.Get<Framebuffer> ("fboucfeatures") != null) (partystuff.children["bigscreen"].children["bigscreenplane"] as ObjectNode).model.setTextureIfExists (0, inputs.Get<Framebuffer> ("fboucfeatures").colorTexture);


			// Render scene.
			root.rendercontext.frame_index += 1;
			// Runs after every pin has been applied, so this frame's update sees the new values.
			root.Update (elapsed);
			root.SetCamera (cameras [syncCam]);
			RenderSceneTo (inFbo);

			// Output FBO.
			Framebuffer outFbo = GetOutputFramebuffer(inFbo);

			// Resolves the multisample image into the single-sample output framebuffer that
			// downstream consumers read.
			inFbo.blit (outFbo);
			outputs["fbo"] = outFbo;
		}

		/// <summary>
		/// Binds the input framebuffer and sets the aspect ratio. It then clears and sets
		/// environment and projection by "switch", renders the tree and unbinds.
		/// </summary>
		private void RenderSceneTo(MultisampleFramebuffer inFbo) {
			inFbo.bind ();
			if (inFbo.height > 0 && inFbo.width > 0)
				aspectRatio = ((float)inFbo.width / (float)inFbo.height);


			Texture cubemap_day = Jco.Resources.GetTexture ("cubemap_midday");

			// Cases 0 and 3 use the midday cubemap, case 1 the apocalypse one and case 2 the night
			// one. Case 4 clears to a fixed colour with no environment and uses near 15 and far
			// 50000.
			switch (inputs.Get<int> ("switch")) {
			case 0:
				inFbo.clear (0.0f, 0.0f, 0.0f, 1.0f);
				root.RenderEnvironment (cubemap_day);
				root.SetProjectionMatrix (mat4.perspective (inputs.Get<float> ("camfov"), aspectRatio, 10f, 20000f));
				break;
			case 1:
				inFbo.clear (0.0f, 0.0f, 0.0f, 1.0f);
				Texture cubemap_apocalypse = Jco.Resources.GetTexture ("cubemap_apocalypse");
				root.RenderEnvironment (cubemap_apocalypse);
				root.SetProjectionMatrix (mat4.perspective (inputs.Get<float> ("camfov"), aspectRatio, 10f, 20000f));
				break;
			case 2:
				inFbo.clear (0.0f, 0.0f, 0.0f, 1.0f);
				Texture cubemap_night = Jco.Resources.GetTexture ("cubemap_night");
				root.RenderEnvironment (cubemap_night);
				root.SetProjectionMatrix (mat4.perspective (inputs.Get<float> ("camfov"), aspectRatio, 10f, 20000f));
				break;
			case 3:
				inFbo.clear (0.0f, 0.0f, 0.0f, 1.0f);
				root.RenderEnvironment (cubemap_day);
				root.SetProjectionMatrix (mat4.perspective (inputs.Get<float> ("camfov"), aspectRatio, 10f, 20000f));
				break;
			case 4:
				inFbo.clear(0.32f, 0.6f, 0.70f, 1f);
				root.SetProjectionMatrix (mat4.perspective (inputs.Get<float> ("camfov"), aspectRatio, 15f, 50000f));
				break;
			default:
				// Any other switch value clears to white and leaves the previous projection in
				// place.
				inFbo.clear(ClearColor);
				break;
			}

			root.Render ();
			inFbo.unbind ();
		}

		/// <summary>
		/// Gets the output framebuffer from the session under a fixed key. If none is stored, it
		/// makes one the size of the input. The check reports true when either dimension differs
		/// from the input, and the cleanup callback discards a non-null framebuffer.
		/// </summary>
		private Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo) {
			const String FBO_KEY = "Outdoor_out_fbo";

			return session.GetOrCreate(FBO_KEY,
				() => { 
					Framebuffer fbo = new Framebuffer();
					fbo.initialize(inFbo.width, inFbo.height, true, true);
					return fbo;
				},
				(Framebuffer fbo) => {
					return fbo.width != inFbo.width || fbo.height != inFbo.height;
				},
				(Framebuffer fbo) => {
					if (fbo != null) {
						fbo.discard();
					}
				});
		}

		/// <summary>
		/// Frees the output framebuffer under the same key that GetOutputFramebuffer uses.
		/// </summary>
		public void Shutdown() {
			session.Remove ("Outdoor_out_fbo");
		}
    }
}
