/*
 * Turns a recorded capture file into a CSV of per-point power, current and voltage for the Main,
 * USB and Aux channels, with optional averaging of several points per row. WriteCSVFile reads the
 * starting voltages from the file header, seeks to the first requested sample, then calls
 * GetPt4Point repeatedly; each call folds a run of raw samples into one CalibratedObs and leaves
 * filePos at the next unread sample. WriteCSVFile then scales the visible fields and merges them
 * into per-row accumulators, writing one row every granularity points. The file reader's stream
 * position is shared state: GetPt4Point seeks it and moves it, so nothing else should read the
 * stream during an export. DebugCSVOut is a separate helper that dumps two parallel lists as
 * columns.
 */
using System;
using System.Globalization;
using System.IO;

namespace PowerTool
{
    class CSVOutput
    {
        /// <summary>
        /// Divisors from seconds to the chosen time unit, picked by Params.timeIndex; for example a
        /// sample at 2500 of 5000 Hz is 0.5 s, and dividing by 1e-3 gives 500.
        /// </summary>
        static double[] timeFactors = { 1.0, 1e-3, 1e-6, 60.0, 3600 };

        /// <summary>
        /// Export options; the time, current, voltage and power indices select entries from the
        /// matching factor and format arrays in WriteCSVFile and must be in range for them.
        /// </summary>
        public class WriteCSVFileParams
        {
            public string    fileName;
            public UInt64    sampleStart;
            public UInt64    sampleEnd;
            /// <summary>
            /// Points merged into each output row; must be at least 1, since a zero makes the
            /// modulo in the main loop throw.
            /// </summary>
            public UInt32    granularity;
            /// <summary>
            /// Indexed by the combined channel|field id, so it must be long enough for the largest
            /// such id.
            /// </summary>
            public Boolean[] visible;
            public string    timeUnit;
            public int       timeIndex;
            public int       currentIndex;
            public int       voltIndex;
            public int       powerIndex;
            /// <summary>
            /// Unit labels for the header, indexed by position in fieldOrder, so nine entries are
            /// needed.
            /// </summary>
            public String[]  fieldUnits;
        }

        /// <summary>
        /// Same export with no extra debug column heading.
        /// </summary>
        public static void WriteCSVFile(GlobalSetting g_setting, Device g_device, WriteCSVFileParams Params)
        {
            WriteCSVFile(g_setting, g_device, Params, null, null);
        }

        /// <summary>
        /// Writes one row per entry of debugArray, with a time column stepping by 0.2 per row (row
        /// 5 shows 1); secondDebugArray needs at least as many entries, or the indexing exception
        /// is caught and only the console message is printed.
        /// </summary>
        public static void DebugCSVOut(string filename, string firstColumnName, System.Collections.ArrayList debugArray, string SecondColumnName, System.Collections.ArrayList secondDebugArray)
        {
            StreamWriter fileWriter = new StreamWriter(filename);
            try
            {
                fileWriter.Write("Time(ms)," + firstColumnName + "," + SecondColumnName + "\n");
                for (int i = 0; i < debugArray.Count; i++)
                {
                    fileWriter.Write((float)(.2 * i) + "," + debugArray[i] + "," + secondDebugArray[i] + "\n");
                }
                fileWriter.Close();
            }
            catch
            {
                Console.WriteLine("Can't write Debug output. Do you lack permissions to write that file?");
            }
        }

