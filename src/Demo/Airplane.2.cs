using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Launcher;

namespace Syvidor.Demo {
	public partial class Airplane
	{
		/// <summary>
		/// Walks every descendant, so all object nodes under the given node get toon shading.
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
		/// Values below min give min and values above max give max, e.g. Clamp(15,0,10) is 10.
		/// </summary>
		int Clamp(int val,int min,int max)
        {
			if(val.CompareTo(min)<0) return min;
			if(val.CompareTo(max)>0) return max;
			return val;
        }

		void EjectTooth()
		{
			if(ejected_teeth.Count<numteethtoeject)
			{
				// Teeth leave in order tooth_1, tooth_2 and so on, so the next index is always one
				// past the count already ejected; once numteethtoeject is reached this does
				// nothing.
				int toothidx=ejected_teeth.Count+1;
				SceneNode newtooth=root.CreateDetachedCopy(kevin.children["head"].children["teeth"].children["tooth_"+toothidx]);
				//add spin animator
				EjectRotAnimator r=Jco.NewAnimatorEjectRot(kevin.children["head"],0,0,900,0,0,0,900);
				//add fall animator
				EjectAnimator a=Jco.NewAnimatorEject(0,0,0,3,4,5,0);
				newtooth.AddAnimator(r,false);
				// The copy holds a child named with a "_copy" suffix; the spin goes on the copy
				// itself and the fall goes on that child.
				newtooth.children["tooth_"+toothidx+"_copy"].AddAnimator(a,false);
				ejected_teeth.Add(newtooth);
			}
		}

		void ResetTeeth()
		{
			int cur=1;
			foreach(SceneNode n in ejected_teeth)
			{
				root.RemoveChild(n);
				kevin.children["head"].children["teeth"].children["tooth_"+cur].enabled=true;
				cur++;
			}
			ejected_teeth.Clear();
		}

