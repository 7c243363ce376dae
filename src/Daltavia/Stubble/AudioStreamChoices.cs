using System;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The audio streams a demo offers by name (launcher file: AudioStreams, DefaultAudioStream).
    /// </summary>
    [ComVisible(false)]
    public class AudioStreamChoices
    {
        public string[] Names { get; set; }
        public string SelectedName { get; set; }

        /// <summary>
        /// The position of the selected name, which picks the path that load_audio_stream loads;
        /// 0 when the name is not offered.
        /// </summary>
        public int SelectedStreamIndex => Math.Max(0, Array.IndexOf(Names ?? new string[0], SelectedName));
    }
}
