/*
 * ToolRun starts the tool as a mono child process in a fresh temporary folder, passing the monitor
 * file through an environment variable, and records exit code, output and duration for assertions.
 * Pt5 parses a saved capture file into per-sample currents and voltage. The assembly attribute
 * turns off parallel test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerToolCmd.Tests
{
    /// <summary>
    /// Runs PowerToolCmd.exe under mono as its users do, in a folder of its own, with the
    /// stand-in monitor of an optional load file attached.
    /// </summary>
    public class ToolRun
    {
        /// <summary>
        /// A new GUID makes the folder unique per instance; it is created by the constructor and
        /// never deleted here.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pt-" + Guid.NewGuid().ToString("N"));
        public string StandIn;
        public int ExitCode;
        public string Output;
        public double Seconds;

        public ToolRun()
        {
            Directory.CreateDirectory(Dir);
        }

        /// <summary>
        /// Attaches a monitor.
        /// </summary>
        public ToolRun Monitor(string model, int serial, string load)
        {
            StandIn = Path.Combine(Dir, "monitor.txt");
            File.WriteAllText(StandIn, "serial=" + serial + "\nmodel=" + model + "\n" + load);
            return this;
        }

        /// <summary>
        /// Arguments are joined with single spaces and not quoted, so each one must contain no
        /// spaces to reach the tool as a single argument.
        /// </summary>
        public ToolRun Run(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono");
            psi.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PowerToolCmd.exe") + "\" " + string.Join(" ", args);
            psi.WorkingDirectory = Dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["POWERMONITOR_STANDIN"] = StandIn ?? "";
            Stopwatch clock = Stopwatch.StartNew();
            using (Process p = Process.Start(psi))
            {
                // Closing the redirected input gives the tool end-of-input at once, so any console
                // read returns instead of blocking.
                p.StandardInput.Close();
                StringBuilder output = new StringBuilder();
                // The handler runs on another thread, hence the lock; a null Data marks the end of
                // the output stream.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                // After 90 seconds the process is killed and the output so far goes into the
                // exception.
                if (!p.WaitForExit(90000))
                {
                    p.Kill();
                    throw new TimeoutException("PowerToolCmd " + psi.Arguments + " did not end:\n" + output);
                }
                // With redirected asynchronous output, only the parameterless wait ensures the
                // output handlers have finished, so Output is complete.
                p.WaitForExit();
                Seconds = clock.Elapsed.TotalSeconds;
                ExitCode = p.ExitCode;
                lock (output) Output = output.ToString();
            }
            return this;
        }

        /// <summary>
        /// The stand-in monitor's registers after the run, as "name=value" lines.
        /// </summary>
        public string Registers
        {
            // Requires StandIn to be set, and reads the file named after it with ".state"
            // appended.
            get { return File.ReadAllText(StandIn + ".state"); }
        }
    }

    /// <summary>
    /// A .pt5 capture file: the header's sample layout and each sample's currents (mA) and
    /// voltage.
    /// </summary>
    public class Pt5
    {
        public readonly ushort SampleSize, Mask;
        public readonly float[][] Currents;
        public readonly float[] Volts;

        public Pt5(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            SampleSize = BitConverter.ToUInt16(d, 150);
            Mask = BitConverter.ToUInt16(d, 158);
            // Each sample holds one 4-byte current per channel followed by a 2-byte voltage; for
            // example, a SampleSize of 10 gives 2 channels.
            int channels = (SampleSize - 2) / 4;
            // Samples start at byte 1024, and integer division drops any trailing partial sample.
            int n = (d.Length - 1024) / SampleSize;
            Currents = new float[n][];
            Volts = new float[n];
            for (int i = 0; i < n; i++)
            {
                int at = 1024 + i * SampleSize;
                Currents[i] = new float[channels];
                for (int c = 0; c < channels; c++)
                    Currents[i][c] = BitConverter.ToInt32(d, at + 4 * c) / 1000f;
                // The mask clears the low two bits before scaling by 0.0005; for example, a raw
                // 6603 becomes 6600 and gives 3.3.
                Volts[i] = (BitConverter.ToUInt16(d, at + 4 * channels) & 0xFFFC) * 8 * 62.5e-6f;
            }
        }
    }
}
