using System;
using Syvidor.Demo;
using System.Collections.Generic;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Support;
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor.Daltavia.Stubble;
using OpenGL;

namespace Syvidor.Demo
{
	public partial class Outdoor
	{
		private void enableToonShading(SceneNode node) {
			if (node is ObjectNode) ((ObjectNode)node).toonShading = 1.0f;
			foreach (var child in node.children) {
				enableToonShading (child.Value);
			}
		}

		private int Clamp(int val, int min, int max) {
			if (val.CompareTo(min) < 0) return min;
			else if (val.CompareTo(max) > 0) return max;
			return val;
		}

		private void DropTheEarboys(int count) {
			for (int i = 0; i < System.Math.Min (count, ebPartNodes.Count); i++) {
				ebPartNodes [i].enabled = true;
				// Halving every frame makes a shown part fall toward y 0. From the parked height
				// of 500 it goes 250, 125, 62.5, and is under 1 after 9 frames.
				ebPartNodes [i].pos.y = ebPartNodes [i].pos.y * 0.5f;
			}
			// Count must not be negative: this loop starts at count and would index below zero.
			// Parts past count are hidden and parked at y 500.
			for (int i = count; i < ebPartNodes.Count; i++) {
				ebPartNodes [i].enabled = false;
				ebPartNodes [i].pos.y = 500f;
			}
		}

		private void TalkTheEarboys(float val) { foreach (var mouth in ebMouthNodes) mouth.pos.y = val; }

		private void SpasselThePelvis(SceneNode node) {
			// Matches by name prefix, so "arm_L" and "armature" both get an animator.
			if (node.name.StartsWith ("arm") || node.name.StartsWith ("palm") || node.name.StartsWith ("thumb") || node.name.StartsWith ("finger") || node.name.StartsWith ("eye") || node.name.StartsWith ("pelvis"))
				node.AddAnimator (Jco.NewAnimatorSpassel (0f, 0f, 0f, 0.1f, 0.1f, 0.1f, 0.0f, 0.25f, 0.2f, 0.95f), false);
			foreach (var child in node.children) SpasselThePelvis (child.Value);
		}

		private void ForceLuminance(SceneNode node, float factor) {
			if (node is ObjectNode) {
				var on = (ObjectNode)node;
				// Ambient is set from the node's own colour; 0.5 gives half the colour as ambient.
				on.ambient = on.color * factor;
			}
			foreach (var child in node.children) ForceLuminance (child.Value, factor);
		}

		private void ShuffleGreetings() {
			// Every greeting first goes back under "greetings". Those not reattached below stay
			// under that disabled node and are hidden.
			foreach (var greet in greetList) greet.ChangeParent (greetings);
			int n = greetList.Count;
			// Fisher-Yates shuffle: each slot n swaps with a random index in 0..n.
			while (n > 1) {
				n--;
				int k = rnd.Next (n + 1);
				SceneNode value = greetList [k];
				greetList [k] = greetList [n];
				greetList [n] = value;
			}
			int i = 0;
			foreach (var greet in greetList) {
				// Only the first partyKevins.Count greetings after shuffling get a party
				// character. Extra greetings and extra characters go unpaired.
				if (i < partyKevins.Count) {
					greet.scale = 100;
					greet.ChangeParent (partyKevins [i]);
				}
				i++;
			}
		}

