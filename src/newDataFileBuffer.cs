/*
 * Queues data points in order and keeps a running point total in which each entry counts as max(1,
 * RepeatCount), so one entry can stand for several points. AddPoint and RemoveEntry keep that
 * total in step with the queue. GetPoint maps a point index to its entry through EntryIndex, while
 * GetEntry indexes the queue directly. CopyTo and SyncCopyObject overwrite another buffer's state
 * with a shallow clone of this one.
 */
using System;
using System.Collections;

namespace PowerTool
{
	public class newDataFileBuffer
	{
		private ArrayList queue;

		private ulong offset = 0;

		private uint pointCount = 0;

		private uint fieldCount = 0;

		public uint DeepCount
		{
			get
			{
				uint count = 0;
				foreach (PowerTool.newDataFilePoint point in this.queue)
				{
					count = count + Math.Max(1u, point.RepeatCount);
				}
				return count;
			}
		}

		public uint FieldCount
		{
			get
			{
				return this.fieldCount;
			}
			set
			{
				this.fieldCount = value;
			}
		}

		/// <summary>
		/// True when the point total exceeds the entry count, meaning some entry stands for more
		/// than one point; EntryIndex then walks the queue instead of using the index as given.
		/// </summary>
		public bool HasRepeats
		{
			get
			{
				return this.pointCount > this.queue.Count;
			}
		}

		public ulong Offset
		{
			get
			{
				return this.offset;
			}
			set
			{
				this.offset = value;
			}
		}

		public uint PointCount
		{
			get
			{
				return this.pointCount;
			}
			set
			{
				if (this.pointCount != value)
				{
					this.pointCount = value;
				}
			}
		}

		public long QueueCount
		{
			get
			{
				return this.queue.Count;
			}
		}

		public newDataFileBuffer()
		{
			this.queue = new ArrayList();
		}

		public newDataFileBuffer(ulong offset, uint fieldCount)
		{
			this.offset = offset;
			this.fieldCount = fieldCount;
			this.pointCount = 0;
			this.queue = new ArrayList();
		}

		public void AddPoint(PowerTool.newDataFilePoint dfp)
		{
			this.queue.Add(dfp);
			this.pointCount = this.pointCount + Math.Max(1u, dfp.RepeatCount);
		}

		public void Clear()
		{
			// Clear marks the offset with ulong.MaxValue, while the parameterless constructor
			// leaves it at 0.
			this.offset = ulong.MaxValue;
			this.pointCount = 0;
			this.fieldCount = 0;
			this.queue.Clear();
		}

		public void CopyTo(PowerTool.newDataFileBuffer toBuffer)
		{
			toBuffer.offset = this.offset;
			toBuffer.pointCount = this.pointCount;
			toBuffer.fieldCount = this.fieldCount;
			// If Clone throws, the destination keeps this empty list while its counters already
			// hold the source's values.
			toBuffer.queue = new ArrayList(this.queue.Count);
			try
			{
				toBuffer.queue = (ArrayList)this.queue.Clone();
			}
			catch
			{
				Console.WriteLine("From ArrayList.Count :{0}/{1}, To ArrayList.Count:{1}/{2}", new object[] { this.queue.Count, this.queue.Capacity, toBuffer.pointCount, toBuffer.queue.Capacity });
			}
		}

		/// <summary>
		/// Entries with RepeatCount 3, 0 and 2 cover points 0-2, 3 and 4-5, so point 4 passes
		/// totals 3 and 4 and returns entry 2. A point at or past the total returns -1.
		/// </summary>
		private int EntryIndex(int pointIndex)
		{
			int index = -1;
			if (!this.HasRepeats)
			{
				index = pointIndex;
			}
			else
			{
				int pointTotal = 0;
				int entry = 0;
				while (entry < this.queue.Count)
				{
					PowerTool.newDataFilePoint item = (PowerTool.newDataFilePoint)this.queue[entry];
					if (pointIndex >= pointTotal + Math.Max(1, (int)item.RepeatCount))
					{
						pointTotal = pointTotal + Math.Max(1, (int)item.RepeatCount);
						entry++;
					}
					else
					{
						index = entry;
						break;
					}
				}
			}
			return index;
		}

		public PowerTool.newDataFilePoint GetEntry(int entry)
		{
			PowerTool.newDataFilePoint item;
			if (entry >= this.queue.Count)
			{
				item = null;
			}
			else
			{
				item = (PowerTool.newDataFilePoint)this.queue[entry];
				// A RepeatCount of 0 is rewritten to 1 on the stored object itself, matching how
				// the totals already count it.
				item.RepeatCount = Math.Max(1u, item.RepeatCount);
			}
			return item;
		}

		public PowerTool.newDataFilePoint GetPoint(int point)
		{
			PowerTool.newDataFilePoint item = null;
			int index = this.EntryIndex(point);
			if (index != -1 && index < this.queue.Count)
			{
				item = (PowerTool.newDataFilePoint)this.queue[index];
				if (item != null)
				{
					item.RepeatCount = Math.Max(1u, item.RepeatCount);
				}
			}
			return item;
		}

		public void RemoveEntry(int entry)
		{
			if (entry < this.queue.Count)
			{
				PowerTool.newDataFilePoint item = (PowerTool.newDataFilePoint)this.queue[entry];
				// Subtracts the same max(1, RepeatCount) that AddPoint added.
				this.pointCount = this.pointCount - Math.Max(1u, item.RepeatCount);
				this.queue.RemoveAt(entry);
			}
		}

		public void SyncCopyObject(PowerTool.newDataFileBuffer toBuffer)
		{
			// The lock is taken on the destination itself, since CopyTo replaces its queue object,
			// and on the source queue while it is copied.
			lock (toBuffer)
			lock (this.queue)
			{
				this.CopyTo(toBuffer);
			}
		}

		public override string ToString()
		{
			return string.Concat("offset=", this.offset.ToString(), " count=", this.pointCount.ToString());
		}
	}
}
