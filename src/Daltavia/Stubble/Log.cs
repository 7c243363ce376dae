/*
 * Provides two ILog implementations. ConsoleLog writes each level in its own console colour and
 * then restores the previous colour. FileLog creates a file and writes time-stamped, level-tagged
 * lines to it under a lock until it is disposed.
 */
using System;
using System.IO;

namespace Syvidor.Daltavia.Stubble
{
    class ConsoleLog : ILog
    {
        public void Message(string msg)
        {
            ExecuteWithColor(() => System.Console.WriteLine(msg), ConsoleColor.Green);
        }

        public void Error(string msg)
        {
            ExecuteWithColor(() => System.Console.WriteLine(msg), ConsoleColor.Red);
        }

        public void Debug(string msg)
        {
            ExecuteWithColor(() => System.Console.WriteLine(msg), ConsoleColor.Gray);
        }

        private void ExecuteWithColor(Action action, ConsoleColor color)
        {
            // The old colour is put back after writing, so later console output keeps its usual
            // colour.
            var oldColor = System.Console.ForegroundColor;
            System.Console.ForegroundColor = color;
            action();
            System.Console.ForegroundColor = oldColor;
        }
    }

    class FileLog : ILog, IDisposable
    {
        private FileStream _stream;
        private StreamWriter _writer;
        private readonly object _syncObj = new object();

        public FileLog(string path)
        {
            // File.Create overwrites a file that already exists at this path.
            _stream = File.Create(path);
            _writer = new StreamWriter(_stream);
        }

        public void Message(string msg)
        {
            // The lock keeps lines from different threads from mixing and from racing Dispose.
            // After Dispose the writer is null, so messages are quietly dropped.
            lock (_syncObj)
                _writer?.WriteLine("[{0}] {1}", DateTime.Now.ToLongTimeString(), msg);
        }

        public void Error(string msg)
        {
            lock (_syncObj)
                _writer?.WriteLine("[{0}] ERROR: {1}", DateTime.Now.ToLongTimeString(), msg);
        }

        public void Debug(string msg)
        {
            lock (_syncObj)
                _writer?.WriteLine("[{0}] DEBUG: {1}", DateTime.Now.ToLongTimeString(), msg);
        }

        /// <summary>
        /// Flushes buffered lines before closing; a second call finds both fields null and does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_syncObj)
            {
                _writer?.Flush();
                _writer?.Dispose();
                _writer = null;

                _stream?.Dispose();
                _stream = null;
            }
        }
    }
}