		public void Initialize() {
			Jco.Resources = platform.resources;  // Initialize Resources to our copy so we can access it from our static methods.
			InitializeNodes ();

			thelight = (LightNode)root.FindChildByName ("light");

			(partystuff.children ["bigscreen"].children ["bigscreenplane"] as ObjectNode).model.setParamIfExists (10, 2.0f);

			// One FlameState per flame node, each updated only in switch cases 1 and 2.
			foreach (var child in flamescloner.children) flameState.Add (new FlameState (rnd, child.Value));

			foreach (var child in clonerParts.children) if (child.Value.name != "holder30trolley") ebPartNodes.Add (child.Value);

			foreach (var child in clonerHead.children) {
				ebPartNodes.Add (child.Value);
				ebMouthNodes.Add (child.Value.children ["grp_earboybroken_head"].children ["geo_earboybroken_a_mouth"]);
				var khead = khead_repl.GetParticleCopy (child.Value.children ["grp_earboybroken_head"], "kevin");
				khead.scale = 0.9f;
				kevinHeadCopies.Add (khead);
				khead.enabled = true;
				enableToonShading (khead);
			}
			// The trolley was skipped above so that it lands at index 80, after the heads. The
			// list must hold at least 80 entries by now or Insert throws. With that slot it shows
			// only once "ebdrop" exceeds 80.
			ebPartNodes.Insert (80, clonerParts.children ["holder30trolley"]);


			// Wrap and filtering are set once here. Frames later fetch the same textures by name.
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

			kevin = kevin_0.children ["kevinScaler"];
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

			// Hidden so greetings not attached to a party character stay invisible.
			greetings.enabled = false;
			foreach (var greet in greetings.children) {
				greetList.Add (greet.Value);
				greet.Value.scale = 100;
				greet.Value.pos.z = 5;
				(greet.Value as ObjectNode).color = vec4.make (0f, 0f, 0f, 1f);
			}
			// Must run after partyKevins is filled. Otherwise no greeting is attached to any party
			// character.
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
			// The nose shares the mouth's animator instance, so one Trigger drives both.
			nosegirl.FindChildByName ("geo_nosegirl_nose").AddAnimator (girlMouthAnimator, false);

			ForceLuminance (nosegirl, 0.5f);

			// Applied to each child subtree, not to mcpelvis itself.
			foreach (var child in mcpelvis.children) SpasselThePelvis (child.Value);
		}

		public void Execute(double time) {
			MultisampleFramebuffer inFbo = inputs.Get<MultisampleFramebuffer> ("fbo");
			if (inFbo == null) {
				return;
			}
			// Needed before Clamp. With no cameras the max is -1, so Clamp returns -1 and
			// cameras[-1] would throw.
			if (cameras.Length == 0) {
				return;
			}

			// Abs keeps elapsed non-negative if the platform clock goes backwards, so animators
			// and flames never get a negative step.
			double elapsed = System.Math.Abs(platform.ElapsedSeconds - lastTime);
			lastTime = platform.ElapsedSeconds;

			// Keeps the timeline camera index within the camera array.
			int syncCam = Clamp(inputs.Get<int> ("cam"), 0, cameras.Length-1);
			cameras [syncCam].pos.x = inputs.Get<float> ("camx");
			cameras [syncCam].pos.y = inputs.Get<float> ("camy");
			cameras [syncCam].pos.z = inputs.Get<float> ("camz");
			cameras [syncCam].rot.x = inputs.Get<float> ("camrotx");
			cameras [syncCam].rot.y = inputs.Get<float> ("camroty");
			cameras [syncCam].rot.z = inputs.Get<float> ("camrotz");

			// A value outside 0..4 changes nothing here, so visibility and light colour stay as
			// the last matching case left them.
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
					// Flames get a 1.5 rad turn about y only while camera 3 is active.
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
			root.rendercontext.globalAmbient = 0.01f;
			// A value outside 0..5 keeps the light at its previous transform.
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

			foreach (var bounceKevin in bounceKevins)
				bounceKevin.pos.y = ((1.0f - (float)System.Math.Pow ((inputs.Get<float> ("kbounce") % 2.0) - 1.0, 2.0))) * 50.0f;

			// Reshuffles only when "kgreet" changes, not on every frame.
			if (inputs.Get<int> ("kgreet") != curGreetShuffle) {
				ShuffleGreetings ();
				curGreetShuffle = inputs.Get<int> ("kgreet");
			}

			foreach (var node in kevinHeadCopies) node.enabled = inputs.Get<int> ("ebswitch") > 0;

			// Pose name is "admire" plus the number, so pelpose 2 selects "admire2".
			pelvisPoseAnim.SetPose ("admire" + inputs.Get<int> ("pelpose"), 0.92f);

			DropTheEarboys (inputs.Get<int> ("ebdrop"));
			TalkTheEarboys (inputs.Get<float> ("ebtalk"));

			// Picks tooth_1 to tooth_13, so all thirteen must exist under "teeth". Only that tooth
			// gets a random turn of up to ±0.05 rad and the "kteeth" scale this frame. Other teeth
			// keep what they last received.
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

			// 0.017453292 is pi/180, turning degree inputs into radians.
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
			// The right arm takes the negated value so both arms move as mirror images.
			foreach (var _armRSmoother in partyKevinArmRSmoothers) _armRSmoother.trx = inputs.Get<float> ("pkarms_rx") * -1f;

			kevinArmLSmoother.trz = inputs.Get<float> ("karml_ry");
			kevinArmLSmoother.trx = inputs.Get<float> ("karml_rx");
			kevinArmRSmoother.trz = inputs.Get<float> ("karmr_ry");
			kevinArmRSmoother.trx = inputs.Get<float> ("karmr_rx");
			kevinLegSmoother.trz = inputs.Get<float> ("kleg_r");
			var landing = inputs.Get<float> ("kland");
			// Positive "kland" raises the character and puts the parachute at 0. Otherwise the
			// character stays at 0 and the parachute rises by -kland, so -30 gives 30.
			if (landing > 0.0f) {
				kevin.pos.y = landing;
				kevin.children ["parachute"].pos.y = 0;
			} else {
				kevin.pos.y = 0;
				kevin.children ["parachute"].pos.y = -1*landing;
			}

			// Because syncCam is clamped, this is only ever true with at least 32 cameras.
			nosegirl.enabled = (syncCam == 31);

			float girlarml = inputs.Get<float> ("girlarml");
			float girlarmr = inputs.Get<float> ("girlarmr");
			float girltalk = inputs.Get<float> ("girltalk");
			girlLeftArmAnimator.Trigger (0f, 0f, 0f, 0f, 0f, girlarml);
			girlRightArmAnimator.Trigger (0f, 0f, 0f, 0f, 0f, girlarmr);
			girlMouthAnimator.Trigger (0.0f, girltalk, 0.0f, 0f, 0f, 0f);

			if (inputs.Get<Framebuffer> ("fboucfeatures") != null) (partystuff.children["bigscreen"].children["bigscreenplane"] as ObjectNode).model.setTextureIfExists (0, inputs.Get<Framebuffer> ("fboucfeatures").colorTexture);


			// Render scene.
			root.rendercontext.frame_index += 1;
			// Animators advance before the camera is set and the scene drawn, so this frame shows
			// the new inputs.
			root.Update (elapsed);
			root.SetCamera (cameras [syncCam]);
			RenderSceneTo (inFbo);

			// Output FBO.
			Framebuffer outFbo = GetOutputFramebuffer(inFbo);

			// Copies the multisampled image into the plain output buffer handed on as "fbo".
			inFbo.blit (outFbo);
			outputs["fbo"] = outFbo;
		}

