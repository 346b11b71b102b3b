/*
 * Each test captures samples from a monitor attached with ToolRun.Monitor and saves them to
 * run.pt5 in the run folder. It then detaches the monitor and reruns the tool with /NoHardware on
 * that file, checking exit codes and output for the power limits.
 */
using System.IO;
using Xunit;

namespace PowerToolCmd.Tests
{
    /// <summary>
    /// /NoHardware power tests of files that the tool captured from the stand-in monitor.
    /// </summary>
    public class FilePowerTestTests
    {
        [Fact]
        public void SavedFilePassesOneLimitAndFailsAnother()
        {
            // 2500 samples of 33 mW, then 330 mW.
            ToolRun r = new ToolRun().Monitor("HV", 4242, "10000 10\n10000 100\n")
                .Run("/TempDir=.", "/Trigger=ETC5000", "/SaveFile=run.pt5", "/Vout=3.30", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            string file = "run.pt5";
            // Runs from here on get an empty POWERMONITOR_STANDIN, so only the saved file supplies
            // data.
            r.StandIn = null;

            // With 33 mW and 330 mW in the file, a 400 maximum and a 30 minimum pass with exit
            // code 0. A 100 maximum fails because 330 exceeds it, and a 40 minimum fails because
            // 33 is below it; both give exit code 8.
            r.Run("/NoHardware", "/LoadFile=" + file, "/TestMaxPower=400", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Exit Code [0] (Success)", r.Output);
            // The file is passed as a bare argument here rather than through /LoadFile, and both
            // forms are expected to load it.
            r.Run("/NoHardware", file, "/TestMinPower=30", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            r.Run("/NoHardware", "/LoadFile=" + file, "/TestMaxPower=100", "/NoExitWait");
            Assert.Equal(8, r.ExitCode);
            Assert.Contains("Exit On TestMinMaxPowerFailuerInFileData", r.Output);
            r.Run("/NoHardware", file, "/TestMinPower=40", "/NoExitWait");
            Assert.Equal(8, r.ExitCode);
        }

        [Fact]
        public void FileWithoutAveragePowerFails()
        {
            ToolRun r = new ToolRun().Monitor("HV", 4242, "10000 10\n")
                .Run("/TempDir=.", "/Trigger=ETC1000", "/SaveFile=run.pt5", "/CaptureDataMask=0x1070", "/NoExitWait");
            Assert.Equal(0, r.ExitCode);
            r.StandIn = null;
            r.Run("/NoHardware", "/LoadFile=run.pt5", "/TestMaxPower=400", "/NoExitWait");
            Assert.Equal(8, r.ExitCode);
            Assert.Contains("Exit On no Power Avg field(s) selected when test power.", r.Output);
        }
    }
}
