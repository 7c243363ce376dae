/*
 * Tests the video encoder with the help of the external ffmpeg tools. Run starts a program and
 * returns its standard output as raw bytes, and Probe and FirstFrame build on it to describe an
 * encoded file's streams or pull out one RGB frame. The single test checks that Initialize returns
 * false when the output path cannot be written.
 */
using System.Diagnostics;
using System.IO;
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
                // Reading all output before WaitForExit keeps the child from stalling once the
                // pipe buffer fills.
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

        [Fact]
        public void EncoderDoesNotStartWhenTheOutputCannotBeWritten()
        {
            var encoder = new VideoEncoder();
            // The other settings are ordinary values, so the unwritable folder path is the case
            // under test.
            Assert.False(encoder.Initialize(new VideoEncoderSettings
            {
                Width = 64, Height = 64, Fps = 30, VideoBitrate = 100000, Profile = "high", Level = "4.2",
                OutputFilename = "/nonexistent-folder/out.mp4"
            }));
        }
    }
}
