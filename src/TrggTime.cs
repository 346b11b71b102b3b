using System;

namespace PowerTool
{
	public class TrggTime : Trgg
	{
		private DateTime dtStart = DateTime.MinValue;

		private long lStart = 0;

		private long _microseconds = 0;

		public DateTime DtStart
		{
			get
			{
				return this.dtStart;
			}
			set
			{
				this.dtStart = value;
			}
		}

		/// <summary>
		/// _microseconds is the threshold that DateDiff compares against.
		/// TimeScale.A multiplies by 1,000,000 and B by 1,000, so 2 with A gives 2,000,000. Other
		/// units keep s as given.
		/// </summary>
		public TrggTime(long s, PowerTool.TimeScale unit)
		{
			this._microseconds = s;
			switch (unit)
			{
				case PowerTool.TimeScale.A:
				{
					this._microseconds = this._microseconds * 1000000L;
					return;
				}
				case PowerTool.TimeScale.B:
				{
					this._microseconds = this._microseconds * 1000;
					return;
				}
				default:
				{
					return;
				}
			}
		}

		private bool DateDiff(DateTime dtFrom, DateTime dtTo)
		{
			bool result;
			try
			{
				TimeSpan fromSpan = new TimeSpan(dtFrom.Ticks);
				TimeSpan toSpan = new TimeSpan(dtTo.Ticks);
				TimeSpan duration = fromSpan.Subtract(toSpan).Duration();
				// Both spans are turned into microseconds, the unit of _microseconds.
				// Duration() makes the order of the two dates irrelevant.
				result = Math.Ceiling(duration.TotalMilliseconds * 1000) > this._microseconds;
			}
			catch
			{
				result = true;
			}
			return result;
		}

		public override bool IsOK(PowerTool.newDataFilePoint dfp, bool marker)
		{
			this.ProcessConditionBuffer(dfp);
			// Once bFlag is set, the trigger stays fired and the clock is no longer read.
			if (!this.bFlag)
			{
				// The first call starts the clock unless DtStart was set beforehand.
				if (this.dtStart == DateTime.MinValue)
				{
					this.dtStart = DateTime.Now;
				}
				this.bFlag = this.DateDiff(this.dtStart, DateTime.Now);
				if (this.lStart == 0)
				{
					this.lStart = DateTime.Now.Ticks;
				}
			}
			return this.bFlag;
		}
	}
}