		public void Initialize()
		{
            Jco.Resources = platform.resources;
			InitializeNodes();

			// GetMesh needs Jco.Resources, which is set just above.
			Jco.ReplaceAllMeshes(cloner,Jco.Resources.GetMesh("geo_earboy_qrcode_obj"),Jco.Resources.GetMesh("geo_earboy_qrcode_fixed_obj"));

			((airplane.children["cockpit"].children["geo_airplane_int_cockpit_computer_monitordisplay"] as ObjectNode)).model.setParamIfExists(10,1);
            (airplane.children["hydrant"] as ObjectNode).ambient=vec4.make(0.25f,0.25f,0.25f,1.0f);
			Texture t=Jco.Resources.GetTexture("cubemap_sky");
			t.setWrap(OpenGL.WrapMode.Clamp,OpenGL.WrapMode.Clamp);
			t.setInterpolation(OpenGL.InterpolationMode.Nearest,OpenGL.InterpolationMode.Nearest);

			birdyplane.model.tex[0].setInterpolation(OpenGL.InterpolationMode.Nearest,OpenGL.InterpolationMode.Nearest);

			camSpassel=Jco.NewAnimatorSpasselC2(1.0f,1.0f,0.0f,0.005f,0.005f,0.005f,0.0f,0.10f,0.1f,0.9f,0.9f);

			foreach(SceneNode camnode in cameras)
            {
				// Every camera except camScanner shares this single shake instance.
				if(camnode.name!="camScanner") camnode.AddAnimator(camSpassel,false);
            }

			airplane.children["windows"].enabled=false;

			cloner=airplane.children["cloner"];
			nosegirl=airplane.children["nosegirl"];
			nosegirlparticlehideplane=airplane.children["nosegirlparticlehideplane"] as ObjectNode;
			nosegirlparticlesource=airplane.children["nosegirlparticlesource"];

			foreach(KeyValuePair<string,SceneNode> pair in cloner.children)
			{
				SceneNode earmodel=pair.Value.children["geo_earboy_body"];
				earmodel.children["geo_earboy_head"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.2f,0,0.25f,0.2f,0.95f));
				earmodel.children["geo_earboy_head"].children["geo_earboy_cap"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.15f,0,0.5f,0.25f,0.95f));
				earmodel.children["geo_earboy_head"].children["geo_earboy_ear_l"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.2f,0,0.5f,0.25f,0.95f));
				earmodel.children["geo_earboy_head"].children["geo_earboy_ear_r"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,0.0f,0,0.3f,0,1.5f,0.25f,0.95f));
				earmodel.children["geo_earboy_leg_l_001"].children["geo_earboy_leg_l_002"].children["geo_earboy_leg_l_003"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,1.0f,0,0.2f,0,0.5f,0.25f,0.9f));
				earmodel.children["geo_earboy_leg_r_001"].children["geo_earboy_leg_r_002"].children["geo_earboy_leg_r_003"].AddAnimator(Jco.NewAnimatorSpassel(0,0,0.0f,1.0f,0,0.2f,0,0.5f,0.25f,0.9f));
				earmodel.children["geo_earboy_arm_l_001"].children["geo_earboy_arm_l_002"].AddAnimator(Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.1f,0,0.1f,0,0.5f,0.25f,0.95f),true);
				earmodel.children["geo_earboy_arm_r_001"].children["geo_earboy_arm_r_002"].AddAnimator(Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.1f,0,0.1f,0,0.5f,0.25f,0.95f),true);

				DelayedApplyAnimator a=new DelayedApplyAnimator(0.95f,1.5f,1f);

				earmodel.children["geo_earboy_head"].AddAnimator(a);

				// These three figures get the delayed head animator but join neither lean list, so
				// left or right leaning never drives them.
				if(pair.Value.name!="earboy_45" && pair.Value.name!="earboy_60" && pair.Value.name!="earboy_61") 
                {
                    // Figures whose M14 is below -100 sit on the right side; all others count as
                    // left.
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
			// The mouth and nose share one animator instance, so both apply the same delayed
			// offset.
			nosegirl.FindChildByName("geo_nosegirl_mouth").AddAnimator(girlMouthAnimator);
			nosegirl.FindChildByName("geo_nosegirl_nose").AddAnimator(girlMouthAnimator);


			flowerParticles=new ParticleSystem(airplane.FindChildByName("nosegirlparticlesource"),
				airplane.FindChildByName("flower_prototype"),
				()=>vec4.make(0,0,0, 0),
				()=>
				{
					vec4 dir=vec4.make(Math.Random()-0.5, Math.Random()-0.5, 0, 0);
					// Nudging exact zeros keeps the vector from ever having zero length before
					// normalize3.
					if(dir.x==0) dir.x=0.0001f;
					if(dir.y==0) dir.y=0.0001f;
					return dir.normalize3();
				},
				()=>vec4.zero());
			flowerParticles.rate=20;
			flowerParticles.lifetime=3;
			flowerParticles.endScale=1;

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
			// Copied from the first emitter so both heart streams always match; this must follow
			// the settings above.
			heartParticles2.startScale=heartParticles1.startScale;
			heartParticles2.endScale=heartParticles1.endScale;
			heartParticles2.rate=heartParticles1.rate;
			heartParticles2.lifetime=heartParticles1.lifetime;

			// EjectTooth and ResetTeeth look up teeth under this node, so they need this
			// assignment.
			kevin=airplane.children["kevin_0"].children["kevinScaler"];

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

			SpasselAnimatorC2 hover=Jco.NewAnimatorSpasselC2(0,0,0,0.05f,0,0.05f,0.0f,0.1f,0.1f,0.9f,0.0f);
			kevin.AddAnimator(hover);

			SpasselAnimator kevnarmflail1=Jco.NewAnimatorSpassel(0,0,0.0f,0.5f,0,0.0f,0,1.5f,0.25f,0.9f);
			kevin.children["arm_L"].AddAnimator(kevnarmflail1);

			SpasselAnimator kevnarmflail2=Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.5f,0,0.0f,0,1.5f,0.25f,0.9f);
			kevin.children["arm_R"].AddAnimator(kevnarmflail2);

			SpasselAnimator kevnlegflail1=Jco.NewAnimatorSpassel(0,0,0.0f,0.2f,0,0.0f,0,0.25f,0.1f,0.9f);
			kevin.children["leg_L"].AddAnimator(kevnlegflail1);

			SpasselAnimator kevnlegflail2=Jco.NewAnimatorSpassel(0,0.0f,0.0f,0.2f,0,0.0f,0,0.25f,0.1f,0.9f);
			kevin.children["leg_R"].AddAnimator(kevnlegflail2);

			enableToonShading(kevin);

			//boy puking
			pukeBoy=cloner.children["earboy_68"];
			pukeParticleSource=cloner.FindChildByName("pukesource");
			pukeParticles=new ParticleSystem(pukeParticleSource,
				pukeParticleSource.children["pukecloud"],
				()=>vec4.make(0,0,10, 0),
				()=>vec4.make((Math.Random()-0.5)*10-60, (Math.Random()-0.5)*0.2f+20.0f, -80.0, 0.0),
				()=>vec4.make(Math.Random()*Math.PI*2.0f, Math.Random()*Math.PI*2.0f, Math.Random()*Math.PI*2.0f, 0.0));
			pukeParticles.startScale=0.5f;
			pukeParticles.endScale=1.5f;
			pukeParticles.rate=10;
			pukeParticles.gravity=vec4.make(0,-100,0,0);
			pukeParticles.lifetime=2;

			// Seven emitters, one per cloud1 to cloud7, start at x between -6000 and -2000. The
			// next loop mirrors them at x between 4000 and 7000, with y between -8000 and 8000 for
			// both.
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

			planeShakePosAnimator=Jco.NewAnimatorSpassel(5,7,5,0,0,0,0,0.1f,0.09f,0.9f);
			planeShakeRotAnimator=Jco.NewAnimatorSpassel(0,0,0,0.002f,0.002f,0.002f,0,0.1f,0.09f,0.9f);

			airplane.AddAnimator(planeShakePosAnimator);
			airplane.AddAnimator(planeShakeRotAnimator);

			// Starts the scene with every tooth back in the head.
			ResetTeeth();
		}
	}

}
