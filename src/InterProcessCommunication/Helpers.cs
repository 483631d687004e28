using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace EasyPDF.InterProcessCommunication
{
    /// <summary>
    /// Finds windows and their processes. Where the window API is missing (Mono on Linux) the
    /// answers are IntPtr.Zero and "", so nothing is found to send to.
    /// </summary>
    internal static class Helpers
    {
        /// <summary>
        /// The main window of the first process of that name that has one.
        /// </summary>
        public static IntPtr HandleFromProcess(string processName)
        {
            try
            {
                return Process.GetProcessesByName(processName).Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is NotSupportedException)
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// The top-level window with that title; an empty class name matches any class.
        /// </summary>
        public static IntPtr GetHandle(string windowName, string className)
        {
            try
            {
                return NativeMethods.FindWindow(string.IsNullOrEmpty(className) ? null : className, windowName);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return IntPtr.Zero;
            }
        }

        public static string GetWindowTitle(IntPtr wndHandle)
        {
            try
            {
                var title = new StringBuilder(NativeMethods.GetWindowTextLength(wndHandle) + 1);
                NativeMethods.GetWindowText(wndHandle, title, title.Capacity);
                return title.ToString();
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return "";
            }
        }

        /// <summary>
        /// "" when the window or its process is gone.
        /// </summary>
        public static string GetProcessNameByWindowHandle(IntPtr wndHandle)
        {
            try
            {
                NativeMethods.GetWindowThreadProcessId(wndHandle, out uint processId);
                return processId == 0 ? "" : Process.GetProcessById((int)processId).ProcessName;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is ArgumentException)
            {
                return "";
            }
        }
    }
}
