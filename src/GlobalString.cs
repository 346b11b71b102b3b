/*
 * Holds fixed user-facing text as static fields: the window title, labels for capture statistics,
 * and one message per exit outcome.
 */
using System;

namespace PowerTool
{
    static class GlobalString
    {
        /* The string for displaying title bar. */
        public static string GS_FormTitle = "Power Tool";
        /* The strings for statistics. */
        public static string GS_CAPTUREDATE = "Capture date:";
        /// <summary>
        /// Like the capture date label, this label ends with a colon so a value can follow it.
        /// </summary>
        public static string GS_CALIBRATION = "Calibration:";
        /// <summary>
        /// Eighteen messages are read by position, so inserting or reordering an entry shifts every
        /// message after it.
        /// </summary>
        public static string[] ExitCodeStrings =
        {
        "Success",
        "Unable to find hardware",
        "Hardware Calibration Failed",
        "Disk Space Check Fail",
        "Capture File Write Error",
        "Capture Hardware Error",
        "Capture Buffer Overrun",
        "Test Max/Min Power Failure in Capture Data",
        "Test Max/Min Power Failure in File Data",
        "Vout parameter error.",
        "CaptureDataMask parameter error.",
        "Capture File Read Error.",
        "Command-line switch error.",
        "Trigger Code Analysis Error",
        "Load File Not Found",
        "Temp Directory Does Not Exist",
        "Save File Error",
        "Exit Requested"
        };
    }
}
