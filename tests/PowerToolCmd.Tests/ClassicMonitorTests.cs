using System;
using System.IO;
using Xunit;

namespace PowerToolCmd.Tests
{
    /// <summary>
    /// Captures from the stand-in classic unit, which carries markers. It calibrates for its
    /// first 1120 observations.
    /// </summary>
    public class ClassicMonitorTests
    {
        [Fact]
        public void CaptureOnClassicUnit()
        {
            ToolRun r = new ToolRun().Monitor("LV", 777, "5000 20 1 0.5\n5000 200 2 10\n")
                .Run("/TempDir=.", "/Trigger=ETC5000", "/SaveFile=run.pt5", "/Vout=3.30", "/CaptureDataMask=0x7777", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Exit On Trigger Stopped:5000", r.Output);
            Pt5 f = new Pt5(Path.Combine(r.Dir, "run.pt5"));
            // Classic readings are not exact, so each channel is compared through Near within
            // 0.005 mA.
            Assert.Equal(new[] { 20f, 1f, 0.5f }, f.Currents[0], new Near(0.005f));
            // The 200 mA main step is allowed 0.2 mA of error and the 10 mA aux step 0.01 mA.
            Assert.Contains(f.Currents, c => Math.Abs(c[0] - 200f) < 0.2 && Math.Abs(c[2] - 10f) < 0.01);
            Assert.All(f.Volts, v => Assert.Equal(3.3f, v, 2));
        }

        [Fact]
        public void MarkerTriggers()
        {
            // One-sample markers every 5001 observations.
            ToolRun r = new ToolRun().Monitor("LV", 777, "5000 20\n1 20 0 0 1 0\n");
            r.Run("/TempDir=.", "/Trigger=B2TC5000", "/SaveFile=a.pt5", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            // The capture starts on a marker and stops after 5000 samples, reported as 5001.
            Assert.Contains("Exit On Trigger Stopped:5001", r.Output);
            Assert.True(r.Seconds > 3, r.Seconds + " s");
            r.Run("/TempDir=.", "/Trigger=ETB1", "/SaveFile=b.pt5", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            // The first marker is the 5001st observation, 1120 of them calibration.
            Assert.Contains("Exit On Trigger Stopped:" + (5001 - 1120), r.Output);
        }

        /// <summary>
        /// Tolerant float equality for Assert.Equal on arrays. GetHashCode returns a constant so
        /// that values within the tolerance never hash apart, which leaves the decision to Equals.
        /// </summary>
        class Near : System.Collections.Generic.IEqualityComparer<float>
        {
            readonly float _tolerance;
            public Near(float tolerance) { _tolerance = tolerance; }
            public bool Equals(float a, float b) { return Math.Abs(a - b) <= _tolerance; }
            public int GetHashCode(float f) { return 0; }
        }
    }
}
