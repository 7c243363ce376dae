/*
 * Sets up an OpenGL rendering context on a window through WGL and manages which context is current
 * on the calling thread. The constructor gets a device context, picks and sets a pixel format,
 * creates the GL context and binds it. Only then does it load GL extension entry points and apply
 * the swap interval, because wglGetProcAddress resolves functions only while a context is current.
 * MakeCurrent, ClearCurrent and Dispose share the device context field and the last bound context
 * handle, which lets repeated binds of the same context be skipped.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;

using OpenGL;

#endregion

namespace Syvidor.Daltavia.Stubble.Platform
{
    [ComVisible(false)]
    public class RenderDevice
    {
        #region Public Properties

        /// <summary>
        /// Replaced by MakeCurrent(IntPtr), and Dispose deletes whatever context it holds at that
        /// point.
        /// </summary>
        public IntPtr GlContextHandle { get; private set; }
        #endregion

        #region Public Methods and Operators

        public RenderDevice(IntPtr windowHandle, int wglSwapIntervalOption = -1)
        {
            if (windowHandle == IntPtr.Zero)
            {
                throw new ArgumentException("The given window handle is invalid.");
            }
            _windowHandle = windowHandle;
            (_dc, GlContextHandle) = GetDcAndGlContext(windowHandle);
            MakeCurrent();

            GLExtensionLoader.LoadAll(GetAddress);

            // The extension flag is only meaningful after LoadAll has run, so this check must stay
            // after it. The interval value, -1 by default, is forwarded unchanged.
            if (GL.SupportsSwapIntervalExt)
                GL.SwapIntervalExt(wglSwapIntervalOption);
        }

        public void Dispose()
        {
            // The context is unbound from the thread before it is deleted, and the device context
            // is released last.
            WindowsAPI.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
            WindowsAPI.wglDeleteContext(GlContextHandle);
            ReleaseDeviceContext();
        }

        public void SwapBuffers()
        {
            WindowsAPI.SwapBuffers(_dc);
        }

        public bool MakeCurrent()
        {
            // ClearCurrent releases the device context, so a later bind first reacquires one from
            // the window.
            EnsureDcIsValid();

            return MakeCurrent(_dc, GlContextHandle);
        }

        /// <summary>
        /// Switches this device to another existing context handle and binds it with the current
        /// device context.
        /// </summary>
        public bool MakeCurrent(IntPtr contextHandle)
        {
            GlContextHandle = contextHandle;

            return MakeCurrent();
        }

        public bool ClearCurrent()
        {
            ReleaseDeviceContext();

            // Passing zero for both handles unbinds any context from the thread. The call is
            // skipped if the last recorded handle is already zero.
            return MakeCurrent(IntPtr.Zero, IntPtr.Zero);
        }

        public IntPtr GetAddress(string functionname)
        {
            return WindowsAPI.wglGetProcAddress(functionname);
        }

        #endregion

        #region Fields

        private IntPtr _dc;
        /// <summary>
        /// Last context handle passed to wglMakeCurrent. It starts at zero, so the first bind of a
        /// real context always reaches the API.
        /// </summary>
        private IntPtr _oldContextHandle;
        private readonly IntPtr _windowHandle;

        #endregion

        #region Methods
        private void EnsureDcIsValid()
        {
            if (_dc == IntPtr.Zero)
            {
                _dc = WindowsAPI.GetDC(_windowHandle);
                if (_dc == IntPtr.Zero)
                {
                    throw new InvalidOperationException(
                        "Unable to get a device context for the given render window handle.");
                }
            }
        }

        private bool MakeCurrent(IntPtr dc, IntPtr glCtxtHandle)
        {
            bool res = true;

            // Only the context handle is compared, not the device context. Binding the same
            // context again after reacquiring a DC therefore makes no API call and returns true.
            if (_oldContextHandle != glCtxtHandle)
            {
                res = WindowsAPI.wglMakeCurrent(dc, glCtxtHandle);
                _oldContextHandle = glCtxtHandle;
            }

            return res;
        }

        private void ReleaseDeviceContext()
        {
            // ReleaseDC returns 1 when it released the context. Only then is the field cleared, so
            // a failed release keeps the handle.
            if (_dc != IntPtr.Zero && 1 == WindowsAPI.ReleaseDC(_windowHandle, _dc))
                _dc = IntPtr.Zero;
        }

        private static (IntPtr dc, IntPtr glCtxt) GetDcAndGlContext(IntPtr windowHandle)
        {
            var dc = WindowsAPI.GetDC(windowHandle);
            PixelFormatDescriptor pixelFormatDescriptor = new PixelFormatDescriptor
                                                              {
                                                                  nSize = 40,
                                                                  nVersion = 1,
                                                                  // support OpenGL | draw to window | double buffer
                                                                  dwFlags = 37,
                                                                  // RGBA
                                                                  iPixelType = 0,
                                                                  cColorBits = 32,
                                                                  cRedBits = 0,
                                                                  cRedShift = 0,
                                                                  cGreenBits = 0,
                                                                  cGreenShift = 0,
                                                                  cBlueBits = 0,
                                                                  cBlueShift = 0,
                                                                  cAlphaBits = 0,
                                                                  cAlphaShift = 0,
                                                                  cAccumBits = 0,
                                                                  cAccumRedBits = 0,
                                                                  cAccumGreenBits = 0,
                                                                  cAccumBlueBits = 0,
                                                                  cAccumAlphaBits = 0,
                                                                  cDepthBits = 24,
                                                                  cStencilBits = 0,
                                                                  cAuxBuffers = 0,
                                                                  // main plane
                                                                  iLayerType = 0,
                                                                  bReserved = 0,
                                                                  dwLayerMask = 0,
                                                                  dwVisibleMask = 0,
                                                                  dwDamageMask = 0
                                                              };
            // ChoosePixelFormat returns the index of the closest format the device supports, which
            // need not match the descriptor exactly. The same descriptor is then passed to
            // SetPixelFormat.
            int pixelFormat = WindowsAPI.ChoosePixelFormat(dc, ref pixelFormatDescriptor);
            WindowsAPI.SetPixelFormat(dc, pixelFormat, ref pixelFormatDescriptor);
            var glCtxt = WindowsAPI.wglCreateContext(dc);
            // Setting the format and creating the context is retried once, and a second failure
            // releases the DC and throws.
            if (glCtxt == IntPtr.Zero)
            {
                WindowsAPI.SetPixelFormat(dc, pixelFormat, ref pixelFormatDescriptor);
                glCtxt = WindowsAPI.wglCreateContext(dc);
                if (glCtxt == IntPtr.Zero)
                {
                    WindowsAPI.ReleaseDC(windowHandle, dc);
                    throw new Exception("Could not create OpenGL rendering context.");
                }
            }
            return (dc, glCtxt);
        }

        #endregion
    }
}
