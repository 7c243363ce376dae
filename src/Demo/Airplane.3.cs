using System;
using System.Collections.Generic;
using OpenGL;
using Syvidor.Daltavia.Stubble.Audio;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Media;
using Syvidor.Daltavia.Stubble;
using System.Linq;
using Platform.Windows;

namespace Syvidor.Demo
{
    public partial class Airplane
    {


        public Pins inputs = new Pins {
            { "fbo", new Pin<MultisampleFramebuffer>(null) },
			{ "fboentertainment", new Pin<Framebuffer>(null) },
			{ "fbocomputer", new Pin<Framebuffer>(null) },
			
			{ "cam", new Pin<int>(0) },
			{ "camx", new Pin<float>(0) },
			{ "camy", new Pin<float>(0) },
			{ "camz", new Pin<float>(0) },
			{ "camfov", new Pin<float>(24) },
			{ "light", new Pin<float>(0.0f) },
			
			{ "noseable", new Pin<int>(0) },
			{ "earblean", new Pin<int>(0) },
			{ "earbtalk", new Pin<float>(0) },
			
			{ "flowergirl", new Pin<float>(0) },
			
			{ "girlarml", new Pin<float>(0) },
			{ "girlarmr", new Pin<float>(0) },
			{ "girltalk", new Pin<float>(0) },
			{ "girlmove", new Pin<float>(0) },
			
			{ "lightidx", new Pin<int>(0) },
			
			{ "pparts", new Pin<float>(0) },
			{ "trot", new Pin<float>(0) },
			
			{ "khead_rx", new Pin<float>(0) },
			{ "khead_ry", new Pin<float>(0) },
			{ "khead_rz", new Pin<float>(0) },
			
			{ "keyes_x", new Pin<float>(0) },
			{ "keyes_y", new Pin<float>(0) },
			
			{ "kteeth", new Pin<float>(0) },

			{ "karml_rx", new Pin<float>(0) },
			{ "karml_ry", new Pin<float>(0) },
			
			{ "karmr_rx", new Pin<float>(0) },
			{ "karmr_ry", new Pin<float>(0) },
			
			{ "steer_x", new Pin<float>(0) },
			{ "steer_y", new Pin<float>(0) },
			
			{ "radiorot", new Pin<float>(0) },

			{ "camrot", new Pin<float>(0) },
			{ "camrot2", new Pin<float>(0) },
			
			{ "pposz", new Pin<float>(0) },
			{ "pposy", new Pin<float>(0) },
			{ "ppitch", new Pin<float>(0) },
			{ "proll", new Pin<float>(0) },
			
			{ "birdz", new Pin<float>(0) },
			
			{ "inflight", new Pin<int>(0) },
			
			{ "logo", new Pin<float>(0) },
		};

        public Pins outputs = new Pins {
            { "fbo", new Pin<Framebuffer>(null) },
        };
        private static readonly vec4 ClearColor = new vec4(1.0f, 1.0f, 1.0f, 1.0f);

        private Random rnd = new Random();
        private List<DelayedApplyAnimator> leftEarboyLeanAnimators = new List<DelayedApplyAnimator>();
        private List<DelayedApplyAnimator> rightEarboyLeanAnimators = new List<DelayedApplyAnimator>();

        private List<ParticleSystem> cloudParticles = new List<ParticleSystem>();
		
		private float teethdelay = 0.05f;
		private List<SceneNode> ejected_teeth = new List<SceneNode>();
		private int numteethtoeject = 13;
		
        private float aspectRatio = 16.0f / 9;
		
