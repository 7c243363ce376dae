/*
 * Keeps a mirror of the Windows cursor display count so that IsCursorShown can call Cursor.Show or
 * Cursor.Hide just enough times to cross the visibility threshold. It also asks Windows to keep
 * the display on.
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Windows.Forms;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    public class Util
    {
        #region Static Fields
        public static bool IsCursorShown
        {
            get { return _cursorDisplayCounter >= 0; }
            set
            {
                // The cursor is visible while the count is zero or more, so showing raises the
                // mirror to exactly 0 and hiding lowers it to exactly -1. For example, from -3,
                // setting true makes three Show calls; setting the state it already has makes no
                // call.
                if (value)
                {
                    while (_cursorDisplayCounter < 0)
                    {
                        _cursorDisplayCounter++;
                        Cursor.Show();
                    }
                }
                else
                {
                    while (_cursorDisplayCounter >= 0)
                    {
                        _cursorDisplayCounter--;
                        Cursor.Hide();
                    }
                }
            }
        }

        private static int _cursorDisplayCounter;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Seeds the mirror as shown, the count Windows starts a process with. Show or Hide calls
        /// made outside this class are not tracked.
        /// </summary>
        static Util()
        {
            _cursorDisplayCounter = IsCursorShown ? 0 : -1;
        }

        #endregion

        #region Methods
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        internal static void PreventScreensaver()
        {
            // ES_CONTINUOUS keeps the display-required request in force for this thread until it
            // is changed again, rather than resetting the idle timer only once.
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED);
        }

        #endregion
    }

    [System.Flags]
    internal enum EXECUTION_STATE : uint
    {
        ES_DISPLAY_REQUIRED = 0x00000002,
        ES_CONTINUOUS = 0x80000000
    }
}
