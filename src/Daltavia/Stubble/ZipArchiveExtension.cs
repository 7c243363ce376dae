/*
 * Finds zip entries by path with case ignored and backslashes turned into forward slashes, and
 * opens an entry's stream. A missing entry calls Debugger.Break, and null is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Syvidor.Daltavia.Stubble
{
    static class ZipArchiveExtension
    {
        public static Stream GetStream(this ZipArchive archive, String path)
        {
            var entry = archive.GetEntryIgnoreCase(path);
            if (entry == null)
                Debugger.Break();
            return entry?.Open();
        }

        public static ZipArchiveEntry GetEntryIgnoreCase(this ZipArchive archive, String path)
        {
            // Doubled slashes are collapsed in only one pass, so "a//b" becomes "a/b", but "a///b"
            // still has two slashes.
            path = path.Replace('\\', '/').Replace("//", "/");

            return archive.Entries.FirstOrDefault(entry => entry.FullName.Equals(path, StringComparison.OrdinalIgnoreCase));
        }
    }
}
