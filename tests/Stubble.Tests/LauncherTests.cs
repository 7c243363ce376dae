/*
 * Runs the player as a separate process against a counting demo to check how the launcher settles
 * its settings: launcher.txt against launcher.ini, choices saved in the current user's registry,
 * keys sent to the launcher window, and prod details from a local Pouet API stub shown in the
 * dialog. The demo writes seen.txt, whose fields 3 and 4 hold the width it ran at and the demo
 * length; the length tells which audio stream was loaded. Keys reach the dialog through xdotool,
 * started on a background task before the player.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Runtime;
using Xunit;

namespace Stubble.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// The counting demo, loading the audio stream that the launcher's choice picks and
        /// writing the demo length it then sees.
        /// </summary>
        private static string DemoWithStreams(string name)
        {
            string dir = StartTests.Folder(name);
            // Lua long brackets hold the paths so they need no escaping; the streams last 0.5 and
            // 2 seconds, so a length of 2 means the second, Long, stream was loaded.
            string streams = $"{{ [[{AudioTests.Wave("stream-short.wav", 0.5)}]], [[{AudioTests.Wave("stream-long.wav", 2)}]] }}";
            // Both Replace calls depend on exact text in CountingDemo, and an absent substring
            // leaves the demo unchanged; the first loads the streams, the second makes the demo
            // record platform.demo_length.
            File.WriteAllText(Path.Combine(dir, "stubble_dump.lua"), StartTests.CountingDemo
                .Replace("return false end }", $"platform:load_audio_stream({streams}) return false end }}")
                .Replace("(helper or {}).name or '-'", "platform.demo_length"));
            return dir;
        }

        private static string[] Seen(string dir) => File.ReadAllText(Path.Combine(dir, "seen.txt")).Split(' ');

        [WindowFact]
        public void LauncherTxtWinsOverIniSkipsTheLauncherAndPicksTheDefaultStream()
        {
            string dir = DemoWithStreams("launcher-defaults");
            // launcher.txt asks to skip the dialog with upper-case TRUE and defaults to Long,
            // launcher.ini says the opposite; no key is sent, so exit code 0 with length 2 shows
            // launcher.txt was obeyed.
            File.WriteAllText(Path.Combine(dir, "launcher.txt"), "# defaults\nSkipLauncher=TRUE\nAudioStreams=Short;Long\nDefaultAudioStream=Long\n");
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), "SkipLauncher=false\nAudioStreams=Short;Long\nDefaultAudioStream=Short\n");
            var run = StartTests.Player(dir, false, "-w", "-dim", "320", "180", Path.Combine(dir, "stubble_dump.lua"));
            Assert.Equal(0, run.code);
            Assert.Equal("2", Seen(dir)[4]);
        }

        [WindowFact]
        public async Task LaunchRestoresTheSavedChoiceAndSavesItAgainWhileCancelEndsWithZero()
        {
            string dir = DemoWithStreams("launcher-registry");
            var registry = new LauncherSettingsRegistry("Syvidor", "Syvidor Stubble™");
            try
            {
                // Press starts before the player so xdotool's --sync search waits for the dialog;
                // Escape cancels, the process still exits with 0, and seen.txt never appears.
                var cancelled = Press("Escape");
                var cancel = StartTests.Player(dir, false, "-w", "-dim", "320", "180", Path.Combine(dir, "stubble_dump.lua"));
                await cancelled;
                Assert.Equal(0, cancel.code);
                Assert.False(File.Exists(Path.Combine(dir, "seen.txt")));

                // A quarter of the screen is offered, but not chosen unless restored.
                var quarter = new Size(Screen.PrimaryScreen.Bounds.Width / 4, Screen.PrimaryScreen.Bounds.Height / 4);
                // launcher.txt now lists streams without skipping, so the dialog opens with this
                // saved choice restored; Return accepts it, and without -dim the demo width comes
                // from the quarter-screen size.
                registry.SaveSettings(new LauncherSettings { Resolution = quarter, Fullscreen = false, VSync = false, AudioStream = "Long" });
                File.WriteAllText(Path.Combine(dir, "launcher.txt"), "AudioStreams=Short;Long\n");
                var launched = Press("Return");
                var run = StartTests.Player(dir, false, "-w", Path.Combine(dir, "stubble_dump.lua"));
                await launched;
                Assert.Equal(0, run.code);
                Assert.Equal(new[] { quarter.Width.ToString(), "2" }, Seen(dir).Skip(3));
                // Launching saves the choice again, now with a display name filled in.
                var saved = registry.LoadSettings();
                Assert.Equal(quarter, saved.Resolution);
                Assert.Equal("Long", saved.AudioStream);
                Assert.False(saved.VSync);
                Assert.NotNull(saved.DisplayName);
            }
            finally
            {
                // Removes the Software subkey the store wrote under, even after a failure; false
                // stops a missing key from throwing.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Syvidor", false);
            }
        }

        private static Task Press(string key) => Task.Run(() =>
        {
            // Waits for a visible window whose title matches, focuses it and sends the key;
            // WaitForExit caps the wait at 60 seconds.
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", $"search --sync --onlyvisible --name \"^Syvidor Stubble\" windowfocus --sync key {key}") { UseShellExecute = false }))
                xdotool.WaitForExit(60000);
        });

        [Fact]
        public void ProdInfoFromThePouetApiReachesTheOpenLauncher()
        {
            // The stub server script is found relative to the test assembly and listens on port
            // 8091; the half-second sleep gives it time to start.
            string server = Path.Combine(Path.GetDirectoryName(typeof(LauncherTests).Assembly.Location), "../../../../stubs/pouet/server.py");
            using (var pouet = Process.Start(new ProcessStartInfo("python3", $"\"{server}\" 8091") { UseShellExecute = false }))
            {
                try
                {
                    Thread.Sleep(500);
                    // The same prod id is asked with two name patterns: a pattern the stub's prod
                    // does not match yields false and null, the other returns the prod.
                    Assert.False(PouetApi.TryGetSingleProd(4242, "^Tracker", out var none));
                    Assert.Null(none);
                    Assert.True(PouetApi.TryGetSingleProd(4242, "^Stubble\\sExample$", out var prod));
                    // GetPouetInfoFrom is private and static, so reflection calls it to build the
                    // info the dialog shows.
                    var info = (PouetInfo)typeof(Demo).GetMethod("GetPouetInfoFrom", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { prod });
                    Assert.Equal("2nd", info.Placement);

                    var display = new DisplayInformation { DisplayInfo = new DisplayInfo { DeviceName = "screen" }, Resolutions = new[] { new Size(640, 360) }.ToList() };
                    using (var viewModel = new LaunchDialogViewModel(new[] { display }) { DemoTitle = "Pouet test", GroupName = "Tests" })
                    {
                        LaunchDialog dialog = null;
                        bool? result = null;
                        // The dialog runs modal on its own STA thread while this thread polls it;
                        // the info is assigned from a pool thread after Shown, so the view-model
                        // change arrives off the UI thread.
                        var window = new Thread(() =>
                        {
                            dialog = new LaunchDialog { DataContext = viewModel };
                            dialog.Shown += (s, e) => Task.Run(() => viewModel.PouetInfo = info);
                            result = dialog.ShowDialog();
                        });
                        window.SetApartmentState(ApartmentState.STA);
                        window.Start();
                        string shown = null;
                        // Polls every 50 ms for at most 200 rounds, about 10 seconds, collecting
                        // every control's text through Invoke until the placement line shows.
                        for (int i = 0; i < 200 && (shown == null || !shown.Contains("2nd at")); i++)
                        {
                            Thread.Sleep(50);
                            if (dialog != null && dialog.IsHandleCreated)
                                shown = (string)dialog.Invoke(new Func<string>(() => string.Join("|", Texts(dialog))));
                        }
                        // Closing without accepting makes ShowDialog return false.
                        dialog.Invoke(new Action(dialog.Close));
                        Assert.True(window.Join(10000));
                        Assert.False(result);
                        Assert.Contains("2nd at Example Party 2026", shown);
                        Assert.Contains("42 rulez, 7 piggies, 3 sucks", shown);
                        Assert.Contains("Meteoriks nominee", shown);
                        Assert.Contains("https://www.pouet.net/prod.php?which=90001", shown);
                    }
                }
                finally
                {
                    pouet.Kill();
                }
            }
        }

        /// <summary>
        /// Depth-first: the control's own text, then each child's subtree.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> Texts(Control control) =>
            new[] { control.Text }.Concat(control.Controls.Cast<Control>().SelectMany(Texts));
    }
}
