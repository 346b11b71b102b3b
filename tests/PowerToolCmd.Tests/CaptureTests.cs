using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PowerTool;
using Xunit;

namespace PowerToolCmd.Tests
{
    /// <summary>
    /// Captures from the stand-in USB monitor. It reads no measurement for its first 7500
    /// observations (1.5 s) while it calibrates.
    /// </summary>
    public class CaptureTests
    {
        /// <summary>
        /// Two steps of 10000 observations: 10, 1 and 0.5 mA on main, USB and aux, then 100, 2 and
        /// 20 mA. After the 7500 calibration observations, 2500 samples of the first step remain
        /// before the jump.
        /// </summary>
        const string TwoSteps = "10000 10 1 0.5\n10000 100 2 20\n";
        /// <summary>
        /// Main current only, 10 mA then 100 mA, each step 4 s long at 5000 observations a second;
        /// 20000 minus 7500 leaves 12500 samples at 10 mA before the jump.
        /// </summary>
        const string SlowStep = "20000 10\n20000 100\n";

        /// <summary>
        /// Reads the sample count from the tool's stop message. With no such message the group is
        /// empty, so int.Parse throws and the test fails.
        /// </summary>
        static int Stopped(ToolRun r)
        {
            return int.Parse(Regex.Match(r.Output, @"Exit On Trigger Stopped:(\d+)").Groups[1].Value);
        }

        /// <summary>
        /// Reads r.Registers as Name=value lines and returns the value for op, or 0 when it is
        /// absent, so a zero result does not tell an unset register from one written as 0. A name
        /// outside pmapi.Operation makes Enum.Parse throw.
        /// </summary>
        static int Register(ToolRun r, pmapi.Operation op)
        {
            foreach (string line in r.Registers.Split('\n').Where(l => l.Contains("=")))
            {
                string[] kv = line.Trim().Split('=');
                if ((pmapi.Operation)Enum.Parse(typeof(pmapi.Operation), kv[0]) == op)
                    return int.Parse(kv[1]);
            }
            return 0;
        }

