using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Demo;
using Xunit;

namespace Stubble.Tests
{
    /// <summary>
    /// Each C# node of src/Demo created from Lua, with placeholder resources bound under every
    /// name its source mentions, given a multisample framebuffer and executed frame by frame.
    /// </summary>
    public class SceneNodeTests
    {
        private const int Width = 160, Height = 90;
        internal static readonly byte[] PlaceholderColour = { 0, 128, 255, 255 }, ObjectColour = { 255, 0, 128, 255 };

        internal static string DemoSource(string type)
        {
            string folder = Path.Combine(Path.GetDirectoryName(typeof(SceneNodeTests).Assembly.Location), "../../../../src/Demo");
            return Directory.GetFiles(folder, "*.cs").Select(File.ReadAllText).First(text => Regex.IsMatch(text, $@"\bclass {type}\b"));
        }

        /// <summary>
        /// Lua that binds one placeholder mesh, shader and texture under every identifier-like
        /// string of the node's source, under each string followed by a number where the source
        /// adds one, each also with "_obj" as the export names an object's mesh, and under the
        /// names Jco's passes use. The objects' texture "_empty_texture" has its own colour, and
        /// the shader, with a sampler for each of an object's four texture slots, draws every mesh
        /// over the whole target, so the objects' colour shows in the output whenever the node
        /// draws one. A "_fixed_obj" mesh is a mesh of its own.
        /// </summary>
        internal static string PlaceholderResources(string type)
        {
            string dir = Path.GetDirectoryName(GraphicsTests.TempFile("quad.obj", LuaPlatformTests.QuadObj));
            File.WriteAllText(Path.Combine(dir, "placeholder.vs"), "#version 120\nattribute vec3 pos; attribute vec2 txc; varying vec2 uv;\n" +
                "void main(){ uv = txc; gl_Position = vec4(pos, 1.0); }");
            File.WriteAllText(Path.Combine(dir, "placeholder.fs"), "#version 120\nuniform sampler2D iChannel0, iChannel1, iChannel2, iChannel3; varying vec2 uv;\n" +
                "void main(){ gl_FragColor = texture2D(iChannel0, uv) * step(-1.0, texture2D(iChannel1, uv).r + texture2D(iChannel2, uv).r + texture2D(iChannel3, uv).r); }");
            LuaPlatformTests.Png("placeholder.png", Color.FromArgb(PlaceholderColour[0], PlaceholderColour[1], PlaceholderColour[2]));
            LuaPlatformTests.Png("object.png", Color.FromArgb(ObjectColour[0], ObjectColour[1], ObjectColour[2]));
            string source = DemoSource(type);
            var names = Regex.Matches(source, "\"([A-Za-z0-9_]+)\"").Cast<Match>().Select(m => m.Groups[1].Value)
                .Concat(Regex.Matches(source, "\"([A-Za-z_]+)\" *\\+").Cast<Match>().SelectMany(m => Enumerable.Range(0, 81).Select(i => m.Groups[1].Value + i)))
                .SelectMany(name => new[] { name, name + "_obj" })
                .Concat(new[] { "quad", "_empty_texture", "volumelight", "blit", "depthonly", "environment" }).Distinct();
            string list = string.Join(", ", names.Select(n => $"'{n}'"));
            return "meshes = {} shaders = {} textures = {}\n" +
                $"local mesh, fixed = Mesh.makeFromFile([[{dir}/quad.obj]]), Mesh.makeFromFile([[{dir}/quad.obj]]) local shader = Shader.makeFromFiles([[{dir}/placeholder.vs]], [[{dir}/placeholder.fs]])\n" +
                $"local texture, objects = Texture.makeFromFile([[{dir}/placeholder.png]]), Texture.makeFromFile([[{dir}/object.png]])\n" +
                "function bind_mesh_to_name(name, path) meshes[name] = mesh end\n" +
                "function bind_shader_to_name(name, vs, fs) shaders[name] = shader end\n" +
                "function bind_texture_to_name(name, path) textures[name] = name == '_empty_texture' and objects or texture end\n" +
                "function print(text) end\n" +
                $"for _, name in ipairs({{ {list} }}) do meshes[name] = name:find('_fixed_obj$') and fixed or mesh shaders[name] = shader bind_texture_to_name(name) end\n";
        }

        /// <summary>
        /// Creates the node from Lua, initialises it, runs one Execute per frame after that frame's
        /// Lua (which sets inputs), and reads back the output framebuffer of each frame at its
        /// bottom-left pixel.
        /// </summary>
        internal static List<byte[]> RunNode(string type, params string[] frames)
        {
            return PlayerWindow.Run(() =>
            {
                var scripts = LuaPlatformTests.Load(PlaceholderResources(type) +
                    $"node = platform.csharp:create_node_from_type('Syvidor.Demo.{type}')\n" +
                    $"fbo = MultisampleFramebuffer.make(4, {Width}, {Height}) node:set_input('fbo', fbo) node:initialize()\n");
                var seen = new List<byte[]>();
                double time = 0;
                foreach (var frame in frames)
                {
                    scripts.RunCode(frame + $" node:execute({time})");
                    time += 0.1;
                    var output = (Framebuffer)scripts.RunCode("return node:get_output('fbo')").UserData.Object;
                    Assert.Equal(new[] { Width, Height }, new[] { output.width, output.height });
                    output.bind();
                    seen.Add(PlayerWindow.Pixel(0, 0));
                    output.unbind();
                }
                scripts.RunCode("node:shutdown() fbo:discard()");
                return seen;
            });
        }

