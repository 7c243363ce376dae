/*
 * Holds the single shared player state and is the entry point that connects scripting, audio,
 * input, rendering and optional video encoding. Initialize builds the AudioManager and
 * PlatformUserData from the supplied services, registers PlatformUserData and the scriptable types
 * with the ScriptManager, and links the script execution context back to this player. Most
 * playback properties, such as time, beat, tempo and resolutions, read and write PlatformUserData
 * directly, so Initialize must run before they are used. Each frame, StartRendering sets the
 * viewport and render sizes and starts a renderer frame. EndRendering ends that frame, counts it
 * and, if an encoder exists, writes a video frame.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor.Daltavia.Stubble.Scripting;
using Syvidor.Daltavia.Stubble.Services;
using Syvidor.Daltavia.Stubble.Video;
using ExecutionContext = Syvidor.Daltavia.Stubble.Scripting.ExecutionContext;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class DemoPlayer
    {
        private IntPtr _renderWindowHandle;
        /// <summary>
        /// Returns null until Initialize replaces it with a lambda that reads the script manager's
        /// current execution context on each call.
        /// </summary>
        private Func<ExecutionContext> _getScriptExecutionContext = () => null;
        /// <summary>
        /// Changed only through Interlocked.Increment in EndRendering and exposed as FrameCounter.
        /// </summary>
        private int _frameCounter;
        /// <summary>
        /// Null whenever no video is being encoded; IsEncodingVideo, EncoderFps and the per-frame
        /// write all depend on that.
        /// </summary>
        private VideoEncoder _encoder;

        /// <summary>
        /// The default stream accessors open and test paths on disk relative to the current working
        /// directory; GetStream and ExistsStream can be set to other implementations later.
        /// </summary>
        private DemoPlayer()
        {
            GetStream = GetFileStreamFromDisk;
            ExistsStream = ExistsFileStream;
        }

        public static DemoPlayer Instance { get; } = new DemoPlayer();

        public AudioManager AudioManager { get; private set; }
        public PlatformUserData PlatformUserData { get; private set; }
        /// <summary>
        /// False while no renderer is set.
        /// </summary>
        public bool CanRender => Renderer?.CanRender ?? false;
        public IRenderer Renderer { get; set; }

        /// <summary>
        /// Like the other properties backed by PlatformUserData, this throws a
        /// NullReferenceException before Initialize, because PlatformUserData is null until then.
        /// </summary>
        public bool IsPaused
        {
            get { return PlatformUserData.is_paused; }
            set
            {
                if (PlatformUserData.is_paused == value)
                    return;

                PlatformUserData.is_paused = value;
            }
        }

        public double Time
        {
            get { return PlatformUserData.get_time_s(); }
            set { PlatformUserData.set_time_s(value); }
        }

        public double Beat
        {
            get { return PlatformUserData.get_beat(); }
            set { PlatformUserData.set_beat(value); }
        }

        public double BeatsPerMinute
        {
            get => PlatformUserData.beats_per_minute;
            set => PlatformUserData.beats_per_minute = value;
        }

        public float PlaybackTempoInPercent
        {
            get => AudioManager.PlaybackTempoInPercent;
            set => AudioManager.PlaybackTempoInPercent = value;
        }

        public float ViewportWidth
        {
            get => PlatformUserData.resolution.x;
            set => PlatformUserData.resolution.x = value;
        }

        public float ViewportHeight
        {
            get => PlatformUserData.resolution.y;
            set => PlatformUserData.resolution.y = value;
        }

        public float RenderWidth
        {
            get => PlatformUserData.render_resolution.x;
            set => PlatformUserData.render_resolution.x = value;
        }

        public float RenderHeight
        {
            get => PlatformUserData.render_resolution.y;
            set => PlatformUserData.render_resolution.y = value;
        }

        public SizeF RenderScale { get; set; }

        public bool IsInDebugMode { get; private set; }
        public ILog Log { get; private set; }

        /// <summary>
        /// Turns the entry assembly's CodeBase URI into a local file path and returns the folder
        /// that contains it.
        /// </summary>
        public string PlayerDirectory => Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath);
        public GetStreamDelegate GetStream { get; set; }
        public ExistsStreamDelegate ExistsStream { get; set; }

        public ExecutionContext ScriptExecutionContext => _getScriptExecutionContext();
        public int FrameCounter => _frameCounter;
        /// <summary>
        /// Falls back to 1 when there is no encoder or the encoder has no settings.
        /// </summary>
        public int EncoderFps => _encoder?.Settings?.Fps ?? 1;
        public bool IsEncodingVideo => _encoder != null;
        public SubtitleChoices SubtitleChoices { get; private set; }

        public event Action<Action> PreFrameExecutionRequested;

        /// <summary>
        /// Always returns true. When no CSharpInstanceManager is given, a new one is built with a
        /// null argument; daltavia and subtitleChoices may stay null.
        /// </summary>
        public bool Initialize(ScriptManager scriptManager, ILog log, IInputSource inputSource, IRenderer renderer, IDaltavia daltavia = null, CSharpInstanceManager csharp = null, SubtitleChoices subtitleChoices = null)
        {
            Log = log;
            _renderWindowHandle = inputSource.WindowHandle;
            Renderer = renderer;
            // The audio manager is bound to the window handle that was just read from the input
            // source.
            AudioManager = new AudioManager(log, _renderWindowHandle);

            var resourceAccessor = scriptManager.CreateResourceAccessor();
            var instanceManager = csharp ?? new CSharpInstanceManager(null);
            // Receives the encoder field as it stands now, so an encoder made by a later
            // InitializeVideoEncoding call is not passed to this PlatformUserData.
            PlatformUserData = new PlatformUserData(inputSource, AudioManager, daltavia, instanceManager, resourceAccessor, _encoder);

            SubtitleChoices = subtitleChoices;

            // Must follow the construction of PlatformUserData, because that instance is
            // registered under the script name "platform".
            RegisterUserDataWith(scriptManager);

            scriptManager.PlatformUserData = PlatformUserData;
            _getScriptExecutionContext = () => scriptManager.CurrentExecutionContext;
            return true;
        }

        public void InitializeRendering(int width, int height)
        {
            Renderer.Initialize(width, height);
        }

        /// <summary>
        /// Returns true only when the new encoder started; on failure the field is left null.
        /// </summary>
        public bool InitializeVideoEncoding(VideoEncoderSettings settings)
        {
            _encoder = new VideoEncoder();
            // An encoder that failed to start has released itself and is dropped.
            if (!_encoder.Initialize(settings))
                _encoder = null;
            return _encoder != null;
        }

        /// <summary>
        /// Every step is skipped when its object is already null, so calling this a second time
        /// does nothing more.
        /// </summary>
        public void Shutdown()
        {
            Renderer?.Shutdown();
            Renderer = null;

            if (_encoder != null)
            {
                _encoder.ShutDown();
                _encoder.Dispose();
                _encoder = null;
            }
        }

        public void ForwardToRenderer(Action action)
        {
            // A null action is ignored; any other action needs Renderer to be set.
            if (action != null)
                Renderer.Invoke(action);
        }

        /// <summary>
        /// Inside the demo tool the render size equals the viewport. Otherwise it is scaled, so a
        /// 1920×1080 viewport with RenderScale 0.5×0.5 gives a 960×540 render size.
        /// </summary>
        public void StartRendering(int viewportWidth, int viewportHeight, bool renderOk = true)
        {
            ViewportWidth = viewportWidth;
            ViewportHeight = viewportHeight;

            if (PlatformUserData.is_in_demotool)
            {
                RenderWidth = viewportWidth;
                RenderHeight = viewportHeight;
            }
            else
            {
                RenderWidth = viewportWidth * RenderScale.Width;
                RenderHeight = viewportHeight * RenderScale.Height;
            }

            Renderer.StartFrame(viewportWidth, viewportHeight, renderOk);
        }

        public void EndRendering()
        {
            Renderer.EndFrame();
            // Atomic increment, so the counter stays consistent even if it is read from another
            // thread.
            Interlocked.Increment(ref _frameCounter);

            // Writes one video frame after each finished renderer frame, only while encoding.
            _encoder?.WriteFrame();
        }

        /// <summary>
        /// Samples are dropped when no encoder exists.
        /// </summary>
        public void SetVideoEncoderSamples(short[] samples)
        {
            if (_encoder != null)
                _encoder.SampleData = samples;
        }

        /// <summary>
        /// Copies the event to a local first so that the null check and the call use the same
        /// handler list. Returns false without running the action when nothing is subscribed.
        /// </summary>
        public bool RequestPreFrameExecution(Action action)
        {
            var handlers = PreFrameExecutionRequested;

            if (handlers == null)
                return false;

            handlers(action);
            return true;
        }

        internal void ActivateDebugMode()
        {
            IsInDebugMode = true;
        }

        #region Stream Accessors
        // the default implementation.
        Stream GetFileStreamFromDisk(string relativePath) => File.OpenRead(relativePath);
        /// <summary>
        /// Resolved against the current working directory, like the stream opener above.
        /// </summary>
        bool ExistsFileStream(string relativePath) => File.Exists(relativePath);

        public delegate Stream GetStreamDelegate(string relativePath);
        public delegate bool ExistsStreamDelegate(string relativePath);

        #endregion

        #region c# bridge

        /// <summary>
        /// Exposes the PlatformUserData instance to scripts as "platform". It registers the math
        /// and GL resource types without a global name, exposes the GL and key classes statically
        /// as "gl" and "keys", and registers the C# bridge types.
        /// </summary>
        void RegisterUserDataWith(ScriptManager scriptManager)
        {
            scriptManager.RegisterUserDataType(PlatformUserData.GetType(), "platform", PlatformUserData);

            // These types get neither a script name nor an instance, so scripts can only use
            // values of them that they receive from elsewhere.
            new []
            {
                typeof (vec2),
                typeof (vec3),
                typeof (vec4),
                typeof (mat4),
                typeof (quaternion),
                typeof (Mesh),
                typeof (Shader),
                typeof (Model),
                typeof (Texture),
                typeof (Quad),
                typeof (Framebuffer),
                typeof (MultisampleFramebuffer)
            }.ToList().ForEach((type) => scriptManager.RegisterUserDataType(type, null, null));

            scriptManager.RegisterStaticUserDataType(typeof(OpenGL.GL), "gl");
            scriptManager.RegisterStaticUserDataType(typeof(global::Platform.Windows.LuaKeys), "keys");
            scriptManager.RegisterStaticUserDataType<TextureSelection>();

            scriptManager.RegisterUserDataType<IDaltavia>();
            scriptManager.RegisterUserDataType<LuaInputSource>();
            scriptManager.RegisterUserDataType<CSharpInstanceManager>();
            scriptManager.RegisterUserDataType<CSharpNodeWrapper>();
        }
        #endregion
    }
}
