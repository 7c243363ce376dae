/*
 * Root of a scene: registers cameras and lights by name, picks the active camera and runs extra
 * passes over the whole tree. The passes swap shared RenderContext state such as view, projection
 * and override shader, call Render, and then clear or restore what they changed. The camera quad
 * is a full-screen draw reused by the cube-map background, volume light and environment passes.
 */
using System.Collections.Generic;
using System.IO.Compression;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Runtime;

namespace Syvidor.Demo
{
	public class SceneObject : SceneNode
	{
		public Model cameraquad;
		
		public SceneNode active_camera;
		
		public Dictionary<string, SceneNode> cameras = new Dictionary<string, SceneNode>();
		public Dictionary<string, LightNode> lights = new Dictionary<string, LightNode>();
				
		public override void RenderPreChildren () {
			if (active_camera != null) {
				// With no active camera the view matrix is left as is; RenderCubeMap relies on
				// this by clearing the camera so its SetViewMatrix calls survive Render.
				rendercontext.vmatrix = active_camera.mmatrix.inverse();
			}
		}
		
		public void SetViewMatrix(mat4 vm) {
			rendercontext.vmatrix = vm;
		}
		
		public void SetProjectionMatrix(mat4 pm) {
			rendercontext.pmatrix = pm;
		}
		
		public void RegisterLight(LightNode lightNode) {
			lights[lightNode.name] = lightNode;
		}
		
		public void RegisterCamera(SceneNode cameraNode) {
			cameras[cameraNode.name] = cameraNode;
		}
		
		public void SetCamera(string cameraName) {
			// Throws KeyNotFoundException for a name never registered through NewCamera.
			active_camera = cameras[cameraName];
		}
		
		public void SetCamera(SceneNode camera) {
			active_camera = camera;
		}
		
		public void SetShader(string shaderName) {
			// Only changes the default for objects built later; existing models keep their shader.
			Shader shad = Jco.Resources.GetShader(shaderName);
			if (shad != null)
				this.rendercontext.objshader = shad;
			else
				Jco.Resources.Print(string.Format("Error: shader {0} is not known!", shaderName));
		}
		
		public void RenderCubeMap(SceneNode positionNode, Framebuffer targetFbo, string shaderName, Texture environmentTex, float clearVal) {
			var preServerCam = active_camera;
			var preClientProj = this.rendercontext.pmatrix;
			var preConfigLocalEnabled = positionNode.enabled;

			// Disabling the node at the cube centre keeps it and its subtree out of its own map.
			positionNode.enabled = false;
			active_camera = null;
			
			rendercontext.shaderoverride = Jco.Resources.GetShader(shaderName);

			if (targetFbo != null) {
				// The target is a 4 by 3 grid of faces: a 1024 by 768 target gives 256 by 256
				// faces, drawn into 258 by 258 viewports because of the 1 pixel overlap.
				int singleWidth = targetFbo.width / 4;
				int singleHeight = targetFbo.height / 3;
				int offset = 1;
				float near = 1.0f;
				float far = 10000.0f;

				targetFbo.bind();

				// An environment texture is first blitted over the whole target as background;
				// otherwise the target is cleared to clearVal in red, green and blue.
				if (environmentTex != null) {
					targetFbo.clear(0, 0, 0, 1);

					cameraquad.tex = new Texture[1] {environmentTex};
					cameraquad.shader = Jco.Resources.GetShader("blit");
					cameraquad.setParam (0, 1.0f);
					cameraquad.setParam (1, 1.0f);
					cameraquad.render();
				} else {
					targetFbo.clear(clearVal, clearVal, clearVal, 1);
				}

				// A 90 degree field of view with aspect 1 makes each face cover exactly one cube
				// face.
				mat4 p = mat4.perspective(90f, 1, near, far);
				SetProjectionMatrix(p);

				// Each view is a fixed rotation placed at the node's world position, read from the
				// w components of its matrix rows, and inverted to map world to camera space.
				mat4 v;

				// y's row
				v = mat4.load(0, 0, 1, positionNode.mmatrix.x.w,
								0, 1, 0, positionNode.mmatrix.y.w,
								-1, 0, 0, positionNode.mmatrix.z.w,
								0, 0, 0, 1);
				SetViewMatrix(v.inverse());

				// Each face viewport grows by offset pixels on every side so neighbouring faces
				// overlap. On the target's edge the grown part lies outside and is clipped.
				OpenGL.GL.Viewport(-offset, singleHeight - offset, singleWidth + offset * 2, singleHeight + offset * 2);
				Render();


				v = mat4.load(1, 0, 0, positionNode.mmatrix.x.w,
								0, 1, 0, positionNode.mmatrix.y.w,
								0, 0, 1, positionNode.mmatrix.z.w,
								0, 0, 0, 1);
				SetViewMatrix(v.inverse());

				OpenGL.GL.Viewport(singleWidth - offset, singleHeight - offset, singleWidth + offset * 2, singleHeight + offset * 2);
				Render();

				v = mat4.load(0, 0, -1, positionNode.mmatrix.x.w,
								0, 1, 0, positionNode.mmatrix.y.w,
								1, 0, 0, positionNode.mmatrix.z.w,
								0, 0, 0, 1);
				SetViewMatrix(v.inverse());
				OpenGL.GL.Viewport(singleWidth * 2 - offset, singleHeight - offset, singleWidth + offset * 2, singleHeight + offset * 2);
				Render();
				
				v = mat4.load(-1, 0, 0, positionNode.mmatrix.x.w,
								0, 1, 0, positionNode.mmatrix.y.w,
								0, 0, -1, positionNode.mmatrix.z.w,
								0, 0, 0, 1);
				SetViewMatrix(v.inverse());

				OpenGL.GL.Viewport(singleWidth * 3 - offset, singleHeight - offset, singleWidth + offset * 2, singleHeight + offset * 2);
				Render();
				
				// top & bottom
				v = mat4.load(1, 0, 0, positionNode.mmatrix.x.w,
								0, 0, 1, positionNode.mmatrix.y.w,
								0, -1, 0, positionNode.mmatrix.z.w,
								0, 0, 0, 1);
				// These two faces turn about the x axis and fill column 1 of rows 0 and 2.
				SetViewMatrix(v.inverse());

				// This face sits on the bottom edge; its grown part below y 0 is clipped.
				OpenGL.GL.Viewport(singleWidth - offset, -offset, singleWidth + offset * 2, singleHeight + offset * 2);
				Render();

				v = mat4.load(1, 0, 0, positionNode.mmatrix.x.w,
								0, 0, -1, positionNode.mmatrix.y.w,
								0, 1, 0, positionNode.mmatrix.z.w,
								0, 0, 0, 1);
				SetViewMatrix(v.inverse());
				OpenGL.GL.Viewport(singleWidth - offset, singleHeight * 2 - offset, singleWidth + offset * 2, singleHeight + offset * 2);
				Render();

				targetFbo.unbind();
			}
			
			active_camera = preServerCam;
			rendercontext.pmatrix = preClientProj;
			
			rendercontext.shaderoverride = null;
			
			positionNode.enabled = preConfigLocalEnabled;
		}
		
