/*
 * Wraps the HTC sensor SDK: Create opens a light sensor handle, and each GetLumens call reads one
 * raw sample through HTCSensorGetDataOutput and doubles its Luminance field. The handle is kept
 * for the object's lifetime, and the native return values are not checked.
 */
namespace Lumos
{
    using System;
    using System.Runtime.InteropServices;

    internal class HTCLightSensor
    {
        private IntPtr myHandle;

        [DllImport("HTCSensorSDK", EntryPoint = "HTCSensorGetDataOutput")]
        private static extern IntPtr HTCSensorGetDataOutput(IntPtr handle, out HTCLightSensorData sensorData);

        public static HTCLightSensor Create()
        {
            // HTCSensor.Light has the value 2 from its position in the enum.
            return new HTCLightSensor(HTCNativeMethods.HTCSensorOpen(HTCSensor.Light));
        }

        private HTCLightSensor(IntPtr handle)
        {
            myHandle = handle;
        }

        public HTCLightSensorData GetRawSensorData()
        {
            HTCLightSensorData sensorData;
            HTCSensorGetDataOutput(myHandle, out sensorData);
            return sensorData;
        }

        public double GetLumens()
        {
            return GetRawSensorData().Luminance * 2.0;
        }
    }

    /// <summary>
    /// Luminance is an int: GetLumens doubles it, and the lumen range reaches 1444.
    /// </summary>
    public struct HTCLightSensorData
    {
        /// <summary>
        /// Field order matters because the native call fills the struct by its layout.
        /// </summary>
        public int Reserved0;

        public int Luminance;
    }

    internal static class HTCNativeMethods
    {
        [DllImport("HTCSensorSDK", EntryPoint = "HTCSensorOpen")]
        public static extern IntPtr HTCSensorOpen(HTCSensor sensor);
    }

    internal enum HTCSensor : uint
    {
        Something,
        GSensor,
        Light,
        Another
    }
}
