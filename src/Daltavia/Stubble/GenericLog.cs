/*
 * Implements ILog by handing each message level to its own callback supplied at construction. The
 * callbacks are not checked for null, so a null one throws only when its level is first used.
 */
using System;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class GenericLog : ILog
    {
        private readonly Action<string> _message;
        private readonly Action<string> _error;
        private readonly Action<string> _debug;

        public GenericLog(Action<string> message, Action<string> error, Action<string> debug)
        {
            _message = message;
            _error = error;
            _debug = debug;
        }

        public void Message(string msg)
        {
            _message(msg);
        }

        public void Error(string msg)
        {
            _error(msg);
        }

        public void Debug(string msg)
        {
            _debug(msg);
        }
    }
}
