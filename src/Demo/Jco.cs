/*
 * Static factory layer for the demo scene graph. Resources must be assigned before any other
 * member is used, since every builder loads meshes, textures and shaders through it.
 * MakeSceneObject creates the root and its RenderContext. The New* helpers create a node under a
 * parent, copy the parent's context and add the node to the parent by name; cameras and lights are
 * also registered with the root. The animator factories only fill in starting values, and
 * SceneNode.AddAnimator attaches them to nodes.
 */
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor;
using Syvidor.Daltavia.Stubble.InteropTypes;


namespace Syvidor.Demo
{
	public class Jco
	{
		// - STATIC
		public static ResourceAccessor Resources { get; set; }

		public static void PreloadObj(string name, string path) { Resources.BindMeshToName(name, path); }

		public static void PreloadTexture(string name, string path) { Resources.BindTextureToName(name, path); }
		
		public static void DumpMatrix(mat4 mat) {
			Jco.Resources.Print(mat.ToString());
		}
		
		/// <summary>
		/// Builds a node without adding it to the parent's children; callers such as NewNull call
		/// AddChild themselves.
		/// </summary>
		public static SceneNode MakeSceneNode(RenderContext renderContext, SceneNode parent, string name) {
			SceneNode sceneNode = new SceneNode();
			sceneNode.rendercontext = renderContext;
			sceneNode.parent = parent;
			sceneNode.name = name;
			
			return sceneNode;
		}
		
		/// <summary>
		/// A root gets a fresh RenderContext whose view and projection start as identity; every
		/// node later built beneath it shares this one context object, so a camera or shader change
		/// on it affects the whole tree.
		/// </summary>
		public static SceneObject MakeSceneObject(string name, string shaderName, bool useZTest = true) {
			RenderContext renderContext = new RenderContext();
			renderContext.vmatrix = mat4.identity();
			renderContext.pmatrix = mat4.identity();
			renderContext.objshader = Jco.Resources.GetShader(shaderName);
			renderContext.z_test_enabled = useZTest;
			
			SceneObject sceneRoot = new SceneObject();
			sceneRoot.rendercontext = renderContext;
			sceneRoot.name = "root";
			// Back-reference used by NewCamera, NewPointlight and ObjectNode rendering to reach
			// the camera and light registries.
			renderContext.sceneroot = sceneRoot;
			
			// Full-screen quad reused by RenderCubeMap, RenderVolumeLight and RenderEnvironment,
			// which replace its textures and shader before drawing.
			sceneRoot.cameraquad = Model.make(Jco.Resources.GetMesh("quad"), Jco.Resources.GetShader("volumelight"), new Texture[2] { Texture.getDefault(), Texture.getDefault() }, 
				new float[6] { 1f, 1f, 1f, 1f, 1f, 1f }, new mat4[3] { mat4.identity(), mat4.identity(), mat4.identity() }, false, 1u);
			
			return sceneRoot;
		}
		
		public static SceneNode NewNull(SceneNode parent, string name) {
			SceneNode node = Jco.MakeSceneNode(parent.rendercontext, parent, name);
			// Children are keyed by name, so a sibling with the same name is replaced.
			parent.AddChild(node);
			
			return node;
		}
		
		public static SceneNode NewCamera(SceneNode parent, string name) {
			SceneNode node = Jco.MakeSceneNode(parent.rendercontext, parent, name);
			parent.AddChild(node);
			// Cameras are registered by name as well; SceneObject.SetCamera(string) looks them up
			// there.
			parent.rendercontext.sceneroot.RegisterCamera(node);
			
			return node;
		}
		
