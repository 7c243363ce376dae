/*
 * Declares the COM message filter interface (IMessageFilter) so managed code can hand an
 * implementation to CoRegisterMessageFilter and return its int results directly.
 */
using System;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The COM message filter (IMessageFilter) that CoRegisterMessageFilter takes.
    /// </summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleMessageFilter
    {
        /// <summary>
        /// PreserveSig makes each method return its int status code as is, rather than having the
        /// runtime turn a failing code into an exception.
        /// </summary>
        [PreserveSig]
        int HandleInComingCall(int dwCallType, IntPtr threadIdCaller, int dwTickCount, IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(IntPtr threadIDCallee, int dwTickCount, int dwRejectType);

        [PreserveSig]
        int MessagePending(IntPtr threadIDCallee, int dwTickCount, int dwPendingType);
    }
}
