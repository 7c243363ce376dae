/*
 * Reads a whole stream as text or as a byte array and disposes the stream afterwards.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public static class StreamExtensions
    {
        public static string ReadAllTextAndDispose(this Stream stream)
        {
            // Disposing the StreamReader also disposes the underlying stream.
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static byte[] ReadAllBytesAndDispose(this Stream stream)
        {
            // The stream is disposed even if copying throws.
            using (stream)
            {
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }
    }
}
