/*
 * Sends one text command to a local named-pipe server and returns its single reply, using UTF-16
 * little-endian text without a byte order mark in both directions. A new connection is opened and
 * closed for each request.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class DaltaviaClient : IDaltavia
    {
        private const string PipeName = "syvidor.daltavia";

        private const string LocalServerName = ".";

        private static readonly Encoding DefaultEncoding = new UnicodeEncoding(false, false);

        public string RequestResponse(string command)
        {
            using (var stream = new NamedPipeClientStream(LocalServerName, PipeName, PipeDirection.InOut))
            {
                // Waits up to five seconds for the server and throws if it does not accept;
                // message read mode can only be set after the connection exists.
                stream.Connect(5000);
                stream.ReadMode = PipeTransmissionMode.Message;

                SendData(command, stream);

                return ReceiveMessage(stream);
            }
        }

        private static void SendData(string data, Stream stream)
        {
            // leaveOpen is true so that disposing the writer does not close the pipe before the
            // reply is read.
            using (var writer = new StreamWriter(stream, DefaultEncoding, 512, true))
            {                
                writer.AutoFlush = true;
                writer.Write(data);
            }
        }

        private static string ReceiveMessage(NamedPipeClientStream stream)
        {
            var buffer = string.Empty;
            var data = new byte[512];
            do
            {
                var bytesRead = stream.Read(data, 0, data.Length);
                buffer += DefaultEncoding.GetString(data, 0, bytesRead);
            } while (!stream.IsMessageComplete);
            return buffer;
        }
    }
}
