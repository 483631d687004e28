/*
 * Declares the user32 and kernel32 functions for finding windows, reading their titles and owning
 * processes, sending messages and freeing local memory; a call throws DllNotFoundException where
 * the DLL is missing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EasyPDF.InterProcessCommunication
{
    /// <summary>
    /// Windows API (user32, kernel32) used for WM_COPYDATA messages between windows.
    /// </summary>
    internal static class NativeMethods
    {
        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            /// <summary>
            /// Makes SendMessageTimeout return without waiting out the timeout when the receiving
            /// thread seems hung.
            /// </summary>
            SMTO_ABORTIFHUNG = 0x2
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags flags, uint timeout, out IntPtr result);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// A null className matches windows of any class.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        /// <summary>
        /// The length excludes the terminating null, so a buffer needs room for one more character.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    }
}
