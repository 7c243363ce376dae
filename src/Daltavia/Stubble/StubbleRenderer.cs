/*
 * Renders into a window through a RenderDevice that is created lazily from the input source's
 * window handle, and draws an ImGui layer each frame. StartFrame makes the device current, sets
 * the viewport, clears the buffers and starts an ImGui frame with the current mouse state.
 * EndFrame renders ImGui and swaps buffers. GL debug output is forwarded to the log at debug
 * level.
 */
using System;
using System.Windows.Forms;
using Syvidor.Daltavia.Stubble.Platform;
using OpenGL;

namespace Syvidor.Daltavia.Stubble
{
    class StubbleRenderer : IRenderer
    {
        private RenderDevice _dev;
        private readonly ILog _log;
        private readonly IInputSource _inputSource;
        private readonly IntPtr _windowHandle;
        private readonly int _wglSwapIntervalOption;

        /// <summary>
        /// True only while a render device exists.
        /// </summary>
        public bool CanRender => _dev != null;

        public StubbleRenderer(IInputSource inputSource, ILog log, SettingsChoice choice)
        {
            _inputSource = inputSource;
            _windowHandle = inputSource.WindowHandle;
            _log = log;
            // -1 is used when no settings choice is given.
            _wglSwapIntervalOption = choice?.VSync ?? -1;

            GL.DebugOutputSent += GL_DebugOutputSent;
        }

        public void Initialize(int width, int height)
        {
            // A second Initialize does nothing while the device exists.
            if (_dev != null)
                return;

            // Throws when the window handle is zero; the device must exist before ImGui is bound
            // to the window.
            EnsureRenderDeviceIsValid();
            ImGui.Init(_windowHandle);
        }

        public void Shutdown()
        {
            // Skipped when no device exists, so ImGui is shut down only after a matching device
            // creation.
            if (_dev == null)
                return;

            ImGui.Shutdown();
            EnsureRenderDeviceIsDisposed();
        }

        /// <summary>
        /// Runs the action at once on the caller's thread.
        /// </summary>
        public void Invoke(Action action) => action();

        public void StartFrame(int viewportWidth, int viewportHeight, bool renderOk = true)
        {
            // Throws InvalidOperationException for a zero window handle and creates the device if
            // it does not exist yet.
            EnsureRenderDeviceIsValid();

            _dev.MakeCurrent();

            GL.Viewport(0, 0, viewportWidth, viewportHeight);
            // Clears to black when renderOk is true, otherwise to red 1, green about 0.27, blue 0.
            GL.ClearColor(renderOk ? 0 : 1f, renderOk ? 0 : 0.2705f, 0, 1);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            ImGui.NewFrame(GetImguiContext(viewportWidth, viewportHeight));
        }

        /// <summary>
        /// Needs the device created by StartFrame; without it the swap throws.
        /// </summary>
        public void EndFrame()
        {
            ImGui.Render();
            _dev.SwapBuffers();
        }

        private void GL_DebugOutputSent(DebugSource source, DebugType type, uint id, DebugSeverity severity, string messageString)
        {
            _log.Debug($"{severity}> {source}/{type}/{id} - {messageString}");
        }

        private void EnsureRenderDeviceIsValid()
        {
            if (_windowHandle == IntPtr.Zero)
                throw new InvalidOperationException("Cannot initialize the render device with an invalid render window handle.");

            if (_dev != null)
                return;

            _dev = new RenderDevice(_windowHandle, _wglSwapIntervalOption);
        }

        private void EnsureRenderDeviceIsDisposed()
        {
            _dev?.Dispose();
            _dev = null;
        }

        private ImGuiContext GetImguiContext(int viewportWidth, int viewportHeight)
        {
            // The mouse array order is Left, Middle, Right, XButton1, XButton2.
            return new ImGuiContext
            {
                Width = viewportWidth,
                Height = viewportHeight,
                IsWindowFocused = true,
                MouseDown = new[]
                {
                    IsMouseButtonDown(MouseButtons.Left),
                    IsMouseButtonDown(MouseButtons.Middle),
                    IsMouseButtonDown(MouseButtons.Right),
                    IsMouseButtonDown(MouseButtons.XButton1),
                    IsMouseButtonDown(MouseButtons.XButton2),
                },
                MouseLocation = _inputSource.MouseLocation
            };
        }

        private bool IsMouseButtonDown(MouseButtons button)
        {
            // True only when every bit of the given button is set in the current flags.
            return button == (_inputSource.MouseButtons & button);
        }
    }
}