        public void Execute(double time)
        {
            var inFbo = inputs.Get<MultisampleFramebuffer>("fbo");
			if (inFbo == null)
				return;
			
			if (cameras.Length == 0)
				return;
			
            // Abs keeps the frame delta non-negative even if the elapsed clock moves backwards,
            // since every particle update below is fed this value.
            var deltaSeconds = System.Math.Abs(platform.ElapsedSeconds - lastTime);
            lastTime = platform.ElapsedSeconds;
			
			if ((platform.input.is_key_down(LuaKeys.A) || 
				platform.input.is_key_down(LuaKeys.B) || 
				platform.input.is_key_down(LuaKeys.C)) && inputs.Get<int>("noseable") < 0) 
			{
				int k = 0;
				if(platform.input.is_key_down(LuaKeys.A)) k = LuaKeys.A;
				else if(platform.input.is_key_down(LuaKeys.B)) k = LuaKeys.B;
				else if(platform.input.is_key_down(LuaKeys.C)) k = LuaKeys.C;
				// A tooth is ejected only when the pressed key differs from last frame's, so
				// holding a key ejects once, while switching from A to B ejects again.
				if(wasKeyDown != k) EjectTooth();
				wasKeyDown=k;
			}
			else
			{
				// Releasing all keys, or leaving the negative noseable mode, rearms ejection for
				// the next press.
				wasKeyDown=0;
			}
			
			// Ejected teeth are put back as soon as noseable returns to zero or above.
			if(inputs.Get<int>("noseable") >= 0 && ejected_teeth.Count > 0)
				ResetTeeth();
			
			
            // Clamping keeps any cam input a valid index; the same clamp is repeated in
            // RenderSceneTo.
            var camIndex = Clamp(inputs.Get<int>("cam"), 0, cameras.Length - 1);
            cameras[camIndex].pos.x = inputs.Get<float>("camx");
            cameras[camIndex].pos.y = inputs.Get<float>("camy");
            cameras[camIndex].pos.z = inputs.Get<float>("camz");
			cameras[camIndex].rot.x = inputs.Get<float>("camrot");
			cameras[camIndex].rot.y = inputs.Get<float>("camrot2");
			
			
			runway.enabled = inputs.Get<int>("inflight") == 0;
			
			light.color = vec4.make(inputs.Get<float>("light"), inputs.Get<float>("light"), inputs.Get<float>("light"), 1);
			// Cameras above index 10 take the light from fixed scene positions; a lightidx other
			// than 0 to 2 leaves the light matrix as it was.
			if(camIndex > 10) {
				if(inputs.Get<int>("lightidx") == 0)
					light.amatrix = lightpos_outside.amatrix;
				else if(inputs.Get<int>("lightidx") == 1)
					light.amatrix = lightpos_cockpit.amatrix;
				else if(inputs.Get<int>("lightidx") == 2)
					light.amatrix = lightpos_inflight.amatrix;
				
				root.rendercontext.globalAmbient = 0.01f;
			}
			else
			{
				
				if(inputs.Get<int>("lightidx") == 3)
				{
					// Inside the plane the light uses the plane child's model matrix, so it
					// follows the plane's movement and shaking.
					light.amatrix = airplane.children["lightpos_insideback"].mmatrix;
					
				}
				else
				{
					light.amatrix = airplane.children["lightpos_inside"].mmatrix;
				}
				root.rendercontext.globalAmbient = 0.01f;
			}
			
			nosegirlparticlehideplane.enabled = inputs.Get<float>("flowergirl") > 0.005f;
			nosegirlparticlehideplane.color.w = inputs.Get<float>("flowergirl");
			
			nosegirl.enabled = inputs.Get<int>("noseable") > 0;
			
			var nosegirl_lifevest = nosegirl.children["geo_nosegirl_body_001"].children["geo_nosegirl_arm_r_001"].children["geo_nosegirl_arm_r_002"].children["geo_nosegirl_arm_r_003"].children["lifevest"];
			
			var nosegirl_servingtrolley = nosegirl.children["geo_servingtrolley"];
			
			var nosegirl_spidertheese = nosegirl.FindChildByName("spidercheese");
			var nosegirl_handcontrols = nosegirl.children["geo_nosegirl_body_001"].children["geo_nosegirl_arm_r_001"].children["geo_nosegirl_arm_r_002"].children["geo_nosegirl_arm_r_003"].children["manual"];
			
			// noseable is an int, so these bounds select whole values: the lifevest only at 2, the
			// trolley at 3 to 5, the cheese at 4 to 5, and the manual above 10.
			nosegirl_lifevest.enabled = (inputs.Get<int>("noseable") > 1.5 && inputs.Get<int>("noseable") < 2.5);
			nosegirl_servingtrolley.enabled = (inputs.Get<int>("noseable") > 2.5 && inputs.Get<int>("noseable") < 5.5);
			nosegirl_spidertheese.enabled = (inputs.Get<int>("noseable") > 3.5 && inputs.Get<int>("noseable") < 5.5);
			nosegirl_handcontrols.enabled = (inputs.Get<int>("noseable") > 10);
			(nosegirl_handcontrols as ObjectNode).model.depthWrite = false;
			
			// Flowers and hearts run only once the fade input has reached 0.99.
			if(inputs.Get<float>("flowergirl") >= 0.99f)
			{
				flowerParticles.Start();
				heartParticles1.Start();
				heartParticles2.Start();
				nosegirlparticlesource.enabled = true;
			}
			else
			{
				flowerParticles.Stop();
				heartParticles1.Stop();
				heartParticles2.Stop();
				nosegirlparticlesource.enabled = false;
			}
			
            // Systems are updated whether started or stopped, so stopping one does not freeze what
            // is already emitted.
            flowerParticles.Update((float)deltaSeconds);
			heartParticles1.Update((float)deltaSeconds);
			heartParticles2.Update((float)deltaSeconds);
			
			float nosegirlArmL = inputs.Get<float>("girlarml");
			float nosegirlArmR = inputs.Get<float>("girlarmr");
			float nosegirlMouth = inputs.Get<float>("girltalk");
			float nosegirlMove = inputs.Get<float>("girlmove");
			
			girlLeftArmAnimator.Trigger(0,0,0,0,0,nosegirlArmL);
			girlRightArmAnimator.Trigger(0,0,0,0,0,nosegirlArmR);
			girlMouthAnimator.Trigger(0,nosegirlMouth,0,0,0,0);
			
			nosegirl.pos.z = inputs.Get<int>("noseable") > 2.5 ? nosegirlMove : 0;
			
			if(inputs.Get<int>("noseable") > 10) { 
				nosegirl.rot.y = (float)System.Math.PI;
				// Each frame halves the door angle and adds 1.05, so it settles towards 2.1: from
				// 0 it goes 1.05, 1.575, 1.8375 and so on.
				airplane.children["interior"].children["geo_airplane_int_cockpitdoor"].rot.z = (float)(airplane.children["interior"].children["geo_airplane_int_cockpitdoor"].rot.z*0.5+1.05f);
				// This overrides the camrot2 value set on the camera above; below 11 the camera's
				// y rotation is forced to 0.
				cameras[camIndex].rot.y = inputs.Get<float>("camrot2")+0.0f;
			}
			else
			{
				nosegirl.rot.y = 0;
				airplane.children["interior"].children["geo_airplane_int_cockpitdoor"].rot.z = (float)0;
				cameras[camIndex].rot.y = 0;
			}
			
			nosegirl_servingtrolley.pos.y = inputs.Get<float>("birdz");
			
			// lastLean makes the lean animators trigger once when earblean changes, not on every
			// frame it stays set.
			if(inputs.Get<int>("earblean") > 0 && inputs.Get<int>("earblean") != lastLean)
			{
				foreach(var animator in leftEarboyLeanAnimators)
				{
					animator.Trigger(-20,0,0,0,0,-1);
				}
				
				foreach(var animator in rightEarboyLeanAnimators)
				{
					animator.Trigger(20,0,0,0,0,1);
				}
				
				lastLean = 1;
			}
			else if(inputs.Get<int>("earblean") == 0 && inputs.Get<int>("earblean") != lastLean)
			{
				foreach(var animator in leftEarboyLeanAnimators)
				{
					animator.Trigger(0,0,0,0,0,0);
				}
				
				foreach(var animator in rightEarboyLeanAnimators)
				{
					animator.Trigger(0,0,0,0,0,0);
				}
				
				lastLean = 0;
			}
			
			pukeBoy.children["geo_earboy_body"].children["geo_earboy_head"].children["geo_earboy_mouth"].pos.y = inputs.Get<float>("earbtalk");
			// The puke effect runs for noseable values 5 to 9.
			if(inputs.Get<int>("noseable") > 4.5 && inputs.Get<int>("noseable") < 10)
			{
				pukeParticles.Start();
				pukeParticleSource.enabled = true;
				pukeBoy.children["geo_earboy_body"].children["geo_earboy_head"].rot.x = -0.2f;
			}
			else
			{
				pukeBoy.children["geo_earboy_body"].children["geo_earboy_head"].rot.x = 0;
				pukeParticles.Stop();
			}
			
            pukeParticles.Update((float)deltaSeconds);
			
			airplane.children["planeparts"].children["geo_airplane_ext_aileron_l"].rot.x = inputs.Get<float>("pparts");
			airplane.children["planeparts"].children["geo_airplane_ext_aileron_r"].rot.x = inputs.Get<float>("pparts");
			
			airplane.children["planeparts"].children["geo_airplane_ext_flap_l"].rot.x = inputs.Get<float>("pparts")*-1.0f;
			airplane.children["planeparts"].children["geo_airplane_ext_flap_r"].rot.x = inputs.Get<float>("pparts")*-1.0f;
			
			airplane.children["planeparts"].children["geo_airplane_ext_elevator_l"].rot.x = inputs.Get<float>("pparts");
			// The two elevators turn in opposite directions for the same input.
			airplane.children["planeparts"].children["geo_airplane_ext_elevator_r"].rot.x = inputs.Get<float>("pparts")*-1.0f;
			
			// Rotor angles wrap at 2π so they stay small and keep float precision over a long run.
			// On the ground for cameras below 25, and in inflight mode 3, the spin per frame comes
			// from trot; otherwise it is a fixed 0.2 radians per frame.
			if(camIndex < 25 && inputs.Get<int>("inflight") == 0)
			{
				airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_l"].rot.y = (airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_l"].rot.y + inputs.Get<float>("trot")) % (float)(System.Math.PI*2.0);
				airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_r"].rot.y = (airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_r"].rot.y + inputs.Get<float>("trot")) % (float)(System.Math.PI*2.0);
			}
			else if(inputs.Get<int>("inflight") == 3)
			{
				airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_l"].rot.y = (airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_l"].rot.y + inputs.Get<float>("trot")) % (float)(System.Math.PI*2.0);
				airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_r"].rot.y = (airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_r"].rot.y + inputs.Get<float>("trot")) % (float)(System.Math.PI*2.0);
			}
			else
			{
				airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_l"].rot.y = (airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_l"].rot.y + 0.2f) % (float)(System.Math.PI*2.0);
				airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_r"].rot.y = (airplane.children["planeparts"].children["geo_airplane_ext_turbinerotor_r"].rot.y + 0.2f) % (float)(System.Math.PI*2.0);
			}
			
			// One tooth, numbered 1 to 13, is jittered each frame with offsets centred on zero and
			// scaled by 0.1.
			int toothidx = rnd.Next(13)+1;
			
			var randtrax = (float)Math.Random() - 0.5f;
			var randtray = (float)Math.Random() - 0.5f;
			var randtraz = (float)Math.Random() - 0.5f;
			
			kevin.children["head"].children["teeth"].children["tooth_"+toothidx].rot.x = randtrax*0.1f;
			kevin.children["head"].children["teeth"].children["tooth_"+toothidx].rot.y = randtray*0.1f;
			kevin.children["head"].children["teeth"].children["tooth_"+toothidx].rot.z = randtraz*0.1f;
			kevin.children["head"].children["teeth"].children["tooth_"+toothidx].scale = 1.0f + inputs.Get<float>("kteeth");
			
			kevinHeadSmoother.trx = inputs.Get<float>("khead_rx");
			kevinHeadSmoother.try_ = inputs.Get<float>("khead_ry");
			kevinHeadSmoother.trz = inputs.Get<float>("khead_rz");
			
			// 0.017453292 is π/180, turning the degree inputs into radians.
			kevin.children["head"].children["eye_L"].rot.y = inputs.Get<float>("keyes_y") * 0.017453292f;
			kevin.children["head"].children["eye_R"].rot.y = inputs.Get<float>("keyes_y") * 0.017453292f;
			
			kevin.children["head"].children["eye_L"].rot.x = inputs.Get<float>("keyes_x") * 0.017453292f;
			kevin.children["head"].children["eye_R"].rot.x = inputs.Get<float>("keyes_x") * 0.017453292f;
			
			kevinArmLSmoother.trz = inputs.Get<float>("karml_ry");
			kevinArmLSmoother.trx = inputs.Get<float>("karml_rx");
			
			kevinArmRSmoother.trz = inputs.Get<float>("karmr_ry");
			kevinArmRSmoother.trx = inputs.Get<float>("karmr_rx");
			
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_steeringcolumn"].children["geo_airplane_int_cockpit_steering"].rot.y = inputs.Get<float>("steer_y");
			// steer_x folds back above 1: 1.3 gives 0.7. At 1 and above the wheel is hidden and
			// the decision panel shown instead.
			var transRot = inputs.Get<float>("steer_x") < 1.0f ? inputs.Get<float>("steer_x") : (1.0f-inputs.Get<float>("steer_x"))+1.0f;
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_steeringcolumn"].rot.x = transRot;
			
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_steeringcolumn"].children["geo_airplane_int_cockpit_steering"].enabled = inputs.Get<float>("steer_x") < 1.0f;
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_steeringcolumn"].children["geo_airplane_int_cockpit_decisionpanel"].enabled = inputs.Get<float>("steer_x") >= 1.0f;
			
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_radiocolumn"].rot.x = inputs.Get<float>("radiorot");
			// The radio column is hidden once its rotation input reaches 2.
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_radiocolumn"].enabled = inputs.Get<float>("radiorot") < 2.0f;
			
			airplane.pos.z = inputs.Get<float>("pposz");
			airplane.pos.y = inputs.Get<float>("pposy");
			airplane.rot.x = inputs.Get<float>("ppitch");
			airplane.rot.z = inputs.Get<float>("proll");
			
			// Cameras 25 and 26 add a bob of ±10 in height and ±0.01 in roll. Time is wrapped
			// before the float cast to keep precision.
			if(camIndex >= 25 && camIndex < 27)
			{
				airplane.pos.y += Math.sin((float)((platform.ElapsedSeconds*0.78136) % (System.Math.PI * 2)))*10;
				airplane.rot.z += Math.sin((float)((platform.ElapsedSeconds*1.11111) % (System.Math.PI * 2)))*0.01f;
			}
			
			if(inputs.Get<int>("inflight") > 1)
			{
				// inflight 2 shakes with fixed amplitudes, and values above 2 scale them by trot.
				planeShakePosAnimator.dpx = 5f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				planeShakePosAnimator.dpy = 7f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				planeShakePosAnimator.dpz = 5f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				
				planeShakeRotAnimator.drx = 0.002f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				planeShakeRotAnimator.dry = 0.002f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				planeShakeRotAnimator.drz = 0.002f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
			}
			else
			{
				planeShakePosAnimator.dpx = 0;
				planeShakePosAnimator.dpy = 0;
				planeShakePosAnimator.dpz = 0;
				
				planeShakeRotAnimator.drx = 0;
				planeShakeRotAnimator.dry = 0;
				planeShakeRotAnimator.drz = 0;
				
				// The c fields are cleared along with the d amplitudes when shaking is off.
				planeShakePosAnimator.cpx = 0;
				planeShakePosAnimator.cpy = 0;
				planeShakePosAnimator.cpz = 0;
				
				planeShakeRotAnimator.crx = 0;
				planeShakeRotAnimator.cry = 0;
				planeShakeRotAnimator.crz = 0;
			}
			
			birdyplane.enabled = camIndex == 26;
			if(camIndex == 26)
			{
				// (t·4 mod 2 − 1) runs from −1 to 1 every half second, so z swings along a
				// parabola from 5 down to −5 at mid-cycle and back.
				birdyplane.pos.z = (float)(1.0 - System.Math.Pow((platform.ElapsedSeconds*4.0) % 2.0 - 1.0, 2.0))*-10.0f + 5.0f;
				birdyplane.pos.y = inputs.Get<float>("birdz");
			}
			
			for(int i=0; i < cloudParticles.Count(); i++)
			{
				// Start is called every frame; in inflight mode 3 cloud time is scaled by trot.
				cloudParticles[i].Start();
				if(inputs.Get<int>("inflight") == 3)
					cloudParticles[i].Update((float)deltaSeconds*inputs.Get<float>("trot"));
				else
					cloudParticles[i].Update((float)deltaSeconds);
			}
			
			if(inputs.Get<int>("inflight") > 0)
				cloudsource.enabled = true;
			else
				cloudsource.enabled = false;
			
			
			if(inputs.Get<float>("logo") > 0.0) {
				logo.enabled = true;
				(logo.children["txt_sp04"] as ObjectNode).color.w = inputs.Get<float>("logo");
				(logo.children["txt_airplanelogo"] as ObjectNode).color.w = inputs.Get<float>("logo");
				logo.scale = 0.8f;
				// The logo rises with its fade: 0 puts it at y −25 and 1 at y 25.
				logo.pos.y = inputs.Get<float>("logo")*50.0f - 25.0f;
			} else {
				logo.enabled = false;
			}
			
            // The frame index is advanced before the scene update of the same frame.
            root.rendercontext.frame_index++;
            root.Update(deltaSeconds);

			// The screen textures are bound after the scene update and before rendering, so the
			// incoming framebuffers show in this frame.
			if(inputs.Get<Framebuffer>("fboentertainment") != null)
				(airplane.children["interior"].children["geo_airplane_seatscreens"] as ObjectNode).model.setTextureIfExists(0, inputs.Get<Framebuffer>("fboentertainment").colorTexture);
			
			if(inputs.Get<Framebuffer>("fbocomputer") != null)
			{
				(airplane.children["cockpit"].children["geo_airplane_int_cockpit_computer_monitordisplay"] as ObjectNode).model.tex[0].setInterpolation(InterpolationMode.Nearest, InterpolationMode.Nearest);
				(airplane.children["cockpit"].children["geo_airplane_int_cockpit_computer_monitordisplay"] as ObjectNode).model.setTextureIfExists(0, inputs.Get<Framebuffer>("fbocomputer").colorTexture);
			}
			
			root.SetCamera(cameras[camIndex]);

            RenderSceneTo(inFbo);

            var outFbo = GetOutputFramebuffer(inFbo);
            // The blit resolves the multisampled render into a plain framebuffer for the output
            // pin.
            inFbo.blit(outFbo);
            outputs["fbo"] = outFbo;
        }

	
		/// <summary>
		/// This releases the cached output framebuffer created by GetOutputFramebuffer.
		/// </summary>
		public void Shutdown()
        {
            session.Remove("Airplane_out_fbo");
        }

        private void RenderSceneTo(MultisampleFramebuffer inFbo)
        {
			
			
			var camIndex = Clamp(inputs.Get<int>("cam"), 0, cameras.Length - 1);
            inFbo.bind();
			// A zero-sized buffer keeps the previous aspect ratio rather than dividing by zero.
			if(inFbo.height > 0 && inFbo.width > 0)
				aspectRatio = (float)inFbo.width/(float)inFbo.height;
			
			// On the ground the skybox is drawn; in flight a plain pale blue clear is used
			// instead.
			if(inputs.Get<int>("inflight") == 0)
			{
				inFbo.clear(0f, 0f, 0f, 1.0f);
				var skybox = Jco.Resources.GetTexture("cubemap_sky");
				root.RenderEnvironment(skybox);
			}
			else
				inFbo.clear(0.78431374f, 0.87058824f, 1.0f, 1.0f);
			
			// In tooth-ejection mode (noseable below 0) a near plane of 2 and far plane of 2000
			// suit close-ups; otherwise 20 to 100000 covers the wide shots.
			if(inputs.Get<int>("noseable") < 0)
				root.SetProjectionMatrix(mat4.perspective(inputs.Get<float>("camfov"), aspectRatio, 2f, 2000f));
			else
				root.SetProjectionMatrix(mat4.perspective(inputs.Get<float>("camfov"), aspectRatio, 20f, 100000f));
            root.Render();
            inFbo.unbind();
            
			
			
        }


        private Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo)
        {
            // The cached output is rebuilt when it is missing or its size no longer matches the
            // input, and the old one is discarded.
            var outFbo = session.GetOrCreate<Framebuffer>(
            "Airplane_out_fbo",
            () => Framebuffer.make(inFbo.width, inFbo.height),
            fbo => fbo == null || fbo.width != inFbo.width || fbo.height != inFbo.height,
            fbo => fbo?.discard()
            );
            return outFbo;
        }
    }
}
