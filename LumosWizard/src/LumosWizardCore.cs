/*
 * Wraps native device libraries to read and set the display backlight and to open the light
 * sensor. Constructing BacklightSetup reads the hardware brightness range and the current
 * on-battery level. It copies that range into CONFIG's reported limits and then calls
 * CONFIG.resetManual, so code relying on those limits needs an instance built first.
 */
using System;
using System.Media;
using System.Runtime.InteropServices;

namespace LumosWizard
{
    internal class BacklightSetup
    {
        [DllImport("HTCUtil.dll", EntryPoint = "HTCUtilGetOnBatteryBrightnessLevel")]
        public static extern int HTCUtilGetOnBatteryBrightnessLevel(ref int pValue);

        [DllImport("HTCUtil.dll", EntryPoint = "HTCUtilSetOnBatteryBrightnessLevel")]
        public static extern int HTCUtilSetOnBatteryBrightnessLevel(ref int pValue);

        [DllImport("HTCUtil.dll", EntryPoint = "HTCUtilSetOnPowerBrightnessLevel")]
        public static extern int HTCUtilSetOnPowerBrightnessLevel(ref int pValue);

        [DllImport("HTCUtil.dll", EntryPoint = "HTCUtilGetOnPowerBrightnessLevel")]
        public static extern int HTCUtilGetOnPowerBrightnessLevel(ref int pValue);

        [DllImport("HTCUtil.dll", EntryPoint = "HTCUtilGetBacklightMinBrightness")]
        public static extern int HTCUtilGetBacklightMinBrightness(ref int pValue);

        [DllImport("HTCUtil.dll", EntryPoint = "HTCUtilGetBacklightMaxBrightness")]
        public static extern int HTCUtilGetBacklightMaxBrightness(ref int pValue);

        public BacklightSetup()
        {
            HTCUtilGetBacklightMinBrightness(ref this.hwMinBrightness);
            HTCUtilGetBacklightMaxBrightness(ref this.hwMaxBrightness);
            // curBrightness starts from the on-battery level only; the on-power level is never
            // read here.
            HTCUtilGetOnBatteryBrightnessLevel(ref this.curBrightness);
            CONFIG.MAX_REPORTED_BACKLIGHT = this.hwMaxBrightness;
            CONFIG.MIN_REPORTED_BACKLIGHT = this.hwMinBrightness;
            CONFIG.resetManual();
        }

        public void setBrightness(int brightness)
        {
            // The same value goes to both the battery and external-power settings, so brightness
            // holds whether or not the device is plugged in; because both calls take it by ref,
            // curBrightness stores the value as left after them.
            HTCUtilSetOnBatteryBrightnessLevel(ref brightness);
            HTCUtilSetOnPowerBrightnessLevel(ref brightness);
            this.curBrightness = brightness;
        }

        public int curBrightness;

        public int hwMaxBrightness;

        public int hwMinBrightness;
    }

    /// <summary>
    /// Fields are marshaled in declaration order, so reordering them changes which native value
    /// lands in Luminance.
    /// </summary>
    public struct HTCLightSensorData
    {
        public int Reserved0;

        public int Luminance;
    }

    internal static class HTCNativeMethods
    {
        [DllImport("HTCSensorSDK", EntryPoint="HTCSensorOpen")]
        public static extern IntPtr HTCSensorOpen(HTCSensor sensor);

        [DllImport("HTCSensorSDK", EntryPoint="HTCSensorClose")]
        public static extern void HTCSensorClose(IntPtr handle);

        [DllImport("HTCSensorSDK")]
        public static extern IntPtr HTCSensorGetDataOutput(IntPtr handle, out HTCLightSensorData sensorData);
    }

    /// <summary>
    /// Values follow declaration order from 0 and are passed as the sensor id to HTCSensorOpen, so
    /// Light is 2 and inserting or reordering members changes the id sent.
    /// </summary>
    internal enum HTCSensor : uint
    {
        Something,
        GSensor,
        Light,
        Another
    }
}
