// Part of the BASS stand-in (see Bass.cs): turns a whole WAV, MP3 or Ogg Vorbis file into 16-bit
// interleaved samples.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NLayer;
using NVorbis;

namespace Un4seen.Bass
{
    internal static class Decoder
    {
        /// <summary>
        /// Null when the data is none of the three formats.
        /// </summary>
        public static Channel Decode(byte[] data)
        {
            if (data.Length >= 12 && Tag(data, 0) == "RIFF" && Tag(data, 8) == "WAVE")
                return DecodeWave(data);
            if (data.Length >= 4 && Tag(data, 0) == "OggS")
                return DecodeFloats(new VorbisReader(new MemoryStream(data), true), r => r.Channels, r => r.SampleRate, (r, b) => r.ReadSamples(b, 0, b.Length));
            if (IsMpeg(data))
                return DecodeFloats(new MpegFile(new MemoryStream(data)), r => r.Channels, r => r.SampleRate, (r, b) => r.ReadSamples(b, 0, b.Length));
            // Any other data, AIFF included, gives null in this stub, though BASS itself also
            // opens AIFF files.
            return null;
        }

        private static string Tag(byte[] data, int offset) => Encoding.ASCII.GetString(data, offset, 4);

        /// <summary>
        /// An ID3 tag, or an MPEG audio frame header at the start.
        /// </summary>
        private static bool IsMpeg(byte[] data) =>
            data.Length >= 4 && (Encoding.ASCII.GetString(data, 0, 3) == "ID3" || (data[0] == 0xFF && (data[1] & 0xE0) == 0xE0 && (data[1] & 0x06) != 0));

        /// <summary>
        /// PCM of 8, 16, 24 or 32 bits, or 32-bit float.
        /// </summary>
        private static Channel DecodeWave(byte[] data)
        {
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int offset = 12; offset + 8 <= data.Length;)
            {
                string id = Tag(data, offset);
                int size = BitConverter.ToInt32(data, offset + 4);
                int body = offset + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(data, body);
                    channels = BitConverter.ToUInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToUInt16(data, body + 14);
                    if (format == 0xFFFE && size >= 26)
                        format = BitConverter.ToUInt16(data, body + 24);
                }
                else if (id == "data" && channels > 0)
                {
                    int bytesPerSample = bits / 8;
                    int count = Math.Min(size, data.Length - body) / bytesPerSample;
                    var samples = new short[count];
                    for (int i = 0; i < count; i++)
                    {
                        int at = body + i * bytesPerSample;
                        if (format == 3 && bits == 32)
                            samples[i] = ToShort(BitConverter.ToSingle(data, at));
                        else if (format == 1 && bits == 8)
                            samples[i] = (short)((data[at] - 128) << 8);
                        else if (format == 1 && bits >= 16)
                            samples[i] = BitConverter.ToInt16(data, at + bytesPerSample - 2);
                        else
                            return null;
                    }
                    return new Channel { Samples = samples, Frequency = rate, Channels = channels };
                }
                offset = body + size + (size & 1);
            }
            return null;
        }

        private static Channel DecodeFloats<TReader>(TReader reader, Func<TReader, int> channels, Func<TReader, int> rate, Func<TReader, float[], int> read)
            where TReader : IDisposable
        {
            using (reader)
            {
                var samples = new List<short>();
                var buffer = new float[8192];
                int count;
                while ((count = read(reader, buffer)) > 0)
                    for (int i = 0; i < count; i++)
                        samples.Add(ToShort(buffer[i]));
                if (samples.Count == 0)
                    return null;
                return new Channel { Samples = samples.ToArray(), Frequency = rate(reader), Channels = channels(reader) };
            }
        }

        private static short ToShort(float sample) => (short)Math.Round(Math.Max(-1f, Math.Min(1f, sample)) * short.MaxValue);
    }
}
