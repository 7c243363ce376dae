/*
 * Finds the subtitle entry to show at a given time, caching the last match so consecutive queries
 * inside the same entry skip the search.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    public class Subtitles
    {
        #region Fields

        private readonly IReadOnlyList<SubtitleEntry> _entries;

        private SubtitleEntry _lastEntry;

        #endregion

        #region Constructors and Destructors

        public Subtitles(IReadOnlyList<SubtitleEntry> entries)
        {
            _entries = entries;
        }

        #endregion

        #region Methods

        public SubtitleEntry GetEntryOrDefault(double time)
        {
            if (_lastEntry?.IsShownAt(time) == true) return _lastEntry;

            // Otherwise a linear scan picks the first entry in list order that covers the time. No
            // match stores and returns null, so the next call scans again.
            _lastEntry = _entries.FirstOrDefault(entry => entry.IsShownAt(time));
            return _lastEntry;
        }
        #endregion
    }
}
