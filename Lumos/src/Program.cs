/*
 * Starts Lumos as a single instance. A named mutex detects a running copy; if one exists and the
 * registry value Signal holds a non-zero process id, the user may stop that copy, and this one
 * exits either way. Otherwise the process stores its own id in that value and constructs clsMain,
 * whose constructor runs the polling loop, so Main does not return while monitoring continues.
 */
namespace Lumos
{
    using Microsoft.WindowsMobile.Status;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;

    internal static class Program
    {
        /// <summary>
        /// Win32 error 183, which CreateMutex reports through the last error when the named mutex
        /// already existed.
        /// </summary>
        public const int ERROR_ALREADY_EXISTS = 0xb7;
        public static clsMain mainClass;
        public static RegistryState killSignal = new RegistryState("HKEY_CURRENT_USER\\Software\\HTC", "Signal");

        [DllImport("coredll.dll", EntryPoint="CreateMutex", SetLastError=true)]
        public static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool InitialOwner, string MutexName);
        [MTAThread]
        private static void Main()
        {
            Thread.CurrentThread.Priority = ThreadPriority.Normal;
            // CONFIG loads settings.txt and starts the wizard relative to this path, so it must be
            // set before clsMain is built.
            CONFIG.AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            CreateMutex(IntPtr.Zero, true, "Lumos");
            // The offer to stop is shown only when a non-zero process id was stored; otherwise
            // this copy starts as the primary and overwrites the id.
            if (Marshal.GetLastWin32Error() == ERROR_ALREADY_EXISTS && killSignal != null && killSignal.CurrentValue != null && killSignal.CurrentValue.ToString() != "0")
            {
                if (MessageBox.Show("Do you want to disable Lumos?", "Running 2x", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    if (killSignal != null && killSignal.CurrentValue != null && killSignal.CurrentValue.ToString() != "0")
                    {
                        try
                        {
                            // The stored id may name a process that has already ended; any failure
                            // to find or stop it is ignored.
                            Process.GetProcessById(int.Parse(killSignal.CurrentValue.ToString())).Kill();
                        }
                        catch
                        {
                        }
                    }
                    Application.Exit();
                }
                else
                {
                    Application.Exit();
                }
            }
            else
            {
                // Lets a later launch find and stop this process.
                killSignal.CurrentValue = Process.GetCurrentProcess().Id;
                Thread.CurrentThread.Name = "Lumos";
                Thread.CurrentThread.IsBackground = true;
                Application.DoEvents();
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                mainClass = new clsMain();
            }
        }
    }
}