		private void RenderSceneTo(MultisampleFramebuffer inFbo) {
			inFbo.bind ();
			// A zero-sized buffer keeps the last aspect ratio rather than dividing by zero.
			if (inFbo.height > 0 && inFbo.width > 0)
				aspectRatio = ((float)inFbo.width / (float)inFbo.height);


			Texture cubemap_day = Jco.Resources.GetTexture ("cubemap_midday");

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
				// This case draws no sky, clearing to a flat colour instead. Its near and far
				// planes are 15 and 50000 instead of 10 and 20000.
				inFbo.clear(0.32f, 0.6f, 0.70f, 1f);
				root.SetProjectionMatrix (mat4.perspective (inputs.Get<float> ("camfov"), aspectRatio, 15f, 50000f));
				break;
			// This case renders no environment and sets no projection, so the previous projection
			// stays in use.
			default:
				inFbo.clear(ClearColor);
				break;
			}

			root.Render ();
			inFbo.unbind ();
		}

		private Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo) {
			const String FBO_KEY = "Outdoor_out_fbo";

			// The check makes the session rebuild the output buffer whenever the input size
			// changes, discarding the old one. Shutdown removes this same key.
			return session.GetOrCreate(FBO_KEY,
				() => { 
					Framebuffer fbo = new Framebuffer();
					fbo.initialize(inFbo.width, inFbo.height, true, true);
					return fbo;
				},
				(Framebuffer fbo) => {
					return fbo.width == inFbo.width && fbo.height == inFbo.height;
				},
				(Framebuffer fbo) => {
					if (fbo != null) {
						fbo.discard();
					}
				});
		}

		public void Shutdown() {
			session.Remove ("Outdoor_out_fbo");
		}
	}
}
