/*
 * Declares three user32 functions for P/Invoke, plus two show-window commands for ShowWindow;
 * FindWindow passes its strings as UTF-16 because of the Unicode charset.
 */
using System;
using System.Runtime.InteropServices;

namespace Jellyfish_Connect
{
    /// <summary>
    /// The user32 calls Program uses to bring the running copy's window forward.
    /// </summary>
    internal static class NativeMethods
    {
        public const int SW_SHOW = 5;
        /// <summary>
        /// Restores a minimized window to its earlier size and place, where SW_SHOW keeps the
        /// current state.
        /// </summary>
        public const int SW_RESTORE = 9;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Win32 BOOL is four bytes, so the result is marshalled as Bool, with any nonzero value
        /// read as true.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
