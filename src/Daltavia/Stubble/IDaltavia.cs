namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The demo tool's channel: one command out, its answer back.
    /// </summary>
    public interface IDaltavia
    {
        string RequestResponse(string command);
    }
}
