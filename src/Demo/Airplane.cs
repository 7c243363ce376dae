/*
 * Drives an animated airplane scene for a frame-by-frame player. Before Initialize runs, platform
 * and session must be assigned; Initialize then builds the node tree, attaches jitter, smoothing
 * and delayed animators, and creates the flower, heart, puke and cloud particle systems. Execute
 * runs once per frame: it reads the named input pins, poses the cameras, light, characters, plane
 * parts and logo, steps the particle systems by the elapsed time, updates the tree, renders into
 * the multisample input framebuffer and blits the result to a session-held framebuffer published
 * on the fbo output pin. Integer pins such as noseable, inflight and earblean choose scene states
 * by value ranges, while float pins feed positions, angles and alphas directly. Shutdown releases
 * that session framebuffer under the same key GetOutputFramebuffer uses.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using MoonSharp.Interpreter;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Video;
using Syvidor.Demo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using OpenGL;
using Platform.Windows;

namespace Syvidor.Demo
{
	public partial class Airplane
	{
		/// <summary>
		/// All 29 cameras in creation order, so that the cam pin, after clamping, indexes straight
		/// into this array; the cam1..cam29 fields hold the same instances.
		/// </summary>
		SceneNode[] cameras;
		/// <summary>
		/// Scene root that owns the render context, projection, active camera and per-frame Update;
		/// detached tooth copies are also kept under it.
		/// </summary>
		SceneObject root;
		#region scene nodes used by lua scripts
		// scenenodes
		SceneNode logo;
		SceneNode cloudsource;
		SceneNode lightpos_inflight;
		SceneNode runway;
		SceneNode lightpos_outside;
		SceneNode lightpos_cockpit;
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
		/// <summary>
		/// Player session that keeps the output framebuffer alive between frames under the key
		/// "Airplane_out_fbo".
		/// </summary>
		public Syvidor.Daltavia.Stubble.Runtime.IPlayerSession session;
		public Syvidor.Daltavia.Stubble.ILog log;
		/// <summary>
		/// Supplies resources, input keys and ElapsedSeconds; Initialize and Execute both read it,
		/// so it must be set before either is called.
		/// </summary>
		public PlatformUserData platform;
		const string RootShaderName = "phong_reflections";
        /// <summary>
        /// One jitter animator instance that Initialize shares across the cameras, so every camera
        /// shakes in step.
        /// </summary>
        SpasselAnimatorC2 camSpassel = null;
        /// <summary>
        /// ElapsedSeconds seen on the previous Execute, used to derive each frame's delta; its
        /// starting value of 0 makes the first delta the full elapsed time.
        /// </summary>
        double lastTime = 0;
        /// <summary>
        /// Last earblean value that triggered a lean or a reset, so each change triggers the
        /// earboys once instead of every frame.
        /// </summary>
        int lastLean = 0;
        ParticleSystem flowerParticles = null;
        ParticleSystem heartParticles1 = null;
        ParticleSystem heartParticles2 = null;
        ParticleSystem pukeParticles = null;
        SceneNode kevin;
        /// <summary>
        /// Smoothers whose target rotations (trx, try_, trz) Execute writes each frame from the
        /// Kevin pins, letting the nodes ease toward them.
        /// </summary>
        private SpasselAnimatorSmootherC2 kevinHeadSmoother;
        private SpasselAnimatorSmootherC2 kevinArmLSmoother;
        private SpasselAnimatorSmootherC2 kevinArmRSmoother;
        SceneNode cloner;
        SceneNode nosegirl;
        ObjectNode nosegirlparticlehideplane;
        SceneNode nosegirlparticlesource;
        SceneNode pukeParticleSource;
        SceneNode pukeBoy;
        /// <summary>
        /// Delayed animators for the nose girl, re-triggered each frame from the girlarml, girlarmr
        /// and girltalk pins.
        /// </summary>
        private DelayedApplyAnimator girlLeftArmAnimator = null;
        private DelayedApplyAnimator girlRightArmAnimator = null;
        private DelayedApplyAnimator girlMouthAnimator = null;
        /// <summary>
        /// Plane shake animators; Execute rewrites their amplitude fields every frame from the
        /// inflight and trot pins.
        /// </summary>
        private SpasselAnimator planeShakePosAnimator = null;
        private SpasselAnimator planeShakeRotAnimator = null;
        private float teethtimer = 0;
        #region custom methods section
        /// <summary>
        /// Last key seen down for tooth ejection, or 0 when none is; a tooth is ejected only when
        /// the pressed key differs from this value, so holding a key ejects just one.
        /// </summary>
        private int wasKeyDown = 1;
        #endregion


		/// <summary>
		/// Walks the subtree depth first and sets toonShading on each ObjectNode, including the
		/// start node; plain SceneNodes are passed through only so their children are reached.
		/// </summary>
		void enableToonShading(SceneNode node)
		{
			if(node is ObjectNode) (node as ObjectNode).toonShading=1;
			foreach(KeyValuePair<string,SceneNode> pair in node.children)
			{
				enableToonShading(pair.Value);
			}
		}

		/// <summary>
		/// Bounds val to [min, max] via CompareTo; for example, Execute clamps cam 40 to 28 with 29
		/// cameras, and -3 to 0.
		/// </summary>
		int Clamp(int val,int min,int max)
        {
			if(val.CompareTo(min)<0) return min;
			if(val.CompareTo(max)>0) return max;
			return val;
        }

		/// <summary>
		/// Ejects at most numteethtoeject teeth, taking them in order: the first call copies
		/// tooth_1, the next tooth_2, and so on, because the index comes from how many teeth have
		/// already been ejected.
		/// </summary>
		void EjectTooth()
		{
			if(ejected_teeth.Count<numteethtoeject)
			{
				int toothidx=ejected_teeth.Count+1;
				// The copy is detached from Kevin's head and placed under root, so its animators
				// move it freely; the code expects it to contain a child named "tooth_N_copy".
				SceneNode newtooth=root.CreateDetachedCopy(kevin.children["head"].children["teeth"].children["tooth_"+toothidx]);
				//add spin animator
				EjectRotAnimator r=Jco.NewAnimatorEjectRot(kevin.children["head"],0,0,900,0,0,0,900);
				//add fall animator
				EjectAnimator a=Jco.NewAnimatorEject(0,0,0,3,4,5,0);
				// Spin goes on the outer copy and the fall on its inner child, so the two motions
				// combine rather than one overwriting the other.
				newtooth.AddAnimator(r,false);
				newtooth.children["tooth_"+toothidx+"_copy"].AddAnimator(a,false);
				// Recording the copy both advances the next tooth index and lets ResetTeeth remove
				// it later.
				ejected_teeth.Add(newtooth);
			}
		}

		/// <summary>
		/// Undoes EjectTooth: each copy is removed from root, and because copies were made in order
		/// tooth_1, tooth_2, ..., a counter starting at 1 maps each copy back to the original to
		/// re-enable. An empty list changes nothing.
		/// </summary>
		void ResetTeeth()
		{
			int cur=1;
			foreach(SceneNode n in ejected_teeth)
			{
				root.RemoveChild(n);
				kevin.children["head"].children["teeth"].children["tooth_"+cur].enabled=true;
				cur++;
			}
			// Clearing restarts the next ejection at tooth_1.
			ejected_teeth.Clear();
		}

		/// <summary>
		/// The scene export that wrote this method is missing; it builds, as the export names
		/// them (an object's mesh is its name + "_obj", its texture "_empty_texture"), exactly the
		/// nodes this class reads: 29 cameras, the light and its positions, the runway, clouds,
		/// logo and birdyplane, and the airplane with its cockpit, interior, plane parts, the
		/// earboys under cloner with the QR code whose mesh Initialize swaps, nosegirl and kevin.
		/// </summary>
		void InitializeNodes()
		{
			// Every part gets the same texture name; only meshes differ per node.
			const string TextureName = "_empty_texture";
			// node adds a plain grouping node; part adds a renderable object whose mesh name is
			// the node name plus "_obj".
			Func<SceneNode, string, SceneNode> node = Jco.NewNull;
			Func<SceneNode, string, ObjectNode> part = (parent, name) => Jco.NewObject(parent, name, name + "_obj", TextureName);

			root = Jco.MakeSceneObject("Airplane", RootShaderName, true);
			// Camera names run cam1..cam29, so index i holds "cam" + (i + 1).
			cameras = new SceneNode[29];
			for (int i = 0; i < cameras.Length; i++)
				cameras[i] = Jco.NewCamera(root, "cam" + (i + 1));
			// The numbered fields alias the array entries, so setting a pose through either one
			// moves the same camera.
			cam1 = cameras[0]; cam2 = cameras[1]; cam3 = cameras[2]; cam4 = cameras[3]; cam5 = cameras[4]; cam6 = cameras[5];
			cam7 = cameras[6]; cam8 = cameras[7]; cam9 = cameras[8]; cam10 = cameras[9]; cam11 = cameras[10]; cam12 = cameras[11];
			cam13 = cameras[12]; cam14 = cameras[13]; cam15 = cameras[14]; cam16 = cameras[15]; cam17 = cameras[16]; cam18 = cameras[17];
			cam19 = cameras[18]; cam20 = cameras[19]; cam21 = cameras[20]; cam22 = cameras[21]; cam23 = cameras[22]; cam24 = cameras[23];
			cam25 = cameras[24]; cam26 = cameras[25]; cam27 = cameras[26]; cam28 = cameras[27]; cam29 = cameras[28];
			light = Jco.NewPointlight(root, "light");
			lightpos_inflight = node(root, "lightpos_inflight");
			lightpos_outside = node(root, "lightpos_outside");
			lightpos_cockpit = node(root, "lightpos_cockpit");
			runway = part(root, "runway");
			cloudsource = node(root, "cloudsource");
			// Seven cloud meshes under cloudsource; Initialize later looks them up as
			// cloud1..cloud7 for the cloud particle systems.
			for (int i = 1; i <= 7; i++)
				part(cloudsource, "cloud" + i);
			logo = node(root, "logo");
			part(logo, "txt_sp04");
			part(logo, "txt_airplanelogo");
			birdyplane = part(root, "birdyplane");

			// The airplane subtree carries everything that moves with the plane: cockpit,
			// interior, plane parts, passengers, nose girl and Kevin.
			airplane = node(root, "airplane");
			var cockpit = node(airplane, "cockpit");
			part(cockpit, "geo_airplane_int_cockpit_computer_monitordisplay");
			var steeringColumn = part(cockpit, "geo_airplane_int_cockpit_steeringcolumn");
			part(steeringColumn, "geo_airplane_int_cockpit_steering");
			part(steeringColumn, "geo_airplane_int_cockpit_decisionpanel");
			part(cockpit, "geo_airplane_int_cockpit_radiocolumn");
			part(airplane, "hydrant");
			node(airplane, "windows");
			var interior = node(airplane, "interior");
			part(interior, "geo_airplane_int_cockpitdoor");
			part(interior, "geo_airplane_seatscreens");
			var planeParts = node(airplane, "planeparts");
			// Builds a left and a right node for each control surface and rotor, named
			// geo_airplane_ext_<name>_l and _r, which are the names Execute looks up.
			foreach (var name in new[] { "aileron", "flap", "elevator", "turbinerotor" })
			{
				part(planeParts, "geo_airplane_ext_" + name + "_l");
				part(planeParts, "geo_airplane_ext_" + name + "_r");
			}
			node(airplane, "lightpos_inside");
			node(airplane, "lightpos_insideback");

			// Earboys left and right of the aisle lean apart; 45, 60 and 61 do not lean.
			var earboyBodies = new Dictionary<string, SceneNode>();
			// The six earboys are built with one identical hierarchy, because Initialize adds the
			// same animators to each by child name.
			cloner = node(airplane, "cloner");
			foreach (var name in new[] { "earboy_1", "earboy_2", "earboy_45", "earboy_60", "earboy_61", "earboy_68" })
			{
				var earboy = node(cloner, name);
				// Only earboy_2 is given an x offset of -200; Initialize tests each earboy's
				// matrix to decide which lean list it joins.
				if (name == "earboy_2")
					earboy.amatrix = mat4.translate(-200f, 0f, 0f);
				var body = part(earboy, "geo_earboy_body");
				var head = part(body, "geo_earboy_head");
				part(body, "geo_earboy_qrcode");
				foreach (var piece in new[] { "geo_earboy_cap", "geo_earboy_ear_l", "geo_earboy_ear_r", "geo_earboy_mouth" })
					part(head, piece);
				// Nested part calls build a three-segment leg chain, each segment a child of the
				// one before, so bending one segment moves the segments below it.
				part(part(part(body, "geo_earboy_leg_l_001"), "geo_earboy_leg_l_002"), "geo_earboy_leg_l_003");
				part(part(part(body, "geo_earboy_leg_r_001"), "geo_earboy_leg_r_002"), "geo_earboy_leg_r_003");
				part(part(body, "geo_earboy_arm_l_001"), "geo_earboy_arm_l_002");
				part(part(body, "geo_earboy_arm_r_001"), "geo_earboy_arm_r_002");
				// Bodies are kept by earboy name so the particle sources and the heart prototype
				// can be hung on chosen earboys after the loop.
				earboyBodies[name] = body;
			}
			// Heart emitters sit on earboy_60 and earboy_61 and share the single prototype on
			// earboy_45.
			node(earboyBodies["earboy_60"], "heartparticles1");
			node(earboyBodies["earboy_61"], "heartparticles2");
			part(earboyBodies["earboy_45"], "heart_particle_prototype");
			pukeBoy = cloner.children["earboy_68"];
			// The puke source hangs under earboy_68's head so that tilting the head in Execute
			// moves the emitter too.
			pukeParticleSource = node(earboyBodies["earboy_68"].children["geo_earboy_head"], "pukesource");
			part(pukeParticleSource, "pukecloud");

			// The nose girl's right hand holds the life vest and manual, and the serving trolley
			// holds the spidercheese, so Execute can show and hide these props as children.
			nosegirl = node(airplane, "nosegirl");
			var girlBody = part(nosegirl, "geo_nosegirl_body_001");
			var girlHead = part(part(girlBody, "geo_nosegirl_neck"), "geo_nosegirl_head");
			foreach (var piece in new[] { "geo_nosegirl_hair_side", "geo_nosegirl_hair_back", "geo_nosegirl_mouth", "geo_nosegirl_nose" })
				part(girlHead, piece);
			part(girlBody, "geo_nosegirl_arm_l_001");
			var girlHand = part(part(part(girlBody, "geo_nosegirl_arm_r_001"), "geo_nosegirl_arm_r_002"), "geo_nosegirl_arm_r_003");
			part(girlHand, "lifevest");
			part(girlHand, "manual");
			part(part(nosegirl, "geo_servingtrolley"), "spidercheese");
			// The hide plane and the flower source sit directly under airplane, which is where
			// Initialize looks them up.
			nosegirlparticlehideplane = part(airplane, "nosegirlparticlehideplane");
			nosegirlparticlesource = node(airplane, "nosegirlparticlesource");
			part(airplane, "flower_prototype");

			// Kevin's field points at the inner kevinScaler node, not kevin_0, so animators and
			// pins act on the scaler and its children.
			kevin = node(node(airplane, "kevin_0"), "kevinScaler");
			var kevinHead = part(kevin, "head");
			var teeth = node(kevinHead, "teeth");
			// Thirteen teeth, matching numteethtoeject and the random range in Execute.
			for (int i = 1; i <= 13; i++)
				part(teeth, "tooth_" + i);
			part(kevinHead, "eye_L");
			part(kevinHead, "eye_R");
			foreach (var limb in new[] { "arm_L", "arm_R", "leg_L", "leg_R" })
				part(kevin, limb);
		}

		/// <summary>
		/// Must run once before Execute; it sets shared resources, builds the tree, then wires
		/// animators and particles by node name, so any renamed node in InitializeNodes raises a
		/// key lookup failure here.
		/// </summary>
		public void Initialize()
		{
            // Set first, because the mesh and texture lookups that follow read Jco.Resources.
            Jco.Resources = platform.resources;
			InitializeNodes();

			// Swaps the QR-code mesh on every earboy under cloner for the fixed variant.
			Jco.ReplaceAllMeshes(cloner,Jco.Resources.GetMesh("geo_earboy_qrcode_obj"),Jco.Resources.GetMesh("geo_earboy_qrcode_fixed_obj"));

			((airplane.children["cockpit"].children["geo_airplane_int_cockpit_computer_monitordisplay"] as ObjectNode)).model.setParamIfExists(Model.Param.enable_image_overlay,1);
            (airplane.children["hydrant"] as ObjectNode).ambient=vec4.make(0.25f,0.25f,0.25f,1.0f);
			// The sky cubemap gets clamped wrapping and nearest filtering; RenderSceneTo fetches
			// the same texture again to draw the environment.
			Texture t=Jco.Resources.GetTexture("cubemap_sky");
			t.setWrap(OpenGL.WrapMode.Clamp,OpenGL.WrapMode.Clamp);
			t.setInterpolation(OpenGL.InterpolationMode.Nearest,OpenGL.InterpolationMode.Nearest);

			birdyplane.model.tex[0].setInterpolation(OpenGL.InterpolationMode.Nearest,OpenGL.InterpolationMode.Nearest);

			// A single C2 jitter animator shared by the cameras, so all viewpoints receive
			// identical shake.
			camSpassel=Jco.NewAnimatorSpasselC2(1.0f,1.0f,0.0f,0.005f,0.005f,0.005f,0.0f,0.10f,0.1f,0.9f,0.9f);

			foreach(SceneNode camnode in cameras)
            {
				// Cameras named camScanner are left without jitter; every other camera gets the
				// shared instance.
				if(camnode.name!="camScanner") camnode.AddAnimator(camSpassel,false);
            }

			airplane.children["windows"].enabled=false;

			// These lookups resolve to the same nodes InitializeNodes already stored in these
			// fields.
			cloner=airplane.children["cloner"];
			nosegirl=airplane.children["nosegirl"];
			nosegirlparticlehideplane=airplane.children["nosegirlparticlehideplane"] as ObjectNode;
			nosegirlparticlesource=airplane.children["nosegirlparticlesource"];

			// Each earboy gets the same set of jitter animators on head, cap, ears, lower legs and
			// forearms, plus one delayed animator used for leaning.
			foreach(KeyValuePair<string,SceneNode> pair in cloner.children)
			{
				SceneNode earmodel=pair.Value.children["geo_earboy_body"];
				earmodel.children["geo_earboy_head"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.2f,0,0.25f,0.2f,0.95f));
				earmodel.children["geo_earboy_head"].children["geo_earboy_cap"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.15f,0,0.5f,0.25f,0.95f));
				earmodel.children["geo_earboy_head"].children["geo_earboy_ear_l"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.2f,0,0.5f,0.25f,0.95f));
				earmodel.children["geo_earboy_head"].children["geo_earboy_ear_r"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.3f,0,1.5f,0.25f,0.95f));
				earmodel.children["geo_earboy_leg_l_001"].children["geo_earboy_leg_l_002"].children["geo_earboy_leg_l_003"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,1.0f,0,0.2f,0,0.5f,0.25f,0.9f));
				earmodel.children["geo_earboy_leg_r_001"].children["geo_earboy_leg_r_002"].children["geo_earboy_leg_r_003"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,1.0f,0,0.2f,0,0.5f,0.25f,0.9f));
				// The arm animators pass true as the second argument, unlike the head, cap and leg
				// animators above.
				earmodel.children["geo_earboy_arm_l_001"].children["geo_earboy_arm_l_002"].AddAnimator(Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.1f,0,0.1f,0,0.5f,0.25f,0.95f),true);
				earmodel.children["geo_earboy_arm_r_001"].children["geo_earboy_arm_r_002"].AddAnimator(Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.1f,0,0.1f,0,0.5f,0.25f,0.95f),true);

				// One delayed animator per earboy head; Execute later triggers it through the lean
				// lists.
				DelayedApplyAnimator a=new DelayedApplyAnimator(0.95f,1.5f,1f);

				earmodel.children["geo_earboy_head"].AddAnimator(a);

				// earboy_45, earboy_60 and earboy_61 join neither list, so they never lean when
				// earblean changes.
				if(pair.Value.name!="earboy_45" && pair.Value.name!="earboy_60" && pair.Value.name!="earboy_61") 
                {
                    // An earboy whose matrix has M14 below -100 goes to the right list and all
                    // others to the left, and Execute triggers the two lists with opposite signs
                    // so the rows lean apart.
                    if(pair.Value.amatrix.M14<-100)
                    {
						rightEarboyLeanAnimators.Add(a);
					}
					else
                    {
						leftEarboyLeanAnimators.Add(a);
					}
                }
			}

			// Small jitter on the nose girl's neck, head, hair and arms, found by name anywhere
			// under nosegirl.
			nosegirl.FindChildByName("geo_nosegirl_neck").AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.05f,0,0.25f,0.2f,0.95f));
			nosegirl.FindChildByName("geo_nosegirl_head").AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.05f,0,0.25f,0.2f,0.95f),true);
			nosegirl.FindChildByName("geo_nosegirl_hair_side").AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.4f,0,0.25f,0.2f,0.95f));
			nosegirl.FindChildByName("geo_nosegirl_hair_back").AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.4f,0,0.25f,0.2f,0.95f));
			nosegirl.FindChildByName("geo_nosegirl_arm_l_001").AddAnimator(Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.0f,0,0.1f,0,0.25f,0.2f,0.95f),true);
			nosegirl.FindChildByName("geo_nosegirl_arm_r_001").AddAnimator(Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.0f,0,0.1f,0,0.25f,0.2f,0.95f),true);

			//delay for mouth position
			 girlLeftArmAnimator=new DelayedApplyAnimator(0.75f,0,0);
			 girlRightArmAnimator=new DelayedApplyAnimator(0.75f,0,0);
			 girlMouthAnimator=new DelayedApplyAnimator(0.75f,0,0);


			nosegirl.FindChildByName("geo_nosegirl_arm_l_001").AddAnimator(girlLeftArmAnimator,true);
			nosegirl.FindChildByName("geo_nosegirl_arm_r_001").AddAnimator(girlRightArmAnimator,true);
			// The mouth and nose share one animator, so both follow girltalk together.
			nosegirl.FindChildByName("geo_nosegirl_mouth").AddAnimator(girlMouthAnimator);
			nosegirl.FindChildByName("geo_nosegirl_nose").AddAnimator(girlMouthAnimator);


			// Flower emitter: each flower starts at the source origin with zero rotation and moves
			// in a random direction within the xy plane.
			flowerParticles=new ParticleSystem(airplane.FindChildByName("nosegirlparticlesource"),
				airplane.FindChildByName("flower_prototype"),
				()=>vec4.make(0,0,0, 0),
				()=>
				{
					vec4 dir=vec4.make(Math.Random()-0.5, Math.Random()-0.5, 0, 0);
					// A zero component is nudged to 0.0001 so normalize3 never receives a zero
					// vector; if both randoms give 0.5, (0, 0) becomes (0.0001, 0.0001) and
					// normalizes to roughly (0.707, 0.707).
					if(dir.x==0) dir.x=0.0001f;
					if(dir.y==0) dir.y=0.0001f;
					return dir.normalize3();
				},
				()=>vec4.zero());
			flowerParticles.rate=20;
			flowerParticles.lifetime=3;
			flowerParticles.endScale=1;

			// Hearts rise mainly along z at 1.5, with only about ±0.1 sideways spread.
			heartParticles1=new ParticleSystem(cloner.FindChildByName("heartparticles1"),
				cloner.FindChildByName("heart_particle_prototype"),
				()=>vec4.make(0,0,0, 0),
				()=>vec4.make((Math.Random()-0.5)*0.2f, (Math.Random()-0.5)*0.2f, 1.5f, 0.0),
				()=>vec4.zero());
			heartParticles1.startScale=0.15f;
			heartParticles1.endScale=0.25f;
			heartParticles1.rate=10;
			heartParticles1.lifetime=1;

			heartParticles2=new ParticleSystem(cloner.FindChildByName("heartparticles2"),
				cloner.FindChildByName("heart_particle_prototype"),
				()=>vec4.make(0,0,0, 0),
				()=>vec4.make((Math.Random()-0.5)*0.2f, (Math.Random()-0.5)*0.2f, 1.5f, 0.0),
				()=>vec4.zero());
			// The second heart emitter copies the first one's scale, rate and lifetime, so tuning
			// heartParticles1 tunes both.
			heartParticles2.startScale=heartParticles1.startScale;
			heartParticles2.endScale=heartParticles1.endScale;
			heartParticles2.rate=heartParticles1.rate;
			heartParticles2.lifetime=heartParticles1.lifetime;

			kevin=airplane.children["kevin_0"].children["kevinScaler"];

			// Kevin's head stacks a positional jitter, a rotational shaker and a smoother; the
			// smoother's targets come from the khead pins in Execute.
			SpasselAnimator headSPAS=Jco.NewAnimatorSpassel(10,10,10,0,0,0,0,1.0f,0.25f,0.95f);
			SpasselAnimator shaker=Jco.NewAnimatorSpassel(0.0f,0.0f,10,0.1f,0.1f,0.1f,0,0.5f,0.25f,0.95f);

			kevin.children["head"].AddAnimator(headSPAS);
			kevin.children["head"].AddAnimator(shaker);

			kevinHeadSmoother=Jco.NewAnimatorSmootherC2(0.25f,0.80f);
			kevin.children["head"].AddAnimator(kevinHeadSmoother);
			kevinArmLSmoother=Jco.NewAnimatorSmootherC2(0.25f,0.80f);
			kevin.children["arm_L"].AddAnimator(kevinArmLSmoother);
			kevinArmRSmoother=Jco.NewAnimatorSmootherC2(0.25f,0.80f);
			kevin.children["arm_R"].AddAnimator(kevinArmRSmoother);

			// A slow hover on the whole scaler node, so the head, arms and legs drift together.
			SpasselAnimatorC2 hover=Jco.NewAnimatorSpasselC2(0,0,0,0.05f,0,0.05f,0.0f,0.1f,0.1f,0.9f,0.0f);
			kevin.AddAnimator(hover);

			// Per-limb flail jitter: arms at 0.5 and legs at 0.2 in the fourth argument.
			SpasselAnimator kevnarmflail1=Jco.NewAnimatorSpassel(0,0,0.0f,0.5f,0,0.0f,0,1.5f,0.25f,0.9f);
			kevin.children["arm_L"].AddAnimator(kevnarmflail1);

			SpasselAnimator kevnarmflail2=Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.5f,0,0.0f,0,1.5f,0.25f,0.9f);
			kevin.children["arm_R"].AddAnimator(kevnarmflail2);

			SpasselAnimator kevnlegflail1=Jco.NewAnimatorSpassel(0,0,0.0f,0.2f,0,0.0f,0,0.25f,0.1f,0.9f);
			kevin.children["leg_L"].AddAnimator(kevnlegflail1);

			SpasselAnimator kevnlegflail2=Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.2f,0,0.0f,0,0.25f,0.1f,0.9f);
			kevin.children["leg_R"].AddAnimator(kevnlegflail2);

			// Runs after all Kevin nodes exist, so every object under the scaler gets toon
			// shading.
			enableToonShading(kevin);

			//boy puking
			pukeBoy=cloner.children["earboy_68"];
			// The puke source is found by name under cloner, which is where InitializeNodes put
			// it, beneath earboy_68's head.
			pukeParticleSource=cloner.FindChildByName("pukesource");
			// Puke starts 10 units up along z with velocity x near -60 (±5), y near 20 (±0.1) and
			// z -80, plus a random rotation from 0 to 2π on each axis.
			pukeParticles=new ParticleSystem(pukeParticleSource,
				pukeParticleSource.children["pukecloud"],
				()=>vec4.make(0,0,10, 0),
				()=>vec4.make((Math.Random()-0.5)*10-60, (Math.Random()-0.5)*0.2f+20.0f, -80.0, 0.0),
				()=>vec4.make(Math.Random()*System.Math.PI*2.0f, Math.Random()*System.Math.PI*2.0f, Math.Random()*System.Math.PI*2.0f, 0.0));
			pukeParticles.startScale=0.5f;
			pukeParticles.endScale=1.5f;
			pukeParticles.rate=10;
			// Gravity of -100 on y bends the puke stream downward over its 2-second life.
			pukeParticles.gravity=vec4.make(0,-100,0,0);
			pukeParticles.lifetime=2;

			// Seven cloud emitters on one side: x from -6000 up to -2000, y within ±8000, every
			// cloud drifting at -50 along z for 20 seconds.
			for(int x=0;x<7;x++)
			{
				ParticleSystem p=new ParticleSystem(cloudsource,
				cloudsource.children["cloud"+(x+1)],
				()=>vec4.make(Math.Random()*-4000-2000, (Math.Random()-0.5)*16000, 0, 0),
				()=>vec4.make(0,0,-50,0),
				()=>vec4.zero());
				p.lifetime=20;
				p.rate=0.5f;
				p.rateRandom=0.2f;
				cloudParticles.Add(p);
			}
			// Seven more emitters, one per cloud mesh, on the other side with x from 4000 up to
			// 7000, making 14 cloud systems in total.
			for(int x=0;x<7;x++)
			{
				ParticleSystem p=new ParticleSystem(cloudsource,
				cloudsource.children["cloud"+(x+1)],
				()=>vec4.make(Math.Random()*3000+4000, (Math.Random()-0.5)*16000, 0, 0),
				()=>vec4.make(0,0,-50,0),
				()=>vec4.zero());
				p.lifetime=20;
				p.rate=0.5f;
				p.rateRandom=0.2f;
				cloudParticles.Add(p);
			}

			// Plane shake created with amplitudes 5, 7, 5 and 0.002 per axis; Execute overwrites
			// these every frame, so these values only matter until the first frame.
			planeShakePosAnimator=Jco.NewAnimatorSpassel(5,7,5,0,0,0,0,0.1f,0.09f,0.9f);
			planeShakeRotAnimator=Jco.NewAnimatorSpassel(0,0,0,0.002f,0.002f,0.002f,0,0.1f,0.09f,0.9f);

			airplane.AddAnimator(planeShakePosAnimator);
			airplane.AddAnimator(planeShakeRotAnimator);

			// The ejected list is still empty here, so this removes nothing and only restores the
			// teeth state that Execute relies on.
			ResetTeeth();
		}



        /// <summary>
        /// Named inputs read each frame with Get&lt;T&gt;; the integers noseable, inflight,
        /// earblean and lightidx act as state selectors, and most floats feed positions, angles or
        /// alphas directly.
        /// </summary>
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

        /// <summary>
        /// Execute assigns the blitted framebuffer here each frame.
        /// </summary>
        public Pins outputs = new Pins {
            { "fbo", new Pin<Framebuffer>(null) },
        };
        private static readonly vec4 ClearColor = new vec4(1.0f, 1.0f, 1.0f, 1.0f);

        private Random rnd = new Random();
        /// <summary>
        /// Delayed lean animators for the earboys on each side, filled in Initialize from each
        /// earboy's matrix.
        /// </summary>
        private List<DelayedApplyAnimator> leftEarboyLeanAnimators = new List<DelayedApplyAnimator>();
        private List<DelayedApplyAnimator> rightEarboyLeanAnimators = new List<DelayedApplyAnimator>();

        /// <summary>
        /// All 14 cloud emitters; Execute starts and updates every one each frame.
        /// </summary>
        private List<ParticleSystem> cloudParticles = new List<ParticleSystem>();
		
		private float teethdelay = 0.05f;
		/// <summary>
		/// Detached tooth copies in ejection order; ResetTeeth depends on this order to re-enable
		/// the matching originals.
		/// </summary>
		private List<SceneNode> ejected_teeth = new List<SceneNode>();
		private int numteethtoeject = 13;
		
        /// <summary>
        /// Starts at 16:9 and is replaced by the framebuffer's ratio whenever its width and height
        /// are both positive.
        /// </summary>
        private float aspectRatio = 16.0f / 9;
		
        /// <summary>
        /// Per-frame step: it computes the time delta, applies every pin to the scene, updates
        /// particles and the tree, then renders, blits and publishes. It returns early, doing
        /// nothing, when there is no input framebuffer or no camera.
        /// </summary>
        public void Execute(double time)
        {
            var inFbo = inputs.Get<MultisampleFramebuffer>("fbo");
			if (inFbo == null)
				return;
			
			if (cameras.Length == 0)
				return;
			
            // Abs keeps the delta non-negative even if the elapsed clock goes backwards.
            var deltaSeconds = System.Math.Abs(platform.ElapsedSeconds - lastTime);
            lastTime = platform.ElapsedSeconds;
			
			// Tooth ejection is active only while noseable is negative; A wins over B, and B over
			// C, when several keys are down.
			if ((platform.input.is_key_down(LuaKeys.A) || 
				platform.input.is_key_down(LuaKeys.B) || 
				platform.input.is_key_down(LuaKeys.C)) && inputs.Get<int>("noseable") < 0) 
			{
				int k = 0;
				if(platform.input.is_key_down(LuaKeys.A)) k = LuaKeys.A;
				else if(platform.input.is_key_down(LuaKeys.B)) k = LuaKeys.B;
				else if(platform.input.is_key_down(LuaKeys.C)) k = LuaKeys.C;
				// A new tooth is ejected only when the key differs from last frame's, so holding A
				// ejects one tooth, while switching from A to B ejects another.
				if(wasKeyDown != k) EjectTooth();
				wasKeyDown=k;
			}
			else
			{
				wasKeyDown=0;
			}
			
			// Any non-negative noseable restores all teeth, so leaving the negative state clears
			// the ejected copies.
			if(inputs.Get<int>("noseable") >= 0 && ejected_teeth.Count > 0)
				ResetTeeth();
			
			
            // The camera pose pins act on the selected camera only; for example, cam 40 with 29
            // cameras selects index 28.
            var camIndex = Clamp(inputs.Get<int>("cam"), 0, cameras.Length - 1);
            cameras[camIndex].pos.x = inputs.Get<float>("camx");
            cameras[camIndex].pos.y = inputs.Get<float>("camy");
            cameras[camIndex].pos.z = inputs.Get<float>("camz");
			// camrot2 set here is later overwritten: it stays only when noseable is above 10, and
			// otherwise rot.y is reset to 0.
			cameras[camIndex].rot.x = inputs.Get<float>("camrot");
			cameras[camIndex].rot.y = inputs.Get<float>("camrot2");
			
			
			// The runway shows only while inflight is 0.
			runway.enabled = inputs.Get<int>("inflight") == 0;
			
			// The light pin sets a grey light, with the same value used for red, green and blue.
			light.color = vec4.make(inputs.Get<float>("light"), inputs.Get<float>("light"), inputs.Get<float>("light"), 1);
			// Camera indices above 10 choose the light position from lightidx 0 to 2 using the
			// nodes' amatrix; any other lightidx leaves the light where it was.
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
				
				// Cameras 0 to 10 use the in-plane light nodes' mmatrix: the back position for
				// lightidx 3, and the front position for any other value.
				if(inputs.Get<int>("lightidx") == 3)
				{
					light.amatrix = airplane.children["lightpos_insideback"].mmatrix;
					
				}
				else
				{
					light.amatrix = airplane.children["lightpos_inside"].mmatrix;
				}
				root.rendercontext.globalAmbient = 0.01f;
			}
			
			// flowergirl doubles as the hide plane's alpha; the plane is drawn only above 0.005.
			nosegirlparticlehideplane.enabled = inputs.Get<float>("flowergirl") > 0.005f;
			nosegirlparticlehideplane.color.w = inputs.Get<float>("flowergirl");
			
			// noseable acts as a step counter for the nose girl: 1 and up shows her, 2 adds the
			// life vest, 3 to 5 the trolley, 4 to 5 the spidercheese, 5 to 9 the puking, and 11
			// and up the manual with her turned around.
			nosegirl.enabled = inputs.Get<int>("noseable") > 0;
			
			var nosegirl_lifevest = nosegirl.children["geo_nosegirl_body_001"].children["geo_nosegirl_arm_r_001"].children["geo_nosegirl_arm_r_002"].children["geo_nosegirl_arm_r_003"].children["lifevest"];
			
			var nosegirl_servingtrolley = nosegirl.children["geo_servingtrolley"];
			
			var nosegirl_spidertheese = nosegirl.FindChildByName("spidercheese");
			var nosegirl_handcontrols = nosegirl.children["geo_nosegirl_body_001"].children["geo_nosegirl_arm_r_001"].children["geo_nosegirl_arm_r_002"].children["geo_nosegirl_arm_r_003"].children["manual"];
			
			// Because noseable is an integer, these half-step bounds pick exact values: here only
			// 2 passes.
			nosegirl_lifevest.enabled = (inputs.Get<int>("noseable") > 1.5 && inputs.Get<int>("noseable") < 2.5);
			// The trolley shows for 3, 4 and 5.
			nosegirl_servingtrolley.enabled = (inputs.Get<int>("noseable") > 2.5 && inputs.Get<int>("noseable") < 5.5);
			// The spidercheese shows for 4 and 5, while the trolley holding it is also shown.
			nosegirl_spidertheese.enabled = (inputs.Get<int>("noseable") > 3.5 && inputs.Get<int>("noseable") < 5.5);
			// The manual shows from 11 upward.
			nosegirl_handcontrols.enabled = (inputs.Get<int>("noseable") > 10);
			(nosegirl_handcontrols as ObjectNode).model.depthWrite = false;
			
			// Flowers and hearts emit only once flowergirl reaches 0.99, and the flower source
			// node is shown only then.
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
			
            // All three systems step every frame, whether or not emission is on.
            flowerParticles.Update((float)deltaSeconds);
			heartParticles1.Update((float)deltaSeconds);
			heartParticles2.Update((float)deltaSeconds);
			
			float nosegirlArmL = inputs.Get<float>("girlarml");
			float nosegirlArmR = inputs.Get<float>("girlarmr");
			float nosegirlMouth = inputs.Get<float>("girltalk");
			float nosegirlMove = inputs.Get<float>("girlmove");
			
			// The arms take their pin in the sixth argument, and the mouth and nose take girltalk
			// in the second.
			girlLeftArmAnimator.Trigger(0,0,0,0,0,nosegirlArmL);
			girlRightArmAnimator.Trigger(0,0,0,0,0,nosegirlArmR);
			girlMouthAnimator.Trigger(0,nosegirlMouth,0,0,0,0);
			
			// The girl moves along z with girlmove only from noseable 3 upward; below that she is
			// held at 0.
			nosegirl.pos.z = inputs.Get<int>("noseable") > 2.5 ? nosegirlMove : 0;
			
			if(inputs.Get<int>("noseable") > 10) { 
				nosegirl.rot.y = (float)System.Math.PI;
				// Each frame halves the door angle and adds 1.05, so it converges to 2.1: from 0
				// it goes to 1.05, then 1.575, then 1.8375.
				airplane.children["interior"].children["geo_airplane_int_cockpitdoor"].rot.z = (float)(airplane.children["interior"].children["geo_airplane_int_cockpitdoor"].rot.z*0.5+1.05f);
				// Only in this state does camrot2 stay on the camera.
				cameras[camIndex].rot.y = inputs.Get<float>("camrot2")+0.0f;
			}
			else
			{
				nosegirl.rot.y = 0;
				airplane.children["interior"].children["geo_airplane_int_cockpitdoor"].rot.z = 0;
				cameras[camIndex].rot.y = 0;
			}
			
			// birdz moves both the trolley here and the birdyplane further down.
			nosegirl_servingtrolley.pos.y = inputs.Get<float>("birdz");
			
			// Leaning fires on change only: a positive earblean different from the last one leans
			// left-list earboys with (-20, -1) and right-list earboys with (20, 1), so 1 followed
			// by 2 triggers the same lean again. A negative earblean matches neither branch.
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
				
				// Remembering the value stops the same lean from being re-triggered next frame.
				lastLean = inputs.Get<int>("earblean");
			}
			else if(inputs.Get<int>("earblean") == 0 && inputs.Get<int>("earblean") != lastLean)
			{
				// Returning to 0 sends every lean animator back to all zeros.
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
			
			// earbtalk moves only earboy_68's mouth.
			pukeBoy.children["geo_earboy_body"].children["geo_earboy_head"].children["geo_earboy_mouth"].pos.y = inputs.Get<float>("earbtalk");
			// noseable 5 to 9 makes earboy_68 puke with his head tilted by -0.2; any other value
			// stops the emitter, hides the source and levels the head.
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
				pukeParticleSource.enabled = false;
			}
			
            // Stepped every frame so particles already emitted finish their life after Stop.
            pukeParticles.Update((float)deltaSeconds);
			
			// The pparts angle moves both ailerons together, turns the flaps the opposite way, and
			// sets the two elevators opposite to each other.
			airplane.children["planeparts"].children["geo_airplane_ext_aileron_l"].rot.x = inputs.Get<float>("pparts");
			airplane.children["planeparts"].children["geo_airplane_ext_aileron_r"].rot.x = inputs.Get<float>("pparts");
			
			airplane.children["planeparts"].children["geo_airplane_ext_flap_l"].rot.x = inputs.Get<float>("pparts")*-1.0f;
			airplane.children["planeparts"].children["geo_airplane_ext_flap_r"].rot.x = inputs.Get<float>("pparts")*-1.0f;
			
			airplane.children["planeparts"].children["geo_airplane_ext_elevator_l"].rot.x = inputs.Get<float>("pparts");
			airplane.children["planeparts"].children["geo_airplane_ext_elevator_r"].rot.x = inputs.Get<float>("pparts")*-1.0f;
			
			// The rotors spin by trot per frame on the ground for cameras below 25, or in flight
			// state 3; otherwise they spin at a fixed 0.2 per frame.
			if(camIndex < 25 && inputs.Get<int>("inflight") == 0)
			{
				// The modulo keeps the angle within one turn, retaining the sign of a negative
				// sum.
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
			
			// rnd.Next(13) returns 0 to 12, so the index is 1 to 13; each frame one random tooth
			// gets a new small tilt within ±0.05 rad and keeps it until picked again.
			int toothidx = rnd.Next(13)+1;
			
			var randtrax = (float)Math.Random() - 0.5f;
			var randtray = (float)Math.Random() - 0.5f;
			var randtraz = (float)Math.Random() - 0.5f;
			
			kevin.children["head"].children["teeth"].children["tooth_"+toothidx].rot.x = randtrax*0.1f;
			kevin.children["head"].children["teeth"].children["tooth_"+toothidx].rot.y = randtray*0.1f;
			kevin.children["head"].children["teeth"].children["tooth_"+toothidx].rot.z = randtraz*0.1f;
			// Only the tooth picked this frame takes the new kteeth scale; the others keep
			// whatever scale they were last given.
			kevin.children["head"].children["teeth"].children["tooth_"+toothidx].scale = 1.0f + inputs.Get<float>("kteeth");
			
			// These pins set smoother targets rather than rotations, so the head eases toward
			// them.
			kevinHeadSmoother.trx = inputs.Get<float>("khead_rx");
			kevinHeadSmoother.try_ = inputs.Get<float>("khead_ry");
			kevinHeadSmoother.trz = inputs.Get<float>("khead_rz");
			
			// The eye pins are in degrees; 0.017453292 is π/180, so 90 becomes about 1.5708 rad.
			kevin.children["head"].children["eye_L"].rot.y = inputs.Get<float>("keyes_y") * 0.017453292f;
			kevin.children["head"].children["eye_R"].rot.y = inputs.Get<float>("keyes_y") * 0.017453292f;
			
			kevin.children["head"].children["eye_L"].rot.x = inputs.Get<float>("keyes_x") * 0.017453292f;
			kevin.children["head"].children["eye_R"].rot.x = inputs.Get<float>("keyes_x") * 0.017453292f;
			
			// Each arm's ry pin drives the smoother's z target, and its rx pin drives the x
			// target.
			kevinArmLSmoother.trz = inputs.Get<float>("karml_ry");
			kevinArmLSmoother.trx = inputs.Get<float>("karml_rx");
			
			kevinArmRSmoother.trz = inputs.Get<float>("karmr_ry");
			kevinArmRSmoother.trx = inputs.Get<float>("karmr_rx");
			
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_steeringcolumn"].children["geo_airplane_int_cockpit_steering"].rot.y = inputs.Get<float>("steer_y");
			// steer_x below 1 is used as is, and above 1 it folds back down: 1.5 gives 0.5 and 2
			// gives 0.
			var transRot = inputs.Get<float>("steer_x") < 1.0f ? inputs.Get<float>("steer_x") : (1.0f-inputs.Get<float>("steer_x"))+1.0f;
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_steeringcolumn"].rot.x = transRot;
			
			// The steering wheel shows below 1 and the decision panel from 1 up, so the two swap
			// at the fold point.
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_steeringcolumn"].children["geo_airplane_int_cockpit_steering"].enabled = inputs.Get<float>("steer_x") < 1.0f;
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_steeringcolumn"].children["geo_airplane_int_cockpit_decisionpanel"].enabled = inputs.Get<float>("steer_x") >= 1.0f;
			
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_radiocolumn"].rot.x = inputs.Get<float>("radiorot");
			// The radio column hides once radiorot reaches 2.
			airplane.children["cockpit"].children["geo_airplane_int_cockpit_radiocolumn"].enabled = inputs.Get<float>("radiorot") < 2.0f;
			
			// The plane pose comes from the pins each frame, so the bobbing added below never
			// accumulates.
			airplane.pos.z = inputs.Get<float>("pposz");
			airplane.pos.y = inputs.Get<float>("pposy");
			airplane.rot.x = inputs.Get<float>("ppitch");
			airplane.rot.z = inputs.Get<float>("proll");
			
			// Cameras 25 and 26 add a sine bob of ±10 on y with a period of about 8 s, and a roll
			// of ±0.01 with a period of about 5.7 s.
			if(camIndex >= 25 && camIndex < 27)
			{
				airplane.pos.y += Math.sin((float)((platform.ElapsedSeconds*0.78136) % (System.Math.PI * 2)))*10;
				airplane.rot.z += Math.sin((float)((platform.ElapsedSeconds*1.11111) % (System.Math.PI * 2)))*0.01f;
			}
			
			// Shake applies from inflight 2 upward: at 2 it uses the base amplitudes, and above 2
			// it scales them by trot, so a trot of 0.5 gives a y amplitude of 3.5.
			if(inputs.Get<int>("inflight") > 1)
			{
				planeShakePosAnimator.dpx = 5f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				planeShakePosAnimator.dpy = 7f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				planeShakePosAnimator.dpz = 5f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				
				planeShakeRotAnimator.drx = 0.002f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				planeShakeRotAnimator.dry = 0.002f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
				planeShakeRotAnimator.drz = 0.002f * (inputs.Get<int>("inflight") > 2 ? inputs.Get<float>("trot") : 1.0f);
			}
			else
			{
				// With shake off, both the d-prefixed and the c-prefixed fields are zeroed.
				planeShakePosAnimator.dpx = 0;
				planeShakePosAnimator.dpy = 0;
				planeShakePosAnimator.dpz = 0;
				
				planeShakeRotAnimator.drx = 0;
				planeShakeRotAnimator.dry = 0;
				planeShakeRotAnimator.drz = 0;
				
				planeShakePosAnimator.cpx = 0;
				planeShakePosAnimator.cpy = 0;
				planeShakePosAnimator.cpz = 0;
				
				planeShakeRotAnimator.crx = 0;
				planeShakeRotAnimator.cry = 0;
				planeShakeRotAnimator.crz = 0;
			}
			
			// birdyplane appears only for camera index 26.
			birdyplane.enabled = camIndex == 26;
			if(camIndex == 26)
			{
				// With t = (elapsed × 4) mod 2 − 1, z = (1 − t²) × −10 + 5 hops between 5 and −5
				// every half second, reaching −5 at t = 0.
				birdyplane.pos.z = (float)(1.0 - System.Math.Pow((platform.ElapsedSeconds*4.0) % 2.0 - 1.0, 2.0))*-10.0f + 5.0f;
				birdyplane.pos.y = inputs.Get<float>("birdz");
			}
			
			// The clouds are started every frame but shown only while inflight is above 0; in
			// state 3 their time runs at trot speed.
			for(int i=0; i < cloudParticles.Count(); i++)
			{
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
			
			
			// logo drives both alpha and height: 0.5 gives y = 0, and 1 gives y = 25.
			if(inputs.Get<float>("logo") > 0.0) {
				logo.enabled = true;
				(logo.children["txt_sp04"] as ObjectNode).color.w = inputs.Get<float>("logo");
				(logo.children["txt_airplanelogo"] as ObjectNode).color.w = inputs.Get<float>("logo");
				logo.scale = 0.8f;
				logo.pos.y = inputs.Get<float>("logo")*50.0f - 25.0f;
			} else {
				logo.enabled = false;
			}
			
            // Updates the scene only after every pin has been applied, so this frame's animators
            // start from the new poses.
            root.rendercontext.frame_index++;
            root.Update(deltaSeconds);

			// The seat screens and the cockpit monitor show other passes' colour textures when
			// those pins are connected; when a pin is empty, that screen keeps its previous
			// texture.
			if(inputs.Get<Framebuffer>("fboentertainment") != null)
				(airplane.children["interior"].children["geo_airplane_seatscreens"] as ObjectNode).model.setTextureIfExists(0, inputs.Get<Framebuffer>("fboentertainment").colorTexture);
			
			if(inputs.Get<Framebuffer>("fbocomputer") != null)
			{
				(airplane.children["cockpit"].children["geo_airplane_int_cockpit_computer_monitordisplay"] as ObjectNode).model.tex[0].setInterpolation(InterpolationMode.Nearest, InterpolationMode.Nearest);
				(airplane.children["cockpit"].children["geo_airplane_int_cockpit_computer_monitordisplay"] as ObjectNode).model.setTextureIfExists(0, inputs.Get<Framebuffer>("fbocomputer").colorTexture);
			}
			
			// The camera is set just before rendering, using the same clamped index as the pose
			// above.
			root.SetCamera(cameras[camIndex]);

            RenderSceneTo(inFbo);

            // The multisample render is resolved by blitting it into an ordinary framebuffer,
            // which then becomes the output.
            var outFbo = GetOutputFramebuffer(inFbo);
            inFbo.blit(outFbo);
            outputs["fbo"] = outFbo;
        }

	
		/// <summary>
		/// Releases the output framebuffer kept in the session under the key GetOutputFramebuffer
		/// uses.
		/// </summary>
		public void Shutdown()
        {
            session.Remove("Airplane_out_fbo");
        }

        /// <summary>
        /// Draws the scene into the bound multisample framebuffer, choosing the background by
        /// inflight and the near and far clip planes by noseable.
        /// </summary>
        private void RenderSceneTo(MultisampleFramebuffer inFbo)
        {
			
			
			var camIndex = Clamp(inputs.Get<int>("cam"), 0, cameras.Length - 1);
            inFbo.bind();
			// A zero-sized framebuffer keeps the previous aspect ratio instead of dividing by
			// zero.
			if(inFbo.height > 0 && inFbo.width > 0)
				aspectRatio = (float)inFbo.width/(float)inFbo.height;
			
			// On the ground the frame is cleared black and the sky cubemap is drawn behind the
			// scene; in flight a flat sky colour is cleared instead.
			if(inputs.Get<int>("inflight") == 0)
			{
				inFbo.clear(0f, 0f, 0f, 1.0f);
				var skybox = Jco.Resources.GetTexture("cubemap_sky");
				root.RenderEnvironment(skybox);
			}
			else
				inFbo.clear(0.78431374f, 0.87058824f, 1.0f, 1.0f);
			
			// In the tooth-ejection state (noseable below 0) the clip range is 2 to 2000 for
			// close-ups; otherwise it is 20 to 100000.
			if(inputs.Get<int>("noseable") < 0)
				root.SetProjectionMatrix(mat4.perspective(inputs.Get<float>("camfov"), aspectRatio, 2f, 2000f));
			else
				root.SetProjectionMatrix(mat4.perspective(inputs.Get<float>("camfov"), aspectRatio, 20f, 100000f));
            root.Render();
            inFbo.unbind();
            
			
			
        }


        /// <summary>
        /// Reuses one session framebuffer across frames and replaces it when it is missing or its
        /// size differs from inFbo, discarding the old one.
        /// </summary>
        private Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo)
        {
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
