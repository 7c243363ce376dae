/*
 * Declares the Win32 functions and the pixel format structure used to drive a window through
 * OpenGL. They get a window's device context, give it an OpenGL pixel format, create a GL context
 * and make it current, present frames, and resolve function addresses from loaded libraries or
 * from the current context. The calls follow that order: a pixel format must be set on the device
 * context before wglCreateContext, and a context must be current before wglGetProcAddress can
 * answer.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;

#endregion

namespace Syvidor.Daltavia.Stubble.Platform
{
    /// <summary>
    /// PIXELFORMATDESCRIPTOR of wingdi.h, 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PixelFormatDescriptor
    {
        /// <summary>
        /// Must be set to the size of the structure, 40, before ChoosePixelFormat. The field order
        /// matches the native layout, so no field may be moved.
        /// </summary>
        public ushort nSize;
        public ushort nVersion;
        public uint dwFlags;
        public byte iPixelType;
        public byte cColorBits;
        public byte cRedBits;
        public byte cRedShift;
        public byte cGreenBits;
        public byte cGreenShift;
        public byte cBlueBits;
        public byte cBlueShift;
        public byte cAlphaBits;
        public byte cAlphaShift;
        public byte cAccumBits;
        public byte cAccumRedBits;
        public byte cAccumGreenBits;
        public byte cAccumBlueBits;
        public byte cAccumAlphaBits;
        public byte cDepthBits;
        public byte cStencilBits;
        public byte cAuxBuffers;
        public byte iLayerType;
        public byte bReserved;
        public uint dwLayerMask;
        public uint dwVisibleMask;
        public uint dwDamageMask;
    }

    /// <summary>
    /// The Win32 functions the render device and the GL loaders call.
    /// </summary>
    [ComVisible(false)]
    public static class WindowsAPI
    {
        #region kernel32

        /// <summary>
        /// SetLastError lets the caller read the failure reason with Marshal.GetLastWin32Error
        /// after a zero handle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// GetProcAddress takes only an ANSI name, hence CharSet.Ansi. It returns zero for a name
        /// the module does not export.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        #endregion

        #region user32

        /// <summary>
        /// Each device context got from GetDC goes back through ReleaseDC with the same window
        /// handle.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        #endregion

        #region gdi32

        /// <summary>
        /// Returns the index of the closest format the driver offers, or 0 when none fits. That
        /// index then goes to SetPixelFormat together with the same descriptor.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern int ChoosePixelFormat(IntPtr hdc, ref PixelFormatDescriptor ppfd);

        /// <summary>
        /// A window's pixel format can be set only once, so this runs a single time per window.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool SetPixelFormat(IntPtr hdc, int format, ref PixelFormatDescriptor ppfd);

        [DllImport("gdi32.dll")]
        public static extern bool SwapBuffers(IntPtr hdc);

        #endregion

        #region opengl32

        /// <summary>
        /// The new context is not current until wglMakeCurrent. Passing zero as the context to
        /// wglMakeCurrent releases the current one.
        /// </summary>
        [DllImport("opengl32.dll")]
        public static extern IntPtr wglCreateContext(IntPtr hdc);

        [DllImport("opengl32.dll")]
        public static extern bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc);

        [DllImport("opengl32.dll")]
        public static extern bool wglDeleteContext(IntPtr hglrc);

        [DllImport("opengl32.dll")]
        public static extern IntPtr wglGetCurrentContext();

        /// <summary>
        /// Returns zero for a name the current context's driver does not provide.
        /// </summary>
        [DllImport("opengl32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr wglGetProcAddress(string lpszProc);

        #endregion
    }
}
