using System.Drawing;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// What the user chose in the launcher, or what skipping it chose.
    /// </summary>
    [ComVisible(false)]
    public class SettingsChoice
    {
        public SettingsChoice(LaunchDialogViewModel viewModel, SubtitleChoices subtitles, AudioStreamChoices audioStreams)
        {
            DisplayInfo = viewModel.SelectedDisplay.DisplayInfo;
            Resolution = viewModel.SelectedResolution;
            IsFullscreen = viewModel.Fullscreen;
            VSync = viewModel.SelectedVSyncOption ? 1 : 0;
            Subtitles = subtitles;
            AudioStreams = audioStreams;
        }

        public DisplayInfo DisplayInfo { get; }

        /// <summary>
        /// The render size.
        /// </summary>
        public Size Resolution { get; }

        /// <summary>
        /// Fullscreen covers the whole screen; a window is as large as the render size.
        /// </summary>
        public Size WindowResolution => IsFullscreen ? new Size(DisplayInfo.ScreenWidth, DisplayInfo.ScreenHeight) : Resolution;

        public bool IsFullscreen { get; }

        /// <summary>
        /// The swap interval: 1 waits for the vertical refresh, 0 does not.
        /// </summary>
        public int VSync { get; }

        public SubtitleChoices Subtitles { get; }
        public AudioStreamChoices AudioStreams { get; }
    }
}
