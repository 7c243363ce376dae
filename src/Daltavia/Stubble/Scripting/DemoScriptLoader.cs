/*
 * Serves MoonSharp script requests from a zip archive. Both the existence check and the load find
 * the entry by path with case ignored, and the load returns what ReadAllBytesAndDispose yields for
 * that entry's stream.
 */
using System;
using System.IO.Compression;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;

namespace Syvidor.Daltavia.Stubble.Scripting
{
    class DemoScriptLoader : ScriptLoaderBase
    {
        private readonly ZipArchive _archive;

        public DemoScriptLoader(ZipArchive archive) => _archive = archive;
        public override Boolean ScriptFileExists(String name) => (_archive.GetEntryIgnoreCase(name) != null);
        public override Object LoadFile(String file, Table globalContext) => _archive.GetStream(file).ReadAllBytesAndDispose();
    }
}
