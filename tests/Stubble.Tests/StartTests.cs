/*
 * End-to-end tests that run Stubble.exe as a separate process, with or without a terminal, on Lua
 * demos and zip archives written to fresh temp folders. Results come back through the exit code,
 * the captured output, demo.log and files that the demo scripts write in their shutdown function.
 * Xdotool answers the player's dialogs while Player blocks until the process ends. The renderer
 * test takes screen pixels while the demo runs. The video test checks the exported file with
 * ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Runtime;
using Xunit;

namespace Stubble.Tests
{
    /// <summary>
    /// The start as its user runs it: Stubble.exe as a process, and Program's own Demo in-process
    /// for the launcher.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Player is expected beside the test assembly.
        /// </summary>
        private static readonly string Exe = Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location), "Stubble.exe");

        /// <summary>
        /// Counts frames, keeps the first and last time, and writes them when shutdown runs.
        /// </summary>
        internal const string CountingDemo =
            "frames = 0 times = {}\n" +
            "stubble = { load_resource_and_render_loader = function() return false end }\n" +
            "function run_frame() frames = frames + 1 times[#times + 1] = platform:get_time_s() return frames < 20 end\n" +
            "function shutdown() local f = io.open('seen.txt', 'w') f:write(frames, ' ', times[1], ' ', times[#times], ' ', platform.render_resolution.x, ' ', (helper or {}).name or '-') f:close() end\n";

        internal static string Folder(string name)
        {
            // Any earlier run's folder is deleted first, so no old output file can pass a test.
            string dir = Path.Combine(Path.GetTempPath(), "stubble-tests", name);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs the player; with a terminal through script(1), which is how a console user runs it.
        /// </summary>
        internal static (int code, string output) Player(string workingDirectory, bool terminal, params string[] args) => Player(Exe, workingDirectory, terminal, args);

        internal static (int code, string output) Player(string exe, string workingDirectory, bool terminal, params string[] args)
        {
            // Each argument is wrapped in single quotes for the shell command script runs; without
            // a terminal they become double quotes for mono's argument parsing.
            string arguments = string.Join(" ", args.Select(a => "'" + a + "'"));
            var info = terminal
                ? new ProcessStartInfo("script", $"-qec \"mono '{exe}' {arguments}\" /dev/null")
                : new ProcessStartInfo("mono", $"\"{exe}\" {arguments}".Replace("'", "\""));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = workingDirectory;
            using (var process = Process.Start(info))
            {
                // Standard output is read while the process runs, so a full pipe cannot block the
                // player before it exits.
                var output = process.StandardOutput.ReadToEndAsync();
                // After two minutes the player is killed, and the assert below reports that it did
                // not end.
                if (!process.WaitForExit(120000))
                    process.Kill();
                Assert.True(process.HasExited && output.Wait(1000), "The player did not end.");
                return (process.ExitCode, output.Result);
            }
        }

        /// <summary>
        /// Presses Return in the window with that exact title once it shows, as the user would.
        /// </summary>
        internal static Task Confirm(string title) => Task.Run(() =>
        {
            // --sync waits until a visible window whose whole title matches appears, and the
            // anchors keep longer titles from matching. The key goes to that window once it has
            // focus.
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", $"search --sync --onlyvisible --name \"^{title}$\" windowfocus --sync key Return") { UseShellExecute = false }))
                xdotool.WaitForExit(60000);
        });

        [Fact]
        public void HelpPrintsUsageAndBadArgumentsFail()
        {
            string dir = Folder("arguments");
            // Help counts as a failed start, with exit code 1.
            var help = Player(dir, true, "-h");
            Assert.Equal(1, help.code);
            Assert.Contains("Usage: Stubble.exe [options] [input file]", help.output);

            var dim = Player(dir, true, "-dim", "100", "x", "demo.dat");
            Assert.Equal(1, dim.code);
            Assert.Contains("Invalid arguments given for -dim", dim.output);

            var unknown = Player(dir, true, "-fast", "demo.dat");
            Assert.Equal(1, unknown.code);
            Assert.Contains("Unexpected argument '-fast'.", unknown.output);
        }

        [WindowFact]
        public void ScriptDemoPlaysItsFramesAndShutsDown()
        {
            string dir = Folder("script-demo");
            File.WriteAllText(Path.Combine(dir, "stubble_dump.lua"), CountingDemo);
            // The player starts in the temp folder, so demo.log is expected there. seen.txt,
            // written by the script, is expected beside the script.
            var run = Player(Path.GetTempPath(), false, "-s", "-w", "-dim", "320", "180", "-dbg", Path.Combine(dir, "stubble_dump.lua"));
            Assert.Equal(0, run.code);
            var seen = File.ReadAllText(Path.Combine(dir, "seen.txt")).Split(' ');
            Assert.Equal("20", seen[0]);
            // The later frame must have a later time, so the time the script reads advances from
            // frame to frame.
            Assert.True(double.Parse(seen[2]) > double.Parse(seen[1]));
            Assert.Equal("320", seen[3]);
            Assert.Contains("Launching demo!", File.ReadAllText(Path.Combine(Path.GetTempPath(), "demo.log")));
        }

        /// <summary>
        /// -dbg starts demo.log anew, the script sees its window's handle, and a script without
        /// the loader function gets the player's own message.
        /// </summary>
        [WindowFact]
        public void DebugLogStartsEmptyAndAScriptWithoutTheLoaderIsReported()
        {
            string dir = Folder("no-loader");
            // A long earlier log that -dbg has to replace rather than append to.
            File.WriteAllText(Path.Combine(dir, "demo.log"), string.Concat(Enumerable.Repeat("an earlier run\n", 1000)));
            File.WriteAllText(Path.Combine(dir, "stubble_dump.lua"), "stubble = {} io.open('handle.txt', 'w'):write(platform.window_handle):close()\n");
            Player(dir, false, "-s", "-w", "-dbg", "stubble_dump.lua");
            string log = File.ReadAllText(Path.Combine(dir, "demo.log"));
            Assert.Contains("no function called 'load_resource_and_render_loader'. Invalid demo export!", log);
            Assert.DoesNotContain("an earlier run", log);
            Assert.NotEqual("0", File.ReadAllText(Path.Combine(dir, "handle.txt")));
        }

        /// <summary>
        /// A demo that clears its frames to one colour plays until the test has seen the middle of
        /// the screen, where the player centres its window: first with the classic renderer, then
        /// with the Veldrid one that launcher.txt names.
        /// </summary>
        [WindowFact]
        public void VeldridRendererNamedByTheLauncherFileDrawsTheSameFrames()
        {
            // The factory maps each kind to its renderer type, in the order asked.
            var renderers = PlayerWindow.Run(() => new[] { RendererKind.VeldridGl, RendererKind.Classic }
                .Select(kind => RendererFactory.Create(kind, PlayerWindow.Input, new GenericLog(_ => { }, _ => { }, _ => { })).GetType()).ToArray());
            Assert.Equal(new[] { typeof(VeldridRenderer), typeof(StubbleRenderer) }, renderers);

            // A second Initialize keeps the device, and a shutdown before any frame leaves the GUI
            // of the window's own renderer alone.
            var kept = PlayerWindow.Run(() =>
            {
                // The current GL context is saved so that it can be made current again after the
                // Veldrid device is shut down.
                var context = Syvidor.Daltavia.Stubble.Platform.WindowsAPI.wglGetCurrentContext();
                var veldrid = new VeldridRenderer(PlayerWindow.Input, new GenericLog(_ => { }, _ => { }, _ => { }));
                veldrid.Initialize(PlayerWindow.Width, PlayerWindow.Height);
                var device = veldrid.Device;
                veldrid.Initialize(PlayerWindow.Width, PlayerWindow.Height);
                bool same = device == veldrid.Device;
                veldrid.Shutdown();
                Syvidor.Daltavia.Stubble.Platform.WindowsAPI.wglMakeCurrent(PlayerWindow.Form.Handle, context);
                return Tuple.Create(same, ImGuiNET.ImGui.GetCurrentContext() != IntPtr.Zero);
            });
            Assert.True(kept.Item1);
            Assert.True(kept.Item2);

            string dir = Folder("renderers");
            File.WriteAllText(Path.Combine(dir, "stubble_dump.lua"),
                "stubble = { load_resource_and_render_loader = function() return false end }\n" +
                "function run_frame() gl.ClearColor(0.2, 0.6, 0.4, 1) gl.Clear(16384) return io.open('seen.txt') == nil and platform:get_time_s() < 60 end\n");
            var seen = new List<Color>();
            // An empty launcher.txt runs the classic renderer; the second run names Veldrid_GL.
            foreach (string launcher in new[] { "", "Renderer=Veldrid_GL\n" })
            {
                File.WriteAllText(Path.Combine(dir, "launcher.txt"), launcher);
                // The file from the previous run would stop the demo at its first frame, so it is
                // deleted.
                File.Delete(Path.Combine(dir, "seen.txt"));
                var middle = Task.Run(() =>
                {
                    var screen = Screen.PrimaryScreen.Bounds;
                    var colour = Color.Black;
                    using (var shot = new Bitmap(1, 1))
                    using (var graphics = Graphics.FromImage(shot))
                        for (var watch = Stopwatch.StartNew(); colour.G < 100 && watch.Elapsed.TotalSeconds < 30; Thread.Sleep(100))
                        {
                            graphics.CopyFromScreen(screen.Width / 2, screen.Height / 2, 0, 0, shot.Size);
                            colour = shot.GetPixel(0, 0);
                        }
                    File.WriteAllText(Path.Combine(dir, "seen.txt"), colour.ToString());
                    return colour;
                });
                Assert.Equal(0, Player(dir, false, "-s", "-w", "-dim", "320", "180", Path.Combine(dir, "stubble_dump.lua")).code);
                seen.Add(middle.Result);
            }
            Assert.Equal(Color.FromArgb(51, 153, 102), seen[0]);
            Assert.Equal(seen[0], seen[1]);
        }

        [WindowFact]
        public async Task ArchiveBesideThePlayerPlaysWithRequireAndDumps()
        {
            string player = Folder("player-copy");
            // A copy of the player, without the test assemblies, so that demo.dat is the archive
            // beside the exe it runs.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Exe)).Where(f => !Path.GetFileName(f).StartsWith("Stubble.Tests")))
                File.Copy(file, Path.Combine(player, Path.GetFileName(file)));
            string archive = Path.Combine(player, "demo.dat");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                // The script requires 'helper' while the entry is named Helper.lua, so the lookup
                // in the archive must find it despite the case.
                Write(zip, "stubble_dump.lua", "helper = require('helper')\n" + CountingDemo);
                Write(zip, "Helper.lua", "return { name = 'zipped' }");
            }
            string work = Folder("archive-work");
            string copy = Path.Combine(player, "Stubble.exe");
            // With no input file, the player plays the archive beside it, and shutdown writes
            // seen.txt in the working directory.
            var run = Player(copy, work, false, "-s", "-w", "-dim", "320", "180");
            Assert.Equal(0, run.code);
            Assert.EndsWith(" zipped", File.ReadAllText(Path.Combine(work, "seen.txt")));

            // Confirm starts before Player, because Player blocks until the process has ended.
            var confirmed = Confirm("Stubble");
            var dump = Player(copy, work, false, "-dump");
            await confirmed;
            Assert.Equal(1, dump.code);
            // -dump exits with 1 and writes the archive's files into a demo folder beside the
            // player.
            Assert.Equal("return { name = 'zipped' }", File.ReadAllText(Path.Combine(player, "demo", "Helper.lua")));
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            // Disposing the writer flushes the text and closes the entry's stream, which must
            // happen before the next entry is created.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(text);
        }

        /// <summary>
        /// The loader draws a blue top half for twelve frames before the show starts; the input
        /// path is relative to the player's working directory.
        /// </summary>
        [WindowFact]
        public async Task VideoExportWritesEveryFrameBesideTheInput()
        {
            string dir = Folder("video-demo");
            // The loader clears only the scissor rectangle 0, 90, 320, 90, the upper 90 of 180
            // rows, because GL's y counts from the bottom. It starts the audio on its first call
            // and returns true until its twelfth call.
            File.WriteAllText(Path.Combine(dir, "stubble_dump.lua"), CountingDemo.Replace("load_resource_and_render_loader = function() return false end",
                "load_resource_and_render_loader = function() loads = (loads or 0) + 1\n" +
                "gl.Enable(3089) gl.Scissor(0, 90, 320, 90) gl.ClearColor(0, 0, 1, 1) gl.Clear(16384) gl.Disable(3089)\n" +
                $"if loads == 1 then platform:load_audio_stream({{ [[{AudioTests.Wave("video.wav", 2)}]] }}) end return loads < 12 end"));
            var confirmed = Confirm("Video export");
            // The working directory is the parent of the test folder, so the input path is
            // relative and the video must still land beside the script.
            var run = Player(Path.GetDirectoryName(dir), false, "-s", "-w", "-dim", "320", "180", "-video", Path.Combine("video-demo", "stubble_dump.lua"));
            await confirmed;
            Assert.Equal(0, run.code);
            string video = Path.Combine(dir, "Stubble.mp4");
            string probe = VideoTests.Probe(video);
            // The twelve loading frames and the twenty frames of run_frame, at the dialog's 60 fps.
            Assert.Contains("codec_name=h264|width=320|height=180|r_frame_rate=60/1", probe);
            // 32 frames are the 12 loading frames plus the 20 of run_frame.
            Assert.Contains("nb_read_frames=32", probe);
            Assert.Contains("codec_name=aac", probe);

            var rgb = VideoTests.FirstFrame(video);
            // Pixel offsets count rows from the top, 320 pixels of 3 bytes per row: row 20 at
            // column 160 is in the blue half and row 160 is in the black half, each within 12 per
            // channel.
            GraphicsTests.AssertNear(new byte[] { 0, 0, 255 }, rgb.Skip((20 * 320 + 160) * 3).Take(3).ToArray(), 12);
            GraphicsTests.AssertNear(new byte[] { 0, 0, 0 }, rgb.Skip((160 * 320 + 160) * 3).Take(3).ToArray(), 12);

            // The sound starts with the show, after the loading frames: 12 / 60 s.
            var sound = VideoTests.Run("ffmpeg", $"-v error -i \"{video}\" -map 0:a -f s16le -ac 1 -");
            // The sound is decoded as mono 16-bit samples, and the first sample louder than 100
            // marks where it starts.
            int first = Enumerable.Range(0, sound.Length / 2).First(i => Math.Abs(BitConverter.ToInt16(sound, i * 2)) > 100);
            // At 44100 samples per second the start must be 12 / 60 = 0.2 s in, within one frame
            // of 1/60 s.
            Assert.InRange(first / 44100.0, 0.2, 0.2 + 1 / 60.0);
        }
    }
}
