/*
 * Reads Windows CE power state through coredll.dll. isOnACPower reads the system power status and
 * records whether AC is online in the static lastACPowerState, which BacklightSetup compares
 * against on its next call. Each instance's refreshPowerState reads the backlight device's power
 * state into curState, which clsMain's loop tests.
 */
namespace Lumos
{
    using System.Runtime.InteropServices;

    internal class PowerAwareness
    {
        public DevicePowerState curState;
        /// <summary>
        /// Shared by all callers and written only by isOnACPower, so it holds the result of the
        /// latest check.
        /// </summary>
        public static bool lastACPowerState;
        public const int POWER_NAME = 1;

        public PowerAwareness()
        {
            // Stays Unspecified until a refreshPowerState call succeeds.
            curState = DevicePowerState.Unspecified;
        }

        [DllImport("coredll.dll", EntryPoint="GetDevicePower", SetLastError=true)]
        public static extern int GetDevicePower(string pvDevice, int dwDeviceFlags, ref DevicePowerState DeviceState);
        [DllImport("coredll.dll", EntryPoint="GetSystemPowerStatusEx2", SetLastError=true)]
        private static extern int GetSystemPowerStatus(ref PowerStatus powerStatus, int length, bool update);
        public static bool isOnACPower()
        {
            PowerStatus powerStatus = new PowerStatus();
            // The struct size tells the API how much to fill; false requests the cached status
            // rather than a fresh driver query.
            GetSystemPowerStatus(ref powerStatus, Marshal.SizeOf(powerStatus), false);
            // Offline and Unknown both count as battery power.
            lastACPowerState = powerStatus.ACLineStatus == ACLineStatus.Online;
            return lastACPowerState;
        }

        public void refreshPowerState()
        {
            try
            {
                // The POWER_NAME flag makes "BKL1:" be read as a device name. On failure curState
                // keeps its previous value.
                GetDevicePower("BKL1:", POWER_NAME, ref curState);
            }
            catch
            {
            }
        }

        public enum ACLineStatus : byte
        {
            Offline = 0,
            Online = 1,
            Unknown = 0xff
        }

        public enum DevicePowerState : int
        {
            /// <summary>
            /// D4 is the state in which clsMain skips sensing.
            /// </summary>
            Unspecified = -1,
            D0 = 0,
            D1 = 1,
            D2 = 2,
            D3 = 3,
            D4 = 4
        }

        public struct PowerStatus
        {
            public PowerAwareness.ACLineStatus ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte Reserved1;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
            public byte Reserved2;
            public byte BackupBatteryFlag;
            public byte BackupBatteryLifePercent;
            public byte Reserved3;
            public int BackupBatteryLifeTime;
            public int BackupBatteryFullLifeTime;
            public int BatteryVoltage;
            public int BatteryCurrent;
            public int BatteryAverageCurrent;
            public int BatteryAverageInterval;
            public int BatterymAHourConsumed;
            public int BatteryTemperature;
            public int BackupBatteryVoltage;
            public byte BatteryChemistry;
        }
    }
}
