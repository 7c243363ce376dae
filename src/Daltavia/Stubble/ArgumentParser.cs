/*
 * Turns command-line arguments into a DemoArguments object for the demo player, and reports bad
 * input through the log and a usage text. Parse walks the array once. Flags may come in any order,
 * -dim consumes the two values after it, and the last argument that is not a flag is taken as the
 * input file. The usage text goes to the log when a console window exists and to a message box
 * otherwise.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble
{
    class ArgumentParser
    {
        private readonly ILog _log;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// True when the process has a console window attached, which decides where PrintUsage
        /// sends its text.
        /// </summary>
        public bool IsConsoleApplication => GetConsoleWindow() != IntPtr.Zero;

        public ArgumentParser(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Returns false when the caller should stop, either after help was shown or after an error
        /// was reported; result is still assigned then, but only partly filled.
        /// </summary>
        public bool Parse(string[] args, out DemoArguments result)
        {
            int i = 0;
            // Shares i with the loop, so each call consumes one argument and the loop's own
            // increment then steps past it; past the end of the array it yields null.
            Func<string> next = () =>
            {
                if (++i >= args.Length) return null;
                return args[i];
            };

            result = new DemoArguments();
            for (i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg == "-dump")
                {
                    result.DumpData = true;
                    // -dump ends parsing at once and ignores any later arguments; when no value
                    // follows it, the path stays null.
                    result.DumpArchivePath = next();
                    return true;
                }
                if (arg == "-s")
                {
                    result.SkipLauncher = true;
                    continue;
                }
                if (arg == "-w")
                {
                    result.WindowedMode = true;
                    continue;
                }
                if (arg == "-dim")
                {
                    // With "-dim 1280" at the end of the array, h is null, TryParse fails and the
                    // option is rejected.
                    var w = next();
                    var h = next();
                    int width, height;
                    // A later -dim replaces an earlier size, even with values that do not parse.
                    result.CustomRenderSize = int.TryParse(w, out width) && int.TryParse(h, out height) ? new Size(width, height) : (Size?)null;

                    // Accepted widths are 160 to 16383 and accepted heights 100 to 16383, so "-dim
                    // 100 100" fails on the width.
                    if (result.CustomRenderSize != null
                        && IsValidRenderSize(result.CustomRenderSize.Value))
                        continue;

                    _log.Error("Invalid arguments given for -dim");
                    PrintUsage();
                    return false;
                }
                if (arg == "-dbg")
                {
                    result.DebugMode = true;
                    continue;
                }
                if (arg == "-video")
                {
                    result.RenderToVideo = true;
                    continue;
                }
                if (arg == "-?" || arg == "/?" || arg == "-h" || arg == "--help")
                {
                    PrintUsage();
                    return false;
                }
                else if (i + 1 == args.Length)
                {
                    // Only the final argument may be a bare value. For "-w demo.dat" it becomes
                    // the input file, while a bare value earlier in the array is an error.
                    result.InputFilepath = arg;
                }
                else
                {
                    _log.Error($"Unexpected argument '{arg}'.");
                    PrintUsage();
                    return false;
                }
            }
            return true;
        }

        private void PrintUsage()
        {
            string[] usageText = {
                $"Usage: {Assembly.GetEntryAssembly().GetName().Name}.exe [options] [input file]",
                "",
                "options:",
                "-dim <width> <height>:",
                "\tforces a specific resolution.",
                "-dbg",
                "\tenables debug mode, writes log infos into demo.log.",
                "-dump [archive path]",
                "\tExtracts the demo data into a demo sub directory and quits.",
                "\ta path argument can be given to override the default demo.dat",
                "\tor embedded resource source.",
                "-s",
                "\tskips the launcher dialog.",
                "-video",
                "\tenables render to video mode.",
                "-w",
                "\tenabled windowed mode.",
                "-? /? -h --help",
                "\tprints this usage text.",
                "",
                "the input file may either be an exported stubble_dump.lua file or",
                "a demo archive (e.g. a demo.dat).",
            };
            // A GUI process has no console to write to, so the text is shown in a dialog instead.
            if (IsConsoleApplication)
                usageText.ToList().ForEach(_log.Message);
            else
                MessageBox.Show(string.Join("\n", usageText), Assembly.GetEntryAssembly().GetName().Name);
        }

        private static bool IsValidRenderSize(Size size)
        {
            return size.Width >= 160 && size.Width < 0x4000
                && size.Height >= 100 && size.Height < 0x4000;
        }
    }
}
