using System;
using System.Linq;

namespace PowerTool
{
    public class newDataFilePoint
    {
        // This class represents a row in the PTD file. It contains all the raw data points per fields

        private uint repeatCount = 0;
        private float[] point = null;
        private ushort mask = 0;
        public uint RepeatCount { get { return repeatCount; } set { repeatCount = value; } }
        /// <summary>
        /// Throws if point was never set.
        /// </summary>
        public int Count { get { return point.Length; } }

        // The channel mask value that applies to this sample. This is equal to the mask member of SampleData structure. 
        public ushort Mask { get { return mask; } set { mask = value; } }

        // A copy of the last DataAqsition sample
        public float[] Point
        {
            get
            {
                return point;
            }
            set
            {
                point = value;
            }
        }

        /// <summary>
        /// Copy constructor: point gets its own array, so changing the copy never touches the
        /// source row. Throws if dfp.point is null.
        /// </summary>
        public newDataFilePoint(newDataFilePoint dfp)
        {
            mask = dfp.mask;
            point = new float[dfp.Count];
            int i = 0;
            foreach (float v in dfp.point) point[i++] = v;
            repeatCount = dfp.repeatCount;
        }

        //  Name:			  newDataFilePoint::newDataFilePoint(dataArray, mask, convert)
        //					  fetch captured data points selected by the mask
        //					  and copy them into a float array
        public newDataFilePoint(float[] dataArray, ushort mask, bool flag)
        {
            this.mask = mask;
            GlobalSetting aSetting = GlobalSetting.GetSettings();
            // Output is always sized fieldCount; entries past the last matched field stay zero.
            point = new float[aSetting.fieldCount];

            // The channel bits and field bits share one ushort; chanMask splits them, so a field
            // is kept only when both its channel and its field bit are set in this sample's mask.
            ushort newChanMask = (ushort)(mask & aSetting.chanMask);
            ushort newFieldMask = (ushort)(mask & (~aSetting.chanMask));

            int i = 0;
            for (int j = 0; j < aSetting.fieldMask.Length; j++)
            {
                ushort currFieldChanMask = (ushort)(aSetting.fieldMask[j] & (aSetting.chanMask));
                ushort currFieldFieldMask = (ushort)(aSetting.fieldMask[j] & (~aSetting.chanMask));

                bool isChannelDefined = (newChanMask & currFieldChanMask) != 0;
                bool isFieldDefined = (newFieldMask & currFieldFieldMask) != 0;
                if (isChannelDefined && isFieldDefined)
                {
                    // With flag set, source index j follows the field table and output is packed
                    // densely; without it, source and output share index i, so dataArray must
                    // already be packed.
                    if (flag)
                    {
                        if (j >= dataArray.Length)
                            break;
                        point[i++] = dataArray[j];
                    }
                    else
                        point[i] = dataArray[i++];

                    if (i >= aSetting.fieldCount)
                        break;
                    // Stops before either array is overrun when dataArray is shorter than
                    // fieldCount.
                    if (i >= Math.Min(point.Length, dataArray.Length))
                        break;
                }
            }
        }
    }
}
