/*
 * Tests for the Lua script host. An error raised inside a file embedded between #FILE# markers
 * must name that file and its own line, as well as the line in the combined script. Calling a
 * global that is missing or not a function must yield null instead of failing.
 */
using System.Collections.Generic;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Scripting;
using Xunit;

namespace Stubble.Tests
{
    public class ScriptTests
    {
        /// <summary>
        /// All three log channels go to the same list, in call order.
        /// </summary>
        internal static GenericLog Collect(List<string> lines) => new GenericLog(lines.Add, lines.Add, lines.Add);

        [Fact]
        public void LuaErrorInsideAnEmbeddedFileReportsThatFileAndItsOwnLine()
        {
            var log = new List<string>();
            var script = new StubbleScript(Collect(log));
            string code = "local a = 1\n" +
                          "-- #FILE# scenes/intro.lua\n" +
                          "local b = 2\n" +
                          "error('boom')\n" +
                          "-- #ENDFILE#\n";

            var error = Assert.Throws<StubbleScriptException>(() => script.RunThreadSafe(code, null, "stubble_dump1"));

            Assert.Equal("scenes/intro.lua", error.OriginalExceptionLocation.FullPath);
            Assert.Equal(2, error.OriginalExceptionLocation.FromLine);
            Assert.Equal("stubble_dump1", error.GeneratedScriptLocation.FullPath);
            Assert.Equal(4, error.GeneratedScriptLocation.FromLine);
            Assert.StartsWith("scenes/intro.lua(2", error.Message);
            Assert.Contains(log, line => line.StartsWith(error.Message));

            // A location that names only its line marks that line from its start.
            var context = new ExecutionContext(new SourceLocation("stubble_dump1", 4), error.Chunk, null);
            Assert.Equal("error('boom')" + System.Environment.NewLine + "^^", context.MarkedSource);
        }

        [Fact]
        public void CallingAMissingOrNonFunctionGlobalGivesNull()
        {
            var script = new StubbleScript(Collect(new List<string>()));
            script.DoString("shutdown = 5 function run_frame() return true end");

            // Both a missing name and a global that holds the number 5 give null.
            Assert.Null(script.CallFunctionThreadsafeIfAvailable("stubble_shutdown"));
            Assert.Null(script.CallFunctionThreadsafeIfAvailable("shutdown"));
            Assert.True(script.CallFunctionThreadsafeIfAvailable("run_frame").Boolean);
        }
    }
}
