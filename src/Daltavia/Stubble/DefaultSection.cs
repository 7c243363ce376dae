/*
 * Gives typed read access to the settings of one INI section, with defaults for missing or
 * unusable entries: strings fall back to empty, integers to -1, flags to false and the renderer to
 * Classic.
 */
using System;

namespace Syvidor.Daltavia.Stubble
{
    class DefaultSection
    {
        private readonly Runtime.IniReader.Section _defaultSection;

        public bool HasLaunchButtonText => HasEntry("LaunchButtonText");

        public string LaunchButtonText => GetString("LaunchButtonText");

        public bool HasToolTipText => HasEntry("ToolTipText");

        public string ToolTipText => GetString("ToolTipText");

        /// <summary>
        /// Both Pouet keys must be present; their values are not checked here.
        /// </summary>
        public bool IsPreparedForPouet => HasEntry("PouetGroupId") && HasEntry("PouetProdRegex");

        public RendererKind RendererKind => GetRendererKind(_defaultSection["Renderer"]);

        public bool SkipLauncher => String.Equals(GetString("SkipLauncher"), "true", StringComparison.OrdinalIgnoreCase);

        public string DefaultSubtitle => GetString("DefaultSubtitle");

        public string DefaultAudioStreamName => GetString("DefaultAudioStream");

        /// <summary>
        /// Entries are separated by ';' and empty ones are dropped, so "music;;voice" gives two
        /// names and a missing key gives an empty array.
        /// </summary>
        public string[] AudioStreamNames => GetString("AudioStreams")
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        public int PouetGroupId => GetInt("PouetGroupId");

        public string PouetProdRegex => GetString("PouetProdRegex");

        public DefaultSection(Runtime.IniReader.Section defaultSection)
        {
            _defaultSection = defaultSection;
        }

        private bool HasEntry(string key) => _defaultSection.ContainsKey(key);

        private string GetString(string key) => _defaultSection[key] ?? string.Empty;

        private int GetInt(string key)
        {
            int result;
            return Int32.TryParse(GetString(key), out result) ? result : -1;
        }

        private static RendererKind GetRendererKind(string kind)
        {
            // Only the exact, case-sensitive value Veldrid_GL selects the Veldrid renderer.
            if (kind == "Veldrid_GL") return RendererKind.VeldridGl;
            return RendererKind.Classic;
        }
    }
}
