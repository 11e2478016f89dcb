/*
 * Decides on each update whether a configured window forces a fixed backlight level, writing that
 * level to CONFIG.EXCEPTION_BACKLIGHT, or -1 when nothing matches. Windows are looked up with
 * FindWindowW by title, by class or by both; in active-window mode a substring test on the
 * foreground window's title is used instead.
 */
namespace Lumos
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public class clsExceptions
    {
        [DllImport("coredll.dll", EntryPoint="FindWindowW", SetLastError=true)]
        private static extern IntPtr FindWindowCE(string lpClassName, string lpWindowName);
        public static void checkExceptionBrightness()
        {
            // In this mode only EXCPRG rules are consulted, and a rule matches when its trimmed
            // name appears anywhere in the foreground title; class rules are ignored.
            if (CONFIG.EXCEPTION_ONLY_ACTIVE_WINDOW == 1)
            {
                string title = getWindowName(GetForegroundWindow());
                foreach (string exceptionName in CONFIG.exceptions.Keys)
                {
                    if (title.Trim().Contains(exceptionName.Trim()))
                    {
                        CONFIG.EXCEPTION_BACKLIGHT = CONFIG.exceptions[exceptionName];
                        return;
                    }
                }
            }
            else
            {
                // Program rules are checked before class rules, then combined rules; the first
                // window found ends the search, so with several matches the first in dictionary
                // enumeration order wins.
                foreach (string exceptionName in CONFIG.exceptions.Keys)
                {
                    if (appActive(exceptionName) != IntPtr.Zero)
                    {
                        CONFIG.EXCEPTION_BACKLIGHT = CONFIG.exceptions[exceptionName];
                        return;
                    }
                }
                foreach (string exceptionClass in CONFIG.exceptions_class.Keys)
                {
                    if (clsActive(exceptionClass) != IntPtr.Zero)
                    {
                        CONFIG.EXCEPTION_BACKLIGHT = CONFIG.exceptions_class[exceptionClass];
                        return;
                    }
                }
                foreach (string exceptionClass in CONFIG.exceptions_progclass.Keys)
                {
                    if (clspActive(exceptionClass) != IntPtr.Zero)
                    {
                        CONFIG.EXCEPTION_BACKLIGHT = CONFIG.exceptions_progclass[exceptionClass];
                        return;
                    }
                }
            }
            CONFIG.EXCEPTION_BACKLIGHT = -1;
        }

        private static IntPtr appActive(string windowName)
        {
            return FindWindowCE(null, windowName);
        }

        private static IntPtr clsActive(string clsName)
        {
            return FindWindowCE(clsName, null);
        }

        /// <summary>
        /// The same string is passed as class name and title, so both must match one window.
        /// </summary>
        private static IntPtr clspActive(string clsName)
        {
            return FindWindowCE(clsName, clsName);
        }

        [DllImport("coredll.dll", EntryPoint="GetForegroundWindow", SetLastError=true)]
        private static extern IntPtr GetForegroundWindow();
        private static string getWindowName(IntPtr hwnd)
        {
            try
            {
                // Titles are read into 64 characters including the terminator, so only their first
                // 63 characters can match a rule.
                int capacity = 64;
                StringBuilder name = new StringBuilder(capacity);
                GetWindowText(hwnd, name, capacity);
                return name.ToString();
            }
            catch
            {
            }
            // Returned when reading the title throws; only a rule whose name occurs in this text
            // matches it.
            return "***UNKNOWN***";
        }

        [DllImport("Coredll.dll", EntryPoint="GetWindowTextW")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    }
}
