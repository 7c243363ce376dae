/*
 * Exercises the GL layer of the player: frame start and clearing, shader compilation and input
 * discovery, PNG textures, morph-keyed meshes under five blend modes, multisample resolve, matrix
 * maths and ImGui output. Every GL step goes through PlayerWindow.Run, which returns the lambda's
 * value, and the assertions then run outside that lambda. Objects are discarded inside the same
 * Run call that made them. Only the matrix test is a plain Fact, since it makes no GL calls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using OpenGL;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Xunit;
using StubbleImGui = Syvidor.Daltavia.Stubble.ImGui;

namespace Stubble.Tests
{
    public class GraphicsTests
    {
        /// <summary>
        /// Minimal GLSL 1.20 vertex stage that passes attribute pos straight to clip space; the
        /// tests pair it with the fragment stages under study, and LuaPlatformTests reuses it.
        /// </summary>
        internal const string PassVertex = "#version 120\nattribute vec3 pos; void main(){ gl_Position = vec4(pos, 1.0); }";

        /// <summary>
        /// Returns a path in a stubble-tests folder under the system temp folder, creating the
        /// folder first; text is written, overwriting any old file, only when given, so the PNG
        /// tests can write the file themselves.
        /// </summary>
        internal static string TempFile(string name, string text = null)
        {
            string path = Path.Combine(Path.GetTempPath(), "stubble-tests", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (text != null)
                File.WriteAllText(path, text);
            return path;
        }

        [WindowFact]
        public void RendererStartsAFrameThatClearsTheWindow()
        {
            var pixels = PlayerWindow.Run(() =>
            {
                var player = PlayerWindow.Player;
                // The first frame starts with the third argument false and the second with its
                // default; reading (10,10) after each shows which clear colour each path leaves,
                // as asserted below.
                player.StartRendering(PlayerWindow.Width, PlayerWindow.Height, false);
                var failed = PlayerWindow.Pixel(10, 10);
                player.EndRendering();
                player.StartRendering(PlayerWindow.Width, PlayerWindow.Height);
                var good = PlayerWindow.Pixel(10, 10);
                player.EndRendering();
                return new[] { failed, good };
            });
            Assert.Equal(new byte[] { 255, 69, 0, 255 }, pixels[0]);
            Assert.Equal(new byte[] { 0, 0, 0, 255 }, pixels[1]);
        }

        [WindowFact]
        public void ShaderCompileErrorsCarryTheLogAndGoodShadersFindTheirInputs()
        {
            // Errors thrown inside Run arrive wrapped in an AggregateException, so the compile
            // failure is its inner exception, and its message carries the log that names the
            // undeclared identifier.
            var error = Assert.Throws<AggregateException>(() => PlayerWindow.Run(() => Shader.make(PassVertex, "void main(){ gl_FragColor = nope; }")));
            var compile = Assert.IsType<ShaderCompilationException>(error.InnerException);
            Assert.Contains("nope", compile.Message);

            // The vertex stage declares pos, txc, nrm and two matrices; the fragment stage
            // declares samplers iChannel0, iChannel1 and iChannel3 and floats p0 and p1, leaving
            // iChannel2 out.
            var shader = PlayerWindow.Run(() => Shader.make(
                "#version 120\nattribute vec3 pos; attribute vec2 txc; attribute vec3 nrm; uniform mat4 m0; uniform mat4 m1; varying vec2 uv; varying vec3 n;\n" +
                "void main(){ uv = txc; n = nrm; gl_Position = m1 * m0 * vec4(pos, 1.0); }",
                "#version 120\nuniform sampler2D iChannel0; uniform sampler2D iChannel1; uniform sampler2D iChannel3; uniform float p0; uniform float p1; varying vec2 uv; varying vec3 n;\n" +
                "void main(){ gl_FragColor = texture2D(iChannel0, uv) + texture2D(iChannel1, uv) + texture2D(iChannel3, uv) + vec4(n, p0 + p1); }"));
            Assert.True(shader.positionAttrIdx >= 0 && shader.texcoordAttrIdx >= 0 && shader.normalAttrIdx >= 0);
            // No secondary position attribute is declared, so its index stays -1.
            Assert.Equal(-1, shader.secondaryPositionAttrIdx);
            // Three samplers are declared but two indices are expected, so the sampler after the
            // gap at iChannel2 is not picked up.
            Assert.Equal(2, shader.texUniIdx.Count);
            Assert.Equal(2, shader.matUniIdx.Count);
            Assert.Equal(2, shader.pUniIdx.Count);
            // Discard also goes through Run, like the make call that created the program.
            PlayerWindow.Run(shader.discard);
        }

        [WindowFact]
        public void PngTextureKeepsItsSizeAndColours()
        {
            // Four distinct texels make any swap of rows or columns visible; Color.Lime is pure
            // green, 0,255,0.
            string path = TempFile("colours.png");
            using (var bitmap = new Bitmap(2, 2))
            {
                bitmap.SetPixel(0, 0, Color.Red);
                bitmap.SetPixel(1, 0, Color.Lime);
                bitmap.SetPixel(0, 1, Color.Blue);
                bitmap.SetPixel(1, 1, Color.White);
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }

            var result = PlayerWindow.Run(() =>
            {
                var texture = Texture.makeFromFile(path);
                var target = Framebuffer.make(2, 2);
                var quad = Quad.create();
                // gl_FragCoord.xy / 2.0 maps pixel centres 0.5 and 1.5 to texture coordinates 0.25
                // and 0.75, so each of the 2 by 2 pixels samples exactly one texel.
                quad.shader = Shader.make("#version 120\nvoid main(){ gl_Position = gl_Vertex; }",
                    "#version 120\nuniform sampler2D iChannel0; void main(){ gl_FragColor = texture2D(iChannel0, gl_FragCoord.xy / 2.0); }");
                quad.textures = new[] { texture };
                // Binding the target sends both the draw and the Pixel reads to the 2 by 2
                // framebuffer.
                target.bind();
                quad.render(0);
                var pixels = new[] { PlayerWindow.Pixel(0, 0), PlayerWindow.Pixel(1, 0), PlayerWindow.Pixel(0, 1), PlayerWindow.Pixel(1, 1) };

                // A shader made while another program is in use reads its second sampler from unit 1.
                var green = Framebuffer.make(2, 2);
                green.bind();
                green.clear(0, 1, 0, 1);
                var second = Quad.create();
                // Red comes from unit 0, green and blue from unit 1: at (1,1) unit 0 is the green
                // fill, red 0, and unit 1 the white texel, so the pixel reads 0,255,255,255.
                second.shader = Shader.make("#version 120\nvoid main(){ gl_Position = gl_Vertex; }",
                    "#version 120\nuniform sampler2D iChannel0; uniform sampler2D iChannel1; void main(){ vec2 uv = gl_FragCoord.xy / 2.0; gl_FragColor = vec4(texture2D(iChannel0, uv).r, texture2D(iChannel1, uv).gb, 1.0); }");
                // Array order fixes the units: the green colour texture on unit 0, the PNG on unit
                // 1.
                second.textures = new[] { green.colorTexture, texture };
                target.bind();
                second.render(0);
                pixels = pixels.Concat(new[] { PlayerWindow.Pixel(1, 1) }).ToArray();
                target.unbind();
                target.discard();
                green.discard();
                quad.shader.discard();
                second.shader.discard();
                texture.discard();
                // The size is read after texture.discard() and is still expected to be the loaded
                // 2 by 2.
                return Tuple.Create(texture.width, texture.height, pixels);
            });
            Assert.Equal(2, result.Item1);
            Assert.Equal(2, result.Item2);
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, result.Item3[0]);
            Assert.Equal(new byte[] { 0, 255, 0, 255 }, result.Item3[1]);
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, result.Item3[2]);
            Assert.Equal(new byte[] { 255, 255, 255, 255 }, result.Item3[3]);
            Assert.Equal(new byte[] { 0, 255, 255, 255 }, result.Item3[4]);
        }

        /// <summary>
        /// Key "full" covers the whole target, key "left" only its left half.
        /// </summary>
        internal const string TwoKeyObj =
            "#morph target count: 2\n#morph target name: full\n#morph target name: left\n" +
            "v0 -1 -1 0\nv0 1 -1 0\nv0 1 1 0\nv0 -1 1 0\n" +
            "v1 -1 -1 0\nv1 0 -1 0\nv1 0 1 0\nv1 -1 1 0\n" +
            "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n" +
            "vn0 0 0 1\nvn1 0 0 1\n" +
            "f 1/1/1 2/2/1 3/3/1 4/4/1\n";

        [WindowFact]
        public void ObjMeshDrawsTheChosenKeyWithEachBlendMode()
        {
            string path = TempFile("twokeys.obj", TwoKeyObj);
            var results = PlayerWindow.Run(() =>
            {
                // The two keys, full and left, come from the '#morph target' lines of the file.
                var mesh = Mesh.makeFromFile(path);
                // Every fragment is red with alpha 0.5, so each blend mode leaves a different mix
                // with the opaque blue clear.
                var shader = Shader.make(PassVertex, "#version 120\nvoid main(){ gl_FragColor = vec4(1.0, 0.0, 0.0, 0.5); }");
                var target = Framebuffer.make(4, 4);
                // Slots 0 to 4 hold one pixel per blend mode, slot 5 two pixels for key left, slot
                // 6 the redraw after a second mesh is made.
                var found = new byte[7][];
                target.bind();
                // Each mode draws over a fresh opaque blue clear, so results never accumulate.
                for (uint mode = 0; mode <= 4; mode++)
                {
                    target.clear(0, 0, 1, 1);
                    var model = Model.make(mesh, shader, new Texture[0], new float[0], new mat4[0], false, mode);
                    model.render();
                    // (3,2) lies in the right half of the 4 by 4 target: inside key full, outside
                    // key left.
                    found[mode] = PlayerWindow.Pixel(3, 2);
                }
                target.clear(0, 0, 1, 1);
                // With key left, (0,2) is drawn and (3,2) keeps the blue clear, which slot 5
                // checks as two four-byte pixels.
                mesh.setKey("left");
                Model.make(mesh, shader, new Texture[0], new float[0], new mat4[0], false, 0).render();
                found[5] = PlayerWindow.Pixel(0, 2).Concat(PlayerWindow.Pixel(3, 2)).ToArray();

                // A mesh made after this one was drawn does not take its place in the next draw.
                var other = Mesh.make(3, new float[12], 2, new float[8], new float[12], new uint[] { 0, 1, 2, 0, 2, 3 });
                target.clear(0, 0, 1, 1);
                mesh.setKey("full");
                Model.make(mesh, shader, new Texture[0], new float[0], new mat4[0], false, 0).render();
                found[6] = PlayerWindow.Pixel(3, 2);
                target.unbind();
                target.discard();
                shader.discard();
                mesh.discard();
                other.discard();
                // getKeyCount is read after discard and still reports the two keys of the file.
                return Tuple.Create(mesh.getKeyCount(), found);
            });
            Assert.Equal(2, results.Item1);
            var found = results.Item2;
            // Mode 0 writes the source unblended, so alpha 0.5 lands as 128.
            AssertNear(new byte[] { 255, 0, 0, 128 }, found[0]);   // None
            // Red 255 times source alpha 0.5 gives 128, added to the blue 255; alpha clamps at
            // 255.
            AssertNear(new byte[] { 128, 0, 255, 255 }, found[1]); // Add
            // Half red over half blue gives 128,0,128; alpha 0.5 times 0.5 plus 1 times 0.5 is
            // 0.75, which is 191.
            AssertNear(new byte[] { 128, 0, 128, 191 }, found[2]); // Alpha
            // Full red plus blue times 1 minus 0.5 gives 255,0,128; alpha 0.5 plus 0.5 gives 255.
            AssertNear(new byte[] { 255, 0, 128, 255 }, found[3]); // Premultiplied
            // Source times destination: red 1 times 0 and blue 0 times 1 are 0, alpha 0.5 times 1
            // is 128.
            AssertNear(new byte[] { 0, 0, 0, 128 }, found[4]);     // Modulate
            Assert.Equal(new byte[] { 255, 0, 0, 128, 0, 0, 255, 255 }, found[5]);
            Assert.Equal(new byte[] { 255, 0, 0, 128 }, found[6]);
        }

        /// <summary>
        /// Halves may round either way in the blender; encoded colours drift a little more.
        /// </summary>
        internal static void AssertNear(byte[] expected, byte[] actual, int tolerance = 1)
        {
            // Zip pairs bytes by position and compares only as many as the shorter array holds;
            // the message lists both arrays when a pair is off by more than the tolerance.
            Assert.True(expected.Zip(actual, (e, a) => Math.Abs(e - a) <= tolerance).All(near => near), $"expected {string.Join(",", expected)}, found {string.Join(",", actual)}");
        }

        [WindowFact]
        public void MultisampleFramebufferResolvesIntoAFramebuffer()
        {
            var pixel = PlayerWindow.Run(() =>
            {
                // The multisample target is cleared green while bound, then unbound before blit
                // resolves it into the plain framebuffer, whose corner pixel is read.
                var multisample = MultisampleFramebuffer.make(4, 8, 8);
                var target = Framebuffer.make(8, 8);
                multisample.bind();
                multisample.clear(0, 1, 0, 1);
                multisample.unbind();
                multisample.blit(target);
                target.bind();
                var resolved = PlayerWindow.Pixel(7, 7);
                target.unbind();
                multisample.discard();
                target.discard();
                return resolved;
            });
            Assert.Equal(new byte[] { 0, 255, 0, 255 }, pixel);
        }

        [Fact]
        public void MatricesProjectInvertAndPlaceObjects()
        {
            // With 90 degrees, 1/tan 45° gives x.x 1, which also shows the angle is in degrees;
            // near 1 and far 3 give (3+1)/(1-3) = -2 and 2·3·1/(1-3) = -3, and w.z holds -1.
            var projection = mat4.perspective(90f, 1f, 1f, 3f);
            Assert.Equal(1f, projection.x.x, 5);
            Assert.Equal(-2f, projection.z.z, 5);
            Assert.Equal(-3f, projection.z.w, 5);
            Assert.Equal(-1f, projection.w.z, 5);

            // Translate (1,2,3), turn a quarter about y, scale 2: point (1,0,0) becomes (2,0,0),
            // then (0,0,-2) after the turn, then (1,2,1).
            var place = mat4.object2world(1, 2, 3, 0, (float)(Math.PI / 2), 0, 2);
            var moved = place * vec4.make(1, 0, 0, 1);
            Assert.Equal(1f, moved.x, 4);
            Assert.Equal(2f, moved.y, 4);
            Assert.Equal(1f, moved.z, 4);
            // The translation sits in elements 12 to 14 of the flat array.
            Assert.Equal(new[] { 1f, 2f, 3f }, place.asArray().Skip(12).Take(3));

            // The inverse carries (1,2,1) back to (1,0,0).
            var back = place.inverse() * moved;
            Assert.Equal(1f, back.x, 4);
            Assert.Equal(0f, back.z, 4);

            // At 0.5 scale, turn and move blend separately: scale 1.5, turn π/4, move (0.5,1,1.5),
            // so x is 0.5 + 1.5·cos(π/4) and z is 1.5 − 1.5·sin(π/4).
            var halfway = mat4.interpolateSrt(mat4.identity(), place, 0.5f) * vec4.make(1, 0, 0, 1);
            double turned = 1.5 * Math.Cos(Math.PI / 4);
            Assert.Equal(0.5 + turned, halfway.x, 3);
            Assert.Equal(1.5 - turned, halfway.z, 3);
        }

        [WindowFact]
        public void ImGuiDrawsItsWindowIntoTheFrame()
        {
            int lit = PlayerWindow.Run(() =>
            {
                // A window that appears is laid out in its first frame and drawn from the next.
                for (int shown = 0; shown < 2; shown++)
                {
                    PlayerWindow.Player.StartRendering(PlayerWindow.Width, PlayerWindow.Height);
                    StubbleImGui.Text("drawn by ImGui");
                    PlayerWindow.Player.EndRendering();
                }
                var frame = new byte[PlayerWindow.Width * PlayerWindow.Height * 4];
                // Reads the whole frame left after EndRendering as RGBA bytes.
                GL.ReadPixels(0, 0, PlayerWindow.Width, PlayerWindow.Height, OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, frame);
                // Counts pixels whose red and green both exceed 200; between 20 and a quarter of
                // the window means text was drawn without the frame being mostly lit.
                return Enumerable.Range(0, frame.Length / 4).Count(i => frame[i * 4] > 200 && frame[i * 4 + 1] > 200);
            });
            Assert.InRange(lit, 20, PlayerWindow.Width * PlayerWindow.Height / 4);
        }
    }
}
