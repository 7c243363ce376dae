using MoonSharp.Interpreter.Debugging;

namespace Syvidor.Daltavia.Stubble.Scripting
{
    /// <summary>
    /// A MoonSharp debugger that the demo tool attaches to the script.
    /// </summary>
    public interface IStubbleDebugger : IDebugger
    {
        bool ForceContinuousRefresh { get; set; }
        ExecutionContext CurrentExecutionContext { get; }
    }
}
