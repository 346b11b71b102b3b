/*
 * Holds two point types: PointF, with float coordinates behind properties, and PointSource, with
 * public double fields, which converts implicitly to a new PointF.
 */
using System;

namespace PowerBox.UIGraph
{
	public class PointF
	{
		private float x = 0f;
		private float y = 0f;

		public PointF(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public float X
		{
			get { return x; }
			set { x = value; }
		}

		public float Y
		{
			get { return y; }
			set { y = value; }
		}
	}

	public class PointSource
	{
		public const double Missing = Double.MaxValue;

		public double X;
		public double Y;

		public PointSource(double x, double y)
		{
			X = x;
			Y = y;
		}

		public PointSource(PointSource rPoint)
		{
			X = rPoint.X;
			Y = rPoint.Y;
		}

		/// <summary>
		/// Narrowing each double to float rounds it, and Missing, Double.MaxValue, becomes float
		/// infinity.
		/// </summary>
		public static implicit operator PointF(PointSource pair)
		{
			return new PointF((float)pair.X, (float)pair.Y);
		}
	}
}
