/*
 * Exercises the platform object that Lua scripts see: clock, beat and pause, audio stream choice,
 * keyboard and mouse input, GL information, named resources, C# scene nodes made from Lua, and
 * release of collected shaders through the pre-frame queue. Each test builds a ScriptManager
 * inside PlayerWindow.Run, feeds it Lua and reads values back from the DynValue that RunCode
 * returns. C# state such as the audio manager, the form and Jco.Resources is set or driven
 * directly around those scripts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using MoonSharp.Interpreter;
using OpenGL;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Scripting;
using Syvidor.Demo;
using Xunit;

namespace Stubble.Tests
{
    public class LuaPlatformTests
    {
        /// <summary>
        /// The resource functions an exported stubble_dump.lua defines.
        /// </summary>
        internal const string ResourceFunctions =
            "meshes = {} shaders = {} textures = {}\n" +
            "function bind_mesh_to_name(name, path) meshes[name] = Mesh.makeFromFile(path) end\n" +
            "function unload_mesh(name) meshes[name]:discard() meshes[name] = nil end\n" +
            "function bind_shader_to_name(name, vs, fs) shaders[name] = Shader.makeFromFiles(vs, fs) end\n" +
            "function unload_shader(name) shaders[name]:discard() shaders[name] = nil end\n" +
            "function bind_texture_to_name(name, path) textures[name] = Texture.makeFromFile(path) end\n" +
            "function unload_texure(name) textures[name]:discard() textures[name] = nil end\n";

        /// <summary>
        /// One square face over -1..1 with four texture coordinates and a single normal, loaded
        /// from disk wherever a full-target quad is needed.
        /// </summary>
        internal const string QuadObj =
            "v -1 -1 0\nv 1 -1 0\nv 1 1 0\nv -1 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nvn 0 0 1\nf 1/1/1 2/2/1 3/3/1 4/4/1\n";

        /// <summary>
        /// A new script state joined to the player as Program joins it, running the given code.
        /// </summary>
        internal static ScriptManager Load(string code)
        {
            // PrepareToManageScriptState comes before AcceptNewCode, with ?.lua as the module
            // search pattern in which ? stands for the required name.
            var scripts = PlayerWindow.NewScripts();
            scripts.PrepareToManageScriptState(new[] { "?.lua" });
            scripts.AcceptNewCode(code);
            return scripts;
        }

        /// <summary>
        /// Writes a 2 by 2 PNG filled with one colour into the shared temp folder.
        /// </summary>
        internal static string Png(string name, Color color)
        {
            string path = GraphicsTests.TempFile(name);
            using (var bitmap = new Bitmap(2, 2))
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(color);
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        [WindowFact]
        public void ScriptsSetTimeBeatAndTempoAndPauseHoldsTime()
        {
            var results = PlayerWindow.Run(() =>
            {
                // At 120 beats per minute a beat lasts 0.5 s, so set_beat(8) puts time at 4 s and
                // get_beat returns 8; unpausing then lets the clock run.
                var scripts = Load(
                    "platform.beats_per_minute = 120\n" +
                    "platform:set_beat(8)\n" +
                    "atBeat = platform:get_time_s()\n" +
                    "beat = platform:get_beat()\n" +
                    "platform.is_paused = false\n");
                // After about 200 ms the running time is expected between 4.15 and 4.5.
                Thread.Sleep(200);
                var running = scripts.RunCode("return platform:get_time_s()").Number;
                // Time is sampled as the pause starts and again 200 ms later; the two must be
                // equal.
                scripts.RunCode("platform.is_paused = true held = platform:get_time_s()");
                Thread.Sleep(200);
                return new[] { scripts.RunCode("return atBeat").Number, scripts.RunCode("return beat").Number, running,
                               scripts.RunCode("return held").Number, scripts.RunCode("return platform:get_time_s()").Number };
            });
            Assert.Equal(4.0, results[0], 6);
            Assert.Equal(8.0, results[1], 6);
            Assert.InRange(results[2], 4.15, 4.5);
            Assert.Equal(results[3], results[4], 6);
        }

        [WindowFact]
        public void AudioStreamIsPickedByIndexAndDrivesTheClockAndTheLength()
        {
            // The 0.5 s and 2 s waves differ in length, so demo_length shows which one was loaded.
            string shortWave = AudioTests.Wave("short.wav", 0.5), longWave = AudioTests.Wave("long.wav", 2);
            var results = PlayerWindow.Run(() =>
            {
                var scripts = PlayerWindow.NewScripts();
                var audio = PlayerWindow.Player.AudioManager;
                // Index 1 picks the second path in the list, the 2 s wave, as demo_length 2.0
                // confirms.
                audio.AudioStreamIndex = 1;
                // The first load runs before Initialize; the load repeated after it sets the flag
                // that is checked. scope.length is only read once the execution scope changes.
                scripts.AcceptNewCode($"loaded = platform:load_audio_stream({{'{shortWave}', '{longWave}'}})\nscope = {{ length = 10 }}");
                audio.Initialize();
                try
                {
                    scripts.RunCode($"loaded = platform:load_audio_stream({{'{shortWave}', '{longWave}'}})");
                    var found = new List<double> { scripts.RunCode("return loaded").Boolean ? 1 : 0, scripts.RunCode("return platform.demo_length").Number };
                    PlayerWindow.Player.IsPaused = false;
                    audio.Play();
                    Thread.Sleep(300);
                    // set_time_s(1.25) moves the clock, read back at once between 1.24 and 1.29;
                    // 100 ms later the stream position and script time must agree within 0.05 s,
                    // so the stream drives the clock.
                    scripts.RunCode("platform:set_time_s(1.25)");
                    found.Add(scripts.RunCode("return platform:get_time_s()").Number);
                    Thread.Sleep(100);
                    found.Add(audio.StreamPositionInSeconds);
                    found.Add(scripts.RunCode("return platform:get_time_s()").Number);
                    // With ExecutionScope set to scope, demo_length reads scope.length, exactly
                    // 10, instead of the stream length.
                    scripts.ExecutionScope = "scope";
                    found.Add(scripts.RunCode("return platform.demo_length").Number);
                    // Pausing must not move Time by more than 0.04 s.
                    double playing = PlayerWindow.Player.Time;
                    PlayerWindow.Player.IsPaused = true;
                    found.Add(PlayerWindow.Player.Time - playing);
                    return found;
                }
                finally
                {
                    // Shutdown runs even when a call inside throws, so later tests find the audio
                    // stopped.
                    audio.Shutdown();
                }
            });
            Assert.Equal(1, results[0]);
            Assert.Equal(2.0, results[1], 3);
            Assert.InRange(results[2], 1.24, 1.29);
            Assert.InRange(results[3], 1.3, 1.6);
            Assert.InRange(results[4] - results[3], -0.05, 0.05);
            Assert.Equal(10.0, results[5]);
            Assert.InRange(results[6], -0.04, 0.04);
        }

        [WindowFact]
        public void InputSeesTheKeysAndTheMouseSentToTheWindow()
        {
            var results = PlayerWindow.Run(() =>
            {
                var scripts = Load("");
                // One frame is rendered before any event is raised.
                PlayerWindow.Player.StartRendering(PlayerWindow.Width, PlayerWindow.Height);
                PlayerWindow.Player.EndRendering();
                var form = PlayerWindow.Form;
                // Raise calls the form's protected handlers directly, as if the events had come
                // from the window system.
                Raise(form, "OnKeyDown", new KeyEventArgs(Keys.B));
                Raise(form, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 80, 45, 0));
                Raise(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 80, 45, 0));
                // mouse_pos is scaled to the window: (80,45) reads 0.25 on both axes in the test
                // window.
                var down = scripts.RunCode("return { platform.input:is_key_down(keys.B), platform.input:is_key_down(keys.A), platform.input.is_left_mouse_down, platform.input.mouse_pos.x, platform.input.mouse_pos.y }").Table;
                Raise(form, "OnKeyUp", new KeyEventArgs(Keys.B));
                Raise(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 80, 45, 0));
                var up = scripts.RunCode("return { platform.input:is_key_down(keys.B), platform.input.is_left_mouse_down }").Table;
                // Table values keep their order; ToObject turns them into booleans and doubles to
                // match the expected array.
                return down.Values.Concat(up.Values).Select(v => v.ToObject()).ToArray();
            });
            Assert.Equal(new object[] { true, false, true, 0.25, 0.25, false, false }, results);
        }

        /// <summary>
        /// Looks up a non-public instance method of Control by name, such as OnKeyDown, and invokes
        /// it with the one argument given.
        /// </summary>
        internal static void Raise(Control control, string method, EventArgs args) =>
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });

        [WindowFact]
        public void GlStringsNameTheRendererAndStatisticsCountObjects()
        {
            // Joining both strings lets one text carry the renderer and version names and an
            // object count.
            var text = PlayerWindow.Run(() => Load("").RunCode("return platform.gl_strings .. platform.gl_stats").String);
            Assert.Matches(@"Renderer: \S+", text);
            Assert.Contains("Version: ", text);
            Assert.Matches(@"Buffers: \d+", text);
        }

        [WindowFact]
        public void ResourcesBindFindAndUnloadByName()
        {
            // The OBJ goes to the temp folder, and the shader and PNG files are written beside it.
            string dir = Path.GetDirectoryName(GraphicsTests.TempFile("quad.obj", QuadObj));
            File.WriteAllText(Path.Combine(dir, "plain.vs"), GraphicsTests.PassVertex);
            File.WriteAllText(Path.Combine(dir, "plain.fs"), "void main(){ gl_FragColor = vec4(1.0); }");
            Png("white.png", Color.White);
            var found = PlayerWindow.Run(() =>
            {
                var resources = Load(ResourceFunctions).PlatformUserData.resources;
                resources.BindMeshToName("quad", Path.Combine(dir, "quad.obj"));
                resources.BindShaderToName("plain", Path.Combine(dir, "plain.vs"), Path.Combine(dir, "plain.fs"));
                resources.BindTextureToName("white", Path.Combine(dir, "white.png"));
                // Lookups are per kind: plain is bound as a shader, so GetMesh("plain") gives
                // null.
                var all = new object[] { resources.GetMesh("quad"), resources.GetShader("plain"), resources.GetTexture("white"), resources.GetMesh("plain") };
                resources.UnloadMesh("quad");
                resources.UnloadShader("plain");
                resources.UnloadTexture("white");
                // After unloading, each name looks up to null.
                return all.Concat(new object[] { resources.GetMesh("quad"), resources.GetShader("plain"), resources.GetTexture("white") }).ToArray();
            });
            Assert.IsType<Mesh>(found[0]);
            Assert.IsType<Shader>(found[1]);
            Assert.Equal(2, ((Texture)found[2]).width);
            Assert.Null(found[3]);
            Assert.Equal(new object[] { null, null, null }, found.Skip(4));
        }

        [WindowFact]
        public void CSharpNodeFromLuaDrawsIntoTheFramebufferItIsGiven()
        {
            string dir = Path.GetDirectoryName(GraphicsTests.TempFile("quad.obj", QuadObj));
            File.WriteAllText(Path.Combine(dir, "overlay.vs"), "#version 120\nattribute vec3 pos; attribute vec2 txc; varying vec2 uv; void main(){ uv = txc; gl_Position = vec4(pos, 1.0); }");
            File.WriteAllText(Path.Combine(dir, "overlay.fs"), "#version 120\nuniform sampler2D iChannel0; uniform float p0; uniform float p1; uniform float p2; varying vec2 uv;\n" +
                "void main(){ gl_FragColor = vec4(texture2D(iChannel0, uv).rgb, p2 * p0 + step(10.0, p1)); }");
            Png("white.png", Color.White);
            Png("pigs.png", Color.Magenta);
            // Paths go in Lua long brackets; the node is made from the full name of a C# type, and
            // its fbo, index and alpha inputs are set from Lua before it runs.
            string code = ResourceFunctions.Replace("\n", " ") + "\n" +
                $"bind_mesh_to_name('quad', [[{dir}/quad.obj]]) bind_shader_to_name('overlayshader', [[{dir}/overlay.vs]], [[{dir}/overlay.fs]])\n" +
                $"bind_texture_to_name('white', [[{dir}/white.png]]) bind_texture_to_name('spacepigs', [[{dir}/pigs.png]])\n" +
                "node = platform.csharp:create_node_from_type('Syvidor.Demo.common_overlayrenderer')\n" +
                "fbo = Framebuffer.make(64, 32)\n" +
                "node:set_input('fbo', fbo) node:set_input('index', 0) node:set_input('alpha', 1)\n";
            var pixels = PlayerWindow.Run(() =>
            {
                var scripts = Load(code);
                // A scene node's Initialize hands Jco the resources in a demo.
                Jco.Resources = scripts.PlatformUserData.resources;
                scripts.RunCode("node:initialize() node:execute(0) out = node:get_output('fbo')");
                // UserData.Object yields the C# Framebuffer the node output.
                var output = (Framebuffer)scripts.RunCode("return out").UserData.Object;
                output.bind();
                // Width 64 and height 32 fit in a byte and lead the result, followed by the RGBA
                // pixel.
                var seen = new[] { output.width, output.height }.Select(v => (byte)v).Concat(PlayerWindow.Pixel(10, 10)).ToArray();
                output.unbind();
                // With index 0 the pixel holds the magenta of spacepigs at full alpha; with index
                // -1 the next execute leaves it opaque black, as asserted below.
                scripts.RunCode("node:set_input('index', -1) node:execute(1)");
                output.bind();
                seen = seen.Concat(PlayerWindow.Pixel(10, 10)).ToArray();
                output.unbind();
                scripts.RunCode("node:shutdown()");
                return seen;
            });
            Assert.Equal(new byte[] { 64, 32, 255, 0, 255, 255, 0, 0, 0, 255 }, pixels);
        }

        /// <summary>
        /// NoInlining keeps the Shader reference inside this frame, so only the WeakReference
        /// reaches the caller and the shader can be collected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference MakeAndDrop() => new WeakReference(Shader.make(GraphicsTests.PassVertex, "void main(){ gl_FragColor = vec4(1.0); }"));

        /// <summary>
        /// The fragment stage reads a varying the vertex stage never writes, so linking fails with
        /// InvalidOperationException; NoInlining keeps these shaders out of the caller's frame too.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FailToLink() => Assert.Throws<InvalidOperationException>(() => Shader.make(GraphicsTests.PassVertex, "#version 120\nvarying vec4 unwritten; void main(){ gl_FragColor = unwritten; }"));

        [WindowFact]
        public void CollectedShaderIsDiscardedThroughThePreFrameQueue()
        {
            // Actions the player asks to run before a frame are caught here instead, so the test
            // decides when they run.
            var queue = new ConcurrentQueue<Action>();
            var player = PlayerWindow.Player;
            Action<Action> enqueue = queue.Enqueue;
            player.PreFrameExecutionRequested += enqueue;
            try
            {
                string before = PlayerWindow.Run(() => GL.Statistics);
                var dropped = PlayerWindow.Run(() => Enumerable.Range(0, 4).Select(i => MakeAndDrop()).ToArray());
                PlayerWindow.Run(() => { for (int i = 0; i < 4; i++) FailToLink(); });
                // Up to ten collect-and-finalise rounds, stopping once all four shaders are gone.
                for (int i = 0; i < 10 && dropped.Any(r => r.IsAlive); i++)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                // At least one collected shader queued an action.
                Assert.NotEmpty(queue);
                // A shader that failed to link deleted its objects already.
                Assert.DoesNotContain(queue, action => action.Target is Shader shader && shader.prg != 0 && shader.texUniIdx == null);
                string after = PlayerWindow.Run(() =>
                {
                    // The queued actions run inside Run, like every other GL call here.
                    while (queue.TryDequeue(out var action))
                        action();
                    return GL.Statistics;
                });
                // Shaders that earlier tests dropped may be discarded in the same queue.
                Assert.True(Count(after, "Programs") <= Count(before, "Programs") + 4 - dropped.Count(r => !r.IsAlive));
            }
            finally
            {
                // Unsubscribing restores normal pre-frame execution for later tests.
                player.PreFrameExecutionRequested -= enqueue;
            }
        }

        /// <summary>
        /// Takes the number after "kind: " on the first matching trimmed line; a kind missing from
        /// the statistics counts as 0.
        /// </summary>
        private static int Count(string statistics, string kind) =>
            int.Parse(statistics.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(kind + ": "))?.Substring(kind.Length + 2) ?? "0");
    }
}
