using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using OpenGL;

namespace Syvidor.Daltavia.Stubble.Video
{
    [ComVisible(false)]
    public class VideoEncoderSettings
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Fps { get; set; }
        /// <summary>
        /// In bit/s.
        /// </summary>
        public int VideoBitrate { get; set; }
        public string OutputFilename { get; set; }
        /// <summary>
        /// H.264 profile, e.g. "high".
        /// </summary>
        public string Profile { get; set; }
        /// <summary>
        /// H.264 level, e.g. "4.2".
        /// </summary>
        public string Level { get; set; }
    }

    /// <summary>
    /// Records the shown frames and the demo's audio into an H.264 .mp4 through ffmpeg. The video
    /// is encoded while the demo runs; the audio, 16-bit stereo handed in per frame, is kept in a
    /// temporary file and muxed in when ShutDown finishes the file.
    /// </summary>
    [ComVisible(false)]
    public class VideoEncoder : IDisposable
    {
        private Process _ffmpeg;
        private Stream _video;
        private FileStream _audio;
        private string _outputPath, _videoPath, _audioPath;
        private byte[] _frame;
        private long _frames;
        private int _audioSamplesPerFrame;
        private readonly StringBuilder _ffmpegErrors = new StringBuilder();

        public VideoEncoderSettings Settings { get; private set; }

        /// <summary>
        /// The interleaved 16-bit stereo samples that belong to the next frame.
        /// </summary>
        public short[] SampleData { get; set; }

        /// <summary>
        /// The length of the encoded video: frames written / fps.
        /// </summary>
        public double ElapsedSeconds => Settings == null ? 0 : _frames / (double)Settings.Fps;

        /// <summary>
        /// Starts ffmpeg. False when the output file cannot be written or ffmpeg cannot start.
        /// </summary>
        public bool Initialize(VideoEncoderSettings settings)
        {
            Settings = settings;
            try
            {
                _outputPath = Path.GetFullPath(settings.OutputFilename);
                // Fails here, before ffmpeg starts, when the output cannot be written.
                File.Create(_outputPath).Dispose();
                File.Delete(_outputPath);
                _videoPath = _outputPath + ".video.mp4";
                _audioPath = _outputPath + ".audio.raw";
                _audio = File.Create(_audioPath);
                _ffmpeg = StartFfmpeg("-f rawvideo -pix_fmt rgba -s " + settings.Width + "x" + settings.Height + " -r " + settings.Fps + " -i - " +
                    "-vf vflip -c:v libx264 -b:v " + settings.VideoBitrate + " -profile:v " + settings.Profile + " -level " + settings.Level +
                    " -pix_fmt yuv420p -r " + settings.Fps + " " + Quote(_videoPath), true);
                _video = _ffmpeg.StandardInput.BaseStream;
                _frame = new byte[settings.Width * settings.Height * 4];
                return true;
            }
            catch (Exception e)
            {
                DemoPlayer.Instance.Log?.Error("Unable to start the video encoder: " + e.Message);
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// Encodes the frame just shown, which the back buffer still holds after the swap, and the
        /// samples of SampleData.
        /// </summary>
        public void WriteFrame()
        {
            if (_video == null)
                return;
            GL.ReadPixels(0, 0, Settings.Width, Settings.Height, PixelFormat.Rgba, PixelType.UnsignedByte, _frame);
            _video.Write(_frame, 0, _frame.Length);
            _frames++;

            var samples = SampleData;
            if (samples != null && samples.Length > 0)
            {
                if (_audioSamplesPerFrame == 0)
                {
                    _audioSamplesPerFrame = samples.Length;
                    // The frames before the first samples, those of the loading phase, get silence,
                    // so the sound starts with the show as it does in live play.
                    var silence = new byte[(_frames - 1) * samples.Length * 2];
                    _audio.Write(silence, 0, silence.Length);
                }
                var bytes = new byte[samples.Length * 2];
                Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                _audio.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Finishes OutputFilename. The audio rate follows from the samples of one frame: at 30
        /// fps, 2940 samples give 44100 Hz stereo.
        /// </summary>
        public void ShutDown()
        {
            if (_ffmpeg == null)
                return;
            _video.Close();
            _video = null;
            _ffmpeg.WaitForExit();
            bool encoded = _ffmpeg.ExitCode == 0;
            _ffmpeg.Dispose();
            _ffmpeg = null;
            _audio.Dispose();
            _audio = null;

            if (encoded && _audioSamplesPerFrame > 0)
            {
                int rate = (int)Math.Round(_audioSamplesPerFrame / 2.0 * Settings.Fps);
                using (var mux = StartFfmpeg("-i " + Quote(_videoPath) + " -f s16le -ar " + rate + " -ac 2 -i " + Quote(_audioPath) +
                    " -map 0:v -map 1:a -c:v copy -c:a aac -b:a 192k " + Quote(_outputPath), false))
                {
                    mux.WaitForExit();
                    encoded = mux.ExitCode == 0;
                }
            }
            else if (encoded)
            {
                File.Copy(_videoPath, _outputPath, true);
            }
            if (!encoded)
                DemoPlayer.Instance.Log?.Error("The video encoder failed: " + _ffmpegErrors);
            Dispose();
        }

        public void Dispose()
        {
            _video?.Dispose();
            _video = null;
            if (_ffmpeg != null)
            {
                if (!_ffmpeg.HasExited)
                    _ffmpeg.Kill();
                _ffmpeg.Dispose();
                _ffmpeg = null;
            }
            _audio?.Dispose();
            _audio = null;
            foreach (var path in new[] { _videoPath, _audioPath })
                if (path != null && File.Exists(path))
                    File.Delete(path);
        }

        private Process StartFfmpeg(string arguments, bool writesInput)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("ffmpeg", "-y -loglevel error " + (writesInput ? "" : "-nostdin ") + arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = writesInput,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            process.ErrorDataReceived += (s, e) =>
            {
                if (e.Data != null)
                    lock (_ffmpegErrors)
                        _ffmpegErrors.AppendLine(e.Data);
            };
            process.Start();
            process.BeginErrorReadLine();
            return process;
        }

        private static string Quote(string path) => "\"" + path + "\"";
    }
}
