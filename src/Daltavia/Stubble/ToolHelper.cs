/*
 * Finds the parent of a process by walking a kernel32 snapshot of all running processes and
 * matching the process id. The snapshot handle is opened, scanned entry by entry with
 * Process32First and Process32Next, and closed on every path out.
 */
using System;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// Process queries through the Tool Help snapshot of kernel32.
    /// </summary>
    static class ToolHelper
    {
        /// <summary>
        /// Asks CreateToolhelp32Snapshot for the process list only; with this flag the process id
        /// argument is ignored.
        /// </summary>
        private const uint TH32CS_SNAPPROCESS = 0x00000002;
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// Holds 260 characters, the fixed path buffer of the native structure. Unicode
            /// marshalling matches the W entry points.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")]
        private static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")]
        private static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns 0 when the process is not in the snapshot or the snapshot fails.
        /// </summary>
        public static int GetParentPid(int pid)
        {
            // Failure gives INVALID_HANDLE_VALUE, which is -1 and not zero.
            IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            if (snapshot == InvalidHandleValue)
                return 0;
            try
            {
                // dwSize must hold the structure size before Process32First. Otherwise the call
                // fails, the loop ends at once, and 0 is returned.
                var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                for (bool ok = Process32First(snapshot, ref entry); ok; ok = Process32Next(snapshot, ref entry))
                {
                    // The uint id and the int pid are both widened to long for the comparison, so
                    // a negative pid never matches.
                    if (entry.th32ProcessID == pid)
                        return (int)entry.th32ParentProcessID;
                }
                return 0;
            }
            finally
            {
                // This also runs after the return inside the loop.
                CloseHandle(snapshot);
            }
        }
    }
}
