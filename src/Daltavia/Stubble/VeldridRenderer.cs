/*
 * Renders into a native window through a Veldrid OpenGL graphics device and draws an
 * immediate-mode GUI every frame. The constructor takes the window handle from the input source
 * and routes GL debug messages to the log. Initialize creates the GL context and the graphics
 * device once. Each frame is StartFrame followed by EndFrame, and raw GL and GUI calls go through
 * Invoke onto the device's custom work items. Initialize must run before any frame or Invoke call.
 * Shutdown releases everything in reverse order.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OpenGL;
using Syvidor.Daltavia.Stubble.Platform;
using Veldrid;
using Veldrid.OpenGL;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class VeldridRenderer : IRenderer
    {
        private readonly IInputSource _inputSource;
        private readonly ILog _log;
        /// <summary>
        /// The window handle is captured at construction. A zero handle makes Initialize throw.
        /// </summary>
        private readonly nint _windowHandle;
        /// <summary>
        /// This loader serves GL entry points that wglGetProcAddress does not return.
        /// </summary>
        private readonly ProcAddressLoader _glProcLoader;

        private RenderDevice _renderDevice;

        private GraphicsDevice _graphicsDevice;
        private CommandList _commandList;
        /// <summary>
        /// This flag is set inside the first frame's work item and read by Shutdown to decide
        /// whether the GUI needs tearing down.
        /// </summary>
        private bool _imguiInitialized;

        /// <summary>
        /// True from Initialize until Shutdown.
        /// </summary>
        public Boolean CanRender => (_graphicsDevice != null);
        public GraphicsDevice Device => _graphicsDevice;
        public CommandList Commands => _commandList;

        public VeldridRenderer(IInputSource inputSource, ILog log)
        {
            _inputSource = inputSource;
            _log = log;
            _windowHandle = inputSource.WindowHandle;

            _glProcLoader = new ProcAddressLoader("opengl32.dll");

            // This is a static event. The handler stays attached until Shutdown removes it.
            GL.DebugOutputSent += GL_DebugOutputSent;
        }

        public void Initialize(Int32 width, Int32 height)
        {
            // A second call does nothing, even with another size, because width and height are
            // only used when the device is created.
            if (_graphicsDevice != null)
                return;

            EnsureRenderDeviceIsValid();
            // Context switching and buffer swaps go through the RenderDevice, while the
            // current-context query and context deletion use WGL directly. The sync callback is
            // empty, so the requested vertical-sync setting has no effect here.
            var platformInfo = new OpenGLPlatformInfo(
                _renderDevice.GlContextHandle,
                GetProcAddress,
                (d) => _renderDevice.MakeCurrent(d),
                WindowsAPI.wglGetCurrentContext,
                () => _renderDevice.ClearCurrent(),
                (c) => WindowsAPI.wglDeleteContext(c),
                _renderDevice.SwapBuffers,
                sync => { });
            // A negative width or height wraps around when cast to UInt32.
            _graphicsDevice = GraphicsDevice.CreateOpenGL(new GraphicsDeviceOptions(), platformInfo, (UInt32)width, (UInt32)height);
            var factory = _graphicsDevice.ResourceFactory;
            _commandList = factory.CreateCommandList();
        }

        public void Shutdown()
        {
            // The GUI was set up on the device's work queue by a frame, and is released there.
            if (_imguiInitialized)
                Invoke(ImGui.Shutdown);
            _imguiInitialized = false;
            // The command list is disposed before the device that created it, and the GL context
            // owner is disposed last. The GUI shutdown above has to come first because Invoke
            // needs the device.
            _commandList?.Dispose();
            _commandList = null;
            _graphicsDevice?.Dispose();
            _graphicsDevice = null;
            _renderDevice?.Dispose();
            _renderDevice = null;
            _glProcLoader?.Dispose();
            GL.DebugOutputSent -= GL_DebugOutputSent;
        }

        /// <summary>
        /// This throws before Initialize or after Shutdown, because the device is null then.
        /// </summary>
        public void Invoke(Action action) => _graphicsDevice.ProcessCustomWorkItem(action);

        public void StartFrame(Int32 viewportWidth, Int32 viewportHeight, Boolean renderOk = true)
        {
            // The command list begun here is ended and submitted in EndFrame, so the two calls
            // must be paired.
            _commandList.Begin();
            Invoke(
                () =>
                {
                    // The GUI is set up lazily inside the first frame's work item, with the window
                    // handle taken at construction.
                    if (!_imguiInitialized)
                    {
                        ImGui.Init(_windowHandle);
                        _imguiInitialized = true;
                    }
                    GL.Viewport(0, 0, viewportWidth, viewportHeight);
                    // The clear colour is black when renderOk is true and pure red otherwise,
                    // which gives a visible signal of a failed frame.
                    GL.ClearColor(renderOk ? 0f : 1f, 0f, 0f, 1f);
                    GL.Clear(ClearBufferMask.DepthBufferBit | ClearBufferMask.ColorBufferBit);
                    ImGui.NewFrame(GetImguiContext(viewportWidth, viewportHeight));
                });
        }

        public void EndFrame()
        {
            // The recorded commands are submitted before the GUI is rendered, so the GUI draws on
            // top. The buffers are swapped last.
            _commandList.End();
            _graphicsDevice.SubmitCommands(_commandList);
            Invoke(ImGui.Render);
            _graphicsDevice.SwapBuffers();
        }

        /// <summary>
        /// Builds the GUI's input snapshot. Focus is always reported as true, and the mouse buttons
        /// are given in the order left, middle, right, X1, X2.
        /// </summary>
        private ImGuiContext GetImguiContext(Int32 viewportWidth, Int32 viewportHeight) =>
            new ImGuiContext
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
                    IsMouseButtonDown(MouseButtons.XButton2)
                },
                MouseLocation = _inputSource.MouseLocation
            };

        /// <summary>
        /// A button counts as down only when all of its flag bits are set in the current mouse
        /// state.
        /// </summary>
        private Boolean IsMouseButtonDown(MouseButtons button) => button == (_inputSource.MouseButtons & button);
        
        private IntPtr GetProcAddress(String procName)
        {
            // wglGetProcAddress returns zero for functions that opengl32.dll exports itself, so
            // those come from the DLL loader instead.
            var procAddress = WindowsAPI.wglGetProcAddress(procName);
            if (procAddress == IntPtr.Zero)
                procAddress = _glProcLoader.GetProcAddress(procName);
            return procAddress;
        }
        
        private void EnsureRenderDeviceIsValid()
        {
            if (_windowHandle == IntPtr.Zero)
                throw new InvalidOperationException("Cannot initialize the render device with an invalid render window handle.");

            // The render device is created once and reused by later Initialize calls.
            if (_renderDevice == null)
                _renderDevice = new RenderDevice(_windowHandle, -1);
        }

        /// <summary>
        /// Messages are logged at debug level as "severity&gt; source/type/id - message".
        /// </summary>
        private void GL_DebugOutputSent(OpenGL.DebugSource source, OpenGL.DebugType type, UInt32 id, OpenGL.DebugSeverity severity, String messageString) =>
            _log.Debug($@"{severity}> {source}/{type}/{id} - {messageString}");
    }
}
