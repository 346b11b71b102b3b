/*
 * Exports a selected range of samples from the open capture file in g_setting.dataFile, either as
 * CSV text or as a new PT4 or PT5 binary file. For CSV, WriteCSVFile reads the records through the
 * shared ptReader. GetPt4Point or GetPt5Point, chosen by the source file's extension, folds each
 * group of hwSampleRate/swSampleRate raw records into one CalibratedObs. WriteCSVFile then merges,
 * scales and writes the visible columns row by row. WritePT4File and WritePT5File write a rebuilt
 * header through DataFileOperator and stream the records. They then seek back into the header to
 * store the final counts and sums. The export methods move the shared ptReader position; only the
 * two binary writers put it back to the start of the range, and only on success.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections;


namespace PowerTool
{
    /// <summary>
    /// All members are static; apart from the read-only timeFactors table, every call works only on
    /// the GlobalSetting and Device objects handed to it.
    /// </summary>
    public class FileExport
    {
        /// <summary>
        /// Divisors that turn a time, taken as sample position divided by hwSampleRate, into the
        /// selected output unit, indexed by Params.timeIndex and paired position by position with
        /// formatTimeStrings. For example, 2.5 with index 3 becomes 2.5 / 60 ≈ 0.041667, printed
        /// with "f6".
        /// </summary>
        static double[] timeFactors = { 1, 1e-3, 1e-6, 60.0, 3600.0 };
        /// <summary>
        /// Bundles the choices of a CSV export so that WriteCSVFile takes them in one argument; the
        /// three unit index fields and timeIndex must stay inside the bounds of the factor tables
        /// they select from.
        /// </summary>
        public class WriteCSVFileParams
        {
	        /// <summary>
	        /// Output path; the StreamWriter built from it creates the file or overwrites an
	        /// existing one.
	        /// </summary>
	        public string fileName; 
	        /// <summary>
	        /// Hardware sample index where export starts; it sets both the first byte read and the
	        /// time printed on the first row.
	        /// </summary>
	        public ulong sampleStart;
	        /// <summary>
	        /// Hardware sample index that only bounds time: rows stop once the computed time
	        /// reaches sampleEnd / hwSampleRate / timeFactor, and the end of the stream also stops
	        /// the loop.
	        /// </summary>
	        public ulong sampleEnd;
	        /// <summary>
	        /// Writes one row for every granularity points: 1 writes all of them, 4 writes points
	        /// 1, 5, 9 and so on. It must be at least 1, because it is used as a modulo divisor
	        /// from the second point on.
	        /// </summary>
	        public uint granularity;
	        /// <summary>
	        /// Indexed directly by the bitwise OR of a channel value and a field value, so its
	        /// length must exceed the largest such key.
	        /// </summary>
	        public bool[] visible;
	        /// <summary>
	        /// Used only in the text of the time column header; the time values themselves depend
	        /// on timeIndex.
	        /// </summary>
	        public string timeUnit;
	        /// <summary>
	        /// Selects both the divisor in timeFactors and the number format in formatTimeStrings;
	        /// valid values are 0 to 4.
	        /// </summary>
	        public int timeIndex;
	        /// <summary>
	        /// Index 0 to 2 into currentFactors, which multiplies every current column.
	        /// </summary>
	        public int currentIndex;
	        /// <summary>
	        /// Index 0 to 2 into voltFactors, which multiplies every voltage column.
	        /// </summary>
	        public int voltIndex;
	        /// <summary>
	        /// Index 0 to 2 into powerFactors, which multiplies every power column.
	        /// </summary>
	        public int powerIndex;
	        /// <summary>
	        /// Unit labels for the column headers, indexed by position in fieldArray (Avg Current,
	        /// Avg Power, Avg Voltage, then the Min and Max groups), so it needs at least nine
	        /// entries in that order.
	        /// </summary>
	        public string[] fieldUnits;
        }
        
        /// <summary>
        /// Convenience overload that forwards with a null debug column name, so no extra header
        /// column is written.
        /// </summary>
        public static void WriteCSVFile(GlobalSetting g_setting, Device g_device, WriteCSVFileParams Params)
        {
            string debugColumnName=null;
            int[] debugArray=null;
            FileExport.WriteCSVFile(   g_setting,   g_device,   Params,   debugColumnName,            debugArray);
        }
        
        /// <summary>
        /// Writes each element of debugArray on its own line, using the element's string form
        /// followed by a bare "\n".
        /// </summary>
        static public void DebugCSVOut(string filename, ArrayList debugArray)
        {
            // Created outside the try block, so a failure to open the file propagates to the
            // caller instead of reaching the catch below.
            StreamWriter writer=new StreamWriter(filename);
            try
            {
                for (int i=0; i<debugArray.Count; i++)
                    writer.Write(debugArray[i] + "\n");
            }
            catch
            {
                // Any exception while writing is reduced to this console message; the elements
                // written before the failure stay in the file.
                System.Console.WriteLine("Can't write Debug output. Do you lack permissions to write that file?");
            }
            finally
            {
                // Runs on both success and failure, so the file handle is released and buffered
                // lines are flushed.
                writer.Close();
            }
        }
        
        /// <summary>
        /// Builds the lookup tables, writes one header line, and reads the calibration values from
        /// the source header. It then loops over aggregated points until the stream or the end time
        /// runs out. Each data row starts with a formatted time, followed by one value per visible
        /// channel and field pair in chanArray × fieldArray order.
        /// </summary>
        static public void WriteCSVFile(GlobalSetting g_setting, Device g_device, WriteCSVFileParams Params, string debugColumnName, int[] debugArray)
        {
            // The 29 keys in the exact order of the vals arrays built from CalibratedObs further
            // down: min, avg and max for power, current and voltage on Main, USB and Aux, then the
            // two markers. A key's position here is the index of its value in vals.
            ushort[] fieldMap = new ushort [] {
                (ushort)(g_setting.chanMain | g_setting.fieldMinPwr), 
                (ushort)(g_setting.chanMain | g_setting.fieldAvgPwr), 
                (ushort)(g_setting.chanMain | g_setting.fieldMaxPwr), 
                (ushort)(g_setting.chanMain | g_setting.fieldMinCurr), 
                (ushort)(g_setting.chanMain | g_setting.fieldAvgCurr), 
                (ushort)(g_setting.chanMain | g_setting.fieldMaxCurr), 
                (ushort)(g_setting.chanMain | g_setting.fieldMinVolt), 
                (ushort)(g_setting.chanMain | g_setting.fieldAvgVolt), 
                (ushort)(g_setting.chanMain | g_setting.fieldMaxVolt), 
                (ushort)(g_setting.chanUSB | g_setting.fieldMinPwr), 
                (ushort)(g_setting.chanUSB | g_setting.fieldAvgPwr), 
                (ushort)(g_setting.chanUSB | g_setting.fieldMaxPwr), 
                (ushort)(g_setting.chanUSB | g_setting.fieldMinCurr), 
                (ushort)(g_setting.chanUSB | g_setting.fieldAvgCurr), 
                (ushort)(g_setting.chanUSB | g_setting.fieldMaxCurr), 
                (ushort)(g_setting.chanUSB | g_setting.fieldMinVolt), 
                (ushort)(g_setting.chanUSB | g_setting.fieldAvgVolt), 
                (ushort)(g_setting.chanUSB | g_setting.fieldMaxVolt), 
                (ushort)(g_setting.chanAux | g_setting.fieldMinPwr), 
                (ushort)(g_setting.chanAux | g_setting.fieldAvgPwr), 
                (ushort)(g_setting.chanAux | g_setting.fieldMaxPwr), 
                (ushort)(g_setting.chanAux | g_setting.fieldMinCurr), 
                (ushort)(g_setting.chanAux | g_setting.fieldAvgCurr), 
                (ushort)(g_setting.chanAux | g_setting.fieldMaxCurr), 
                (ushort)(g_setting.chanAux | g_setting.fieldMinVolt), 
                (ushort)(g_setting.chanAux | g_setting.fieldAvgVolt), 
                (ushort)(g_setting.chanAux | g_setting.fieldMaxVolt), 
                (ushort)(g_setting.chanMarker | g_setting.fieldMarker0), 
                (ushort)(g_setting.chanMarker | g_setting.fieldMarker1)
            };

            // Maps each key to its position in fieldMap. If two keys collide, the later position
            // replaces the earlier one, so the channel and field bit values must combine into
            // distinct keys.
            Hashtable fieldMapIndex = new Hashtable();
            for (int i = 0; i < fieldMap.GetLength(0); i++)
                fieldMapIndex[fieldMap[i]] = i;

            // Outer column order; chanNames and the first index of totalPlugVals follow the same
            // positions.
            ushort[] chanArray = new ushort[] { g_setting.chanMain, 
                                                g_setting.chanUSB, 
                                                g_setting.chanAux };
            string[] chanNames = new string[] { "Main", "USB", "Aux" };

            // Inner column order, grouped as averages (indexes 0 to 2), minimums (3 to 5) and
            // maximums (6 to 8). The totals code tests fieldIndex ranges against exactly this
            // grouping, so reordering it changes which columns are summed and which are tracked as
            // extremes.
            ushort[] fieldArray = new ushort[] { g_setting.fieldAvgCurr, 
                                                 g_setting.fieldAvgPwr, 
                                                 g_setting.fieldAvgVolt, 
                                                 g_setting.fieldMinCurr, 
                                                 g_setting.fieldMinPwr, 
                                                 g_setting.fieldMinVolt, 
                                                 g_setting.fieldMaxCurr, 
                                                 g_setting.fieldMaxPwr, 
                                                 g_setting.fieldMaxVolt };
            // Header names paired by position with fieldArray.
            string[] fieldNames = new string[] { "Avg Current", "Avg Power", "Avg Voltage", 
                                                 "Min Current", "Min Power", "Min Voltage", 
                                                 "Max Current", "Max Power", "Max Voltage" };


            // Time formats paired by index with timeFactors: larger units get more decimals,
            // smaller units fewer.
            string[] formatTimeStrings = new string[] { "f4", "f2", "f0", "f6", "f8" };
            // One format per quantity, picked by fieldIndex % 3: current columns pair with "f6",
            // power with "f3" and voltage with "f0".
            string[] formatValueStrings = new string[] { "f6", "f3", "f0" };

            // Multipliers selected by currentIndex and powerIndex; for example, index 0 turns a
            // stored 250 into 0.25 and index 2 turns it into 250000.
            double[] currentFactors = new double[] { 1e-3, 1, 1e3 };
            double[] powerFactors = new double[] { 1e-3, 1, 1e3 };
            // Voltage multipliers selected by voltIndex; index 1 turns 3.3 into 3300.
            double[] voltFactors = new double[] { 1, 1e3, 1e6 };

            // One row per channel and one column per fieldArray position. The average columns
            // start at 0 for summing, the minimum columns at double.MaxValue, and the maximum
            // columns at double.MinValue, which is the most negative double, so the first value
            // always replaces them.
            double[,] totalPlugVals = new double[,] { { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue }, { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue }, { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue } };

            // The hardware rate is used as a plain divisor when times are computed below, so it is
            // expected to be nonzero.
            int hwSampleRate = g_setting.hwSampleRate;
            int swSampleRate = (int)g_setting.swSampleRate;
            // Number of raw records folded into one output point. For example, 5000 and 500 give
            // 10. A software rate of 0, or one above the hardware rate (integer division gives 0),
            // falls back to 1.
            int hwToSwSampleRatio = Math.Max(1, swSampleRate > 0 ? hwSampleRate / swSampleRate : 1);

            // Opened before the try, so a failure to create the output file propagates to the
            // caller.
            StreamWriter writer = new StreamWriter(Params.fileName);

            try
            {

                // The first header cell names only the unit; the values under it are computed from
                // timeIndex.
                writer.Write("Time (" + Params.timeUnit + ")");

                ushort chanMarker = (ushort)(g_setting.chanMarker | g_setting.fieldMarker0);

                // ----- write the column-name strings

                for (ushort chanIndex = 0; chanIndex < chanArray.GetLength(0); chanIndex++)
                {
                    // Header cells follow the same nested loop and visibility test as the data
                    // rows, so each header cell sits above the values it describes.
                    for (ushort fieldIndex = 0; fieldIndex < fieldArray.GetLength(0); fieldIndex++)
                    {
                        ushort key = (ushort)(chanArray[chanIndex] | fieldArray[fieldIndex]);
                        // Hidden keys produce neither a header cell nor data cells, so the column
                        // count matches on every row.
                        if (Params.visible[key])
                        {
                            writer.Write("," + chanNames[chanIndex] + " " + fieldNames[fieldIndex] +
                                               " (" + Params.fieldUnits[fieldIndex].ToString() + ")");
                        }
                    }
                }
                // An optional extra header cell, placed after all visible value columns.
                if (debugColumnName!=null)
                {    writer.Write(","+debugColumnName); 
                }
                ushort plugKey = (ushort)(g_setting.chanMarker | g_setting.fieldMarker0);
                // Ends the header; every later line is a data row.
                writer.WriteLine();

                // ----- write row data, and also update the total/min/max stuff

                double timeFactor = timeFactors[Params.timeIndex];

                // read in the voltage calibration
                g_setting.dataFile.ptReader.BaseStream.Position = 152;
                // Read right after the seek to header offset 152, so calMain is the first of three
                // consecutive ushort values there.
                ushort calMain = g_setting.dataFile.ptReader.ReadUInt16();
                // Scales the raw word: 32000 gives 62.5 × 32000 / 1000000 = 2.0. This is the
                // fallback Main voltage used when no per-record voltage word is captured.
                float initMainVoltage = (62.5f * calMain) / 1000000.0f;

                // Revision 2 and later doubles the value, turning 2.0 into 4.0.
                if (!(g_device._statusPacket.hardwareRevision < 2))
                    initMainVoltage *= 2;

                // Second ushort after offset 152; it is scaled and doubled the same way as
                // calMain.
                ushort calUsb = g_setting.dataFile.ptReader.ReadUInt16();
                float initUsbVoltage = (62.5f * calUsb) / 1000000.0f;
                if (!(g_device._statusPacket.hardwareRevision < 2))
                    initUsbVoltage *= 2;

                // Third ushort, read only to advance past it; its value is not used.
                g_setting.dataFile.ptReader.ReadUInt16();

                // Aux comes from the device status packet rather than the file header, and is
                // doubled only from hardware revision 3 on.
                float initAuxVoltage = (62.5f * g_device._statusPacket.auxVoltage) / 1000000.0f;
                if (!(g_device._statusPacket.hardwareRevision < 3))
                    initAuxVoltage *= 2;

                // Byte offsets into the source file; filePos is advanced by the point readers
                // through ref.
                long filePos = 0;
                long lastPos = 0;
                long endPos = 0;
                // Any file name not ending in "pt4" is read with the PT5 record layout.
                if (g_setting.dataFile.FileName.EndsWith("pt4"))
                {
                    // The first record of the range is at the sample section offset plus
                    // sampleStart records of fixed size. For example, sampleStart 100 with a
                    // record size of s starts 100·s bytes past Pt4SampleOffset.
                    filePos = DataFileOperator.Pt4SampleOffset() + (long)Params.sampleStart * DataFileOperator.Pt4SampleSize();
                    lastPos = filePos;
                    endPos = DataFileOperator.Pt4SampleOffset() + (long)Params.sampleEnd * DataFileOperator.Pt4SampleSize();
                }
                else
                {
                    filePos = DataFileOperator.Pt5SampleOffset() + (long)Params.sampleStart * DataFileOperator.Pt5SampleSize();
                    lastPos = filePos;
                    endPos = DataFileOperator.Pt5SampleOffset() + (long)Params.sampleEnd * DataFileOperator.Pt5SampleSize();
                }
                // Counts the points that held data; it alone drives the time printed on each row.
                int internalCount = 0;
                // Start time in the selected unit. For example, sampleStart 5000 at 5000 with
                // timeFactor 1e-3 gives 1 / 1e-3 = 1000.
                double totalTime = (double)Params.sampleStart / hwSampleRate / timeFactor;
                double beginTime = totalTime;
                // The loop stops as soon as a computed row time is no longer below this.
                double endTime = (double)Params.sampleEnd / hwSampleRate / timeFactor;
                double lastTime = totalTime;
                // A single observation object that is reset and refilled in place by each
                // GetPt4Point or GetPt5Point call.
                CalibratedObs obs = new CalibratedObs();
                // Holds the previous emitted point's unmerged values. The merge below reads it
                // only when isFirst is false, which happens after the first assignment at the
                // bottom of the loop.
                float[] lastVals = new float[] { obs.minMainPower, obs.avgMainPower, obs.maxMainPower, obs.minMainCurrent, obs.avgMainCurrent, obs.maxMainCurrent, obs.minMainVoltage, obs.avgMainVoltage, obs.maxMainVoltage, obs.minUsbPower, obs.avgUsbPower, obs.maxUsbPower, obs.minUsbCurrent, obs.avgUsbCurrent, obs.maxUsbCurrent, obs.minUsbVoltage, obs.avgUsbVoltage, obs.maxUsbVoltage, obs.minAuxPower, obs.avgAuxPower, obs.maxAuxPower, obs.minAuxCurrent, obs.avgAuxCurrent, obs.maxAuxCurrent, obs.minAuxVoltage, obs.avgAuxVoltage, obs.maxAuxVoltage, obs.orMarker0 ? 1 : 0, obs.orMarker1 ? 1 : 0 };
                // Stays true until the first point with usable data has been processed, so that
                // point is never merged with lastVals.
                bool isFirst = true;
                // Counts every aggregation attempt, including points with no data, and drives the
                // granularity test.
                long sampleIndex = 0;
                string filePath = g_setting.dataFile.FileName;
                // Runs until the reader passes the end of the file or the last computed time
                // reaches endTime. The time condition changes only when a point actually holds
                // samples.
                while (filePos < g_setting.dataFile.ptReader.BaseStream.Length && lastTime < endTime)
                {
                    // Each call consumes hwToSwSampleRatio records, or fewer at the end of the
                    // file, and moves filePos forward.
                    if (filePath.EndsWith("pt4"))
                        GetPt4Point(ref filePos, hwToSwSampleRatio, ref obs, initMainVoltage, initUsbVoltage, initAuxVoltage, g_device, g_setting);
                    else
                        GetPt5Point(ref filePos, hwToSwSampleRatio, ref obs, initMainVoltage, initUsbVoltage, initAuxVoltage, g_device, g_setting);
                    // Counts from 1 so that the test below always writes the first point.
                    sampleIndex++;
                    bool skipLine = false;
                    // With granularity 3, sampleIndex 1, 4, 7 give (sampleIndex−1) % 3 == 0 and
                    // are written; 2, 3, 5, 6 are only folded into the totals.
                    if (sampleIndex != 1 && (sampleIndex-1) % Params.granularity != 0) skipLine=true;
            
                    // A point with no samples writes nothing and does not advance time.
                    if (obs.sampleCount != 0)
                    {
                        // The time of the point's first raw record. For example, beginTime 0,
                        // internalCount 3, ratio 10, rate 5000 and factor 1 give 30 / 5000 =
                        // 0.006.
                        lastTime = beginTime + (double)(internalCount * hwToSwSampleRatio)/hwSampleRate/timeFactor;
                        // Incremented before the check below, so a discarded point still takes up
                        // its time slot.
                        internalCount++;
                        // Points whose average main current has a magnitude above 1e20 are
                        // dropped. The continue also skips the lastVals update and the totals
                        // reset, so the next point merges with the last kept point.
                        if (Math.Abs(obs.avgMainCurrent) > 1.0e20) 
                        {
                            continue;                            
                        }
                        else
                        {
                            // Same field order as fieldMap, so vals[fieldMapIndex[key]] is the
                            // value for that key.
                            float[] vals = new float[] { obs.minMainPower, obs.avgMainPower, obs.maxMainPower, obs.minMainCurrent, obs.avgMainCurrent, obs.maxMainCurrent, obs.minMainVoltage, obs.avgMainVoltage, obs.maxMainVoltage, obs.minUsbPower, obs.avgUsbPower, obs.maxUsbPower, obs.minUsbCurrent, obs.avgUsbCurrent, obs.maxUsbCurrent, obs.minUsbVoltage, obs.avgUsbVoltage, obs.maxUsbVoltage, obs.minAuxPower, obs.avgAuxPower, obs.maxAuxPower, obs.minAuxCurrent, obs.avgAuxCurrent, obs.maxAuxCurrent, obs.minAuxVoltage, obs.avgAuxVoltage, obs.maxAuxVoltage, obs.orMarker0 ? 1 : 0, obs.orMarker1 ? 1 : 0 };
                            // Keeps the unmerged values for the next point; the merge below
                            // changes vals in place.
                            float[] readVals = (float[])vals.Clone();

                            // The time is written only for rows that are emitted; skipped points
                            // still feed the totals.
                            if (!skipLine) 
                              writer.Write(lastTime.ToString(formatTimeStrings[Params.timeIndex], CultureInfo.InvariantCulture));

                            for (ushort chanIndex = 0; chanIndex < chanArray.GetLength(0); chanIndex++)
                            {
                                for (ushort fieldIndex = 0; fieldIndex < fieldArray.GetLength(0); fieldIndex++)
                                {
                                    // Same key construction as the header loop, so values line up
                                    // under their column names.
                                    ushort key = (ushort)(chanArray[chanIndex] | fieldArray[fieldIndex]);
                                    if (Params.visible[key])
                                    {
                                        // From the second point on, each max and min field is
                                        // widened against the previous point's raw values. Because
                                        // lastVals is the copy taken before merging, the widening
                                        // reaches back one point only, not over all earlier ones.
                                        if (!isFirst)
                                        {
                                            // For example, a max of 12 this point against 15 last
                                            // point becomes 15.
                                            if ((fieldArray[fieldIndex] & g_setting.fieldMaxMask) != 0)    
                                            {
                                                vals[(int)fieldMapIndex[key]] = Math.Max(vals[(int)fieldMapIndex[key]], lastVals[(int)fieldMapIndex[key]]);  // Math.Max(this, that)
                                            }

                                            // For example, a min of 3 this point against 2 last
                                            // point becomes 2.
                                            if ((fieldArray[fieldIndex] & g_setting.fieldMinMask) != 0)  
                                            {
                                                vals[(int)fieldMapIndex[key]] = Math.Min(vals[(int)fieldMapIndex[key]], lastVals[(int)fieldMapIndex[key]]);  // Math.Min(this, that)
                                            }
                                        }
                                        
                                        // scale value to the selected unit
                                        double factor = (fieldArray[fieldIndex] & g_setting.fieldCurrMask) != 0 ? currentFactors[Params.currentIndex] :
                                         (fieldArray[fieldIndex] & g_setting.fieldPwrMask) != 0 ? powerFactors[Params.powerIndex] :
                                         (fieldArray[fieldIndex] & g_setting.fieldVoltMask) != 0 ? voltFactors[Params.voltIndex] : 1;
                                        // The merged value for this key, converted to the chosen
                                        // unit.
                                        double val = factor * vals[(int)fieldMapIndex[key]];

                                        // tally up for totals
                                        if (fieldIndex < 3) totalPlugVals[chanIndex, fieldIndex] += val;
                                        else if (fieldIndex < 6) { if (val < totalPlugVals[chanIndex, fieldIndex]) totalPlugVals[chanIndex, fieldIndex] = val; }
                                        else { if (val > totalPlugVals[chanIndex, fieldIndex]) totalPlugVals[chanIndex, fieldIndex] = val; }

                                        // write out field row
                                        if (!skipLine)
                                        {
                                            // Average columns print the current point's scaled
                                            // value. Min and max columns print the extreme
                                            // gathered in totalPlugVals since the last emitted
                                            // row.
                                            if (fieldIndex < 3) { }
                                            else { val = totalPlugVals[chanIndex, fieldIndex]; }

                                            // Rounds to four decimal places before the value is
                                            // turned into text with the invariant culture, so the
                                            // decimal separator is always a period.
                                            val = Math.Round(val, 4);
                                            string format = formatValueStrings[fieldIndex % 3];
                                            writer.Write("," + val.ToString(CultureInfo.InvariantCulture), format, CultureInfo.InvariantCulture);
                                        }
                                    }
                                }
                            }
                            
                            chanMarker = (ushort)(g_setting.chanMarker | g_setting.fieldMarker0);
                         
                            // Ends the row only for emitted points, matching the time cell written
                            // above.
                            if (!skipLine) writer.WriteLine();

                            // Stores the unmerged copy, so the next point compares against raw
                            // values, not already widened ones.
                            lastVals = readVals;
                            isFirst = false;
                        }
                    }
            
                    // Clears the extremes after each emitted row, so the min and max of the next
                    // written row cover only the points since this one.
                    if (!skipLine) totalPlugVals = new double[,] { { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue }, { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue }, { 0, 0, 0, double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue } };
                }
            }

            catch (Exception)
            {
            }

            // Reached after normal completion and after any exception caught above, which ends the
            // export early; rows already written stay in the file.
            writer.Close();
        }

        /// <summary>
        /// Aggregates up to pointsPerSample PT5 records that start at filePos into obs. Each record
        /// holds a 4-byte current for every captured channel (Main, USB, Aux in that order), then a
        /// 2-byte voltage word if markers or voltage are captured. It returns min, average and max
        /// values per channel, with power computed from them.
        /// </summary>
        private static void GetPt5Point(ref long filePos, int pointsPerSample, ref CalibratedObs obs, float initMainVoltage, float initUsbVoltage, float initAuxVoltage, Device g_device, GlobalSetting g_setting)
        {
            // Resets obs first, so the result never carries values from the previous call.
            ZeroCalObs(ref obs);
            // A nonpositive count leaves obs just reset.
            if (pointsPerSample <= 0) return;
            
            bool missingSample = false;
            // Used to jump to the next record boundary when a missing value cuts a record short.
            ushort sampleSize = DataFileOperator.Pt5SampleSize();

            try
            {
                // Seeks only when needed; within a run of calls the reader is usually already at
                // filePos.
                if (g_setting.dataFile.ptReader.BaseStream.Position != filePos)
                    g_setting.dataFile.ptReader.BaseStream.Position = filePos;

                // Bit 3 of the LED status chooses which channel the per-record voltage word
                // belongs to; voltChannel is set only to Aux or Main here.
                Channel voltChannel = (((g_device._statusPacket.leds & 8) != 0)) ?
                    Channel.Aux : Channel.Main;
                // Set to false only after a record is fully processed; a record dropped as missing
                // leaves it true, so the next good record re-seeds the min, avg and max values.
                bool first = true;

                long nextPos;

                for (int pt = 0; pt<pointsPerSample; pt++)
                {
                    // Computed before any field is read, so a record can be skipped from any
                    // field.
                    nextPos = filePos + sampleSize;
                    if ((g_setting.captureDataMask & g_setting.chanMain) != 0)
                    {
                        // Reads 4 bytes, and filePos is advanced by hand to stay equal to the
                        // stream position.
                        int mainCurr = g_setting.dataFile.ptReader.ReadInt32();
                        filePos = filePos + 4;
                        // A missing-value marker drops the rest of this record; it counts as
                        // missing, is not added to sampleCount, and the reader jumps to the next
                        // boundary.
                        if (mainCurr == SampleEngine.missingRawCurrent)
                        {
                            missingSample = true;
                            filePos = nextPos;
                            g_setting.dataFile.ptReader.BaseStream.Position = nextPos;
                            continue;
                        }

                        bool overFlow = (mainCurr & 0x01) != 0;

                        // Divides the raw integer by 1000; 12345 becomes 12.345.
                        float mainCurrent = mainCurr / 1000.0f;

                        if (first)
                        {
                            obs.minMainCurrent = obs.avgMainCurrent = obs.maxMainCurrent = mainCurrent;
                        }
                        else
                        {
                            obs.minMainCurrent = Math.Min(obs.minMainCurrent, mainCurrent);
                            // Holds a running sum; it becomes an average only after the loop,
                            // through the division by sampleCount.
                            obs.avgMainCurrent += mainCurrent;
                            obs.maxMainCurrent = Math.Max(obs.maxMainCurrent, mainCurrent);
                        }
                    }

                    // Present in the record only when USB capture is enabled; otherwise no bytes
                    // are read for it.
                    if ((g_setting.captureDataMask & g_setting.chanUSB) != 0)
                    {
                        int usbCurr = g_setting.dataFile.ptReader.ReadInt32();
                        filePos = filePos + 4;
                        if (usbCurr == SampleEngine.missingRawCurrent)
                        {
                            missingSample = true;
                            filePos = nextPos;
                            g_setting.dataFile.ptReader.BaseStream.Position = nextPos;
                            continue;
                        }

                        bool overFlow = (usbCurr & 0x01) != 0;

                        float usbCurrent = usbCurr / 1000.0f;

                        if (first)
                        {
                            obs.minUsbCurrent = obs.avgUsbCurrent = obs.maxUsbCurrent = usbCurrent;
                        }
                        else
                        {
                            obs.minUsbCurrent = Math.Min(obs.minUsbCurrent, usbCurrent);
                            obs.avgUsbCurrent += usbCurrent;
                            obs.maxUsbCurrent = Math.Max(obs.maxUsbCurrent, usbCurrent);
                        }
                    }

                    // Present in the record only when Aux capture is enabled; otherwise no bytes
                    // are read for it.
                    if ((g_setting.captureDataMask & g_setting.chanAux) != 0)
                    {
                        int auxCurr = g_setting.dataFile.ptReader.ReadInt32();
                        filePos = filePos + 4;
                        if (auxCurr == SampleEngine.missingRawCurrent)
                        {
                            missingSample = true;
                            filePos = nextPos;
                            g_setting.dataFile.ptReader.BaseStream.Position = nextPos;
                            continue;
                        }

                        bool overFlow = (auxCurr & 0x01) != 0;

                        float auxCurrent = auxCurr / 1000.0f;

                        if (first)
                        {
                            obs.minAuxCurrent = obs.avgAuxCurrent = obs.maxAuxCurrent = auxCurrent;
                        }
                        else
                        {
                            obs.minAuxCurrent = Math.Min(obs.minAuxCurrent, auxCurrent);
                            obs.avgAuxCurrent += auxCurrent;
                            obs.maxAuxCurrent = Math.Max(obs.maxAuxCurrent, auxCurrent);
                        }
                    }

                    // Defaults from the header calibration; only the channel chosen by voltChannel
                    // is replaced from the record.
                    float mainVoltage = initMainVoltage;
                    float usbVoltage = initUsbVoltage;
                    float auxVoltage = initAuxVoltage;
                    // The voltage word is read if either the marker channel or a voltage field bit
                    // is set in the capture mask.
                    if ((g_setting.captureDataMask & g_setting.chanMarker) != 0 ||
                        (g_setting.captureDataMask & g_setting.fieldVoltMask) != 0)
                    {
                        // Read after the currents; its two low bits carry the two marker flags.
                        ushort calVoltage = g_setting.dataFile.ptReader.ReadUInt16();
                        filePos = filePos + 2;
                        if (calVoltage == SampleEngine.missingRawVoltage)
                        {
                            missingSample = true;
                            filePos = nextPos;
                            g_setting.dataFile.ptReader.BaseStream.Position = nextPos;
                            continue;
                        }

                        // Bit 0 is marker 0 and bit 1 is marker 1.
                        bool ovMarker0 = (calVoltage & 0x01) != 0;
                        bool ovMarker1 = (calVoltage & 0x02) != 0;

                        // Clears the marker bits so that they do not add to the voltage.
                        calVoltage &= 0xFFFC;

                        // The or flags record whether a marker was set in any record of the point,
                        // and the and flags whether it was set in all of them.
                        if (first)
                        {
                            obs.andMarker0 = obs.orMarker0 = ovMarker0;
                            obs.andMarker1 = obs.orMarker1 = ovMarker1;
                        }
                        else
                        {
                            obs.orMarker0 |= ovMarker0;
                            obs.orMarker1 |= ovMarker1;
                            obs.andMarker0 &= ovMarker0;
                            obs.andMarker1 &= ovMarker1;
                        }

                        // Scales the word the same way as the header values: 16384 gives 1.024.
                        float thisVoltage = (calVoltage * 62.5f) / 1000000.0f;

                        switch (voltChannel)
                        {
                            case Channel.Main:
                                // On revision 2 and later the Main value is multiplied by 8, so
                                // 1.024 becomes 8.192.
                                if (g_device._statusPacket.hardwareRevision >= 2)
                                    thisVoltage *= 8.0f;
                                mainVoltage = thisVoltage;

                                if (g_setting.convertVoltage)
                                {
                                    if (g_setting.voutEnable == true && calVoltage <= 0x7FFF)
                                    {
                                        if (g_setting.vout > 4)
                                        {
                                            // When mainVoltage + 4.095875 is closer to the
                                            // selection's mean Main voltage than mainVoltage is,
                                            // the offset is added. For example, mean 5.0 and
                                            // reading 0.95: |5.0 − 0.95| = 4.05 > |5.0 − 5.045875|
                                            // ≈ 0.046, so the reading becomes 5.045875.
                                            float binOffset = 4.095875f;
                                            // Non-missing samples in the current selection;
                                            // Math.Max(1, …) below avoids dividing by zero when
                                            // the count is 0.
                                            ulong count = g_setting.selectionData.sampleCount -
                                                          g_setting.selectionData.missingCount;

                                            float mainVoltageMean = (float)(g_setting.selectionData.sumMainVoltage /
                                                                            Math.Max(1, count));

                                            if (Math.Abs(mainVoltageMean - mainVoltage) > 
                                                Math.Abs(mainVoltageMean - (mainVoltage + binOffset)))
                                                mainVoltage += binOffset;
                                        }
                                    }
                                }

                                break;
                            // Multiplied by 2 from revision 2 on; only the USB value changes.
                            case Channel.USB:
                                if (g_device._statusPacket.hardwareRevision >= 2)
                                    thisVoltage *= 2.0f;
                                usbVoltage = thisVoltage;
                                break;
                            // Multiplied by 2 from revision 3 on, matching the rule used for the
                            // header Aux value.
                            case Channel.Aux:
                                if (g_device._statusPacket.hardwareRevision >= 3)
                                    thisVoltage *= 2.0f;


                                auxVoltage = thisVoltage;
                                break;
                        }
                    }

                    // Every record that gets this far updates all three voltage channels, using
                    // either the decoded value or the calibration default.
                    if (first)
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
                    // Counts only complete records; this count divides the sums afterwards.
                    obs.sampleCount++;

                    first = false;


                }
            }  catch { }
            
            // One missing record makes the whole point missing, even if the other records were
            // read without trouble.
            if (missingSample)
            {
                MissingCalObs(ref obs);
            }
            else if (Math.Abs(obs.avgMainCurrent) < 1e20 && obs.sampleCount != 0)
            {
                // Turns the sums into averages. For example, voltages 4 and 5 give 9 / 2 = 4.5.
                obs.avgMainVoltage /= obs.sampleCount;
                obs.avgUsbVoltage /= obs.sampleCount;
                obs.avgAuxVoltage /= obs.sampleCount;

                // Currents and power are finished only for captured channels.
                if ((g_setting.captureDataMask & g_setting.chanMain) != 0)
                {
                    obs.avgMainCurrent /= obs.sampleCount;

                    // Power uses the separate current and voltage results: currents 10 and 20 with
                    // voltages 4 and 5 give min 40, avg 15 × 4.5 = 67.5 and max 100.
                    obs.minMainPower = obs.minMainCurrent * obs.minMainVoltage;
                    obs.avgMainPower = obs.avgMainCurrent * obs.avgMainVoltage;
                    obs.maxMainPower = obs.maxMainCurrent * obs.maxMainVoltage;
                }

                if ((g_setting.captureDataMask & g_setting.chanUSB) != 0)
                {
                    obs.avgUsbCurrent /= obs.sampleCount;

                    obs.minUsbPower = obs.minUsbCurrent * obs.minUsbVoltage;
                    obs.avgUsbPower = obs.avgUsbCurrent * obs.avgUsbVoltage;
                    obs.maxUsbPower = obs.maxUsbCurrent * obs.maxUsbVoltage;
                }

                if ((g_setting.captureDataMask & g_setting.chanAux) != 0)
                {
                    obs.avgAuxCurrent /= obs.sampleCount;

                    obs.minAuxPower = obs.minAuxCurrent * obs.minAuxVoltage;
                    obs.avgAuxPower = obs.avgAuxCurrent * obs.avgAuxVoltage;
                    obs.maxAuxPower = obs.maxAuxCurrent * obs.maxAuxVoltage;
                }
            }
        }

        /// <summary>
        /// PT4 counterpart of GetPt5Point with the same flow and result. Currents are 2-byte values
        /// that carry a range flag in bit 0, and the Main voltage is multiplied by 2 instead of 8
        /// on revision 2 and later.
        /// </summary>
        private static void GetPt4Point(ref long filePos, int pointsPerSample, ref CalibratedObs obs, float initMainVoltage, float initUsbVoltage, float initAuxVoltage, Device g_device, GlobalSetting g_setting)
        {
            ZeroCalObs(ref obs);
            if (pointsPerSample <= 0) return;

            bool missingSample = false;
            // Uses the PT4 record size for the skip to the next boundary.
            ushort sampleSize = DataFileOperator.Pt4SampleSize();

            try
            {
                if (g_setting.dataFile.ptReader.BaseStream.Position != filePos)
                    g_setting.dataFile.ptReader.BaseStream.Position = filePos;

                // Same LED bit test as the PT5 path; voltChannel is only Aux or Main.
                var voltChannel = ((g_device._statusPacket.leds & 8) != 0) ? 
                    Channel.Aux : Channel.Main;
                bool first = true;

                long nextPos;

                for (int pt = 0; pt<pointsPerSample; pt++)
                {
                    nextPos = filePos + sampleSize;
                    if ((g_setting.captureDataMask & g_setting.chanMain) != 0)
                    {
                        // Reads 2 bytes, so filePos is advanced by 2 instead of 4.
                        short mainCurr = g_setting.dataFile.ptReader.ReadInt16();
                        filePos = filePos + 2;
                        // PT4 uses its own missing-current marker value.
                        if (mainCurr == SampleEngine.PT4missingRawCurrent)
                        {
                            missingSample = true;
                            filePos = nextPos;
                            g_setting.dataFile.ptReader.BaseStream.Position = nextPos;
                            continue;
                        }

                        // Bit 0 is taken as a range flag and then cleared. For example, raw 101
                        // has the bit set, clears to 100, becomes 0.1, and is multiplied by 250 to
                        // give 25.0.
                        bool overFlow = (mainCurr & 0x01) != 0;
                        mainCurr = (short)(mainCurr & 0xFFFE);

                        float mainCurrent = mainCurr / 1000.0f;
                        if (overFlow) mainCurrent *= 250.0f;

                        if (first)
                        {
                            obs.minMainCurrent = obs.avgMainCurrent = obs.maxMainCurrent = mainCurrent;
                        }
                        else
                        {
                            obs.minMainCurrent = Math.Min(obs.minMainCurrent, mainCurrent);
                            obs.avgMainCurrent += mainCurrent;
                            obs.maxMainCurrent = Math.Max(obs.maxMainCurrent, mainCurrent);
                        }
                    }

                    if ((g_setting.captureDataMask & g_setting.chanUSB) != 0)
                    {
                        // Same decode as Main: the flag bit is cleared, the value is divided by
                        // 1000, and it is multiplied by 250 when the flag was set.
                        short usbCurr = g_setting.dataFile.ptReader.ReadInt16();
                        filePos = filePos + 2;
                        if (usbCurr == SampleEngine.PT4missingRawCurrent)
                        {
                            missingSample = true;
                            filePos = nextPos;
                            g_setting.dataFile.ptReader.BaseStream.Position = nextPos;
                            continue;
                        }

                        bool overFlow = (usbCurr & 0x01) != 0;
                        usbCurr = (short)(usbCurr & 0xFFFE);

                        float usbCurrent = usbCurr / 1000.0f;
                        if (overFlow) usbCurrent *= 250.0f;

                        if (first)
                        {
                            obs.minUsbCurrent = obs.avgUsbCurrent = obs.maxUsbCurrent = usbCurrent;
                        }
                        else
                        {
                            obs.minUsbCurrent = Math.Min(obs.minUsbCurrent, usbCurrent);
                            obs.avgUsbCurrent += usbCurrent;
                            obs.maxUsbCurrent = Math.Max(obs.maxUsbCurrent, usbCurrent);
                        }
                    }

                    if ((g_setting.captureDataMask & g_setting.chanAux) != 0)
                    {
                        // Same decode as Main: the flag bit is cleared, the value is divided by
                        // 1000, and it is multiplied by 250 when the flag was set.
                        short auxCurr = g_setting.dataFile.ptReader.ReadInt16();
                        filePos = filePos + 2;
                        if (auxCurr == SampleEngine.PT4missingRawCurrent)
                        {
                            missingSample = true;
                            filePos = nextPos;
                            g_setting.dataFile.ptReader.BaseStream.Position = nextPos;
                            continue;
                        }

                        bool overFlow = (auxCurr & 0x01) != 0;
                        auxCurr = (short)(auxCurr & 0xFFFE);

                        float auxCurrent = auxCurr / 1000.0f;
                        if (overFlow) auxCurrent *= 250.0f;

                        if (first)
                        {
                            obs.minAuxCurrent = obs.avgAuxCurrent = obs.maxAuxCurrent = auxCurrent;
                        }
                        else
                        {
                            obs.minAuxCurrent = Math.Min(obs.minAuxCurrent, auxCurrent);
                            obs.avgAuxCurrent += auxCurrent;
                            obs.maxAuxCurrent = Math.Max(obs.maxAuxCurrent, auxCurrent);
                        }
                    }

                    float mainVoltage = initMainVoltage;
                    float usbVoltage = initUsbVoltage;
                    float auxVoltage = initAuxVoltage;
                    if ((g_setting.captureDataMask & g_setting.chanMarker) != 0 ||
                        (g_setting.captureDataMask & g_setting.fieldVoltMask) != 0)
                    {
                        // The voltage word and marker bits have the same layout as in PT5 and use
                        // the same missing-voltage marker.
                        ushort calVoltage = g_setting.dataFile.ptReader.ReadUInt16();
                        filePos = filePos + 2;
                        if (calVoltage == SampleEngine.missingRawVoltage)
                        {
                            missingSample = true;
                            filePos = nextPos;
                            g_setting.dataFile.ptReader.BaseStream.Position = nextPos;
                            continue;
                        }

                        bool ovMarker0 = (calVoltage & 0x01) != 0;
                        bool ovMarker1 = (calVoltage & 0x02) != 0;

                        calVoltage &= 0xFFFC;

                        if (first)
                        {
                            obs.andMarker0 = obs.orMarker0 = ovMarker0;
                            obs.andMarker1 = obs.orMarker1 = ovMarker1;
                        }
                        else
                        {
                            obs.orMarker0 |= ovMarker0;
                            obs.orMarker1 |= ovMarker1;
                            obs.andMarker0 &= ovMarker0;
                            obs.andMarker1 &= ovMarker1;
                        }

                        float thisVoltage = (calVoltage * 62.5f) / 1000000.0f;

                        switch (voltChannel)
                        {
                            case Channel.Main:
                                // PT4 doubles the Main value on revision 2 and later, where PT5
                                // multiplies by 8.
                                if (g_device._statusPacket.hardwareRevision >= 2)
                                    thisVoltage *= 2.0f;

                                mainVoltage = thisVoltage;

                                // Same nearest-to-mean offset rule as the PT5 path, using the same
                                // selection statistics.
                                if (g_setting.convertVoltage)
                                {
                                    if (g_setting.voutEnable == true && calVoltage <= 0x7FFF)
                                    {
                                        if (g_setting.vout > 4)
                                        {
                                            float binOffset = 4.095875f;
                                            ulong count = g_setting.selectionData.sampleCount -
                                                          g_setting.selectionData.missingCount;

                                            float mainVoltageMean = (float)(g_setting.selectionData.sumMainVoltage/  
                                                                Math.Max(1, count));

                                            if (Math.Abs(mainVoltageMean - mainVoltage) > 
                                                Math.Abs(mainVoltageMean - (mainVoltage + binOffset)))
                                                mainVoltage += binOffset;
                                        }
                                    }
                                }

                                break;
                            case Channel.USB:
                                if (g_device._statusPacket.hardwareRevision >= 2)
                                    thisVoltage *= 2.0f;

                                usbVoltage = thisVoltage;
                                break;
                            case Channel.Aux:
                                if (g_device._statusPacket.hardwareRevision >= 3)
                                    thisVoltage *= 2.0f;

                                auxVoltage = thisVoltage;
                                break;
                        }
                    }

                    if (first)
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
                    obs.sampleCount++;

                    first = false;
                }
            }  catch { }
            
            // As in PT5, one missing record marks the whole point missing.
            if (missingSample)
            {
                MissingCalObs(ref obs);
            }
            else if (Math.Abs(obs.avgMainCurrent) < 1e20 && obs.sampleCount != 0)
            {
                // Turns the sums into averages over the complete records only.
                obs.avgMainVoltage /= obs.sampleCount;
                obs.avgUsbVoltage /= obs.sampleCount;
                obs.avgAuxVoltage /= obs.sampleCount;

                if ((g_setting.captureDataMask & g_setting.chanMain) != 0)
                {
                    obs.avgMainCurrent /= obs.sampleCount;

                    // Power is the product of the separate current and voltage results, not an
                    // average of per-record products.
                    obs.minMainPower = obs.minMainCurrent * obs.minMainVoltage;
                    obs.avgMainPower = obs.avgMainCurrent * obs.avgMainVoltage;
                    obs.maxMainPower = obs.maxMainCurrent * obs.maxMainVoltage;
                }

                if ((g_setting.captureDataMask & g_setting.chanUSB) != 0)
                {
                    obs.avgUsbCurrent /= obs.sampleCount;

                    obs.minUsbPower = obs.minUsbCurrent * obs.minUsbVoltage;
                    obs.avgUsbPower = obs.avgUsbCurrent * obs.avgUsbVoltage;
                    obs.maxUsbPower = obs.maxUsbCurrent * obs.maxUsbVoltage;
                }

                if ((g_setting.captureDataMask & g_setting.chanAux) != 0)
                {
                    obs.avgAuxCurrent /= obs.sampleCount;

                    obs.minAuxPower = obs.minAuxCurrent * obs.minAuxVoltage;
                    obs.avgAuxPower = obs.avgAuxCurrent * obs.avgAuxVoltage;
                    obs.maxAuxPower = obs.maxAuxCurrent * obs.maxAuxVoltage;
                }
            }
        }
        
        /// <summary>
        /// Wrapper that resets obs before a point is gathered.
        /// </summary>
        private static void ZeroCalObs(ref CalibratedObs obs)
        {
            obs.SetZero();
        }

        /// <summary>
        /// Wrapper that marks obs as missing, with 1 passed to SetMissing.
        /// </summary>
        private static void MissingCalObs(ref CalibratedObs obs)
        {
            obs.SetMissing(1);
        }
        
        /// <summary>
        /// Writes the range [sampleStart, sampleEnd) as a new PT4 file. It builds a header from the
        /// source header, writes one record for each non-missing sample, then returns to the header
        /// to store the sample count, the missing count and the per-channel sums. Any exception is
        /// only printed to the console.
        /// </summary>
        public static void WritePT4File(string fileName, ulong sampleStart, ulong sampleEnd, GlobalSetting g_setting)
        {
            try
            {
                // FileMode.Create truncates an existing file, so the output always starts empty.
                FileStream outFileStream = File.Open(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                BinaryWriter writer = new BinaryWriter(outFileStream);

                uint hwSampleRate = (uint)g_setting.hwSampleRate;
                // Integer division; swSampleRate must be nonzero here, and the result is not used
                // below.
                uint hwToSwRatio = hwSampleRate / (uint)g_setting.swSampleRate;
                uint swSampleRate = hwSampleRate / hwToSwRatio;

                PowerToolBinData binData = new PowerToolBinData();
                // Copies the source's configuration so the new file keeps its settings; only the
                // fields changed below differ.
                g_setting.dataFile.ReadConfigSectionPt4(ref binData);
                // For example, 1000 to 6000 gives 5000.
                binData.totalCount = sampleEnd - sampleStart;

                DateTime captureDate = DateTime.FromBinary(binData.captureDate);
                // The new capture date is moved forward by the start offset, which counts hardware
                // samples. For example, a start at sample 1000 at 5000 Hz moves it by 0.2 s.
                double timeSeconds = (double)sampleStart / hwSampleRate;
                binData.captureDate = captureDate.AddSeconds(timeSeconds).ToBinary();

                PowerToolVersion toolVersion = g_setting.dataFile.GetFileVersion();
                // The version text is padded to 9 characters, so shorter strings still fill the
                // field.
                binData.swVersion = toolVersion.ToString().PadRight(9, ' ');

                // The header is written first, then the writer jumps to the sample section offset
                // below.
                g_setting.dataFile.WriteConfigSectionPt4(writer, ref binData);
                writer.Flush();

                int sampleSize = DataFileOperator.Pt4SampleSize();
                long sampleCount = (long)binData.totalCount;
                // Where the range starts in the source; the reader is restored to this position at
                // the end.
                long srcOffset = DataFileOperator.Pt4SampleOffset() + (long)sampleStart * sampleSize;

                // With a record size of 0, no samples and no header totals are written.
                if (sampleSize > 0)
                {
                    g_setting.dataFile.ptReader.BaseStream.Position = srcOffset;
                    // Sample records start at the PT4 sample offset, directly after the header
                    // area.
                    writer.BaseStream.Position = DataFileOperator.Pt4SampleOffset();

                    // Counts from 0 for each export and is passed to the sample getter.
                    long index = 0;
                    DataFileOperator.Sample samp = new DataFileOperator.Sample();
                    DataFileOperator.PT4Sample pSample = new DataFileOperator.PT4Sample();

                    // The total counts every successfully read sample, and the missing count only
                    // those flagged missing; both are stored in the header afterwards.
                    ulong total = 0;
                    ulong missing = 0;

                    double mainVoltageSum = 0;
                    double mainCurrentSum = 0;
                    double mainPowerSum = 0;

                    double usbVoltageSum = 0;
                    double usbCurrentSum = 0;
                    double usbPowerSum = 0;

                    double auxVoltageSum = 0;
                    double auxCurrentSum = 0;
                    double auxPowerSum = 0;

                    // Post-decrement: the test uses the value before it is lowered.
                    while (sampleCount-- >= 0)
                    {
                        try
                        {
                            // The getter is chosen by the source file's extension, so a PT5 source
                            // can be exported as PT4.
                            if (g_setting.dataFile.FileName.EndsWith("pt4"))
                                g_setting.dataFile.GetPt4Sample(index++, true, ref samp, ref pSample);
                            else
                                g_setting.dataFile.GetSample(index++, true, ref samp, ref pSample);

                            total++;

                            // Missing samples add nothing to the sums and write no record bytes,
                            // but they still count toward total.
                            if (samp.missing)
                            {
                                missing++;
                            }
                            else
                            {
                                // A channel is summed and written only when the sample reports it
                                // as present, so the record length depends on the capture
                                // configuration.
                                if (samp.mainPresent)
                                {
                                    mainVoltageSum += samp.mainVoltage;
                                    mainCurrentSum += samp.mainCurrent;
                                    // Power is summed per sample as voltage × current; for
                                    // example, 5.0 V and 0.2 A add 1.0.
                                    mainPowerSum += samp.mainVoltage * samp.mainCurrent;
                                    writer.Write(pSample.mainCurrent);
                                }

                                if (samp.usbPresent)
                                {
                                    usbVoltageSum += samp.usbVoltage;
                                    usbCurrentSum += samp.usbCurrent;
                                    usbPowerSum += samp.usbVoltage * samp.usbCurrent;
                                    writer.Write(pSample.USBCurrent);
                                }

                                if (samp.auxPresent)
                                {
                                    auxVoltageSum += samp.auxVoltage;
                                    auxCurrentSum += samp.auxCurrent;
                                    auxPowerSum += samp.auxVoltage * samp.auxCurrent;
                                    writer.Write(pSample.AuxCurrent);
                                }

                                // The voltage word is written after the currents of every
                                // non-missing sample.
                                writer.Write(pSample.Voltage);
                            }

                            // Advances the source reader by one record as well.
                            g_setting.dataFile.ptReader.ReadBytes(sampleSize);
                        }
                        catch (System.IO.EndOfStreamException)
                        {
                        }
                    }

                    // Offsets 136 and 160 are header fields that hold the sample count. The
                    // missing count and the per-channel voltage, current and power sums follow
                    // offset 160.
                    writer.BaseStream.Position = 136;
                    // total is a ulong, so each Write puts 8 bytes, at offsets 136 and 160;
                    // missing follows directly after.
                    writer.Write(total);
                    writer.BaseStream.Position = 160;
                    writer.Write(total);
                    writer.Write(missing);

                    // Each sum is narrowed to a 4-byte float before it is written, so very large
                    // sums lose precision.
                    writer.Write((float)mainVoltageSum);
                    writer.Write((float)mainCurrentSum);
                    writer.Write((float)mainPowerSum);

                    writer.Write((float)usbVoltageSum);
                    writer.Write((float)usbCurrentSum);
                    writer.Write((float)usbPowerSum);

                    writer.Write((float)auxVoltageSum);
                    writer.Write((float)auxCurrentSum);
                    writer.Write((float)auxPowerSum);
                }

                // Flushes and closes the output before the reader state is touched.
                writer.Flush();
                writer.Close();
                // Puts the shared reader back at the start of the exported range.
                g_setting.dataFile.ptReader.BaseStream.Position = srcOffset;
                // Updates the selection's sample count to the exported length.
                g_setting.selectionData.sampleCount = binData.totalCount;
            }
            catch (System.Exception e)
            {
                // Any failure, including opening the output or reading the header, ends up only as
                // this console message.
                System.Console.WriteLine(e.Message);
            }
        }
        
        /// <summary>
        /// Same as WritePT4File, but it writes PT5 records. A PT4 source is converted sample by
        /// sample, while PT5 record bytes are copied as they are. Any error is only printed to the
        /// console.
        /// </summary>
        public static void WritePT5File(string fileName, ulong sampleStart, ulong sampleEnd, GlobalSetting g_setting)
        {
            // A failure at any step, including opening the output file, ends up only in the
            // console output of the catch below.
            try
            {
                // FileMode.Create truncates an existing file, so the output always starts empty.
                FileStream outFileStream = File.Open(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                BinaryWriter writer = new BinaryWriter(outFileStream);

                uint hwSampleRate = (uint)g_setting.hwSampleRate;        
                // Integer division; swSampleRate must be nonzero here, and the result is not used
                // below.
                uint hwToSwRatio = hwSampleRate / (uint)g_setting.swSampleRate;
                uint swSampleRate = hwSampleRate / hwToSwRatio;

                PowerToolBinData binData = new PowerToolBinData();
                // Copies the PT5 configuration from the source header.
                g_setting.dataFile.ReadConfigSectionPt5(ref binData);
                // For example, 1000 to 6000 gives 5000.
                binData.totalCount = sampleEnd - sampleStart;

                DateTime captureDate = DateTime.FromBinary(binData.captureDate);
                // Moves the capture date forward by the start offset: sample 1000 at 5000 gives
                // 0.2 s.
                double timeSeconds = (double)sampleStart/hwSampleRate;
                binData.captureDate = captureDate.AddSeconds(timeSeconds).ToBinary();

                PowerToolVersion toolVersion = g_setting.dataFile.GetFileVersion();
                // The version text is padded to 9 characters.
                binData.swVersion = toolVersion.ToString().PadRight(9, ' ');

                g_setting.dataFile.WriteConfigSectionPt5(writer, ref binData);
                writer.Flush();

                int sampleSize = DataFileOperator.Pt5SampleSize();
                long sampleCount = (long)binData.totalCount;
                // Where the range starts in the source; the reader is restored to this position at
                // the end.
                long srcOffset = DataFileOperator.Pt5SampleOffset() + (long)sampleStart * sampleSize;

                // With a record size of 0, no samples and no header totals are written.
                if (sampleSize > 0)
                {
                    g_setting.dataFile.ptReader.BaseStream.Position = srcOffset;
                    writer.BaseStream.Position = DataFileOperator.Pt5SampleOffset();

                    long index = 0;
                    DataFileOperator.Sample samp = new DataFileOperator.Sample();
                    DataFileOperator.PT4Sample pSample = new DataFileOperator.PT4Sample();

                    ulong total=0;
                    ulong missing=0;

                    double mainVoltageSum = 0;
                    double mainCurrentSum = 0;
                    double mainPowerSum = 0;

                    double usbVoltageSum = 0;
                    double usbCurrentSum = 0;
                    double usbPowerSum = 0;

                    double auxVoltageSum = 0;
                    double auxCurrentSum = 0;
                    double auxPowerSum = 0;

                    // Post-decrement: the test uses the value before it is lowered.
                    while (sampleCount-- >= 0)
                    {
                        try
                        {
                            // The getter is chosen by the source file's extension.
                            if (g_setting.dataFile.FileName.EndsWith("pt4"))
                            {
                                g_setting.dataFile.GetPt4Sample(index++, true, ref samp, ref pSample);
                            }
                            else
                            {
                                g_setting.dataFile.GetSample(index++, true, ref samp, ref pSample);
                            }
                            total++;

                            // Missing samples count toward total but add nothing to the sums.
                            if (samp.missing)
                            {
                                missing++;
                            }
                            else
                            {
                                if (samp.mainPresent)
                                {
                                    mainVoltageSum += samp.mainVoltage;
                                    mainCurrentSum += samp.mainCurrent;
                                    // Power is summed per sample as voltage × current; 5.0 V and
                                    // 0.2 A add 1.0.
                                    mainPowerSum += samp.mainVoltage * samp.mainCurrent;
                                }

                                if (samp.usbPresent)
                                {
                                    usbVoltageSum += samp.usbVoltage;
                                    usbCurrentSum += samp.usbCurrent;
                                    usbPowerSum += samp.usbVoltage * samp.usbCurrent;
                                }

                                if (samp.auxPresent)
                                {
                                    auxVoltageSum += samp.auxVoltage;
                                    auxCurrentSum += samp.auxCurrent;
                                    auxPowerSum += samp.auxVoltage * samp.auxCurrent;
                                }
                            }

                            // Unlike the PT4 writer, a record is emitted here for missing samples
                            // too.
                            if (g_setting.dataFile.FileName.EndsWith("pt4"))
                            {
                                // Re-encodes the decoded values into the PT5 layout.
                                ConvertSamplePt4toPt5(samp, writer, g_setting);
                            }
                            else
                            {
                                // Copies the next sampleSize bytes from the source reader to the
                                // output as they are.
                                writer.Write(g_setting.dataFile.ptReader.ReadBytes(sampleSize));
                            }

                        }
                        catch (System.IO.EndOfStreamException)
                        {
                        }
                    }

                    // The same header back-fill as in WritePT4File: 8-byte totals at 136 and 160,
                    // then the missing count and nine 4-byte float sums.
                    writer.BaseStream.Position = 136;
                    writer.Write(total);
                    writer.BaseStream.Position = 160;
                    writer.Write(total);
                    writer.Write(missing);

                    writer.Write((float)mainVoltageSum);
                    writer.Write((float)mainCurrentSum);
                    writer.Write((float)mainPowerSum);

                    writer.Write((float)usbVoltageSum);
                    writer.Write((float)usbCurrentSum);
                    writer.Write((float)usbPowerSum);

                    writer.Write((float)auxVoltageSum);
                    writer.Write((float)auxCurrentSum);
                    writer.Write((float)auxPowerSum);
                }

                writer.Flush();
                writer.Close();
                // Puts the shared reader back at the start of the exported range.
                g_setting.dataFile.ptReader.BaseStream.Position = srcOffset;
                // Updates the selection's sample count to the exported length.
                g_setting.selectionData.sampleCount = binData.totalCount;
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Encodes one decoded sample as a PT5 record: one CalFromCurrent value for each present
        /// channel in Main, USB, Aux order, then a 2-byte voltage word from the Main voltage.
        /// </summary>
        public static void ConvertSamplePt4toPt5(DataFileOperator.Sample sample, BinaryWriter wr, GlobalSetting g_setting)
        {
            if (sample.mainPresent)
            {
                // The decoded current is narrowed to float before CalFromCurrent converts it back
                // to a raw value.
                wr.Write(g_setting.dataFile.CalFromCurrent((float)sample.mainCurrent));
            }
            if (sample.usbPresent)
            {
                wr.Write(g_setting.dataFile.CalFromCurrent((float)sample.usbCurrent));
            }
            if (sample.auxPresent)
            {
                wr.Write(g_setting.dataFile.CalFromCurrent((float)sample.auxCurrent));
            }

            // The voltage is clamped at 0 and scaled back: 4.0 V gives 4000000 / 62.5 / 2 = 32000.
            // A negative voltage therefore writes 0.
            ushort swVoltage = (ushort)(1000000.0 * Math.Max(0, sample.mainVoltage) / 62.5 / 2);
            wr.Write(swVoltage);
        }
    }
}
