// Stand-in for the Veldrid library's OpenGL device, holding only the members Stubble's
// VeldridRenderer calls. It records no GPU commands of its own: the device works on the GL
// context that OpenGLPlatformInfo hands it, running each custom work item with that context
// current and swapping through the platform's delegates.
using System;
using Veldrid.OpenGL;

namespace Veldrid
{
    public class GraphicsDeviceOptions
    {
    }

    public class CommandList : IDisposable
    {
        internal bool IsRecording { get; private set; }
        internal bool IsDisposed { get; private set; }

        public void Begin()
        {
            if (IsRecording)
                throw new InvalidOperationException("The command list is already recording.");
            IsRecording = true;
        }

        public void End()
        {
            if (!IsRecording)
                throw new InvalidOperationException("The command list is not recording.");
            IsRecording = false;
        }

        public void Dispose() => IsDisposed = true;
    }

    public class ResourceFactory
    {
        public CommandList CreateCommandList() => new CommandList();
    }

    public class GraphicsDevice : IDisposable
    {
        private readonly OpenGLPlatformInfo _platform;
        private bool _disposed;

        private GraphicsDevice(OpenGLPlatformInfo platform)
        {
            _platform = platform;
        }

        public ResourceFactory ResourceFactory { get; } = new ResourceFactory();

        /// <summary>
        /// A device on the given context, made current on the calling thread.
        /// </summary>
        public static GraphicsDevice CreateOpenGL(GraphicsDeviceOptions options, OpenGLPlatformInfo platformInfo, uint width, uint height)
        {
            platformInfo.MakeCurrent(platformInfo.OpenGLContextHandle);
            return new GraphicsDevice(platformInfo);
        }

        /// <summary>
        /// Runs the action at once with the device's context current.
        /// </summary>
        public void ProcessCustomWorkItem(Action action)
        {
            CheckAlive();
            if (_platform.GetCurrentContext() != _platform.OpenGLContextHandle)
                _platform.MakeCurrent(_platform.OpenGLContextHandle);
            action();
        }

        /// <summary>
        /// The list must have ended; its (empty) recording is spent.
        /// </summary>
        public void SubmitCommands(CommandList commandList)
        {
            CheckAlive();
            if (commandList.IsRecording || commandList.IsDisposed)
                throw new InvalidOperationException("Only an ended command list can be submitted.");
        }

        public void SwapBuffers()
        {
            CheckAlive();
            _platform.SwapBuffers();
        }

        /// <summary>
        /// Releases the context from this thread and deletes it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _platform.ClearCurrentContext();
            _platform.DeleteContext(_platform.OpenGLContextHandle);
        }

        private void CheckAlive()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(GraphicsDevice));
        }
    }
}

namespace Veldrid.OpenGL
{
    /// <summary>
    /// The GL context a device works on and the window system calls that operate it.
    /// </summary>
    public class OpenGLPlatformInfo
    {
        public OpenGLPlatformInfo(IntPtr openGLContextHandle, Func<string, IntPtr> getProcAddress, Action<IntPtr> makeCurrent,
            Func<IntPtr> getCurrentContext, Action clearCurrentContext, Action<IntPtr> deleteContext, Action swapBuffers,
            Action<bool> setSyncToVerticalBlank)
        {
            OpenGLContextHandle = openGLContextHandle;
            GetProcAddress = getProcAddress;
            MakeCurrent = makeCurrent;
            GetCurrentContext = getCurrentContext;
            ClearCurrentContext = clearCurrentContext;
            DeleteContext = deleteContext;
            SwapBuffers = swapBuffers;
            SetSyncToVerticalBlank = setSyncToVerticalBlank;
        }

        public IntPtr OpenGLContextHandle { get; }
        public Func<string, IntPtr> GetProcAddress { get; }
        public Action<IntPtr> MakeCurrent { get; }
        public Func<IntPtr> GetCurrentContext { get; }
        public Action ClearCurrentContext { get; }
        public Action<IntPtr> DeleteContext { get; }
        public Action SwapBuffers { get; }
        public Action<bool> SetSyncToVerticalBlank { get; }
    }
}
