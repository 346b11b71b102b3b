/*
 * Keeps an in-memory, size-capped list of data file buffers in the order they were added, and
 * finds which buffer covers a given point. The constructor turns the configured field count into a
 * buffer limit, AddBuffer evicts from the front to stay within it, and ReadEntireFile fills the
 * list block by block. Offset follows the first buffer's Offset after each add or remove.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace PowerTool
{
    public class DiscCache
    {
        /// <summary>
        /// Offset of the first cached buffer, updated by AddBuffer and RemoveBuffer; it keeps its
        /// previous value when the list becomes empty.
        /// </summary>
        private ulong offset = 0;

        private ArrayList bufferList;

        public const int MAXSIZE = 134217728; // 128MB

        public ulong Offset
        {
            get
            {
                return offset;
            }

            set
            {
                offset = value;
            }
        }

        public uint BufferCount
        {
            get
            {
                return (uint)bufferList.Count;
            }
        }

        private uint maxBuffers = 0;
        private uint fieldCount = 0;

        public DiscCache()
        {
            offset = 0;
            fieldCount = GlobalSetting.GetSettings().fieldCount;
            // Estimated bytes per buffer are 16 plus 10000 floats per field. With fieldCount 4
            // that is 160016, so 134217728 / 160016 gives 838 buffers after integer division.
            uint bufferSize = 16 + 10000 * fieldCount * sizeof(float);
            maxBuffers = DiscCache.MAXSIZE / bufferSize;

            bufferList = new ArrayList((int)maxBuffers);
        }

        public void AddBuffer(newDataFileBuffer block)
        {
            if (block != null)
            {
                // Drops the oldest buffers from the front until the count is below maxBuffers,
                // making room for the new one.
                while ((bufferList.Count > 0) && !(bufferList.Count < maxBuffers))
                    // Remove earliest buffer points
                    RemoveBuffer(0);

                // Add to the end of the list
                bufferList.Add(block);
                if (bufferList.Count > 0)
                    offset = ((newDataFileBuffer)bufferList[0]).Offset;
            }
        }

        public void RemoveBuffer(int buffer)
        {
            // Out-of-range indices are ignored.
            if ((buffer >= 0) && (buffer < bufferList.Count))
            {
                bufferList.RemoveAt(buffer);
                if (bufferList.Count > 0)
                    offset = ((newDataFileBuffer)bufferList[0]).Offset;
            }
        }

        // Read in entire file into disc cache
        public void ReadEntireFile(DataFileOperator dataFile)
        {
            // Appends to whatever is already cached without clearing it or updating offset. Index
            // advances 10000 per block, and the loop stops on the first failed read or once the
            // cap is reached.
            ulong index = 0;
            bool exitLoop = false;
            while (!exitLoop)
            {
                newDataFileBuffer dataBuffer = null;
                dataBuffer = new newDataFileBuffer();
                if (dataFile.ReadBlock(index, dataBuffer, 1))
                {
                    bufferList.Add(dataBuffer);
                    index = index + 10000;
                }
                else
                    exitLoop = true;

                if (bufferList.Count >= maxBuffers)
                    exitLoop = true;
            }
        }

        #region Find Buffer For Point Methods

        public int GetBufferIndexForPoint(ulong point)
        {
            int bufferIndex = -1;

            for (int i = 0; i < bufferList.Count; i++)
            {
                newDataFileBuffer bufferBlock = (newDataFileBuffer)bufferList[i];

                // Half-open range: a buffer at Offset 20000 with PointCount 10000 covers points
                // 20000 to 29999. The first match wins, and -1 means no buffer holds the point.
                if ((point >= bufferBlock.Offset) && (point < (bufferBlock.Offset + bufferBlock.PointCount)))
                {
                    bufferIndex = i;
                    break;
                }
            }

            return bufferIndex;
        }

        public newDataFileBuffer GetBufferForPoint(ulong point)
        {
            newDataFileBuffer block = null;

            // Returns null when no cached buffer covers the point.
            int bufferIndex = GetBufferIndexForPoint(point);
            if ((bufferIndex >= 0) && (bufferIndex < bufferList.Count))
                block = (newDataFileBuffer)bufferList[bufferIndex];

            return block;
        }

        #endregion

        #region Get Buffer Method

        public newDataFileBuffer GetBuffer(int buffer)
        {
            newDataFileBuffer block = null;

            // Invalid indices yield null rather than throwing.
            if ((buffer >= 0) && (buffer < bufferList.Count))
                block = (newDataFileBuffer)bufferList[buffer];

            return block;
        }

        #endregion
    }
}
