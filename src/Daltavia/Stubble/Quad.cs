/*
 * Draws a quad spanning the -1..1 square through a shader, at a given time. A script gets one from
 * create, assigns shader and textures, then calls render; render first has PrepareShaderUsage bind
 * the shader and set its resolution, time and texture uniforms, then sends the four corners in
 * immediate mode.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using OpenGL;
using GL = OpenGL.GL;

namespace Syvidor.Daltavia.Stubble
{
    namespace InteropTypes
    {
        [ComVisible(false)]
        public class Quad
        {
            /// <summary>
            /// shader
            /// </summary>
            public Shader shader;

            /// <summary>
            /// textures to be used
            /// </summary>
            public Texture[] textures;
            /// <summary>
            /// creates quad
            /// </summary>
            public static Quad create()
            {
                return new Quad();
            }

            /// <summary>
            /// renders quad for time
            /// </summary>
            public void render(double time)
            {
                // With no shader assigned, render draws nothing and touches no GL state.
                if (shader == null)
                    return;

                PrepareShaderUsage(time);

                // The corners are (-1,1), (-1,-1), (1,-1), (1,1): the whole -1..1 square, wound
                // counter-clockwise.
                GL.Begin(BeginMode.Quads);
                {
                  GL.Vertex2f(-1.0f, 1.0f);
                  GL.Vertex2f(-1.0f, -1.0f);
                  GL.Vertex2f(1.0f, -1.0f);
                  GL.Vertex2f(1.0f, 1.0f);
                }
                GL.End(); 
            }

            private void PrepareShaderUsage(double time)
            {
                // Resolution comes from the shared player's platform data, so iResolution carries
                // the main window size, not render_resolution.
                var platform = DemoPlayer.Instance.PlatformUserData;
                shader.bind();
                GL.SetUniform2F(shader.prg, "iResolution", platform.resolution.x, platform.resolution.y);
                GL.SetUniform1F(shader.prg, "iGlobalTime", (float)time);
                // Only as many textures as the shader has texture uniform slots are passed to
                // setTexture; for example, three textures and two slots pass indices 0 and 1.
                if (textures != null)
                    for (int ti = 0; ti < Math.Min(textures.Length, shader.texUniIdx.Count); ti++)
                        shader.setTexture(ti, textures[ti].tex);
            }
        }
    }
}