		public void RenderDepth(Framebuffer depthFbo) { // Render depth map
			// Every node draws with the depthonly shader from the current camera into depthFbo,
			// which is first cleared to 1 in every channel.
			rendercontext.shaderoverride = Jco.Resources.GetShader("depthonly");

			depthFbo.bind();
			depthFbo.clear(1, 1, 1, 1);
			Render();
			depthFbo.unbind();
			
			rendercontext.shaderoverride = null;
		}
		
		public void RenderVolumeLight(Texture shadowTex, Framebuffer depthFbo, Framebuffer targetFbo, float intensity, float stepSize, float zBias, float offset) {
			// Variables

			var server_camera = active_camera;
			var cameraquad = this.cameraquad;
			// Needs an active camera, whose world matrix goes to the quad alongside the
			// projection.
			var server_mmatrix = server_camera.mmatrix;
			var server_pmatrix = this.rendercontext.pmatrix;
			
			targetFbo.bind();

			// Setup
			
			cameraquad.tex = new Texture[2] {shadowTex, depthFbo.colorTexture};
			cameraquad.shader = Jco.Resources.GetShader("volumelight");
			cameraquad.setMatrix(0, server_mmatrix);
			cameraquad.setMatrix(1, server_pmatrix);
			
			bool anyLightActive = false;
			
			// As in ObjectNode, each type 1 light overwrites the same slots, so the last one
			// enumerated is used.
			foreach(var entry in rendercontext.sceneroot.lights) {
				LightNode light = entry.Value;
				
				if (entry.Value.type == 1) {
					float[] pos = light.mmatrix.asArray();
					mat4 lparams = mat4.load(pos[12], light.color.x, 0, 0,
											 pos[13], light.color.y, 0, 0,
											 pos[14], light.color.z, 0, 0,
											 1, light.color.w, 0, 0);
					cameraquad.setMatrixIfExists(2, lparams);
					
					cameraquad.setParamIfExists(0, light.lin_falloff); cameraquad.setParamIfExists(1, light.quad_falloff);
					
					anyLightActive = true;
				}
			}
			
			// With no type 1 light nothing is drawn; targetFbo is still bound and unbound but is
			// not cleared here.
			if (anyLightActive) {
				cameraquad.setParamIfExists(2, intensity);
				cameraquad.setParamIfExists(3, stepSize);
				cameraquad.setParamIfExists(4, zBias);
				cameraquad.setParamIfExists(5, offset);
				
				cameraquad.render();
			}
			
			targetFbo.unbind();
		}
		
		public void RenderEnvironment(Texture cubeMapTex) {
			cameraquad.tex = new Texture[1] {cubeMapTex};
			cameraquad.shader = Jco.Resources.GetShader("environment");
			// Needs an active camera; draws into whatever framebuffer is bound, using the camera's
			// world matrix rather than the view matrix.
			cameraquad.setMatrix(0, active_camera.mmatrix);
			cameraquad.setMatrix(1, this.rendercontext.pmatrix);
			cameraquad.render();
		}
	}
}
