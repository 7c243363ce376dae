using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MoonSharp.Interpreter;
using OpenGL;
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor.Daltavia.Stubble.Services;
using Syvidor.Daltavia.Stubble.Video;
using GL = OpenGL.GL;

namespace Syvidor.Daltavia.Stubble
{
    namespace InteropTypes
    {
        [ComVisible(false)]
        public class PlatformUserData
        {
            /// <summary>
            /// if true, player is embedded in somewhere (demo tool, whatever)
            /// </summary>
            public bool is_in_demotool => _daltavia != null;

            /// <summary>
            /// demo run state (paused or not)
            /// </summary>
            public bool is_paused
            {
                get { return _isPaused; }
                // The time is read before the flag flips and written back after, so the timeline
                // resumes from the same point. Without this, unpausing would jump ahead by however
                // long the demo sat paused.
                set
                {
                    if (value != _isPaused)
                    {
                        var time = get_time_s();
                        _isPaused = value;
                        set_time_s(time);
                    }
                }
            }
            /// <summary>
            /// The demo starts paused. Scripts must clear this for the clock to advance.
            /// </summary>
            private bool _isPaused = true;

            /// <summary>
            /// contains various data from the execution script
            /// </summary>
            public Table execution_scope { get; set; }

            /// <summary>
            /// interpreter's idea of how long demo should be (lua demo side)
            /// </summary>
            public double execution_scope_length
            {
                get
                {
                    // No scope, a missing "length" or a non-number "length" all give 0, which
                    // demo_length treats as "use the audio".
                    if (execution_scope != null)
                    {
                        var length = execution_scope.Get("length");
                        if (length?.Type == DataType.Number)
                            return length.Number;
                    }
                    return 0;
                }
            }

            /// <summary>
            /// demo length, either from interpreter - or if audio loaded, the audio length
            /// </summary>
            public double demo_length
            {
                get
                {
                    var length = execution_scope_length;
                    // Zero or negative script lengths fall through to the stream length.
                    if (length > 0) return length;
                    return _audioMan.StreamLength;
                }
            }

            /// <summary>
            /// stopwatch _or_ encoder, if encoding enabled
            /// </summary>
            public double ElapsedSeconds => _encoder?.ElapsedSeconds ?? _stopWatch.Elapsed.TotalSeconds;

            /// <summary>
            /// returns current process memory usage in human readable format
            /// </summary>
            public string memory
            {
                get
                {
                    var p = Process.GetCurrentProcess();
                    var sb = new StringBuilder();
                    sb.AppendLine($"private memory: {ToReadableMemory(p.PrivateMemorySize64)}");
                    sb.AppendLine($"physical memory: {ToReadableMemory(p.WorkingSet64)}");
                    sb.AppendLine($"paged memory: {ToReadableMemory(p.PagedMemorySize64)}");
                    return sb.ToString();
                }
            }

            /// <summary>
            /// returns OpenGL stats
            /// </summary>
            public string gl_stats => GL.Statistics;

            /// <summary>
            /// returns OpenGL strings
            /// </summary>
            public string gl_strings
            {
                get
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"Vendor: {GL.Vendor}");
                    sb.AppendLine($"Renderer: {GL.Renderer}");
                    sb.AppendLine($"Version: {GL.Version}");
                    sb.AppendLine($"ShadingLanguageVersion: {GL.ShadingLanguageVersion}");
                    sb.AppendLine($"Extensions: {GL.Extensions}");
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Daltavia comm
            /// </summary>
            public IDaltavia daltavia => _daltavia;

            /// <summary>
            /// input source (B.A.R.T. etc)
            /// </summary>
            public LuaInputSource input { get; }

            /// <summary>
            /// C# instance manager
            /// </summary>
            public CSharpInstanceManager csharp { get; }

            /// <summary>
            /// resources
            /// </summary>
            public ResourceAccessor resources { get; }

            /// <summary>
            /// platform script
            /// </summary>
            public Script script => resources.Script;

            /// <summary>
            /// window handle, if alive
            /// </summary>
            public double window_handle;

            /// <summary>
            /// start time, when did demo render start, used internally
            /// </summary>
            public double start_time_s;

            /// <summary>
            /// main window resolution
            /// </summary>
            public vec2 resolution;

            /// <summary>
            /// render resolutions, use these for render target resolution
            /// </summary>
            public vec2 render_resolution;

            /// <summary>
            /// lines per beat - that is, how many lines of note per graph beat
            /// </summary>
            public double lines_per_beat { get; set; } = 4d;
            
            /// <summary>
            /// holds bpm for this module
            /// </summary>
            public double beats_per_minute { get; set; } = 60d;

            private readonly Stopwatch _stopWatch = new Stopwatch();
            private double _elapsedSinceStart;
            private string _audioStreamPath;
            private readonly AudioManager _audioMan;
            private readonly IDaltavia _daltavia;
            private readonly VideoEncoder _encoder;

            public PlatformUserData(IInputSource inputSource, AudioManager audioMan, IDaltavia daltavia, CSharpInstanceManager csharp, ResourceAccessor resourceAccessor, VideoEncoder encoder)
            {
                _audioMan = audioMan;
                // ElapsedSeconds counts from construction. start_time_s rebases it when initialize
                // runs.
                _stopWatch.Start();
                _daltavia = daltavia;
                // The instance manager gets its back-reference before it is exposed through the
                // csharp property.
                csharp.Platform = this;
                this.csharp = csharp;
                resources = resourceAccessor;
                _encoder = encoder;
                input = new LuaInputSource(inputSource, this);
                window_handle = inputSource.WindowHandle.ToInt64();
            }