        [WindowFact]
        public void TowerRendersEveryCameraAndTheKaiserScreens()
        {
            var seen = RunNode("Tower", "node:set_input('cam', 3) node:set_input('arms', 1)",
                "node:set_input('cam', 40) node:set_input('fbokaiser1', Framebuffer.make(8, 8))");
            Assert.All(seen, pixel => Assert.Equal(ObjectColour, pixel));

            // Every piece with the arm swing keys follows the arms.
            var swing = PlayerWindow.Run(() =>
            {
                var tower = ((CSharpNodeWrapper)PlayerWindow.Scripts.RunCode("return node").UserData.Object).Target;
                var kaiser = (SceneNode)tower.GetType().GetField("kaiser", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tower);
                return new[] { "geo_kaiser_coat", "geo_kaiser_pantsboots" }.Select(name => ((ObjectNode)kaiser.children[name]).morphProgress).ToArray();
            });
            Assert.NotEqual(0f, swing[0]);
            Assert.Equal(swing[0], swing[1]);
        }

        [WindowFact]
        public void BordcomputerSwitchesCamerasAndPanels()
        {
            var seen = RunNode("Bordcomputer", "node:set_input('bordcam', 1) node:set_input('bordval', 1)",
                "node:set_input('bordidx', 2) node:set_input('bordval', 0)");
            Assert.Equal(new byte[] { 0, 0, 0, 255 }, seen[1]);
        }

        /// <summary>
        /// The turntable and the rows have textures of their own, which show the placeholder's
        /// colour.
        /// </summary>
        [WindowFact]
        public void Jingle1MorphsTheTurntable()
        {
            var seen = RunNode("Jingle1_bentturntable", "node:set_input('morphtarget', 1) node:set_input('morphblend', 0.5)", "node:set_input('camidx', 1)");
            Assert.All(seen, pixel => Assert.Equal(PlaceholderColour, pixel));
        }

        [WindowFact]
        public void Jingle2SlidesItsRows()
        {
            var seen = RunNode("Jingle2_rastercompany", "node:set_input('rowidx', 1)", "node:set_input('rowidx', 2)");
            Assert.All(seen, pixel => Assert.Equal(PlaceholderColour, pixel));
        }

        [WindowFact]
        public void Jingle3LandscapeAndItsSmallTestRenderWithShadows()
        {
            Assert.Equal(ObjectColour, RunNode("Jingle3_landscape_export", "")[0]);
            Assert.Equal(ObjectColour, RunNode("Jingle3_landscape_export_smalltest", "")[0]);
        }

        [WindowFact]
        public void AirplaneFliesEjectsTeethAndRunsItsParticles()
        {
            var seen = RunNode("Airplane",
                "node:set_input('inflight', 0) node:set_input('noseable', 4) node:set_input('flowergirl', 1)",
                "node:set_input('noseable', 6) node:set_input('earblean', 1) node:set_input('cam', 12) node:set_input('lightidx', 1)",
                "node:set_input('inflight', 2) node:set_input('noseable', 11) node:set_input('cam', 26) node:set_input('logo', 1)",
                "node:set_input('noseable', -1) node:set_input('inflight', 3)");
            Assert.All(seen, pixel => Assert.Equal(ObjectColour, pixel));

            // Initialize swaps the earboys' QR code mesh for the fixed one.
            var swapped = PlayerWindow.Run(() =>
            {
                var airplane = ((CSharpNodeWrapper)PlayerWindow.Scripts.RunCode("return node").UserData.Object).Target;
                var cloner = (SceneNode)airplane.GetType().GetField("cloner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(airplane);
                var qrcode = (ObjectNode)cloner.FindChildByName("geo_earboy_qrcode");
                return new[] { qrcode.model.mesh, PlayerWindow.Scripts.RunCode("return meshes.geo_earboy_qrcode_fixed_obj").UserData.Object };
            });
            Assert.Same(swapped[1], swapped[0]);
        }

        [WindowFact]
        public void OutdoorPlaysEverySwitchWithFlamesAndFallingEarboys()
        {
            var seen = RunNode("Outdoor",
                "node:set_input('switch', 0)",
                "node:set_input('switch', 1) node:set_input('ebdrop', 81) node:set_input('light', 2)",
                "node:set_input('switch', 2) node:set_input('kgreet', 1) node:set_input('cam', 31)",
                "node:set_input('switch', 4) node:set_input('kland', -30)");
            Assert.All(seen, pixel => Assert.Equal(ObjectColour, pixel));
        }

        [WindowFact]
        public void SecurityScansTheQueueIntoTheMonitor()
        {
            var seen = RunNode("Security",
                "node:set_input('curchar', 2) node:set_input('queuestep', 1) node:set_input('scannerzoom', 1)",
                "node:set_input('curchar', 1) node:set_input('curcharstep', 2) node:set_input('punch', 3) node:set_input('alarm', 1)");
            Assert.Equal(ObjectColour, seen[0]);
        }
    }
}
