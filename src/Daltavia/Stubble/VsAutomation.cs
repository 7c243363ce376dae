/*
 * Drives running Visual Studio instances through the DTE COM automation model. It can open, run or
 * close a solution and attach an instance's debugger to the tool's own process. Instances are
 * found by listing devenv processes and looking up each process id's DTE object in the COM Running
 * Object Table. The static constructor picks the newest registered DTE ProgID, which is used to
 * launch a new instance. Automation calls run on a new STA thread inside a MessageFilter and are
 * retried on COMException. Each DTE obtained is released with Marshal.ReleaseComObject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using Process = System.Diagnostics.Process;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class VsAutomation
    {
        /// <summary>
        /// Versions are listed newest first. The static constructor takes the first one whose
        /// ProgID resolves, which relies on the dictionary yielding its entries in this order.
        /// </summary>
        private static readonly Dictionary<int, string> VsVersionToDisplayName =
            new Dictionary<int, string>
            {
                { 16, "Visual Studio 2019" },
                { 15, "Visual Studio 2017" },
                { 14, "Visual Studio 2015" },
                { 12, "Visual Studio 2013" },
                { 11, "Visual Studio 2012" },
                { 10, "Visual Studio 2010" }
            };
        
        /// <summary>
        /// Stays null when none of the listed versions is registered, in which case no new instance
        /// can be launched.
        /// </summary>
        private static readonly Type NewestVsType;
        public static String NewestVsDisplayName { get; }
        public static Boolean IsVsInstalled => (NewestVsDisplayName != null);

        private const String DaltaviaProcessName = "Syvidor.Daltavia.Tool.exe";

        static VsAutomation()
        {
            foreach (var kvp in VsVersionToDisplayName)
            {
                // For key 16 this looks up the ProgID "VisualStudio.DTE.16.0".
                var vsType = Type.GetTypeFromProgID($@"VisualStudio.DTE.{kvp.Key}.0");
                if (vsType != null)
                {
                    NewestVsType = vsType;
                    NewestVsDisplayName = kvp.Value;
                    break;
                }
            }
        }

        public static void OpenSolution(String solutionPath, Int32? vsPid = null)
        {
            // With a pid, that instance is used whether or not it already has the solution open.
            // Without one, the first instance showing the solution is used, and FirstOrDefault
            // stops the scan there.
            var dte = (vsPid == null) ? GetDTEsThatOpened(solutionPath).FirstOrDefault()?.dte : GetDteOrDefault(vsPid.Value);
            var isNewInstance = (dte == null);
            // When no instance is found, the newest registered version is launched. If that yields
            // null, the method throws below.
            if (isNewInstance)
                dte = OpenNewVisualStudioInstance();
            if (dte != null)
            {
                RunInStaThread(() =>
                {
                    // This allows up to 100 retries 100 ms apart, about ten seconds, and only for
                    // COMException. Any other exception ends the call at once.
                    Retry(
                        () =>
                        {
                            // It is essential that we retry any Visual Studio Automation calls that might fail with RPC_E_CALL_REJECTED.
                            using (new MessageFilter())
                            {
                                dte.SuppressUI = true;
                                try
                                {
                                    // The STA variant is called directly because this already runs
                                    // on an STA thread, and it has its own short retry loop.
                                    if (HasOpenedInSta(dte, solutionPath))
                                    {
                                        // Already opened by the same instance
                                        dte.MainWindow.Activate();
                                    }
                                    else
                                    {
                                        // Not yet opened
                                        dte.Solution.Open(solutionPath);
                                        dte.MainWindow.Visible = true;
                                        dte.MainWindow.Activate();
                                    }

                                    // UserControl is set only on an instance launched here;
                                    // instances that were already running keep their setting.
                                    if (isNewInstance)
                                    {
                                        // Don't quit Visual Studio simply because Daltavia closed.
                                        dte.UserControl = true;
                                    }
                                }
                                finally
                                {
                                    dte.SuppressUI = false;
                                }
                            }
                        },
                        nbRetries: 100,
                        msInterval: 100,
                        retryOnlyOnExceptionTypes: new[] { typeof(COMException) }
                    );
                });

                ReleaseComObject(dte);
            }
            else
                throw new InvalidOperationException("Unable to open Visual Studio. Do you have it installed?");
        }

        public static void RunSolutionInExistingInstance(String solutionPath)
        {
            var dte = GetDTEsThatOpened(solutionPath).FirstOrDefault()?.dte;
            try
            {
                if (dte != null)
                {
                    // The solution is started with the IDE's "Start Without Debugging" command in
                    // the first instance that has it open.
                    dte.ExecuteCommand("Debug.StartWithoutDebugging");
                }
                else
                    throw new InvalidOperationException("Could not find a Visual Studio instance that opened the given solution.");
            }
            finally
            {
                ReleaseComObject(dte);
            }
        }

        public static Int32? CloseSolution(String solutionPath)
        {
            // The returned process id can be passed to OpenSolution as vsPid to reopen the
            // solution in the same instance.
            var dte = GetDTEsThatOpened(solutionPath).FirstOrDefault();
            try
            {
                if (dte != null)
                {
                    // Passing false closes the solution without saving first.
                    dte.Value.dte.Solution.Close(false);
                    return dte.Value.pid;
                }
            }
            finally
            {
                ReleaseComObject(dte?.dte);
            }
            return null;
        }

        public static Boolean IsAlreadyOpen(String solutionPath)
        {
            var dte = GetDTEsThatOpened(solutionPath).FirstOrDefault();
            var isAlreadyOpen = (dte != null);
            ReleaseComObject(dte?.dte);
            return isAlreadyOpen;
        }

        public static Int32? GetParentVsPidOrDefault()
        {
            // Walks up the parent chain until the parent id is 0 and returns the first ancestor
            // named devenv.
            using (var process = Process.GetCurrentProcess())
            {
                var parentPid = process.Id;
                while (parentPid != 0)
                {
                    parentPid = ToolHelper.GetParentPid(parentPid);
                    if (parentPid != 0)
                    {
                        using (var parentProcess = Process.GetProcessById(parentPid))
                        {
                            if (IsVisualStudio(parentProcess))
                                return parentProcess.Id;
                        }
                    }
                }
            }

            return null; // No parent Visual Studio process found!
        }

        public static void AttachParentVsToDaltavia()
        {
            var vsPid = GetParentVsPidOrDefault();
            if (vsPid == null)
            {
                throw new InvalidOperationException("Could not find a parent Visual Studio instance. Was this process started from Visual Studio?");
            }

            AttachToDaltavia(vsPid.Value);
        }

        public static void AttachToDaltavia(Int32 vsPid)
        {
            var dte = GetDteOrDefault(vsPid);
            if (dte != null)
            {
                try
                {
                    RunInStaThread(
                        () =>
                        {
                            // The message filter delays busy-server retries by 100 ms. On top of
                            // that, this loop makes 5 attempts. A COMException costs a 1 s sleep,
                            // but a pass that simply does not find the tool process goes straight
                            // to the next attempt.
                            using (new MessageFilter(retryDelayInMs: 100))
                            {
                                var retryCount = 5;
                                while (retryCount-- > 0)
                                {
                                    try
                                    {
                                        var daltaviaProcess = GetDaltaviaProcessOrDefault(dte);
                                        if (daltaviaProcess != null)
                                        {
                                            daltaviaProcess.Attach();
                                            return;
                                        }
                                    }
                                    catch (COMException)
                                    {
                                        // Mostly works with sleep; currently the way that we work around 'The message filter indicated that the application is busy. (Exception from HRESULT: 0x8001010A (RPC_E_SERVERCALL_RETRYLATER))' exception.
                                        // Ideally we'd be able to wait until the VS process is no longer busy.
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                }

                                // This is thrown on the STA thread and rethrown to the caller by
                                // RunInStaThread without its AggregateException wrapper.
                                throw new InvalidOperationException("Could not attach to Visual Studio Debugger after exhausting retries");
                            }
                        });
                }
                finally
                {
                    ReleaseComObject(dte);
                }
            }
            else
                throw new InvalidOperationException($"Unable to find Visual Studio root object for pid {vsPid}.");
        }
        
        /// <summary>
        /// LocalProcesses names are full paths; matching the backslash-prefixed file name keeps
        /// e.g. XSyvidor.Daltavia.Tool.exe from matching. The comparison is ordinal and case-sensitive.
        /// </summary>
        private static EnvDTE.Process GetDaltaviaProcessOrDefault(DTE dte) =>
            dte.Debugger.LocalProcesses.Cast<EnvDTE.Process>().FirstOrDefault(proc => proc.Name.EndsWith("\\"+DaltaviaProcessName, StringComparison.Ordinal));

        private static DTE OpenNewVisualStudioInstance()
        {
            DTE dte = null;
            if (NewestVsType != null)
                dte = Activator.CreateInstance(NewestVsType) as DTE;
            return dte;
        }

        /// <summary>
        /// The results are produced lazily. A DTE whose solution does not match is released at
        /// once, while a yielded DTE becomes the caller's to release.
        /// </summary>
        private static IEnumerable<DteAndPid?> GetDTEsThatOpened(String solutionPath)
        {
            foreach (var dteAndPid in GetDtes())
            {
                if (HasOpened(dteAndPid.dte, solutionPath))
                    yield return dteAndPid;
                else
                    ReleaseComObject(dteAndPid.dte);
            }
        }

        private static void ReleaseComObject(DTE dte)
        {
            if (dte != null)
                Marshal.ReleaseComObject(dte);
        }

        /// <summary>
        /// This wrapper is for callers not already on an STA thread.
        /// </summary>
        private static Boolean HasOpened(DTE dte, String solutionPath) => RunInStaThread(() => HasOpenedInSta(dte, solutionPath));

        // WARNING: This method should only ever be called within a single-threaded apartment ("STA").
        // See https://msdn.microsoft.com/en-us/library/windows/desktop/ms693344.aspx for more information on calling COM components in a multi-threaded apartment ("MTA").
        private static Boolean HasOpenedInSta(DTE dte, String solutionPath)
        {
            var res = false;

            // This makes up to three attempts 100 ms apart. If they all fail, the last
            // COMException reaches the caller.
            Retry(
                () =>
                {
                    // It is essential that we retry any Visual Studio Automation calls that might fail with RPC_E_CALL_REJECTED.
                    using (new MessageFilter())
                    {
                        try
                        {
                            // While we are just checking a status bit, in the worst case, OpenSolution may inadvertently open a MessageBox asking user input.
                            dte.SuppressUI = true;

                            // The match is on the full path with case ignored, so "C:\a.sln"
                            // matches "c:\A.SLN", but a relative path or a different separator
                            // does not.
                            res = dte.Solution.IsOpen && dte.Solution.FullName.Equals(solutionPath, StringComparison.OrdinalIgnoreCase);
                        }
                        finally
                        {
                            dte.SuppressUI = false;
                        }
                    }
                },
                nbRetries: 2,
                msInterval: 100,
                retryOnlyOnExceptionTypes: new[] { typeof(COMException) }
            );

            return res;
        }

        /// <summary>
        /// Each call starts its own background STA thread, which does not keep the process alive,
        /// and blocks the calling thread until the function finishes. The TaskCompletionSource
        /// carries the result or the exception back.
        /// </summary>
        private static TResult RunInStaThread<TResult>(Func<TResult> func)
        {
            var resultSource = new System.Threading.Tasks.TaskCompletionSource<TResult>();
            var thread = new System.Threading.Thread(
                () =>
                {
                    try
                    {
                        resultSource.SetResult(func());
                    }
                    catch (Exception ex)
                    {
                        resultSource.TrySetException(ex);
                    }
                }) { IsBackground = true };
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            try
            {
                resultSource.Task.Wait();
                return resultSource.Task.Result;
            }
            catch (AggregateException aggregateException)
            {
                // A single inner exception is rethrown as is, so callers can catch COMException or
                // InvalidOperationException instead of AggregateException.
                if (aggregateException.InnerExceptions.Count == 1 && aggregateException.InnerException != null)
                    throw aggregateException.InnerException;
                throw;
            }
        }

        /// <summary>
        /// The Action overload returns a dummy value so it can reuse the generic version.
        /// </summary>
        private static void RunInStaThread(Action action) =>
            RunInStaThread(() =>
            {
                action();
                return true;
            });

        /// <summary>
        /// Every running process is checked. Processes that are not Visual Studio, or that have no
        /// DTE entry, are dropped.
        /// </summary>
        private static IEnumerable<DteAndPid> GetDtes() =>
            from proc in Process.GetProcesses().AsEnumerable()
            select GetDteOrDefault(proc) into dteAndPid
            where dteAndPid.HasValue
            select dteAndPid.Value;

        private static DteAndPid? GetDteOrDefault(Process proc)
        {
            // The Process object is disposed whether or not a DTE is found.
            using (proc)
            {
                if (IsVisualStudio(proc))
                {
                    var pid = proc.Id;
                    var dte = GetDteOrDefault(pid);
                    if (dte != null)
                    {
                        return new DteAndPid { dte = dte, pid = pid };
                    }
                }
            }

            return null;
        }

        private static Boolean IsVisualStudio(Process proc)
        {
            try
            {
                // Reading ProcessName can fail, for example when the process has already exited,
                // so any exception is treated as not Visual Studio.
                return (proc?.ProcessName == "devenv");
            }
            catch
            {
                return false;
            }
        }

        private static DTE GetDteOrDefault(Int32 processId)
        {
            // For pid 1234 this matches a display name such as "!VisualStudio.DTE.16.0:1234". The
            // end anchor rejects ":12345".
            var vsPattern = @"!VisualStudio.DTE\.\d+\.\d+\:" + processId + "$";

            Object dte = null;
            System.Runtime.InteropServices.ComTypes.IBindCtx bindContext = null;
            System.Runtime.InteropServices.ComTypes.IRunningObjectTable runningObjects = null;
            System.Runtime.InteropServices.ComTypes.IEnumMoniker monikers = null;
            try
            {
                Marshal.ThrowExceptionForHR(CreateBindCtx(0, out bindContext));
                bindContext.GetRunningObjectTable(out runningObjects);
                runningObjects.EnumRunning(out monikers);

                var thismoniker = new System.Runtime.InteropServices.ComTypes.IMoniker[1];

                // Next returns 0 while it keeps fetching monikers. The loop ends when the table is
                // exhausted or at the first match.
                while (monikers.Next(1, thismoniker, IntPtr.Zero) == 0)
                {
                    var currentMoniker = thismoniker[0];
                    String displayName = null;
                    try
                    {
                        // A moniker whose name cannot be read because access is denied keeps a
                        // null name and is skipped.
                        currentMoniker?.GetDisplayName(bindContext, null, out displayName);
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }

                    var regexp = new System.Text.RegularExpressions.Regex(vsPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    if (!String.IsNullOrEmpty(displayName) && regexp.IsMatch(displayName))
                    {
                        // A failed GetObject becomes an exception, and the finally block still
                        // releases the enumeration objects.
                        Marshal.ThrowExceptionForHR(runningObjects.GetObject(currentMoniker, out dte));
                        break;
                    }
                }
            }
            finally
            {
                if (monikers != null)
                    Marshal.ReleaseComObject(monikers);
                if (runningObjects != null)
                    Marshal.ReleaseComObject(runningObjects);
                if (bindContext != null)
                    Marshal.ReleaseComObject(bindContext);
            }
            // The result is null when no entry matches the pid.
            return (DTE)dte;
        }

        [DllImport("ole32.dll")]
        private static extern Int32 CreateBindCtx(UInt32 reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx ppbc);

        /// <summary>
        /// Makes nbRetries + 1 attempts in total. With nbRetries 2, the first and second failures
        /// each sleep, and the third failure is rethrown. An exception type not in the list is
        /// rethrown at once, and a null list retries any exception. A negative nbRetries still gets
        /// one attempt.
        /// </summary>
        private static void Retry(
            Action action,
            Int32 nbRetries,
            Int32 msInterval,
            IEnumerable<Type> retryOnlyOnExceptionTypes = null)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (msInterval < 0)
                throw new ArgumentOutOfRangeException(nameof(msInterval), $@"{nameof(msInterval)} must be >= 0.");

            do
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    if (nbRetries <= 0)
                        throw;

                    if (retryOnlyOnExceptionTypes != null && !retryOnlyOnExceptionTypes.Any(e => e.IsInstanceOfType(ex)))
                        throw;

                    System.Threading.Thread.Sleep(msInterval);
                }
            }
            while (nbRetries-- > 0);
        }

        /// <summary>
        /// Pairs a DTE with its devenv process id. The nullable form lets the process lookup report
        /// that nothing was found.
        /// </summary>
        private struct DteAndPid
        {
            public DTE dte;
            public Int32 pid;
        }

    }
}
