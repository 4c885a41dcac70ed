/*
 * Starts the WinForms app with Form1 when it is the only instance, using a named mutex to detect
 * an already running copy. A later launch brings the existing "Jellyfish Connect" window to the
 * front and exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Jellyfish_Connect
{
    static class Program
    {
        static string mutexName = "Jellyfish Connect Windows";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool aIsNewInstance;

            // Requests initial ownership. aIsNewInstance is false if another process already
            // created the mutex, and the using block releases the handle when Main returns.
            Mutex mutex = new Mutex(true, mutexName, out aIsNewInstance);
            using (mutex) {

                if (aIsNewInstance) {

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    Application.Run(new Form1());
                }
                else {
                    // Find main window and restore it.
                    IntPtr hWnd = NativeMethods.FindWindow(null, "Jellyfish Connect");
                    // If no window with that exact title is found, the second launch simply exits.
                    if (hWnd != IntPtr.Zero) {
                        NativeMethods.ShowWindow(hWnd, NativeMethods.SW_RESTORE);

                        NativeMethods.ShowWindow(hWnd, NativeMethods.SW_SHOW);
                        NativeMethods.SetForegroundWindow(hWnd);
                    }
                }
            }
        }

    }
}
