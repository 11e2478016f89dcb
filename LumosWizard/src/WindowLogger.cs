/*
 * Reads the title of the foreground window through Windows CE coredll calls, falling back to
 * "UNKNOWN" when a call throws.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;

namespace LumosWizard
{
    class WindowLogger
    {
        [DllImport("Coredll.dll", EntryPoint = "GetWindowTextW")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("coredll.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint lpdwProcessId);


        public WindowLogger()
        {           
        }

        private IntPtr getCurActiveWindowHwnd()
        {
            return GetForegroundWindow();
        }

        private string getWindowName(IntPtr hwnd)
        {
            try
            {
                // GetWindowText copies at most nMaxCount - 1 characters plus a terminator, so
                // titles are cut to 63 characters.
                int maxLength = 64;
                StringBuilder name = new StringBuilder(maxLength);
                GetWindowText(hwnd, name, maxLength);
                return name.ToString();
            }
            catch { }
            return "UNKNOWN";
        }

        public string getCurActiveWindowName()
        {
            try
            {
                return getWindowName(getCurActiveWindowHwnd());
            }
            catch { }
            return "UNKNOWN";
        }
    }
}
