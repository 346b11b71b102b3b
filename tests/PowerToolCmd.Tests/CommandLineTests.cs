/*
 * Checks the tool's help, its exit-code listing and its argument validation, each by running the
 * tool with chosen arguments and reading its exit code and console output. Help and the exit-code
 * listing both end with 17, Exit Requested.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace PowerToolCmd.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsUsageAndExitsRequested()
        {
            // Every spelling of help must print the usage and exit with 17.
            foreach (string help in new[] { "/?", "/h", "/help" })
            {
                ToolRun r = new ToolRun().Run(help);
                Assert.Equal(17, r.ExitCode);
                Assert.Contains("PowerMonitor Capture Data Tool Help.", r.Output);
                Assert.Contains("/TestMinPower={power_in_mW}", r.Output);
            }
        }

        [Fact]
        public void ExitCodesListsAllEighteen()
        {
            ToolRun r = new ToolRun().Run("/ExitCodes");
            Assert.Equal(17, r.ExitCode);
            Assert.Matches(@"\n    0  Success\r?\n", r.Output);
            Assert.Matches(@"\n    8  Test Max/Min Power Failure in File Data\r?\n", r.Output);
            Assert.Matches(@"\n    17  Exit Requested\r?\n", r.Output);
            // The listing covers codes 0 to 17, one line each, counted by the four-space indent
            // before the number.
            Assert.Equal(18, Regex.Matches(r.Output, @"\n    \d+  ").Count);
        }

        [Fact]
        public void BadCommandLinesAreRejectedWithTheirCodes()
        {
            ToolRun r = new ToolRun();
            // An empty old.pt5 gives the power-test cases an existing file to name, so they are
            // not stopped by the missing-file check that returns 14.
            System.IO.File.WriteAllText(System.IO.Path.Combine(r.Dir, "old.pt5"), "");
            var cases = new (int code, string message, string[] args)[] {
                (12, "Arg: BOGUS is not a valid command line flag!", new[] { "/Bogus" }),
                (13, "Trigger code: [QT] is invalid.", new[] { "/Trigger=QT" }),
                (13, "You must specify a /TRIGGER", new[] { "/SaveFile=a.pt5" }),
                (16, "You must specify a /SAVEFILE", new[] { "/Trigger=ETC1000" }),
                (9, "Vout parameter error!", new[] { "/Vout=9" }),
                (10, "Invalid Capture Data Mask!", new[] { "/CaptureDataMask=0x0007" }),
                (14, "File \"missing.pt5\" does not exist!", new[] { "/LoadFile=missing.pt5" }),
                (15, "Directory does not exist!", new[] { "/TempDir=no-such-folder" }),
                (12, "Mode must be AUTO, ON, OFF, TRIGGER, or SYNC", new[] { "/USB=MAYBE" }),
                (12, "You may only specify one of either /TESTMINPOWER or /TESTMAXPOWER.", new[] { "old.pt5", "/NoHardware", "/TestMinPower=1", "/TestMaxPower=2" }),
                (12, "Power parameter error: /TestMaxPower=2mW", new[] { "old.pt5", "/NoHardware", "/TestMaxPower=2mW" }),
                (12, "do not specify a serial number", new[] { "/NoHardware", "/Serial=1", "/Trigger=ETC10", "/SaveFile=a.pt5" }),
            };
            foreach (var c in cases)
            {
                r.Run(c.args);
                // On a mismatch, the message shows the arguments, the actual exit code and the
                // full output.
                Assert.True(c.code == r.ExitCode, string.Join(" ", c.args) + " gave " + r.ExitCode + ":\n" + r.Output);
                Assert.Contains(c.message, r.Output);
                // Besides its own message, each rejection must print its code in brackets.
                Assert.Contains("Exit Code [" + c.code + "]", r.Output);
            }
        }

        [Fact]
        public void CaptureWithNoMonitorAttachedFails()
        {
            // No Monitor call is made, so no device is attached and opening fails with code 1.
            ToolRun r = new ToolRun().Run("/Trigger=ETC1000", "/SaveFile=a.pt5", "/NoExitWait");
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("Cannot open the device", r.Output);
            Assert.Contains("Exit Code [1] (UnableToFindHardware)", r.Output);
        }
    }
}
