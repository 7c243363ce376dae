using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// What the user chose in the launcher, or what skipping it chose.
    /// </summary>
    [ComVisible(false)]
    public class SettingsChoice
    {
        /// <summary>
        /// The swap interval: 1 waits for the vertical refresh, 0 does not.
        /// </summary>
        public int VSync { get; set; }
    }
}
