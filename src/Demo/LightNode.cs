/*
 * Scene node holding a light's type, falloff terms and color.
 */
using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo
{
	public class LightNode : SceneNode
	{
		public int type;
		
		public float lin_falloff;
		public float quad_falloff;
		
		public vec4 color;
	}
}
