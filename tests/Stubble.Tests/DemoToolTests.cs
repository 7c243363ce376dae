/*
 * Exercises, as a library, the player entry points the demo tool relies on. These include finding
 * the parent process, Visual Studio automation, ScriptManager evaluation and scopes, attaching a
 * debugger, and creating C# node instances through a type retriever. Retriever and Debugger are
 * minimal implementations of the tool's interfaces that only record how they were called. Player
 * work runs inside PlayerWindow.Run, and the tests assert on the values it returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Scripting;
using Xunit;

namespace Stubble.Tests
{
    /// <summary>
    /// The calls the demo tool makes into the player as a library.
    /// </summary>
    public class DemoToolTests
    {
        /// <summary>
        /// What the demo tool hands in: here it serves one node class under a short name and
        /// counts how often it was asked to refresh.
        /// </summary>
        private class Retriever : ITypeRetriever
        {
            /// <summary>
            /// Counts RefreshState calls, so a test can check that updating types refreshes the
            /// retriever exactly once.
            /// </summary>
            public int Refreshed;
            /// <summary>
            /// Every name other than "counter" resolves to null.
            /// </summary>
            public Type RetrieveType(string typeName) => typeName == "counter" ? typeof(CounterNode) : null;
            public object CreateObjectOfType(string typeName) => Activator.CreateInstance(RetrieveType(typeName));
            public void RefreshState() => Refreshed++;
        }

        public class CounterNode
        {
            public Pins inputs = new Pins { { "step", 1 } };
            public Pins outputs = new Pins { { "count", 0 } };
            // Read-only, so the player hands it nothing.
            public object Total => outputs.Get<int>("count");
            public int Initialized;
            public void Initialize() => Initialized++;
            /// <summary>
            /// Each call adds the step input to the count output, so step 5 after one call gives 5
            /// and after two calls gives 10.
            /// </summary>
            public void Execute(double time) => outputs.Set("count", outputs.Get<int>("count") + inputs.Get<int>("step"));
        }

        /// <summary>
        /// The tool's debugger: it keeps the sources it is shown and lets the script run on at
        /// every stop, counting them.
        /// </summary>
        private class Debugger : IStubbleDebugger
        {
            public readonly List<string> Sources = new List<string>();
            public int Stops;
            public bool ForceContinuousRefresh { get; set; }
            public ExecutionContext CurrentExecutionContext => null;
            public DebuggerCaps GetDebuggerCaps() => DebuggerCaps.CanDebugSourceCode;
            public void SetDebugService(DebugService debugService) { }
            public void SetSourceCode(SourceCode sourceCode) => Sources.Add(sourceCode.Code);
            public void SetByteCode(string[] byteCode) { }
            /// <summary>
            /// Always answers yes, so the script engine consults GetAction at every stop it offers.
            /// That is what makes Stops climb for even a one-line chunk.
            /// </summary>
            public bool IsPauseRequested() => true;
            public bool SignalRuntimeException(ScriptRuntimeException ex) => false;
            /// <summary>
            /// Counts the stop and always tells the engine to keep running, so a script under this
            /// debugger finishes without waiting.
            /// </summary>
            public DebuggerAction GetAction(int ip, SourceRef sourceref) { Stops++; return new DebuggerAction { Action = DebuggerAction.ActionType.Run }; }
            public void SignalExecutionEnded() { }
            public void Update(WatchType watchType, IEnumerable<WatchItem> items, int stackFrameIndex) { }
            public List<DynamicExpression> GetWatchItems() => new List<DynamicExpression>();
            public void RefreshBreakpoints(IEnumerable<SourceRef> refs) { }
        }

        /// <summary>
        /// Skipped under Mono, whose Type.GetTypeFromProgID (called by VsAutomation's type
        /// initializer) throws NotImplementedException.
        /// </summary>
        public sealed class ComFactAttribute : FactAttribute
        {
            public ComFactAttribute()
            {
                // Mono defines the type Mono.Runtime and .NET does not, so its presence marks a
                // Mono run.
                if (Type.GetType("Mono.Runtime") != null)
                    Skip = "Mono does not implement Type.GetTypeFromProgID, which VsAutomation needs.";
            }
        }

        [Fact]
        public void ToolHelperGivesTheRealParentAndZeroAtTheTop()
        {
            int pid = Process.GetCurrentProcess().Id;
            string stat = File.ReadAllText($"/proc/{pid}/stat");
            // The command name in parentheses may itself contain spaces, so parsing starts after
            // the last ')'. Skipping ") " leaves "state ppid …", and field 1 is the parent PID.
            // This reads /proc, so the test runs only on Linux.
            int parent = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            Assert.Equal(parent, ToolHelper.GetParentPid(pid));
            // PID 1 has no parent, so its parent is reported as 0.
            Assert.Equal(0, ToolHelper.GetParentPid(1));
        }

        [ComFact]
        public void VisualStudioAutomationFindsNoParentInstanceAndReportsIt()
        {
            Assert.Null(VsAutomation.GetParentVsPidOrDefault());
            Assert.StartsWith("Could not find a parent Visual Studio instance.", Assert.Throws<InvalidOperationException>(() => VsAutomation.AttachParentVsToDaltavia()).Message);
            // OpenSolution's error is checked only on machines without Visual Studio.
            if (!VsAutomation.IsVsInstalled)
                Assert.StartsWith("Unable to open Visual Studio.", Assert.Throws<InvalidOperationException>(() => VsAutomation.OpenSolution(Path.GetTempFileName())).Message);
        }

        [WindowFact]
        public void ScriptManagerEvaluatesRunsCallsAndSwitchesTheExecutionScope()
        {
            string file = GraphicsTests.TempFile("tool.lua", "function twice(x) return 2 * x end\nreturn 'loaded'");
            var results = PlayerWindow.Run(() =>
            {
                var scripts = LuaPlatformTests.Load("scenes = { intro = { length = 12 }, outro = { length = 3 } }\ninits = 0\nfunction initialize_scope() inits = inits + 1 end");
                var found = new List<object> { scripts.RunFile(file).String, scripts.CallFunction("twice", 21).Number };
                scripts.Evaluate("x = 5");
                // A leading '=' makes Evaluate return the expression's value: x was set to 5, so
                // the result is 10.
                found.Add(scripts.Evaluate("=x * 2").Number);
                scripts.SetGlobalTableVariable("scenes", "extra", 7);
                found.Add(scripts.RunCode("return scenes.extra").Number);
                scripts.ExecutionScope = "scenes";
                // Setting the scope to "scenes" runs initialize_scope once, so inits is 1.
                found.Add(scripts.RunCode("return inits").Number);
                scripts.RunCode("scenes = { length = 3 }");
                scripts.AcceptNewCode("-- new export");
                // After the script reassigns scenes and new code is accepted, demo_length reads 3,
                // and the next line shows that inits rose to 2, meaning the scope was initialized
                // again.
                found.Add(scripts.PlatformUserData.demo_length);
                found.Add(scripts.RunCode("return inits").Number);

                // The debugger sees the code that runs and is asked at each stop.
                var debugger = new Debugger();
                scripts.AttachDebugger(debugger);
                scripts.ForceContinuousDebuggerRefresh = true;
                scripts.RunCode("y = 2");
                // Collapses three checks into one value: the debugger was asked at least once, the
                // refresh setting reached it, and the last source it saw was the chunk just run.
                found.Add(debugger.Stops > 0 && debugger.ForceContinuousRefresh && debugger.Sources.Last() == "y = 2");
                return found;
            });
            // The expected values, in order: the file's return, twice(21), x * 2, scenes.extra,
            // inits after the scope switch, demo_length, inits after new code, and the debugger
            // check.
            Assert.Equal(new object[] { "loaded", 42.0, 10.0, 7.0, 1.0, 3.0, 2.0, true }, results);
        }

        [WindowFact]
        public void InstanceManagerCreatesNodesThroughTheRetrieverAndRenewsThemKeepingInputs()
        {
            var retriever = new Retriever();
            // The manager is built outside the player and joined to the platform only through the
            // last argument of Initialize.
            var manager = new CSharpInstanceManager(retriever);
            var node = PlayerWindow.Run(() =>
            {
                // The tool hands its instance manager to the player, which joins it to the platform.
                var log = ScriptTests.Collect(new List<string>());
                PlayerWindow.Player.Initialize(new Syvidor.Daltavia.Stubble.Scripting.ScriptManager(log), log, PlayerWindow.Input, PlayerWindow.Player.Renderer, null, manager);
                return manager.create_node_from_type("counter");
            });
            node.inputs.Set("step", 5);
            node.initialize();
            node.execute(0);
            // Setting the input to 5, initializing and executing once gives count 5.
            Assert.Equal(5, node.get_output("count"));

            manager.UpdateTypes();
            manager.UpdateNodes();
            Assert.Equal(1, retriever.Refreshed);
            Assert.Equal(1, ((CounterNode)node.Target).Initialized);
            node.execute(0);
            // Renewing the node kept step = 5 but started count again from 0. One more Execute
            // therefore gives 5, not 10, and the new instance was initialized exactly once.
            Assert.Equal(5, node.get_output("count"));

            Assert.Throws<ArgumentException>(() => manager.create_node_from_type("missing"));
            // Without a retriever the manager can still be built, but UpdateNodes refuses and
            // names the missing retriever.
            Assert.StartsWith("Cannot update types because no type retriever was given", Assert.Throws<InvalidOperationException>(() => new CSharpInstanceManager().UpdateNodes()).Message);
        }
    }
}