        /// <summary>
        /// Writes the header, then walks points from sampleStart until endTime or the end of the
        /// file; the file is created before the try, so a failure to open it throws to the caller.
        /// </summary>
        public static void WriteCSVFile(GlobalSetting g_setting, Device g_device, WriteCSVFileParams Params, string debugColumnName, Int32 [] debugArray)
        {
            // All 29 channel|field ids, in the same order as the values and lastValues arrays
            // built from CalibratedObs below; that shared order is what lets idx translate an id
            // into an array position.
            UInt16[] channels = {
                (UInt16)(g_setting.chanMain | g_setting.fieldMinPwr),
                (UInt16)(g_setting.chanMain | g_setting.fieldAvgPwr),
                (UInt16)(g_setting.chanMain | g_setting.fieldMaxPwr),
                (UInt16)(g_setting.chanMain | g_setting.fieldMinCurr),
                (UInt16)(g_setting.chanMain | g_setting.fieldAvgCurr),
                (UInt16)(g_setting.chanMain | g_setting.fieldMaxCurr),
                (UInt16)(g_setting.chanMain | g_setting.fieldMinVolt),
                (UInt16)(g_setting.chanMain | g_setting.fieldAvgVolt),
                (UInt16)(g_setting.chanMain | g_setting.fieldMaxVolt),
                (UInt16)(g_setting.chanUSB | g_setting.fieldMinPwr),
                (UInt16)(g_setting.chanUSB | g_setting.fieldAvgPwr),
                (UInt16)(g_setting.chanUSB | g_setting.fieldMaxPwr),
                (UInt16)(g_setting.chanUSB | g_setting.fieldMinCurr),
                (UInt16)(g_setting.chanUSB | g_setting.fieldAvgCurr),
                (UInt16)(g_setting.chanUSB | g_setting.fieldMaxCurr),
                (UInt16)(g_setting.chanUSB | g_setting.fieldMinVolt),
                (UInt16)(g_setting.chanUSB | g_setting.fieldAvgVolt),
                (UInt16)(g_setting.chanUSB | g_setting.fieldMaxVolt),
                (UInt16)(g_setting.chanAux | g_setting.fieldMinPwr),
                (UInt16)(g_setting.chanAux | g_setting.fieldAvgPwr),
                (UInt16)(g_setting.chanAux | g_setting.fieldMaxPwr),
                (UInt16)(g_setting.chanAux | g_setting.fieldMinCurr),
                (UInt16)(g_setting.chanAux | g_setting.fieldAvgCurr),
                (UInt16)(g_setting.chanAux | g_setting.fieldMaxCurr),
                (UInt16)(g_setting.chanAux | g_setting.fieldMinVolt),
                (UInt16)(g_setting.chanAux | g_setting.fieldAvgVolt),
                (UInt16)(g_setting.chanAux | g_setting.fieldMaxVolt),
                (UInt16)(g_setting.chanMarker | g_setting.fieldMarker0),
                (UInt16)(g_setting.chanMarker | g_setting.fieldMarker1),
            };
            
            // Maps each id to its position in channels; if two ids were equal, the later position
            // would win.
            System.Collections.Hashtable idx = new System.Collections.Hashtable();
            for (int j = 0; j < channels.GetLength(0); j++)
            {
                idx[channels[j]] = j;
            }

            UInt16[] chanOrder =
            {
                g_setting.chanMain,
                g_setting.chanUSB,
                g_setting.chanAux
            };

            String[] chanNames =
            {
                "Main",
                "USB",
                "Aux"
            };

            // Column order within each channel: three averages, then three minima, then three
            // maxima. The j < 3 and j < 6 tests in the main loop depend on this grouping, as does
            // the layout of acc.
            UInt16[] fieldOrder =
            {
                g_setting.fieldAvgCurr,
                g_setting.fieldAvgPwr,
                g_setting.fieldAvgVolt,
                g_setting.fieldMinCurr,
                g_setting.fieldMinPwr,
                g_setting.fieldMinVolt,
                g_setting.fieldMaxCurr,
                g_setting.fieldMaxPwr,
                g_setting.fieldMaxVolt,
            };

            String[] fieldNames =
            {
                "Avg Current",
                "Avg Power",
                "Avg Voltage",
                "Min Current",
                "Min Power",
                "Min Voltage",
                "Max Current",
                "Max Power",
                "Max Voltage",

            };

            // Number formats for the time column, indexed by timeIndex in step with timeFactors.
            string[] timeFormats =
            {
                "f4",
                "f2",
                "f0",
                "f6",
                "f8",
            };

            string[] fieldUnits =
            {
                "f6",    // Current
                "f3",    // Power
                "f0",    // Voltage
            };

            // Multipliers chosen by Params.currentIndex, powerIndex and voltIndex; each scaled
            // value is the raw calibrated value times the factor.
            double[] currentFactors =
            {
                1e-3,
                1.0,
                1e3
            };

            double[] powerFactors =
            {
                1e-3,
                1.0,
                1e3
            };

            double[] voltFactors =
            {
                1.0,
                1e3,
                1e6
            };

            // One row per channel in chanOrder, each laid out in the fieldOrder groups of three:
            // sums for the average fields, then minima seeded high, then maxima seeded low. A
            // seed is replaced by the first real value.
            double[,] acc = { { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue }, { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue }, { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue } };

            var hwSampleRate = g_setting.hwSampleRate;
            var swSampleRate = (int)g_setting.swSampleRate;
            // Raw samples folded into one point, by integer division and never below 1; for
            // example 5000 and 1000 give 5, while a software rate of 0 or one above the hardware
            // rate gives 1.
            var resampleRate = Math.Max(1, swSampleRate > 0 ? hwSampleRate / swSampleRate : 1);

            var fileWriter = new StreamWriter(Params.fileName);
            
            try
            {
                // Header columns come out channel by channel in fieldOrder, skipping ids not
                // marked visible, and must match the data loop below column for column.
                fileWriter.Write("Time (" + Params.timeUnit + ")");
                for (UInt32 i = 0; i < chanOrder.GetLength(0); i++)
                {
                    for (UInt32 j = 0; j < fieldOrder.GetLength(0); j++)
                    {
                        UInt16 id = (UInt16)(chanOrder[i] | fieldOrder[j]);
                        if (Params.visible[id])
                        {
                            fileWriter.Write("," + chanNames[i] + " " + fieldNames[j] + " (" + Params.fieldUnits[j].ToString() + ")");
                        }
                    }
                }

                if(debugColumnName != null)
                  fileWriter.Write("," + debugColumnName);
            
                fileWriter.WriteLine();
                var timeFactor = timeFactors[Params.timeIndex];
                // Three 16-bit words at offset 0x98 of the header hold the starting voltages;
                // GetPt4Point uses them for channels whose voltage is not measured on a sample.
                g_setting.dataFile.ptReader.BaseStream.Position = 0x98;
                
                // Get initial voltages
                var mainVoltage = g_setting.dataFile.ptReader.ReadUInt16();
                // Each count is 62.5e-6 V, so 64000 gives 4.0 V, doubled to 8.0 on hardware
                // revision 2 or later.
                float initMainVoltage = 62.5f * mainVoltage / 1e6f;

                if (g_device._statusPacket.hardwareRevision >= 2) 
                    initMainVoltage *= 2;
                var usbVoltage = g_setting.dataFile.ptReader.ReadUInt16();
                float initUsbVoltage = 62.5f * usbVoltage / 1e6f;

                if (g_device._statusPacket.hardwareRevision >= 2)
                    initUsbVoltage *= 2;                    
                
                // Pt4 firmware doesn't have an initial aux voltage recorded
                g_setting.dataFile.ptReader.ReadUInt16();
                // Aux starts from the device status packet instead, and is doubled only from
                // revision 3.
                float initAuxVoltage = 62.5f * g_device._statusPacket.auxVoltage / 1e6f;

                if (g_device._statusPacket.hardwareRevision >= 3)
                    initAuxVoltage *= 2;

                // Byte offset of the first requested sample: sample area start plus sampleStart
                // whole samples.
                var filePos = DataFileOperator.Pt5SampleOffset() + (long)Params.sampleStart * DataFileOperator.Pt5SampleSize();

                var count = 0;
                // Both limits are in the chosen time unit, so pointTime can be compared to endTime
                // directly.
                double startTime = (double)Params.sampleStart / (double)hwSampleRate / timeFactor;
                double endTime = (double)Params.sampleEnd / (double)hwSampleRate / timeFactor;

                var pointTime = startTime;
                var obs = new CalibratedObs();
                float[] lastValues = {
                    obs.minMainPower, obs.avgMainPower, obs.maxMainPower,
                    obs.minMainCurrent, obs.avgMainCurrent, obs.maxMainCurrent,
                    obs.minMainVoltage, obs.avgMainVoltage, obs.maxMainVoltage,
                    obs.minUsbPower, obs.avgUsbPower, obs.maxUsbPower,
                    obs.minUsbCurrent, obs.avgUsbCurrent, obs.maxUsbCurrent,
                    obs.minUsbVoltage, obs.avgUsbVoltage, obs.maxUsbVoltage,
                    obs.minAuxPower, obs.avgAuxPower, obs.maxAuxPower,
                    obs.minAuxCurrent, obs.avgAuxCurrent, obs.maxAuxCurrent,
                    obs.minAuxVoltage, obs.avgAuxVoltage, obs.maxAuxVoltage,
                    obs.orMarker0 ? 1: 0, obs.orMarker1 ? 1: 0};

                var isInitialSample = true;
                var pointNumber = 0;

                // Stops at whichever comes first: the end of the stream or the end time.
                while (filePos < g_setting.dataFile.ptReader.BaseStream.Length && pointTime < endTime)
                {
                    // Reads up to resampleRate raw samples from filePos into obs and advances
                    // filePos past them.
                    GetPt4Point(ref filePos, resampleRate, ref obs, initMainVoltage, initUsbVoltage, initAuxVoltage, g_device, g_setting);

                    pointNumber++;
                    var skipPoint = false;
                    // Rows are written at points 1, 1+g, 1+2g and so on; with granularity 4, point
                    // 1 is written alone, and point 5's row covers points 2 to 5.
                    if (pointNumber != 1 && (pointNumber - 1) % Params.granularity != 0)
                        skipPoint = true;

                    if (obs.sampleCount > 0)
                    {
                        // calculate the current time
                        pointTime = startTime + (double)(count * resampleRate) / (double)hwSampleRate / timeFactor;
                        // Time is taken before count is incremented, so the first point sits at
                        // startTime; with resampleRate 5 at 5000 Hz in seconds, the third point is
                        // startTime + 0.002.
                        count++;
                        // Points flagged missing get no row, do not update lastValues and skip the
                        // accumulator reset, but still advance time and still count toward
                        // granularity.
                        if (Math.Abs(obs.avgMainCurrent) > 1e20)
                            continue;
                        // Same layout as channels, so idx[id] picks the matching entry.
                        float [] values = {
                            obs.minMainPower, obs.avgMainPower, obs.maxMainPower,
                            obs.minMainCurrent, obs.avgMainCurrent, obs.maxMainCurrent,
                            obs.minMainVoltage, obs.avgMainVoltage, obs.maxMainVoltage,
                            obs.minUsbPower, obs.avgUsbPower, obs.maxUsbPower,
                            obs.minUsbCurrent, obs.avgUsbCurrent, obs.maxUsbCurrent,
                            obs.minUsbVoltage, obs.avgUsbVoltage, obs.maxUsbVoltage,
                            obs.minAuxPower, obs.avgAuxPower, obs.maxAuxPower,
                            obs.minAuxCurrent, obs.avgAuxCurrent, obs.maxAuxCurrent,
                            obs.minAuxVoltage, obs.avgAuxVoltage, obs.maxAuxVoltage,
                            obs.orMarker0 ? 1: 0, obs.orMarker1 ? 1: 0};

                        if (skipPoint == false)
                            fileWriter.Write(pointTime.ToString(timeFormats[Params.timeIndex], CultureInfo.InvariantCulture));

                        for (UInt32 i = 0; i < chanOrder.GetLength(0); i++)
                        {
                            for (UInt32 j = 0; j < fieldOrder.GetLength(0); j++)
                            {
                                UInt16 id = (UInt16)(chanOrder[i] | fieldOrder[j]);
                                if (Params.visible[id])
                                {
                                    // After the first point, each maximum is widened and each
                                    // minimum narrowed with the previous point's value, so
                                    // extremes also span the boundary between neighbouring points.
                                    if (!isInitialSample)
                                    {
                                        if ((fieldOrder[j] & g_setting.fieldMaxMask) != 0)
                                        {
                                            values[(int)idx[id]] = Math.Max(values[(int)idx[id]], lastValues[(int)idx[id]]);
                                        }
                                        if ((fieldOrder[j] & g_setting.fieldMinMask) != 0)
                                        {
                                            values[(int)idx[id]] = Math.Min(values[(int)idx[id]], lastValues[(int)idx[id]]);
                                        }
                                    }

                                    // The field's mask bits pick the scale: current first, then
                                    // power, then voltage, otherwise 1.0.
                                    var factor = (fieldOrder[j] & g_setting.fieldCurrMask) != 0 ? currentFactors[Params.currentIndex] :
                                        (fieldOrder[j] & g_setting.fieldPwrMask) != 0 ? powerFactors[Params.powerIndex] :
                                        (fieldOrder[j] & g_setting.fieldVoltMask) != 0 ? voltFactors[Params.voltIndex] : 1.0;

                                    var val = factor * values[(int)idx[id]];
                                    // Averages are summed, minima kept lowest and maxima kept
                                    // highest across the points of the current row.
                                    if (j < 3)
                                        acc[i, j] += val;
                                    else if (j < 6)
                                    {
                                        if (val < acc[i, j])
                                            acc[i, j] = val;
                                    }
                                    else
                                    {
                                        if (val > acc[i, j])
                                            acc[i, j] = val;
                                    }
                                    
                                    if (skipPoint == false)
                                    {
                                        // Averages are divided by granularity except on point 1,
                                        // where the single value is written as is; with
                                        // granularity 4 and averages 1, 2, 3 and 4, the row shows
                                        // 2.5.
                                        if (j < 3)
                                        {
                                            if (pointNumber != 1)
                                                val = acc[i, j] / Params.granularity;
                                        }
                                        else
                                            val = acc[i, j];
                                        // Rounded to four decimals and written with the invariant
                                        // culture, so the decimal mark is always a dot.
                                        val = Math.Round(val, 4);
                                        fileWriter.Write("," + val.ToString(CultureInfo.InvariantCulture));
                                    }
                                }
                            }
                        }

                        if (skipPoint == false)
                        {
                            fileWriter.WriteLine();
                        }
                        // Kept for the min/max merge on the next point that has samples.
                        lastValues = values;
                        isInitialSample = false;
                    }

                    if (skipPoint == false)
                    {
                        // Fresh accumulators start each row, seeded as in the first declaration.
                        acc = new double[,] { { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue }, { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue }, { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue } };
                    }
                }
            }
            finally
            {
                // Closes the file whether the export ends normally or by an exception.
                fileWriter.Close();
            }
        }

