/*
 * Holds the options that ArgumentParser.Parse reads from the command line; CustomRenderSize stays
 * null unless a valid -dim was given, and the flags default to false.
 */
using System.Drawing;

namespace Syvidor.Daltavia.Stubble
{
    class DemoArguments
    {
        public Size? CustomRenderSize { get; set; }

        public bool DebugMode { get; set; }

        public bool DumpData { get; set; }

        public string DumpArchivePath { get; set; }

        public string InputFilepath { get; set; }

        public bool SkipLauncher { get; set; }

        public bool RenderToVideo { get; set; }

        public bool WindowedMode { get; set; }
    }
}
