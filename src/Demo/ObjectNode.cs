/*
 * Drawable scene node: during the render walk it pushes its matrices, lighting, material and morph
 * state into its Model and draws it, using the context's override shader when one is set.
 */
using System;

using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo
{
	public class ObjectNode : SceneNode
	{
		public override void RenderPreChildren() {
			// visible only skips this draw; children still render, because SceneNode.Render
			// recurses regardless.
			if (this.visible) {
				model.setMatrix(0, rendercontext.pmatrix);
				model.setMatrix(1, rendercontext.vmatrix);
				model.setMatrix(2, mmatrix);

				bool anyLightActive = false;

				// Each type 1 light overwrites matrix slot 3 and params 5 and 6, so only the last
				// light enumerated reaches the shader.
				foreach(var entry in rendercontext.sceneroot.lights) {
					LightNode light = entry.Value;
					if (light.type == 1) {
						// Elements 12 to 14 of the light's world matrix are used as its position;
						// the light color is multiplied by the material's diffuse and specular
						// colors.
						float[] pos = light.mmatrix.asArray();
						mat4 lparams = mat4.load(pos[12], light.color.x * this.color.x, light.color.x * this.specular.x, this.ambient.x,
												 pos[13], light.color.y * this.color.y, light.color.y * this.specular.y, this.ambient.y,
												 pos[14], light.color.z * this.color.z, light.color.z * this.specular.z, this.ambient.z,
												 1, this.color.w, this.specular.w, this.ambient.w);
						model.setMatrixIfExists(3, lparams);
						
						model.setParamIfExists(5, light.lin_falloff); model.setParamIfExists(6, light.quad_falloff);
						
						anyLightActive = true;
					}
				}
				
				// With no light, the flat color is the larger of color and ambient per channel:
				// color.x 0.8 and ambient.x 0.1 give 0.8.
				if (!anyLightActive) {
					mat4 lparams = mat4.load(0, 0, 0, System.Math.Max(color.x, ambient.x),
											 0, 0, 0, System.Math.Max(color.y, ambient.y),
											 0, 0, 0, System.Math.Max(color.z, ambient.z),
											 1, color.w, 
											 1, color.w);
					model.setMatrixIfExists(3, lparams);
					
					model.setParamIfExists(5, 0f); model.setParamIfExists(6, 0f);
				}
				
				model.setParamIfExists(0, reflection.x);
				model.setParamIfExists(1, reflection.y);
				model.setParamIfExists(2, reflection.z);
				model.setParamIfExists(3, reflection.w);
				
				model.setParamIfExists(4, shadow);
				
				model.setParamIfExists(7, morphProgress);
				
				model.setParamIfExists(8, toonShading);
				
				model.setParamIfExists (9, rendercontext.globalAmbient);
				
				model.mesh.setPrimaryKeyIndex(morphPrimaryKeyIndex);
				model.mesh.setSecondaryKeyIndex(morphSecondaryKeyIndex);
				
				// The model's own shader is put back after the draw, so the override lasts for
				// this pass only.
				if (rendercontext.shaderoverride != null) {
					Shader previous = model.shader;
					model.shader = rendercontext.shaderoverride;
					model.render();
					model.shader = previous;
				} else {
					model.render();
				}
			}
		}
		
		public void SetPrimaryMorphKey(string keyName) {
			// The index is only stored here; the mesh receives it on the next render.
			morphPrimaryKeyIndex = model.mesh.getKeyIndexForName(keyName);
		}
		
		public void SetSecondaryMorphKey(string keyName) {
			morphSecondaryKeyIndex = model.mesh.getKeyIndexForName(keyName);
		}
		
		public void SetPrimaryMorphKeyIndex(int idx) {
			morphPrimaryKeyIndex = idx;
		}
		
		public void SetSecondaryMorphKeyIndex(int idx) {
			morphSecondaryKeyIndex = idx;
		}
		
		public Model model;
		
		public vec4 color;
		public vec4 ambient;
		public vec4 specular;
		public vec4 reflection;
		
		public float shadow;
		public float morphProgress;
		public float toonShading;
		
		public string texture;
		
		public string obj_name; public string tex_name;
		
		public int morphPrimaryKeyIndex, morphSecondaryKeyIndex;
	}
}
