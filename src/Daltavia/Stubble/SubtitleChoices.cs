using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// One entry of the launcher file's [subtitles] section: the name shown, and the .srt path.
    /// </summary>
    [ComVisible(false)]
    public class SubtitleInformation
    {
        public string DisplayName { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// The subtitle files a demo offers and the one chosen. The first entry stands for no
    /// subtitles.
    /// </summary>
    [ComVisible(false)]
    public class SubtitleChoices
    {
        public SubtitleInformation[] AllSubtitles { get; set; }
        public SubtitleInformation SelectedSubtitle { get; set; }
        public bool AreAvailable => AllSubtitles != null && AllSubtitles.Length > 0;

        /// <summary>
        /// The entry with that display name, or else the first one.
        /// </summary>
        public SubtitleInformation GetSubtitleNamedOrDefault(string displayName) =>
            AllSubtitles?.FirstOrDefault(info => info.DisplayName == displayName) ?? AllSubtitles?.FirstOrDefault();
    }
}
