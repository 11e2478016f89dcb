/*
 * Runs the sensing loop: it samples the light sensor, averages the last four readings, maps the
 * average to a level with the curve chosen by BACKLIGHT_MODE, and passes it to BacklightSetup
 * after clsExceptions may have forced a level. The constructor builds BacklightSetup before
 * CONFIG.doSetup so MANUAL gets the hardware range. It then seeds the averaging window and enters
 * mainLoop, so construction blocks while ACTIVE stays true.
 */
namespace Lumos
{
    using System;

    internal class clsMain
    {
        public bool ACTIVE;
        private BacklightSetup backlight;
        private HTCLightSensor lightreader;
        public int[] luminosity;
        private PowerAwareness power;

        public clsMain()
        {
            ACTIVE = true;
            backlight = new BacklightSetup();
            CONFIG.doSetup();
            lightreader = HTCLightSensor.Create();
            // Filling all four slots with real readings keeps the first averages from being pulled
            // toward zero.
            luminosity = new int[4];
            luminosity[0] = (int) lightreader.GetLumens();
            luminosity[1] = (int) lightreader.GetLumens();
            luminosity[2] = (int) lightreader.GetLumens();
            luminosity[3] = (int) lightreader.GetLumens();
            power = new PowerAwareness();
            mainLoop();
        }

        private int calculateBrightness(int average)
        {
            // -1 is turned into the hardware minimum by capBrightness. The formulas below use the
            // average as is, not minus MIN_BL_LUMENS.
            if (average < CONFIG.DIM_TO_MINIMUM_BELOW)
            {
                return -1;
            }
            if (CONFIG.BACKLIGHT_MODE == 0)
            {
                // The lumens-per-level step uses integer division: with lumens 0 to 1444 and
                // levels 0 to 10 the step is 144, so an average of 720 gives 5.
                return (int)(CONFIG.MIN_REPORTED_BACKLIGHT + (double)average / ((CONFIG.MAX_BL_LUMENS - CONFIG.MIN_BL_LUMENS) / (CONFIG.MAX_REPORTED_BACKLIGHT - CONFIG.MIN_REPORTED_BACKLIGHT)));
            }
            if (CONFIG.BACKLIGHT_MODE == 1)
            {
                // Same ranges: 722 gives (722/1444)^2 * 10 = 2.5, cast down to 2, so low light
                // keeps the level low.
                return (int)(CONFIG.MIN_REPORTED_BACKLIGHT + Math.Pow((double)average / (CONFIG.MAX_BL_LUMENS - CONFIG.MIN_BL_LUMENS), 2.0) * (CONFIG.MAX_REPORTED_BACKLIGHT - CONFIG.MIN_REPORTED_BACKLIGHT));
            }
            if (CONFIG.BACKLIGHT_MODE == 2)
            {
                // Same ranges: 361 gives sqrt(361/1444) * 10 = 5, so the level rises quickly in
                // dim light.
                return (int)(CONFIG.MIN_REPORTED_BACKLIGHT + Math.Sqrt((double)average / (CONFIG.MAX_BL_LUMENS - CONFIG.MIN_BL_LUMENS)) * (CONFIG.MAX_REPORTED_BACKLIGHT - CONFIG.MIN_REPORTED_BACKLIGHT));
            }
            if (CONFIG.BACKLIGHT_MODE == 3)
            {
                try
                {
                    // An exception from the table walk is swallowed and falls through to -1.
                    return manualLevel(average);
                }
                catch
                {
                }
            }
            return -1;
        }

        public void mainLoop()
        {
            int polls = 0;
            int average = 0;
            while (ACTIVE)
            {
                power.refreshPowerState();
                // While the backlight is in D4 no sample is taken and the polls counter stays
                // where it is.
                if (power.curState != PowerAwareness.DevicePowerState.D4)
                {
                    average = updateLuminosity((int)lightreader.GetLumens());
                    // With EXTRA_POLLS_BEFORE_SET at 1, the first sample only raises polls to 1
                    // and the second sets the level, so a level is set every other sample.
                    if (polls >= CONFIG.EXTRA_POLLS_BEFORE_SET)
                    {
                        // Must run right before setBrightness, which uses and then clears the
                        // exception level.
                        clsExceptions.checkExceptionBrightness();
                        backlight.setBrightness(calculateBrightness(average));
                        polls = 0;
                    }
                    else
                    {
                        polls++;
                    }
                }
                // Sleeps even when sensing is skipped, so each pass takes at least
                // POLLING_INTERVAL.
                System.Threading.Thread.Sleep(CONFIG.POLLING_INTERVAL);
            }
        }

        /// <summary>
        /// Scans only the indices for MIN_BACKLIGHT through MAX_BACKLIGHT and returns the index
        /// plus one. With MIN_REPORTED_BACKLIGHT 0 and caps 2 and 8: at index 2 any reading below
        /// MANUAL[3] gives 3, index i gives i+1 when MANUAL[i] &lt;= lumens &lt; MANUAL[i+1], and
        /// at index 8 a reading at or above MANUAL[8] gives 9.
        /// </summary>
        private int manualLevel(int lumens)
        {
            for (int i = 0; i < CONFIG.MANUAL.Length; i++)
            {
                if (i >= CONFIG.MIN_BACKLIGHT - CONFIG.MIN_REPORTED_BACKLIGHT && i <= CONFIG.MAX_BACKLIGHT - CONFIG.MIN_REPORTED_BACKLIGHT)
                {
                    if (i == CONFIG.MIN_BACKLIGHT - CONFIG.MIN_REPORTED_BACKLIGHT && CONFIG.MANUAL.Length > 1)
                    {
                        if (lumens < CONFIG.MANUAL[i])
                        {
                            return i + 1;
                        }
                        if (lumens >= CONFIG.MANUAL[i] && lumens < CONFIG.MANUAL[i + 1])
                        {
                            return i + 1;
                        }
                    }
                    if (i == CONFIG.MAX_BACKLIGHT - CONFIG.MIN_REPORTED_BACKLIGHT && CONFIG.MANUAL.Length > 1 && lumens >= CONFIG.MANUAL[i])
                    {
                        return i + 1;
                    }
                    if (CONFIG.MANUAL.Length > 2 && lumens >= CONFIG.MANUAL[i] && lumens < CONFIG.MANUAL[i + 1])
                    {
                        return i + 1;
                    }
                }
            }
            // No band matched; -1 leads to the hardware minimum.
            return -1;
        }

        ~clsMain()
        {
            lightreader = null;
            backlight = null;
        }

        /// <summary>
        /// Sliding window of four with the newest reading in slot 0 and the oldest dropped; the
        /// average uses integer division, so 100, 200, 300 and 401 give 1001/4 = 250.
        /// </summary>
        private int updateLuminosity(int lumens)
        {
            luminosity[3] = luminosity[2];
            luminosity[2] = luminosity[1];
            luminosity[1] = luminosity[0];
            luminosity[0] = lumens;
            return (luminosity[0] + luminosity[1] + luminosity[2] + luminosity[3]) / 4;
        }
    }
}
