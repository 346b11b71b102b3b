using System.Runtime.InteropServices;

namespace PowerTool
{
    /// <summary>
    /// ComVisible lets COM clients read these public fields directly.
    /// </summary>
    [ComVisible(true)]
    public class SelectionData
    {
        // number of samples between the selection pair
        public ulong sampleCount = 0;
        // the sample index that act as selection start
        public ulong triggerStart = 0;
        // the time stamp of this sample
        public double sampleTime = 0;
        // how many samples are missing
        public ulong missingCount = 0;
        /// <summary>
        /// Instant values are those of a single sample; avg values cover the selection.
        /// </summary>
        public double instVoltage = 0;
        public double instPower = 0;
        public double instCurrent = 0;
        public double avgPower = 0;
        public double avgCurrent = 0;
        public double avgVoltage = 0;
        public double instMainVoltage = 0;
        public double instMainPower = 0;
        public double instMainCurrent = 0;
        public double instUsbVoltage = 0;
        public double instUsbPower = 0;
        public double instUsbCurrent = 0;
        public double instAuxVoltage = 0;
        public double instAuxPower = 0;
        public double instAuxCurrent = 0;
        // Sum of Voltage
        public double sumMainVoltage = 0;
        // Sum of Power of each point
        public double sumMainPower = 0;
        // Sum of Current of each point
        public double sumMainCurrent = 0;
        // Sum of Voltage
        public double sumUsbVoltage = 0;
        // Sum of Power of each point
        public double sumUsbPower = 0;
        // Sum of Current of each point
        public double sumUsbCurrent = 0;
        // Sum of Voltage
        public double sumAuxVoltage = 0;
        // Sum of Power of each point
        public double sumAuxPower = 0;
        // Sum of Current of each point
        public double sumAuxCurrent = 0;
    }
}
