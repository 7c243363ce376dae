using System;
using System.Collections.Generic;
using System.IO;
using MoonSharp.Interpreter;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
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
            public int Refreshed;
            public Type RetrieveType(string typeName) => typeName == "counter" ? typeof(CounterNode) : null;
            public object CreateObjectOfType(string typeName) => Activator.CreateInstance(RetrieveType(typeName));
            public void RefreshState() => Refreshed++;
        }

        public class CounterNode
        {
            public Pins inputs = new Pins { { "step", 1 } };
            public Pins outputs = new Pins { { "count", 0 } };
            public int Initialized;
            public void Initialize() => Initialized++;
            public void Execute(double time) => outputs.Set("count", outputs.Get<int>("count") + inputs.Get<int>("step"));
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
                found.Add(scripts.Evaluate("=x * 2").Number);
                scripts.SetGlobalTableVariable("scenes", "extra", 7);
                found.Add(scripts.RunCode("return scenes.extra").Number);
                scripts.ExecutionScope = "scenes";
                found.Add(scripts.RunCode("return inits").Number);
                scripts.RunCode("scenes = { length = 3 }");
                scripts.AcceptNewCode("-- new export");
                found.Add(scripts.PlatformUserData.demo_length);
                found.Add(scripts.RunCode("return inits").Number);
                return found;
            });
            Assert.Equal(new object[] { "loaded", 42.0, 10.0, 7.0, 1.0, 3.0, 2.0 }, results);
        }

        [WindowFact]
        public void InstanceManagerCreatesNodesThroughTheRetrieverAndRenewsThemKeepingInputs()
        {
            var retriever = new Retriever();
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
            Assert.Equal(5, node.get_output("count"));

            manager.UpdateTypes();
            manager.UpdateNodes();
            Assert.Equal(1, retriever.Refreshed);
            Assert.Equal(1, ((CounterNode)node.Target).Initialized);
            node.execute(0);
            Assert.Equal(5, node.get_output("count"));

            Assert.Throws<ArgumentException>(() => manager.create_node_from_type("missing"));
            Assert.Throws<InvalidOperationException>(() => new CSharpInstanceManager().UpdateNodes());
        }
    }
}