		/// <summary>
		/// A null shaderName falls back to the context's objshader as it is now; a later SetShader
		/// does not touch nodes already built.
		/// </summary>
		public static ObjectNode NewObject(SceneNode parent, string name, string objName, string texName, string shaderName = null) {
			// Bound on every call; the white texture fills the three unused texture slots.
			Jco.Resources.BindTextureToName("_empty_texture", "textures/jco_white.png");
			
			ObjectNode node = new ObjectNode();
			node.rendercontext = parent.rendercontext;
			node.parent = parent;
			node.name = name;
			
			Shader shad = parent.rendercontext.objshader;
			if (shaderName != null)
				shad = Jco.Resources.GetShader(shaderName);
			
			Texture dummy = Jco.Resources.GetTexture("_empty_texture");
			// The projection and view matrices are stored here at creation, but RenderPreChildren
			// overwrites matrix slots 0 to 2 on every draw, so their values at this point do not
			// stick.
			node.model = Model.make(Jco.Resources.GetMesh(objName), shad, new Texture[4] { Jco.Resources.GetTexture(texName), dummy, dummy, dummy }, 
				new float[11] { 1f, 1f, 1f, 1f, 0f, 1f, 1f, 0f, 0f, 0f, 0f }, new mat4[4] { node.rendercontext.pmatrix, node.rendercontext.vmatrix, mat4.identity(), mat4.identity() }, node.rendercontext.z_test_enabled, 2u);
				
			node.color = vec4.make(1, 1, 1, 1);
			node.ambient = vec4.make(0, 0, 0, 1);
			node.specular = vec4.make(0, 0, 0, 50);
			node.reflection = vec4.make(0, 0, 0, 1);
			node.shadow = 1;
			
			node.texture = texName;
			// The mesh and texture names are kept so CreateDetachedCopy and GetParticleCopy can
			// build a fresh object from them.
			node.obj_name = objName; node.tex_name = texName;
			
			parent.AddChild(node);
			
			return node;
		}
		
		public static LightNode NewPointlight(SceneNode parent, string name) {
			LightNode node = new LightNode();
			node.rendercontext = parent.rendercontext;
			node.parent = parent;
			node.name = name;
			
			node.color = vec4.make(1, 1, 1, 1);
			// Type 1 is the only light type ObjectNode and RenderVolumeLight use when shading.
			node.type = 1;
			node.lin_falloff = 0f;
			node.quad_falloff = 0f;
			
			parent.AddChild(node);
			// Lights live in the root's dictionary by name; a second light with the same name
			// replaces the first there.
			parent.rendercontext.sceneroot.RegisterLight(node);
			
			return node;
		}
		
		// ANIMATORS
		
		public static SpasselAnimator NewAnimatorSpassel(float dpx, float dpy, float dpz, float drx, float dry, float drz, float dsc, float interval_average_time, float interval_range, float smoothing) {
			// Targets and current values start neutral, offset 0 and scale 1, and a delay of 0
			// makes the first Update draw targets at once.
			SpasselAnimator animator = new SpasselAnimator();
			animator.dpx = dpx; 
			animator.dpy = dpy; 
			animator.dpz = dpz; 
			animator.drx = drx; 
			animator.dry = dry; 
			animator.drz = drz; 
			animator.dsc = dsc; 
			animator.tpx = 0f; 
			animator.tpy = 0f; 
			animator.tpz = 0f; 
			animator.trx = 0f; 
			animator.try_ = 0f; 
			animator.trz = 0f; 
			animator.tsc = 1f; 
			animator.cpx = 0f; 
			animator.cpy = 0f; 
			animator.cpz = 0f; 
			animator.crx = 0f; 
			animator.cry = 0f; 
			animator.crz = 0f; 
			animator.csc = 1f; 
			animator.iat = interval_average_time; 
			animator.ir = interval_range; 
			animator.s = smoothing; 
			animator.delay = 0f; 
			
			return animator;
		}
		
		/// <summary>
		/// Same starting state as NewAnimatorSpassel plus the ct* fields; smoothing_change goes
		/// into sc.
		/// </summary>
		public static SpasselAnimatorC2 NewAnimatorSpasselC2(float dpx, float dpy, float dpz, float drx, float dry, float drz, float dsc, float interval_average_time, float interval_range, float smoothing, float smoothing_change) {
			SpasselAnimatorC2 animator = new SpasselAnimatorC2();
			animator.dpx = dpx; 
			animator.dpy = dpy; 
			animator.dpz = dpz; 
			animator.drx = drx; 
			animator.dry = dry; 
			animator.drz = drz; 
			animator.dsc = dsc; 
			animator.tpx = 0f; 
			animator.tpy = 0f; 
			animator.tpz = 0f; 
			animator.trx = 0f; 
			animator.try_ = 0f; 
			animator.trz = 0f; 
			animator.tsc = 1f;
			animator.ctpx = 0f; 
			animator.ctpy = 0f; 
			animator.ctpz = 0f; 
			animator.ctrx = 0f; 
			animator.ctry = 0f; 
			animator.ctrz = 0f; 
			animator.ctsc = 1f;
			animator.cpx = 0f; 
			animator.cpy = 0f; 
			animator.cpz = 0f; 
			animator.crx = 0f; 
			animator.cry = 0f; 
			animator.crz = 0f; 
			animator.csc = 1f; 
			animator.iat = interval_average_time; 
			animator.ir = interval_range; 
			animator.s = smoothing; 
			animator.sc = smoothing_change; 
			animator.delay = 0f; 
			
			return animator;
		}
		
