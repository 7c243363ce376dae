using System;
using System.Drawing;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// Keyboard and mouse state of the render window.
    /// </summary>
    public interface IInputSource
    {
        IntPtr WindowHandle { get; }
        Point MouseLocation { get; }
        MouseButtons MouseButtons { get; }
        bool IsKeyDown(Keys key);
    }
}