        /// <summary>
        /// Builds one calibrated point from up to pointsPerSample raw samples starting at filePos.
        /// Each sample has one signed 16-bit current word per captured channel (Main, USB, Aux in
        /// that order) and, when markers or voltage are captured, one unsigned voltage word. Min,
        /// sum and max are kept per field, then sums become averages and power is derived at the
        /// end. On return, filePos is where the next point starts.
        /// </summary>
        private static void GetPt4Point(ref long filePos, int pointsPerSample, ref CalibratedObs obs,
                                        float initMainVoltage, float initUsbVoltage, float initAuxVoltage,
                                        Device g_device, GlobalSetting g_setting)
        {
            ZeroCalObs(ref obs);

            // Without samples, obs keeps whatever SetZero set, and the caller treats it as having
            // no samples.
            if (pointsPerSample <= 0)
                return;

            var sampleError = false;
            var sampleSize = DataFileOperator.Pt5SampleSize();

            try
            {
                // Seeks only when needed; after a normal call the reader already sits at filePos.
                if (g_setting.dataFile.ptReader.BaseStream.Position != filePos)
                    g_setting.dataFile.ptReader.BaseStream.Position = filePos;

                // Bit 8 of the status LEDs chooses whether the measured voltage belongs to Aux or
                // Main.
                var voltChannel = (g_device._statusPacket.leds & 8) != 0
                    ? Channel.Aux
                    : Channel.Main;

                var initialSample = true;
                // Start of the next point. A blank sample jumps the reader here and ends the point,
                // so the words left in it are never read as data.
                var afterBlankPoint = filePos + (pointsPerSample * sampleSize);

                // The three current blocks below are identical apart from the channel, and their
                // order must match the order of words in a sample.
                for (int i = 0; i < pointsPerSample; i++)
                {
                    if ((g_setting.captureDataMask & g_setting.chanMain) != 0)
                    {
                        var currentRaw = g_setting.dataFile.ptReader.ReadInt16();
                        filePos += 2;

                        if (currentRaw == SampleEngine.PT4missingRawCurrent)
                        {
                            sampleError = true;
                            g_setting.dataFile.ptReader.BaseStream.Position = filePos = afterBlankPoint;
                            break;
                        }
                            
                        // The low bit flags the short range and is cleared before scaling; raw
                        // 1000 gives 1.0, and raw 1001 gives 1.0 × 250 = 250.
                        var isShortRange = (currentRaw & 1) != 0;
                        currentRaw &= ~1;
                        var current = currentRaw / 1e3f;
                        if (isShortRange)
                            current *= 250;

                        // The first sample seeds min, sum and max; later samples widen min and max
                        // and add to the sum.
                        if (initialSample)
                            obs.minMainCurrent = obs.avgMainCurrent = obs.maxMainCurrent = current;
                        else
                        {
                            obs.minMainCurrent = Math.Min(obs.minMainCurrent, current);
                            obs.avgMainCurrent += current;
                            obs.maxMainCurrent = Math.Max(obs.maxMainCurrent, current);
                        }
                    }

                    if ((g_setting.captureDataMask & g_setting.chanUSB) != 0)
                    {
                        var currentRaw = g_setting.dataFile.ptReader.ReadInt16();
                        filePos += 2;

                        if (currentRaw == SampleEngine.PT4missingRawCurrent)
                        {
                            sampleError = true;
                            g_setting.dataFile.ptReader.BaseStream.Position = filePos = afterBlankPoint;
                            break;
                        }
                        var isShortRange = (currentRaw & 1) != 0;
                        currentRaw &= ~1;
                        var current = currentRaw / 1e3f;
                        if (isShortRange)
                            current *= 250;

                        if (initialSample)
                            obs.minUsbCurrent = obs.avgUsbCurrent = obs.maxUsbCurrent = current;
                        else
                        {
                            obs.minUsbCurrent = Math.Min(obs.minUsbCurrent, current);
                            obs.avgUsbCurrent += current;
                            obs.maxUsbCurrent = Math.Max(obs.maxUsbCurrent, current);
                        }
                    }

                    if ((g_setting.captureDataMask & g_setting.chanAux) != 0)
                    {
                        var currentRaw = g_setting.dataFile.ptReader.ReadInt16();
                        filePos += 2;

                        if (currentRaw == SampleEngine.PT4missingRawCurrent)
                        {
                            sampleError = true;
                            g_setting.dataFile.ptReader.BaseStream.Position = filePos = afterBlankPoint;
                            break;
                        }

                        var isShortRange = (currentRaw & 1) != 0;
                        currentRaw &= ~1;
                        var current = currentRaw / 1e3f;
                        if (isShortRange)
                            current *= 250;

                        if (initialSample)
                            obs.minAuxCurrent = obs.avgAuxCurrent = obs.maxAuxCurrent = current;
                        else
                        {
                            obs.minAuxCurrent = Math.Min(obs.minAuxCurrent, current);
                            obs.avgAuxCurrent += current;
                            obs.maxAuxCurrent = Math.Max(obs.maxAuxCurrent, current);
                        }
                    }

                    float mainVoltage = initMainVoltage, usbVoltage = initUsbVoltage, auxVoltage = initAuxVoltage;
                    // Channels whose voltage is not read keep the starting voltages passed in.
                    if ((g_setting.captureDataMask & g_setting.chanMarker) != 0 || (g_setting.captureDataMask & g_setting.fieldVoltMask) != 0)
                    {
                        var voltageRaw = g_setting.dataFile.ptReader.ReadUInt16();
                        filePos += 2;
                        if (voltageRaw == SampleEngine.missingRawVoltage)
                        {
                            sampleError = true;
                            g_setting.dataFile.ptReader.BaseStream.Position = filePos = afterBlankPoint;
                            break;
                        }
                        // The two low bits carry markers and are cleared, keeping only the upper
                        // 14 bits as voltage.
                        var marker0 = (voltageRaw & 1) != 0;
                        var marker1 = (voltageRaw & 2) != 0;
                        voltageRaw &= (65536 - 4);
                        if (initialSample)
                        {
                            obs.orMarker0 = obs.andMarker0 = marker0;
                            obs.orMarker1 = obs.andMarker1 = marker1;
                        }
                        else
                        {
                            // The or-markers become true if any sample had the marker set; the
                            // and-markers stay true only if every sample had it.
                            obs.orMarker0 = obs.orMarker0 ? true : marker0;
                            obs.orMarker1 = obs.orMarker1 ? true : marker1;
                            obs.andMarker0 = !obs.andMarker0 ? false : marker0;
                            obs.andMarker1 = !obs.andMarker1 ? false : marker1;
                        }

                        // convert voltage
                        var voltage = voltageRaw * 62.5f / 1e6f;
                        // Only the channel selected from the LEDs takes the measured voltage.
                        switch (voltChannel)
                        {
                            case Channel.Main:
                                if (g_device._statusPacket.hardwareRevision >= 2)
                                    voltage *= 2;
                                mainVoltage = voltage;

                                // self-calibration stage
                                if (g_setting.convertVoltage && g_setting.voutEnable && voltageRaw <= 32767 && g_setting.vout > 4.0) // 4.0V
                                {
                                    // When enabled, a Main reading is raised by this step if that
                                    // brings it nearer the selection's average Main voltage; with
                                    // an average of 5.0 and a reading of 1.0, the gap drops from
                                    // 4.0 to about 0.096, so the step is added.
                                    var increment = 4.095875f;
                                    // Clamped to at least 1 so an empty selection does not divide
                                    // by zero.
                                    var total = g_setting.selectionData.sampleCount - g_setting.selectionData.missingCount;
                                    var avg = (float) (g_setting.selectionData.sumMainVoltage / (Math.Max(1, total)));
                                    if (Math.Abs(avg - mainVoltage) > Math.Abs(avg - (mainVoltage + increment)))
                                        mainVoltage += increment;
                                }
                                break;
                            case Channel.USB:
                                if (g_device._statusPacket.hardwareRevision >= 2)
                                    voltage *= 2;
                                usbVoltage = voltage;
                                break;
                            case Channel.Aux:
                                if (g_device._statusPacket.hardwareRevision >= 3)
                                    voltage *= 2;
                                auxVoltage = voltage;
                                break;
                        }
                    }

                    // All three voltages are folded in for each sample, measured or not, so their
                    // averages are divided by the same sampleCount as the currents.
                    if (initialSample)
                    {
                        obs.minMainVoltage = obs.avgMainVoltage = obs.maxMainVoltage = mainVoltage;
                        obs.minUsbVoltage = obs.avgUsbVoltage = obs.maxUsbVoltage = usbVoltage;
                        obs.minAuxVoltage = obs.avgAuxVoltage = obs.maxAuxVoltage = auxVoltage;
                    }
                    else
                    {
                        obs.minMainVoltage = Math.Min(obs.minMainVoltage, mainVoltage);
                        obs.avgMainVoltage += mainVoltage;
                        obs.maxMainVoltage = Math.Max(obs.maxMainVoltage, mainVoltage);

                        obs.minUsbVoltage = Math.Min(obs.minUsbVoltage, usbVoltage);
                        obs.avgUsbVoltage += usbVoltage;
                        obs.maxUsbVoltage = Math.Max(obs.maxUsbVoltage, usbVoltage);

                        obs.minAuxVoltage = Math.Min(obs.minAuxVoltage, auxVoltage);
                        obs.avgAuxVoltage += auxVoltage;
                        obs.maxAuxVoltage = Math.Max(obs.maxAuxVoltage, auxVoltage);
                    }

                    // Counts only samples that were read in full; a break for a blank word leaves
                    // it unchanged.
                    obs.sampleCount++;
                    initialSample = false;
                }
            }
            catch
            {}

            // A blank word anywhere marks the whole point missing, so its partial sums are never
            // averaged or turned into power. Any other exception during reading, such as reaching
            // the end of the stream, ends the point with the samples already folded in.
            if (sampleError)
                MissingCalObs(ref obs);
            else if (Math.Abs(obs.avgMainCurrent) < 1e20 && obs.sampleCount > 0)
            {
                // Voltage sums are divided for every channel, but currents and power only for
                // captured channels.
                obs.avgMainVoltage /= obs.sampleCount;
                obs.avgUsbVoltage /= obs.sampleCount;
                obs.avgAuxVoltage /= obs.sampleCount;

                if ((g_setting.captureDataMask & g_setting.chanMain) != 0)
                {
                    obs.avgMainCurrent /= (float)obs.sampleCount;

                    // Power pairs like with like: minimum current times minimum voltage, and so
                    // on, not the extreme of per-sample products.
                    obs.minMainPower = obs.minMainCurrent * obs.minMainVoltage;
                    obs.avgMainPower = obs.avgMainCurrent * obs.avgMainVoltage;
                    obs.maxMainPower = obs.maxMainCurrent * obs.maxMainVoltage;
                }

                if ((g_setting.captureDataMask & g_setting.chanUSB) != 0)
                {
                    obs.avgUsbCurrent /= (float)obs.sampleCount;

                    obs.minUsbPower = obs.minUsbCurrent * obs.minUsbVoltage;
                    obs.avgUsbPower = obs.avgUsbCurrent * obs.avgUsbVoltage;
                    obs.maxUsbPower = obs.maxUsbCurrent * obs.maxUsbVoltage;
                }

                if ((g_setting.captureDataMask & g_setting.chanAux) != 0)
                {
                    obs.avgAuxCurrent /= (float)obs.sampleCount;

                    obs.minAuxPower = obs.minAuxCurrent * obs.minAuxVoltage;
                    obs.avgAuxPower = obs.avgAuxCurrent * obs.avgAuxVoltage;
                    obs.maxAuxPower = obs.maxAuxCurrent * obs.maxAuxVoltage;
                }
            }
        }
        /// <summary>
        /// Clears obs before each point so no sums or counts carry over from the previous call.
        /// </summary>
        private static void ZeroCalObs(ref CalibratedObs obs)
        {
            obs.SetZero();
        }
        /// <summary>
        /// Passes 1 to SetMissing for a point that met a blank word.
        /// </summary>
        private static void MissingCalObs(ref CalibratedObs obs)
        {
            obs.SetMissing(1);
        }

    }

}
