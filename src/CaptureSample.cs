/*
 * Plain data holder with no behaviour, all fields public and zero or false by default: minimum,
 * maximum and average of main voltage and of main, USB and aux current, plus two marker flags, a
 * count and a sample rate.
 */
namespace PowerTool
{
    public class CaptureSample
    {
        public float maxMainCurrent = 0, minMainCurrent = 0, avgMainCurrent = 0;
        public float maxMainVoltage = 0, minMainVoltage = 0, avgMainVoltage = 0;
        public float maxUsbCurrent = 0, minUsbCurrent = 0, avgUsbCurrent = 0;
        public float maxAuxCurrent = 0, minAuxCurrent = 0, avgAuxCurrent = 0;
        public bool marker0 = false;
        public bool marker1 = false;
        public int count = 0;
        public float sampleRate = 0;
    }
}
