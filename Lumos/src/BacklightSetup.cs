/*
 * Reads the hardware backlight range and current level through HTCUtil.dll, copies that range into
 * CONFIG's reported limits, and then applies requested levels. setBrightness clamps a request with
 * capBrightness and writes it through the setter for the current power source. It skips a write
 * when the level is unchanged or within tolerance, unless the AC state has flipped since the last
 * check. It must be constructed before CONFIG.doSetup, which sizes MANUAL from the reported limits
 * set here.
 */
namespace Lumos
{
    using System;
    using System.Runtime.InteropServices;

    internal class BacklightSetup
    {
        /// <summary>
        /// Last level written or read at startup; setBrightness compares each request against it.
        /// </summary>
        public int curBrightness;
        public int hwMaxBrightness;
        public int hwMinBrightness;

        public BacklightSetup()
        {
            HTCUtilGetBacklightMinBrightness(ref hwMinBrightness);
            HTCUtilGetBacklightMaxBrightness(ref hwMaxBrightness);
            if (PowerAwareness.isOnACPower())
            {
                HTCUtilGetOnPowerBrightnessLevel(ref curBrightness);
            }
            else
            {
                HTCUtilGetOnBatteryBrightnessLevel(ref curBrightness);
            }
            // Set from the hardware here rather than from the file; resetManual then gives MANUAL
            // zeroed entries until doSetup fills it.
            CONFIG.MAX_REPORTED_BACKLIGHT = hwMaxBrightness;
            CONFIG.MIN_REPORTED_BACKLIGHT = hwMinBrightness;
            CONFIG.resetManual();
        }

        /// <summary>
        /// An active exception level is returned as is and skips the MIN_BACKLIGHT/MAX_BACKLIGHT
        /// caps. Otherwise, with caps 2 and 8, 10 becomes 8 and 1 becomes 2, while -1 from
        /// calculateBrightness becomes the hardware minimum.
        /// </summary>
        private int capBrightness(int brightness)
        {
            if (CONFIG.EXCEPTION_BACKLIGHT > -1)
            {
                return CONFIG.EXCEPTION_BACKLIGHT;
            }
            if (brightness > CONFIG.MAX_BACKLIGHT)
            {
                brightness = CONFIG.MAX_BACKLIGHT;
            }
            if (brightness < 0)
            {
                if (brightness == -1)
                {
                    return CONFIG.MIN_REPORTED_BACKLIGHT;
                }
            }
            else if (brightness < CONFIG.MIN_BACKLIGHT)
            {
                brightness = CONFIG.MIN_BACKLIGHT;
            }
            return brightness;
        }

        /// <summary>
        /// On AC power with USE_ON_AC_POWER set to 0 nothing is written, yet curBrightness still
        /// takes the new value, so later calls treat it as applied.
        /// </summary>
        private void changeBrightness(int brightness)
        {
            if (PowerAwareness.lastACPowerState)
            {
                if (CONFIG.USE_ON_AC_POWER == 1)
                {
                    HTCUtilSetOnPowerBrightnessLevel(ref brightness);
                }
            }
            else
            {
                HTCUtilSetOnBatteryBrightnessLevel(ref brightness);
            }
            curBrightness = brightness;
        }

        [DllImport("HTCUtil.dll", EntryPoint="HTCUtilGetBacklightMaxBrightness")]
        private static extern int HTCUtilGetBacklightMaxBrightness(ref int pValue);
        [DllImport("HTCUtil.dll", EntryPoint="HTCUtilGetBacklightMinBrightness")]
        private static extern int HTCUtilGetBacklightMinBrightness(ref int pValue);
        [DllImport("HTCUtil.dll", EntryPoint="HTCUtilGetOnBatteryBrightnessLevel")]
        private static extern int HTCUtilGetOnBatteryBrightnessLevel(ref int pValue);
        [DllImport("HTCUtil.dll", EntryPoint="HTCUtilGetOnPowerBrightnessLevel")]
        private static extern int HTCUtilGetOnPowerBrightnessLevel(ref int pValue);
        [DllImport("HTCUtil.dll", EntryPoint="HTCUtilSetOnBatteryBrightnessLevel")]
        private static extern int HTCUtilSetOnBatteryBrightnessLevel(ref int pValue);
        [DllImport("HTCUtil.dll", EntryPoint="HTCUtilSetOnPowerBrightnessLevel")]
        private static extern int HTCUtilSetOnPowerBrightnessLevel(ref int pValue);

        public void setBrightness(int brightness)
        {
            brightness = capBrightness(brightness);
            // Clearing it here makes an exception level last one call, so checkExceptionBrightness
            // must set it again before each call.
            CONFIG.EXCEPTION_BACKLIGHT = -1;
            // lastACPowerState is read before isOnACPower overwrites it, so this compares the
            // previous state with the current one.
            if (PowerAwareness.lastACPowerState == PowerAwareness.isOnACPower())
            {
                if (brightness != curBrightness)
                {
                    if (CONFIG.BACKLIGHT_TOLERANCE > 0)
                    {
                        // Example with tolerance 2 and current level 5: a request of 7 is skipped
                        // and 8 is written; a request equal to a hardware limit is written
                        // whatever the difference.
                        if (Math.Abs(brightness - curBrightness) > CONFIG.BACKLIGHT_TOLERANCE || brightness == CONFIG.MIN_REPORTED_BACKLIGHT || brightness == CONFIG.MAX_REPORTED_BACKLIGHT)
                        {
                            changeBrightness(brightness);
                        }
                    }
                    else
                    {
                        changeBrightness(brightness);
                    }
                }
            }
            else
            {
                // The power source changed, so the level goes to the new source's setting without
                // the tolerance check; lastACPowerState already holds the new state here.
                if (PowerAwareness.lastACPowerState)
                {
                    if (CONFIG.USE_ON_AC_POWER == 1)
                    {
                        HTCUtilSetOnPowerBrightnessLevel(ref brightness);
                    }
                }
                else
                {
                    HTCUtilSetOnBatteryBrightnessLevel(ref brightness);
                }
                curBrightness = brightness;
            }
        }
    }
}
