/*
 * One subtitle, with start and end times in seconds and its text.
 */
#region Using Directives

using System.Diagnostics;
using System.Runtime.InteropServices;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [DebuggerDisplay("{Start} --> {End} : {Text}")]
    [ComVisible(false)]
    public class SubtitleEntry
    {
        #region Properties

        public double Start { get; set; }

        public double End { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// An End of zero marks an entry whose timecodes were never filled in.
        /// </summary>
        public bool IsValid => End != 0 && Text != null;
        #endregion

        #region Public Methods and Operators

        public bool IsShownAt(double time)
        {
            // The interval is half-open, so at a time equal to End the entry is no longer shown
            // and back-to-back entries never both match.
            return time >= Start && time < End;
        }
        #endregion
    }
}
