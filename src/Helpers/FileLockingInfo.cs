/*
 * Lists the processes that have a file open by asking the Windows Restart Manager. A session is
 * started, the one path is registered, and RmGetList is called twice: first with no buffer to
 * learn how many entries there are, then with an array of that size. Each process id becomes a
 * Process, and ids whose process has exited meanwhile are skipped. Once started, the session is
 * ended on every path, and a failing call, a missing rstrtmgr.dll or a missing entry point gives
 * an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace EasyPDF.Helpers
{
    /// <summary>
    /// Asks the Windows Restart Manager which processes hold a file open. Where the Restart Manager
    /// is not there (older Windows, Mono on Linux) the list is empty.
    /// </summary>
    internal static class FileLockingInfo
    {
        /// <summary>
        /// Win32 ERROR_MORE_DATA, the answer of the first RmGetList when processes use the file and
        /// no buffer was given.
        /// </summary>
        private const int ErrorMoreData = 234;
        /// <summary>
        /// Session key buffer length: 32 characters plus the terminating null.
        /// </summary>
        private const int CchRmSessionKey = 33;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            /// <summary>
            /// Fixed-length inline character buffers, so each array element marshals with the
            /// native struct layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        public static List<Process> GetProcessesLockingFile(string path)
        {
            var processes = new List<Process>();
            try
            {
                if (RmStartSession(out uint handle, 0, new StringBuilder(CchRmSessionKey)) != 0)
                    return processes;
                try
                {
                    uint count = 0, reasons = 0;
                    // With no process using the file, the first RmGetList returns 0 instead of
                    // ERROR_MORE_DATA, so the empty list is returned here.
                    if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0
                        || RmGetList(handle, out uint needed, ref count, null, ref reasons) != ErrorMoreData)
                        return processes;

                    var infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                    // If more processes appeared between the two calls, the buffer is too small,
                    // this call fails and the list comes back empty; on success, count holds how
                    // many entries were filled.
                    if (RmGetList(handle, out needed, ref count, infos, ref reasons) != 0)
                        return processes;
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            processes.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
                        }
                        catch (ArgumentException)
                        {
                            // the process has ended since
                        }
                    }
                }
                finally
                {
                    RmEndSession(handle);
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return processes;
        }
    }
}