		/// <summary>
		/// Sets only targets, current values and smoothing; the range and interval fields are not
		/// set here.
		/// </summary>
		public static SpasselAnimatorSmootherC2 NewAnimatorSmootherC2(float smoothing, float smoothing_change) {
			SpasselAnimatorSmootherC2 animator = new SpasselAnimatorSmootherC2();
			animator.tpx = 0f; 
			animator.tpy = 0f; 
			animator.tpz = 0f; 
			animator.trx = 0f; 
			animator.try_ = 0f; 
			animator.trz = 0f; 
			animator.tsc = 1f;
			animator.ctpx = 0f; 
			animator.ctpy = 0f; 
			animator.ctpz = 0f; 
			animator.ctrx = 0f; 
			animator.ctry = 0f; 
			animator.ctrz = 0f; 
			animator.ctsc = 1f;
			animator.cpx = 0f; 
			animator.cpy = 0f; 
			animator.cpz = 0f; 
			animator.crx = 0f; 
			animator.cry = 0f; 
			animator.crz = 0f; 
			animator.csc = 1f; 
			animator.s = smoothing; 
			animator.sc = smoothing_change; 
			
			return animator;
		}
		
		public static EjectAnimator NewAnimatorEject(float dpx, float dpy, float dpz, float drx, float dry, float drz, float gravity) {
			EjectAnimator animator = new EjectAnimator();
			animator.dpx = dpx; 
			animator.dpy = dpy; 
			animator.dpz = dpz; 
			animator.drx = drx; 
			animator.dry = dry; 
			animator.drz = drz; 
			animator.grv = gravity;  
			animator.cpx = 0f; 
			animator.cpy = 0f; 
			animator.cpz = 0f; 
			animator.crx = 0f; 
			animator.cry = 0f; 
			animator.crz = 0f; 
			animator.csc = 1f;
			
			return animator;
		}
		
		public static EjectRotAnimator NewAnimatorEjectRot(SceneNode obj, float dpx, float dpy, float dpz, float drx, float dry, float drz, float gravity) {
			// With w at 0, only the rotation and scale of the node's world matrix act on the
			// direction and its translation is ignored, so the direction ends up in world axes.
			vec4 d = obj.mmatrix * vec4.make(dpx, dpy, dpz, 0);
			EjectRotAnimator animator = new EjectRotAnimator();
			animator.dpx = d.x; 
			animator.dpy = d.y; 
			animator.dpz = d.z; 
			animator.drx = drx; 
			animator.dry = dry; 
			animator.drz = drz; 
			animator.grv = gravity; 
			animator.cpx = 0f; 
			animator.cpy = 0f; 
			animator.cpz = 0f; 
			animator.crx = 0f; 
			animator.cry = 0f; 
			animator.crz = 0f; 
			animator.csc = 1f;
			
			return animator;
		}
		
		public static Animator NewAnimatorSpasselKaiser(float dr, float interval_average_time, float interval_range, float smoothing) {
			SpasselKaiserAnimator animator = new SpasselKaiserAnimator();
			animator.dr = dr; 
			animator.tr = 0f; 
			animator.cr = 0f; 
			animator.iat = interval_average_time; 
			animator.ir = interval_range; 
			animator.s = smoothing; 
			animator.delay = 0f; 
			
			return animator;
		}
		
		public static Animator NewAnimatorPosemorph(string initialpose, float smoothing) {
			PoseMorphAnimator animator = new PoseMorphAnimator();
			// Both pose fields start at initialpose and both smoothing fields at smoothing.
			animator.tp = initialpose; 
			animator.rp = initialpose; 
			animator.rs = smoothing; 
			animator.s = smoothing; 
			animator.pr = 1f; 
			animator.sfl = false; 
			
			return animator;
		}
		
		/// <summary>
		/// Depth-first walk over the subtree; every ObjectNode whose model holds sourceMesh gets
		/// targetMesh instead. A null root ends the walk.
		/// </summary>
		public static void ReplaceAllMeshes(SceneNode rootNode, Mesh sourceMesh, Mesh targetMesh) {
			if (rootNode == null)
				return;
				
			if (rootNode is ObjectNode && (rootNode as ObjectNode).model.mesh == sourceMesh)
				(rootNode as ObjectNode).model.mesh = targetMesh;
				
			if (rootNode.children != null) {
				foreach(var entry in rootNode.children) {
					Jco.ReplaceAllMeshes(entry.Value, sourceMesh, targetMesh);
				}
			}
		}
	}
}
