namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The player's log. ConsoleLog, FileLog and GenericLog write it; the demo tool hands in its
    /// own.
    /// </summary>
    public interface ILog
    {
        void Message(string msg);
        void Error(string msg);
        void Debug(string msg);
    }
}