            #region Public API

            /// <summary>
            /// initialize demo - starts timer.
            /// </summary>
            public void initialize() => start_time();

            /// <summary>
            /// sleep
            /// </summary>
            /// <param name="ms">milliseconds</param>
            public void sleep_ms(int ms) => Thread.Sleep(ms);

            /// <summary>
            /// resets time from the timestamp start_time_s
            /// </summary>
            private void start_time() => start_time_s = ElapsedSeconds;

            /// <summary>
            /// see timing.lua
            /// returns time in seconds in demo runtime
            /// </summary>
            public double get_time_s()
            {
                // The audio position is the master clock while the stream is still playing out.
                // Past the end, or when no position is available, the stopwatch/encoder clock
                // takes over.
                if (!_audioMan.HasReachedEndOfStream)
                    if (_audioMan.TryGetPositionInSeconds(out var pos))
                        return pos;

                // While paused, the last computed value is held and returned unchanged.
                if(!is_paused)
                    _elapsedSinceStart = ElapsedSeconds - start_time_s;

                return _elapsedSinceStart;
            }

            /// <summary>
            /// see timing.lua
            /// sets in time in seconds
            /// </summary>
            public void set_time_s(double time_in_s)
            {
                // Paused time lives in _elapsedSinceStart. Running time is derived, so
                // start_time_s is shifted until ElapsedSeconds - start_time_s equals time_in_s.
                if (is_paused)
                    _elapsedSinceStart = time_in_s;
                else
                    start_time_s = ElapsedSeconds - time_in_s;

                if (_audioMan.IsStreamValid)
                {
                    // The stream is seeked even to positions beyond its length.
                    _audioMan.StreamPositionInSeconds = time_in_s;

                    // cease playback if we're at the end
                    if(time_in_s < _audioMan.StreamLength)
                        _audioMan.IsPlaying = !is_paused;
                }
            }

            /// <summary>
            /// see timing.lua
            /// returns time in seconds for a specific beat
            /// </summary>
            public double get_time_s(double beat) => beat * 60 / beats_per_minute;

            /// <summary>
            /// seetiming.lua
            /// returns beat at given time
            /// </summary>
            public double get_beat(double time_in_s) => time_in_s / 60 * beats_per_minute;

            /// <summary>
            /// see timing.lua
            /// returns beat at current time
            /// </summary>
            public double get_beat() => get_beat(get_time_s());

            /// <summary>
            /// see timing.lua
            /// sets demo time to beat
            /// </summary>
            public void set_beat(double beat)
            {
                // At 120 bpm, beat 8 maps to 8 * 60 / 120 = 4 seconds, and get_beat(4) gives back
                // 8.
                var time_in_s = get_time_s(beat);
                set_time_s(time_in_s);
            }

            /// <summary>
            /// see music.lua
            /// </summary>
            public bool load_audio_stream(DynValue pathsTable)
            {
                var paths = GetStringArrayFrom(pathsTable);
                // The script supplies candidate paths and the audio manager's index picks one. If
                // the index is past the list, nothing is loaded and the previous path is kept.
                var index = _audioMan.AudioStreamIndex;
                if (index < paths.Length)
                {
                    _audioStreamPath = paths[index];
                    return _audioMan.LoadStream(_audioStreamPath);
                }

                return false;
            }

            /// <summary>
            /// see music.lua
            /// </summary>
            public void unload_audio_stream()
            {
                _audioMan.UnloadStream();
                // The stored path is cleared only after the stream is unloaded.
                _audioStreamPath = null;
            }

            #endregion

            #region Private API

            private static string[] GetStringArrayFrom(DynValue value)
            {
                string[] items = null;
                // Anything other than a table yields an empty array, so load_audio_stream returns
                // false.
                if (value.Type == DataType.Table)
                    items = value.Table.Values.Select(v => v.String).ToArray();

                return items ?? new string[0];
            }

            /// <summary>
            /// Splits a byte count into GB, MB, KB and byte parts, skipping zero parts. 1610612736
            /// bytes gives "1GB, 512MB". Zero bytes gives an empty string.
            /// </summary>
            private static string ToReadableMemory(long bytes)
            {
                var sb = new StringBuilder();
                var gb = bytes / 1024.0 / 1024.0 / 1024.0;
                var gbremainder = (gb - (long)gb) * 1024.0;
                var mbremainder = (gbremainder - (long)gbremainder) * 1024.0;
                var kbremainder = (mbremainder - (long)mbremainder) * 1024.0;
                // A separator is added only when an earlier part was written, so the output never
                // starts with ", ".
                Action comma = () => { if (sb.Length > 0) sb.Append(", "); };

                if ((long)gb > 0)
                    sb.Append($"{(long)gb}GB");

                if ((long)gbremainder > 0)
                {
                    comma();
                    sb.Append($"{(long)gbremainder}MB");
                }

                if ((long)mbremainder > 0)
                {
                    comma();
                    sb.Append($"{(long)mbremainder}KB");
                }

                if ((long)kbremainder > 0)
                {
                    comma();
                    sb.Append($"{(long)kbremainder} bytes");
                }

                return sb.ToString();
            }

            #endregion
        }
    }
}
