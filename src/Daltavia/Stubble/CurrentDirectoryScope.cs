/*
 * Switches the process working directory to a given folder, creating the folder first if needed,
 * and switches back to the earlier directory when the scope is disposed.
 */
using OpenGL;
using System;
using System.IO;

namespace Syvidor.Daltavia.Stubble
{
    struct CurrentDirectoryScope : IDisposable
    {
        private readonly string _originalCurrentDirectory;

        public CurrentDirectoryScope(string directory)
        {
            // Read before any change so that Dispose can return to it.
            _originalCurrentDirectory = Directory.GetCurrentDirectory();

            // CreateDirectory does nothing when the folder already exists, so the next call does
            // not fail on a missing folder.
            Directory.CreateDirectory(directory);
            Directory.SetCurrentDirectory(directory);
        }

        public void Dispose() => Directory.SetCurrentDirectory(_originalCurrentDirectory);
    }
}
