using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OpenGL;
using Syvidor.Daltavia.Stubble.Video;
using Xunit;

namespace Stubble.Tests
{
    public class VideoTests
    {
        internal static byte[] Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            using (var output = new MemoryStream())
            {
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return output.ToArray();
            }
        }

        internal static string Probe(string path) =>
            System.Text.Encoding.ASCII.GetString(Run("ffprobe", $"-v error -count_frames -show_entries stream=codec_name,width,height,nb_read_frames,r_frame_rate,duration -of compact=p=0:nk=0 \"{path}\""));

        /// <summary>
        /// RGB of the first frame, top row first.
        /// </summary>
        internal static byte[] FirstFrame(string path) => Run("ffmpeg", $"-v error -i \"{path}\" -frames:v 1 -f rawvideo -pix_fmt rgb24 -");

        [WindowFact]
        public void EncoderWritesEveryFrameWithTheAudioIntoAnH264Mp4()
        {
            string output = GraphicsTests.TempFile("encoded.mp4");
            var settings = new VideoEncoderSettings
            {
                Width = PlayerWindow.Width, Height = PlayerWindow.Height, Fps = 30, VideoBitrate = 400000,
                OutputFilename = output, Profile = "high", Level = "4.2"
            };
            var samples = Enumerable.Range(0, 2940).Select(i => (short)(10000 * Math.Sin(i / 20.0))).ToArray();
            PlayerWindow.Run(() =>
            {
                var encoder = new VideoEncoder();
                Assert.True(encoder.Initialize(settings));
                for (int frame = 0; frame < 30; frame++)
                {
                    encoder.SampleData = samples;
                    PlayerWindow.Player.StartRendering(PlayerWindow.Width, PlayerWindow.Height, false);
                    GL.Enable(EnableCap.ScissorTest);
                    GL.Scissor(0, PlayerWindow.Height / 2, PlayerWindow.Width, PlayerWindow.Height / 2);
                    GL.ClearColor(0, 0, 1, 1);
                    GL.Clear(ClearBufferMask.ColorBufferBit);
                    GL.Disable(EnableCap.ScissorTest);
                    PlayerWindow.Player.EndRendering();
                    encoder.WriteFrame();
                }
                Assert.Equal(1.0, encoder.ElapsedSeconds, 6);
                encoder.ShutDown();
                encoder.Dispose();
            });

            string probe = Probe(output);
            Assert.Contains("codec_name=h264|width=320|height=180|r_frame_rate=30/1|duration=1.000000|nb_read_frames=30", probe);
            Assert.Matches(@"codec_name=aac\|r_frame_rate=0/0\|duration=1\.0[0-9]+", probe);

            var rgb = FirstFrame(output);
            Assert.Equal(320 * 180 * 3, rgb.Length);
            GraphicsTests.AssertNear(new byte[] { 0, 0, 255 }, rgb.Skip((20 * 320 + 160) * 3).Take(3).ToArray(), 12);
            GraphicsTests.AssertNear(new byte[] { 255, 69, 0 }, rgb.Skip((160 * 320 + 160) * 3).Take(3).ToArray(), 12);
        }

        [Fact]
        public void EncoderDoesNotStartWhenTheOutputCannotBeWritten()
        {
            var encoder = new VideoEncoder();
            Assert.False(encoder.Initialize(new VideoEncoderSettings
            {
                Width = 64, Height = 64, Fps = 30, VideoBitrate = 100000, Profile = "high", Level = "4.2",
                OutputFilename = "/nonexistent-folder/out.mp4"
            }));
        }
    }
}
