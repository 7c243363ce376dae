using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// A screen rectangle in desktop pixels.
    /// </summary>
    [ComVisible(false)]
    public struct RECT
    {
        public int left, top, right, bottom;
    }

    /// <summary>
    /// One screen: its name, native size and place on the desktop.
    /// </summary>
    [ComVisible(false)]
    public class DisplayInfo
    {
        public string DeviceName { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public RECT ScreenArea { get; set; }
    }

    [ComVisible(false)]
    public class DisplayInfoCollection : List<DisplayInfo>
    {
    }

    [ComVisible(false)]
    public static class EnumerateDisplays
    {
        /// <summary>
        /// The screens as Windows Forms reports them, the primary one first.
        /// </summary>
        public static DisplayInfoCollection GetDisplayInfo()
        {
            var displays = new DisplayInfoCollection();
            foreach (var screen in Screen.AllScreens)
            {
                Rectangle bounds = screen.Bounds;
                var info = new DisplayInfo
                {
                    DeviceName = screen.DeviceName,
                    ScreenWidth = bounds.Width,
                    ScreenHeight = bounds.Height,
                    ScreenArea = new RECT { left = bounds.Left, top = bounds.Top, right = bounds.Right, bottom = bounds.Bottom }
                };
                if (screen.Primary)
                    displays.Insert(0, info);
                else
                    displays.Add(info);
            }
            return displays;
        }
    }

    /// <summary>
    /// A screen together with the render resolutions the launcher offers on it.
    /// </summary>
    [ComVisible(false)]
    public class DisplayInformation
    {
        public DisplayInfo DisplayInfo { get; set; }
        public List<Size> Resolutions { get; set; }
        public string DisplayName => DisplayInfo.DeviceName;
        public override string ToString() => $"{DisplayName} ({DisplayInfo.ScreenWidth}x{DisplayInfo.ScreenHeight})";
    }
}
