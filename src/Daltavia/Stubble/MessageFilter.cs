/*
 * Installs a COM message filter for the calling thread while the object lives, so that calls
 * rejected by a busy COM server are retried after a delay instead of failing at once. The
 * constructor registers the filter and keeps the previous one, which Dispose reinstates, so the
 * two should bracket the COM work on the same thread.
 */
using System;
using System.Runtime.InteropServices;


namespace Syvidor.Daltavia.Stubble
{
    class MessageFilter : MarshalByRefObject, IDisposable, IOleMessageFilter
    {
        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter lpMessageFilter, out IOleMessageFilter lplpMessageFilter);

        private const int SERVERCALL_ISHANDLED = 0;
        private const int PENDINGMSG_WAITNOPROCESS = 2;
        private const int SERVERCALL_RETRYLATER = 2;

        private int _maxRetries;
        private readonly IOleMessageFilter _oldFilter;
        private readonly int _retryDelayInMs;

        public MessageFilter(int maxRetries = 10, int retryDelayInMs = 150)
        {
            _maxRetries = maxRetries;
            _retryDelayInMs = retryDelayInMs;

            CoRegisterMessageFilter(this, out _oldFilter);
        }

        public void Dispose()
        {
            IOleMessageFilter ret;
            CoRegisterMessageFilter(_oldFilter, out ret);
            GC.SuppressFinalize(this);
        }

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr threadIdCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return SERVERCALL_ISHANDLED;
        }

        int IOleMessageFilter.RetryRejectedCall(IntPtr threadIDCallee, int dwTickCount, int dwRejectType)
        {
            // The counter is decremented before the test, so the default of 10 allows nine
            // retries; other rejection kinds return -1, which cancels the call.
            if (dwRejectType == SERVERCALL_RETRYLATER && --_maxRetries > 0)
            {
                return _retryDelayInMs;
            }
            return -1;
        }

        int IOleMessageFilter.MessagePending(IntPtr threadIDCallee, int dwTickCount, int dwPendingType)
        {
            return PENDINGMSG_WAITNOPROCESS;
        }
    }
}
