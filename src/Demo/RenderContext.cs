/*
 * State shared by every node under one root: view and projection, default and override shaders,
 * frame counter and ambient level.
 */
using Syvidor.Daltavia.Stubble.InteropTypes;
using Shader=Syvidor.Daltavia.Stubble.InteropTypes.Shader;

namespace Syvidor.Demo
{
	public class RenderContext
	{ 
		public mat4 vmatrix;
		public mat4 pmatrix;
		public SceneObject sceneroot;
		public Shader objshader;
		
		public bool z_test_enabled;
		public int frame_index;
		
		public Shader shaderoverride;
		
		public float globalAmbient;
	}
}
