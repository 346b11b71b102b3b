/*
 * Holds public filter settings with float and ulong forms of the from and to bounds, all zero by
 * default.
 */
namespace PowerTool
{
    public class SaveFilter
    {
        public int rangeType = 0;
        public int sampleType = 0;

        public float fromValue = 0;
        public ulong fromValueLong = 0;
        public int rangeUnit = 0;
        public float toValue = 0;
        public ulong toValueLong = 0;
        public int sampleValue = 0;

        public SaveFilter()
        {
        }

    }
}
