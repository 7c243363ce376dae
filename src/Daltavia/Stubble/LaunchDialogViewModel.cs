using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The launcher's state: what the demo offers and what the user picks. PouetInfo may arrive
    /// later from another thread; PropertyChanged tells the dialog.
    /// </summary>
    [ComVisible(false)]
    public class LaunchDialogViewModel : INotifyPropertyChanged, IDisposable
    {
        private PouetInfo _pouetInfo;
        private DisplayInformation _selectedDisplay;

        /// <summary>
        /// The first display and its first resolution start selected.
        /// </summary>
        public LaunchDialogViewModel(IEnumerable<DisplayInformation> displays)
        {
            AllDisplays = displays.ToList();
            SelectedDisplay = AllDisplays.FirstOrDefault();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public List<DisplayInformation> AllDisplays { get; }

        /// <summary>
        /// Picking another display picks its first resolution unless it offers the current one.
        /// </summary>
        public DisplayInformation SelectedDisplay
        {
            get => _selectedDisplay;
            set
            {
                _selectedDisplay = value;
                if (value != null && !value.Resolutions.Contains(SelectedResolution))
                    SelectedResolution = value.Resolutions.First();
            }
        }

        public Size SelectedResolution { get; set; }
        public bool Fullscreen { get; set; }
        public bool SelectedVSyncOption { get; set; } = true;
        public bool RenderVideo { get; set; }
        public SubtitleChoices Subtitles { get; set; }
        public AudioStreamChoices AudioStreams { get; set; }

        public string DemoTitle { get; set; }
        public string GroupName { get; set; }
        public string Copyright { get; set; }
        public Stream SplashStream { get; set; }
        public Icon ApplicationIcon { get; set; }
        public string LaunchButtonText { get; set; } = "Launch";
        public string ToolTipText { get; set; }

        public PouetInfo PouetInfo
        {
            get => _pouetInfo;
            set
            {
                _pouetInfo = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PouetInfo)));
            }
        }

        /// <summary>
        /// What the launch keeps for the next start.
        /// </summary>
        public LauncherSettings ToSettings() => new LauncherSettings
        {
            Fullscreen = Fullscreen,
            DisplayName = SelectedDisplay?.DisplayName,
            Resolution = SelectedResolution,
            VSync = SelectedVSyncOption,
            AudioStream = AudioStreams?.SelectedName,
            Subtitle = Subtitles?.SelectedSubtitle?.DisplayName
        };

        public void Dispose()
        {
            SplashStream?.Dispose();
            SplashStream = null;
        }
    }
}