        [Fact]
        public void CaptureToFileOfTheOnlyMonitor()
        {
            ToolRun r = new ToolRun().Monitor("HV", 12345, TwoSteps)
                .Run("/TempDir=.", "/Trigger=ETC5000", "/SaveFile=run.pt5", "/Vout=3.30", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Exit On Trigger Stopped:5000", r.Output);
            Pt5 f = new Pt5(Path.Combine(r.Dir, "run.pt5"));
            // The mask and sample size that apply when no /CaptureDataMask is given; compare
            // 0x7777 giving 14 in OutputVoltagePassthroughAndMask.
            Assert.Equal(0x1777, f.Mask);
            Assert.Equal(6, f.SampleSize);
            // The file may hold more than the 5000 triggered samples, so only a range is checked.
            Assert.InRange(f.Currents.Length, 5000, 10000);
            // The first saved sample falls in the 10 mA step, because calibration ends 2500
            // observations before the jump to 100 mA.
            Assert.Equal(10f, f.Currents[0][0], 2);
            Assert.Contains(f.Currents, c => Math.Abs(c[0] - 100f) < 0.01);
            Assert.All(f.Volts, v => Assert.Equal(3.3f, v, 2));
        }

        [Fact]
        public void StartAndStopTriggers()
        {
            ToolRun r = new ToolRun().Monitor("HV", 4242, SlowStep);
            // Start when average current reaches 50 mA (the second step, 4 s in), keeping 500
            // samples from before it; stop 500 ms later.
            r.Run("/TempDir=.", "/Trigger=DEA50B500TD500B", "/SaveFile=a.pt5", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Start:before trigger over: Buffer size= 500", r.Output);
            // The expected stop is 500 kept samples plus 500 ms, which at 5000 a second is 2500
            // samples, making 3000 in all. The range allows 500 either side of that.
            Assert.InRange(Stopped(r), 500 + 2000, 500 + 3500);
            // The start trigger cannot fire before the step, which comes 20000 observations, or 4
            // s, after the monitor starts.
            Assert.True(r.Seconds > 4, r.Seconds + " s");
            // The same start, capture delayed 500 samples, stop after 1000 samples.
            r.Run("/TempDir=.", "/Trigger=DEA50A500TC1000", "/SaveFile=b.pt5", "/NoExitWait");
            Assert.Contains("Start:delay trigger over.", r.Output);
            // The 1000-sample stop count is reported as 1001.
            Assert.Equal(1001, Stopped(r));
            // Start at once, stop when average current reaches 50 mA, then 500 samples more.
            r.Run("/TempDir=.", "/Trigger=ETEEA50A500", "/SaveFile=c.pt5", "/NoExitWait");
            Assert.Contains("Stop:After trigger over.", r.Output);
            // 12500 samples at 10 mA precede the step. The range lets the stop fire within the
            // last 500 of them or at the step, with 500 more samples after it.
            Assert.InRange(Stopped(r), 12000 + 500, 12500 + 500);
            // Stop when average current falls by more than 50 mA: the 100 to 10 mA step, 2500 in.
            r.Monitor("HV", 4242, "10000 100\n10000 10\n").Run("/TempDir=.", "/Trigger=ETEED50", "/SaveFile=d.pt5", "/NoExitWait");
            // 10000 minus 7500 leaves 2500 samples at 100 mA, so the drop is expected near sample
            // 2500, within 500 either way.
            Assert.InRange(Stopped(r), 2000, 3000);
        }

        [Fact]
        public void OutputVoltagePassthroughAndMask()
        {
            ToolRun r = new ToolRun().Monitor("HV", 4242, TwoSteps)
                .Run("/TempDir=.", "/Trigger=ETC1000", "/SaveFile=kept.pt5", "/Vout=4.20", "/KeepPower", "/USB=ON", "/CaptureDataMask=0x7777", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            // /USB=ON must reach the passthrough register as UsbPassthroughMode.On.
            Assert.Equal((int)UsbPassthroughMode.On, Register(r, pmapi.Operation.setUsbPassthroughMode));
            // The main voltage register holds volts times 2^20, so 4.2 V is written as 4404019.
            Assert.Equal((int)(4.2f * 1048576f), Register(r, pmapi.Operation.setHVMainVoltage));
            Pt5 kept = new Pt5(Path.Combine(r.Dir, "kept.pt5"));
            // Mask 0x7777 raises the sample size from 6 to 14, and all three channel currents come
            // back exactly.
            Assert.Equal(14, kept.SampleSize);
            Assert.Equal(new[] { 10f, 1f, 0.5f }, kept.Currents[0]);
            Assert.Equal(4.2f, kept.Volts[0], 2);

            // /Vout=0 leaves the output as it is; without /KeepPower it is off after the capture.
            r.Run("/TempDir=.", "/Trigger=ETC1000", "/SaveFile=off.pt5", "/Vout=0", "/NoExitWait");
            // The 4.2 V left on by /KeepPower in the previous run is still measured.
            Assert.Equal(4.2f, new Pt5(Path.Combine(r.Dir, "off.pt5")).Volts[0], 2);
            // Register gives 0 both for an absent register and for one written as 0, so either
            // case passes this check.
            Assert.Equal(0, Register(r, pmapi.Operation.setHVMainVoltage));
        }

        [Fact]
        public void CsvExport()
        {
            ToolRun r = new ToolRun().Monitor("HV", 4242, TwoSteps)
                .Run("/TempDir=.", "/Trigger=ETY100C3000", "/SaveFile=run.pt5", "/Vout=3.30", "/CaptureDataMask=0x7777", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            // The CSV is written next to the .pt5 under the same base name.
            string[] rows = File.ReadAllLines(Path.Combine(r.Dir, "run.csv"));
            Assert.StartsWith("Time (seconds),Main Avg Current (mA),Main Avg Power (mW),Main Avg Voltage (V),", rows[0]);
            int samples = new Pt5(Path.Combine(r.Dir, "run.pt5")).Currents.Length;
            // There is one CSV row per 100 samples, with the last row taking any remainder: 3000
            // samples give 30 rows and 3001 give 31.
            Assert.Equal((samples + 99) / 100, rows.Length - 1);
            // At time 0, 10 mA at 3.3 V gives 10 × 3.3 = 33 mW.
            Assert.Equal(new[] { "0.0000", "10", "33", "3.3" }, rows[1].Split(',').Take(4));
            // Rows 100 samples apart, at 5000 samples a second, step by 0.02 s.
            Assert.StartsWith("0.0200,", rows[2]);
            // Each channel's Min and Max columns fold only that channel's currents.
            string[] head = rows[0].Split(',');
            // Pairs each column with its channel's values in the two steps. A value from another
            // channel, such as main's 10 in a USB column, fails the check.
            var own = new[] { ("Main Min Current (mA)", "10", "100"), ("USB Min Current (mA)", "1", "2"), ("USB Max Current (mA)", "1", "2"),
                              ("Aux Min Current (mA)", "0.5", "20"), ("Aux Max Current (mA)", "0.5", "20") };
            foreach (string[] v in rows.Skip(1).Select(row => row.Split(',')))
                foreach (var (column, low, high) in own)
                    Assert.Contains(v[Array.IndexOf(head, column)], new[] { low, high });

            // A 300-sample spike early in the capture: Max columns fall back once it has passed.
            r.Monitor("HV", 4242, "9000 10\n300 100\n").Run("/TempDir=.", "/Trigger=ETY100C3000", "/SaveFile=spike.pt5", "/NoExitWait");
            rows = File.ReadAllLines(Path.Combine(r.Dir, "spike.csv"));
            // Takes each row's Main Max cell by looking up that header's index.
            string[] max = rows.Skip(1).Select(row => row.Split(',')[Array.IndexOf(rows[0].Split(','), "Main Max Current (mA)")]).ToArray();
            Assert.Contains("100", max);
            // 9000 minus 7500 leaves 1500 samples at 10 mA, then 300 samples at 100 mA end near
            // sample 1800. A row from before that point shows 100, and the final row must be back
            // at 10.
            Assert.Equal("10", max.Last());
        }

        [Fact]
        public void LivePowerTest()
        {
            ToolRun r = new ToolRun().Monitor("HV", 4242, TwoSteps);
            // 37 mW, then 370 mW 2500 samples in.
            r.Run("/TempDir=.", "/Trigger=ETC20000", "/SaveFile=a.pt5", "/TestMaxPower=100", "/NoExitWait");
            // The step to 370 mW comes 2500 samples in, well before the 20000-sample stop, so the
            // live check fails first with exit code 7.
            Assert.Equal(7, r.ExitCode);
            Assert.Contains("Exit On TestMinMaxPowerFailureInCaptureData", r.Output);
            Assert.DoesNotContain("Exit On Trigger Stopped", r.Output);
            r.Run("/TempDir=.", "/Trigger=ETC1000", "/SaveFile=b.pt5", "/TestMaxPower=100", "/NoExitWait");
            // 1000 samples end inside the 37 mW step, so the 100 mW limit is never crossed.
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Exit On Trigger Stopped:1000", r.Output);
        }

        [Fact]
        public void MonitorChosenBySerial()
        {
            ToolRun r = new ToolRun().Monitor("HV", 4242, TwoSteps);
            // The serial's folder does not exist yet: the capture file cannot be written.
            r.Run("/TempDir=.", "/Serial=4242", "/Trigger=ETC1000", "/SaveFile=run.pt5", "/NoExitWait");
            // With /Serial, the capture file goes into a folder named after the serial under the
            // run directory. While that folder is missing, the write fails with code 4.
            Assert.Equal(4, r.ExitCode);
            Assert.Contains("Exit Code [4] (CaptureFileWriteError)", r.Output);
            Directory.CreateDirectory(Path.Combine(r.Dir, "4242"));
            r.Run("/TempDir=.", "/Serial=4242", "/Trigger=ETC1000", "/SaveFile=run.pt5", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            Assert.True(File.Exists(Path.Combine(r.Dir, "4242", "run.pt5")));
            r.Run("/TempDir=.", "/Serial=999", "/Trigger=ETC1000", "/SaveFile=run.pt5", "/NoExitWait");
            // An unknown serial fails with code 1 before the tool reaches its console stage.
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("Cannot open device 999.", r.Output);
            Assert.DoesNotContain("Controller: Run at Console", r.Output);
        }
    }
}
