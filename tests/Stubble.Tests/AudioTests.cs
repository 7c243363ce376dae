/*
 * Drives AudioManager end to end through the BASS native libraries. The tests feed it WAV files
 * written here, whose samples equal their own index, and MP3 and Ogg files that ffmpeg encodes on
 * the spot. Each test initializes a manager first and calls Shutdown in a finally block, so the
 * native libraries are released even when an assertion fails. Timing checks compare the reported
 * position with a Stopwatch, using narrow tolerances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Services;
using Xunit;

namespace Stubble.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// A 16-bit stereo WAV whose samples are their own index.
        /// </summary>
        internal static string Wave(string name, double seconds, int rate = 44100)
        {
            // Counts interleaved samples, two per frame. For 0.5 s at 44100 Hz: 22050 frames give
            // 44100 shorts, which is 88200 data bytes.
            int count = (int)(seconds * rate) * 2;
            string path = GraphicsTests.TempFile(name);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // The canonical 44-byte header: the RIFF size is 36 header bytes after the size
                // field plus the data bytes. The fmt chunk is 16 bytes and declares PCM (1), 2
                // channels, the rate, a byte rate of rate × 4, a block align of 4 and 16 bits.
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + count * 2); writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16); writer.Write((short)1); writer.Write((short)2); writer.Write(rate); writer.Write(rate * 4);
                writer.Write((short)4); writer.Write((short)16); writer.Write("data".ToCharArray()); writer.Write(count * 2);
                // Sample i holds (short)i, so files longer than 32768 samples wrap into negative
                // values. Tests compare only the first few thousand, which stay below that.
                for (int i = 0; i < count; i++)
                    writer.Write((short)i);
            }
            return path;
        }

        internal static string Encoded(string name, string codec)
        {
            string path = GraphicsTests.TempFile(name);
            // Needs ffmpeg on the PATH. It synthesizes a one-second 440 Hz stereo sine and
            // overwrites any existing file (-y). WaitForExit ensures the file is complete before
            // it is returned.
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-y -loglevel error -f lavfi -i sine=frequency=440:duration=1 -ac 2 -c:a {codec} \"{path}\"") { UseShellExecute = false }))
                ffmpeg.WaitForExit();
            return path;
        }

        private static AudioManager Initialized(List<string> log)
        {
            var audio = new AudioManager(ScriptTests.Collect(log), IntPtr.Zero);
            audio.Initialize();
            return audio;
        }

        [Fact]
        public void InitializeDumpsTheLibrariesAndLoadsEachFormatWithItsLength()
        {
            var log = new List<string>();
            var audio = Initialized(log);
            try
            {
                Assert.True(audio.IsInitialized);
                string native = Path.Combine(Path.GetTempPath(), "stubble.native");
                // Initialize must have written both native libraries into the stubble.native
                // folder under the temp directory.
                Assert.True(File.Exists(Path.Combine(native, "bass.dll")) && File.Exists(Path.Combine(native, "bass_fx.dll")));

                Assert.True(audio.LoadStream(Wave("half.wav", 0.5)));
                Assert.Equal(0.5, audio.StreamLength, 3);
                Assert.True(audio.LoadStream(Encoded("sine.mp3", "libmp3lame")));
                // A wider range than for WAV and Ogg, because the encoded MP3 is not exactly one
                // second long.
                Assert.InRange(audio.StreamLength, 0.98, 1.1);
                Assert.True(audio.LoadStream(Encoded("sine.ogg", "libvorbis")));
                Assert.Equal(1.0, audio.StreamLength, 2);

                // A text file is not audio: loading fails, leaves no valid stream, and logs a line
                // naming both the file and BASS_ERROR_FILEFORM.
                Assert.False(audio.LoadStream(GraphicsTests.TempFile("notaudio.txt", "no sound here")));
                Assert.False(audio.IsStreamValid);
                Assert.Contains(log, line => line.Contains("notaudio.txt") && line.Contains("BASS_ERROR_FILEFORM"));
            }
            finally
            {
                audio.Shutdown();
            }
            Assert.False(audio.IsInitialized);
        }

        [Fact]
        public void PlayingAdvancesWithTimePausesSeeksAndEnds()
        {
            var audio = Initialized(new List<string>());
            try
            {
                audio.LoadStream(Wave("two.wav", 2));
                var clock = Stopwatch.StartNew();
                audio.Play();
                Thread.Sleep(300);
                double position = audio.StreamPositionInSeconds;
                // Playback must track wall-clock time: at most 50 ms behind the Stopwatch and 10
                // ms ahead.
                Assert.InRange(position, clock.Elapsed.TotalSeconds - 0.05, clock.Elapsed.TotalSeconds + 0.01);
                Assert.True(audio.IsPlaying);

                audio.Pause();
                double paused = audio.StreamPositionInSeconds;
                Thread.Sleep(200);
                // While paused, the position must stay the same across a 200 ms sleep.
                Assert.Equal(paused, audio.StreamPositionInSeconds, 3);

                audio.StreamPositionInSeconds = 1.5;
                Assert.Equal(1.5, audio.StreamPositionInSeconds, 3);
                audio.PlaybackTempoInPercent = 50;
                Assert.Equal(50, audio.PlaybackTempoInPercent, 1);
                clock.Restart();
                audio.Play();
                Thread.Sleep(400);
                position = audio.StreamPositionInSeconds;
                // At 50% tempo the stream advances at half speed: after about 0.4 s it should be
                // near 1.5 + 0.2 = 1.7 s.
                double halfRate = 1.5 + clock.Elapsed.TotalSeconds / 2;
                Assert.InRange(position, halfRate - 0.05, halfRate + 0.01);

                // About 1.2 s at half speed plays 0.6 s from 1.5, reaching 2.1, which is past the
                // 2 s end. Playback has stopped, yet the position can still be read.
                Thread.Sleep(800);
                Assert.True(audio.TryGetPositionInSeconds(out _));
                Assert.True(audio.HasReachedEndOfStream);
                Assert.False(audio.IsPlaying);

                // Seeking back inside the stream clears the end flag; seeking past its length sets
                // it.
                audio.StreamPositionInSeconds = 0.5;
                Assert.False(audio.HasReachedEndOfStream);
                audio.StreamPositionInSeconds = 5;
                Assert.True(audio.HasReachedEndOfStream);

                // A position set while no stream is loaded is where the next stream plays from.
                audio.UnloadStream();
                audio.StreamPositionInSeconds = 1.25;
                audio.LoadStream(Wave("two.wav", 2));
                Assert.False(audio.HasReachedEndOfStream);
                audio.Play();
                Thread.Sleep(100);
                // From 1.25 s, 100 ms of play lands between 1.30 (half tempo) and 1.35 (normal
                // tempo). The upper bound of 1.5 allows for sleep overshoot.
                Assert.InRange(audio.StreamPositionInSeconds, 1.3, 1.5);
            }
            finally
            {
                audio.Shutdown();
            }
        }

        [Fact]
        public void DecodeOnlyStreamsHandOutTheFilesOwnSamples()
        {
            var audio = Initialized(new List<string>());
            try
            {
                audio.CreateStreamInDecodeOnlyMode = true;
                audio.LoadStream(Wave("decode.wav", 0.1));
                int bytes = audio.GetNumberOfBytesIn(1.0 / 30);
                // At 44100 Hz, 1/30 s is 1470 frames of 4 bytes (2 channels × 16 bits), so 5880
                // bytes.
                Assert.Equal(1470 * 4, bytes);
                var first = new short[bytes / 2];
                var second = new short[bytes / 2];
                Assert.True(audio.GetSamples(bytes, ref first));
                Assert.True(audio.GetSamples(bytes, ref second));
                // Each read of 5880 bytes returns the next 2940 interleaved samples: 0–2939 and
                // then 2940–5879. Because samples equal their index, this proves that decode-only
                // mode hands out the file's own data in order, without mixing or resampling.
                Assert.Equal(Enumerable.Range(0, 2940).Select(i => (short)i), first);
                Assert.Equal(Enumerable.Range(2940, 2940).Select(i => (short)i), second);
                // Two reads of 1/30 s each advance the position to 2/30 s.
                Assert.Equal(2 / 30.0, audio.StreamPositionInSeconds, 3);
            }
            finally
            {
                audio.Shutdown();
            }
        }
    }
}
