/*
 * Ends a process whose id is stored in the registry value Signal under HKCU\Software\HTC, then
 * reads the HTC light sensor and, while it reports zero luminance, waits through up to two
 * 15-second pauses before starting Lumos.exe from this program's own folder. Main runs these steps
 * once, in order, and each sensor read opens and closes its own handle.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.WindowsMobile.Status;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;

namespace LumosStarter
{

    /// <summary>
    /// Sequential layout keeps the fields in declared order so the native call can fill them
    /// through the out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HTCLightSensorData
    {
        public int Reserved0;
        public byte Luminance;
    }

    internal static class HTCNativeMethods
    {

        [DllImport("HTCSensorSDK")]
        public static extern IntPtr HTCSensorOpen(HTCSensor sensor);

        [DllImport("HTCSensorSDK")]
        public static extern void HTCSensorClose(IntPtr handle);

        [DllImport("HTCSensorSDK")]
        public static extern IntPtr HTCSensorGetDataOutput(IntPtr handle, out HTCLightSensorData sensorData);
    }

    /// <summary>
    /// Members take the values 0 to 3 in declared order, so Light is passed as 2.
    /// </summary>
    enum HTCSensor : uint
    {
        Something,
        GSensor,
        Light,
        Another
    }

    static class Program
    {
        public static RegistryState killSignal = new RegistryState(@"HKEY_CURRENT_USER\Software\HTC", "Signal");

        [MTAThread]
        static void Main()
        {
            Thread.CurrentThread.Priority = ThreadPriority.Normal;

            // Location holds the full path of this executable, so Lumos.exe is looked for in the
            // same folder.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

            if (killSignal != null)
            {
                if (killSignal.CurrentValue != null)
                {
                    // A value of "0" means there is no process to stop; any other value is parsed
                    // as a process id.
                    if (killSignal.CurrentValue.ToString() != "0")
                    {
                        try
                        {
                            // A non-numeric value, or an id with no running process, throws, and
                            // the empty catch lets start-up continue.
                            Process.GetProcessById(int.Parse(killSignal.CurrentValue.ToString())).Kill();
                        }
                        catch { }
                    }
                }
            }


            bool delay = false;
            IntPtr handle = HTCNativeMethods.HTCSensorOpen(HTCSensor.Light);

            HTCLightSensorData sensorData;
            HTCNativeMethods.HTCSensorGetDataOutput(handle, out sensorData);
            if (sensorData.Luminance == 0)
            {
                Thread.Sleep(15000);
                delay = true;
            }

            HTCNativeMethods.HTCSensorClose(handle);

            // The second read happens only after the first wait, so the launch is held back by at
            // most 30 seconds.
            if (delay)
            {
                handle = HTCNativeMethods.HTCSensorOpen(HTCSensor.Light);
                HTCNativeMethods.HTCSensorGetDataOutput(handle, out sensorData);

                if (sensorData.Luminance == 0)
                {
                    Thread.Sleep(15000);
                }

                HTCNativeMethods.HTCSensorClose(handle);
            }
            

            Process.Start(path + "Lumos.exe", "");

            Application.Exit();
        }
    }
}
