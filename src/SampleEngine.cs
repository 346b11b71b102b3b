/*
 * Converts raw observations from device packets into calibrated current, voltage and power
 * statistics for three channels: main, USB and aux. Calibration readings arrive in the same packet
 * streams and go into small sliding windows, whose averages act as the zero and reference points
 * for every later measurement. ProcessPacket and processUSBPacket handle two packet layouts. Each
 * feeds observations into shared running min/sum/max fields until _obsPerSample have been
 * gathered, and then calls OutputDataPoint. OutputDataPoint queues newDataFilePoint and/or
 * CalibratedObs items under locks, and consumers drain them with GetPointList and GetCalObsList.
 * When tracking is on, each calibration reading is also checked against its window average, and
 * the resulting per-channel statuses are written to _g.
 */
using System;
using System.Collections;

namespace PowerTool
{
    /// <summary>
    /// One instance holds all state for one stream. Only the output queues and the calibration and
    /// voltage windows are locked. The running statistics, counters and status fields are updated
    /// without locks.
    /// </summary>
    public class SampleEngine
    {
        #region static methods

        public const int missingRawCurrent = 32769;
        public const Int16 PT4missingRawCurrent = -32767;
        public const UInt16 missingRawVoltage = 65535;

        /// <summary>
        /// The 1E20 threshold is exceeded by the ±Infinity entries of _missingDataArray, so
        /// gap-filler values test as missing. NaN fails every comparison, so NaN is not treated as
        /// missing.
        /// </summary>
        public static bool IsMissingFloat(float x)
        {
            return (Math.Abs(x) > 1E20);
        }

        #endregion

        #region internal static fields

        /// <summary>
        /// Counts output groups since the last rising edge of marker 1, and is only advanced in
        /// Sync passthrough mode with _doingSync set. ProcessPacket also adds half of small
        /// calibration batches to it.
        /// </summary>
        int _syncCounter = 0;
        /// <summary>
        /// Set once from the constructor argument. It enables the marker-1 alignment logic in
        /// OutputDataPoint.
        /// </summary>
        bool _doingSync = false;
        /// <summary>
        /// Holds the OR of marker 1 from the previous output group, so that OutputDataPoint can
        /// detect a false-to-true transition.
        /// </summary>
        bool _lastMarker1 = false;

        #endregion

        #region properties

        /// <summary>
        /// Returns the earlier setting, so a caller can switch tracking off for a while and then
        /// put back exactly what was there.
        /// </summary>
        public bool SetTrackCalStatus(bool val)
        {
            bool prev = _trackCalStatus;
            _trackCalStatus = val;
            return prev;
        }
        public bool GetTrackCalStatus()
        {
            return _trackCalStatus;
        }
        /// <summary>
        /// True when the sample count is high enough and every signed window (main, USB and aux,
        /// zero and ref, fine and coarse) holds at least one value. It is also true, regardless of
        /// sample count, when all eight unsigned main/USB windows are non-empty; aux has no
        /// unsigned windows, so it plays no part in that second test.
        /// </summary>
        public bool IsCalibrated()
        {
            // The count must strictly exceed the threshold. With checkFirmwareRevision set, 7500
            // samples still fail and 7501 pass; without it, the limit is 500.
            return !(
                (_totalSampleCount <= (ulong)(_d.checkFirmwareRevision ? 7500 : 500)) ||
                (_mainZeroCalFine.Count <= 0) ||
                (_mainRefCalFine.Count <= 0) ||
                (_mainZeroCalCoarse.Count <= 0) ||
                (_mainRefCalCoarse.Count <= 0) ||
                (_usbZeroCalFine.Count <= 0) ||
                (_usbRefCalFine.Count <= 0) ||
                (_usbZeroCalCoarse.Count <= 0) ||
                (_usbRefCalCoarse.Count <= 0) ||
                (_auxZeroCalFine.Count <= 0) ||
                (_auxRefCalFine.Count <= 0) ||
                (_auxZeroCalCoarse.Count <= 0) ||
                (_auxRefCalCoarse.Count <= 0)
                )
                ||
                ((_mainZeroCalFineUnsigned.Count > 0) &&
                (_mainRefCalFineUnsigned.Count > 0) &&
                (_mainZeroCalCoarseUnsigned.Count > 0) &&
                (_mainRefCalCoarseUnsigned.Count > 0) &&
                (_usbZeroCalFineUnsigned.Count > 0) &&
                (_usbRefCalFineUnsigned.Count > 0) &&
                (_usbZeroCalCoarseUnsigned.Count > 0) &&
                (_usbRefCalCoarseUnsigned.Count > 0))
                ;
        }

        /// <summary>
        /// Lighter than Reset. It drops the current group and the signed calibration windows but
        /// keeps _totalSampleCount, the queued output, sync state, the unsigned windows and the
        /// scale factors. IsCalibrated therefore turns false until new zero and ref readings
        /// arrive.
        /// </summary>
        public void Clear()
        {
            _sampleCount = 0;
            _mainZeroCalFine.Clear();
            _mainRefCalFine.Clear();
            _mainZeroCalCoarse.Clear();
            _mainRefCalCoarse.Clear();
            _usbZeroCalFine.Clear();
            _usbRefCalFine.Clear();
            _usbZeroCalCoarse.Clear();
            _usbRefCalCoarse.Clear();
            _auxZeroCalFine.Clear();
            _auxRefCalFine.Clear();
            _auxZeroCalCoarse.Clear();
            _auxRefCalCoarse.Clear();
            // Zeroing the OR/AND marker accumulators keeps a half-built group from carrying its
            // marker state into the next one.
            _orMarker0 = _orMarker1 = _andMarker0 = _andMarker1 = false;
        }

        public GlobalSetting _g = GlobalSetting.GetSettings();

        /// <summary>
        /// Reads the count under the same lock that OutputDataPoint and the packet methods use to
        /// add points, so the number is consistent at the moment it is read.
        /// </summary>
        public int PointCount
        {
            get
            {
                int ptCount = 0;
                lock (_newDfpList)
                {
                    ptCount = _newDfpList.Count;
                }
                return ptCount;
            }
        }

        public ArrayList GetPointList()
        {
            return GetPointList(Int32.MaxValue);
        }

        /// <summary>
        /// Removes up to maxPoints items from the front of the queue, oldest first, and returns
        /// them as a new list. It returns null, not an empty list, when nothing is queued or
        /// maxPoints is zero or negative. For example, with 7 queued and maxPoints 5, it returns
        /// items 0 to 4 and leaves 2 behind.
        /// </summary>
        public ArrayList GetPointList(int maxPoints)
        {
            ArrayList rtn = null;
            // Creates the list lazily if it is null, so the lock below always has an object to
            // lock on.
            if (_newDfpList == null) _newDfpList = new ArrayList();
            lock (_newDfpList)
            {
                maxPoints = Math.Min(maxPoints, _newDfpList.Count);
                if (maxPoints > 0)
                {
                    // Copying and removing inside one lock means a point added by the packet
                    // thread can neither be lost nor returned twice.
                    rtn = (ArrayList)_newDfpList.GetRange(0, maxPoints).Clone();
                    _newDfpList.RemoveRange(0, maxPoints);
                }
            }
            return (rtn);
        }

        public ArrayList GetCalObsList()
        {
            return GetCalObsList(Int32.MaxValue);
        }

        /// <summary>
        /// Same drain-from-front behaviour as GetPointList, but for the calibrated observation
        /// queue. An exception from the range calls is printed to the console and not rethrown, and
        /// whatever rtn holds at that point is returned.
        /// </summary>
        public ArrayList GetCalObsList(int maxPoints)
        {
            ArrayList rtn = null;
            if (_calObsList == null) _calObsList = new ArrayList();

            lock (_calObsList)
            {
                maxPoints = Math.Min(maxPoints, _calObsList.Count);
                if (maxPoints > 0)
                {
                    try
                    {
                        rtn = (ArrayList)_calObsList.GetRange(0, maxPoints).Clone();
                        _calObsList.RemoveRange(0, maxPoints);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            return (rtn);
        }

        /// <summary>
        /// Taken under the queue lock, so the value matches what GetCalObsList would see at that
        /// instant.
        /// </summary>
        public int CalObsCount
        {
            get
            {
                int obsCount = 0;
                lock (_calObsList)
                {
                    obsCount = _calObsList.Count;
                }
                return obsCount;
            }
        }

        /// <summary>
        /// Each element must be a boxed UInt16, or the foreach cast throws InvalidCastException;
        /// the UInt16 ArrayAdd overload guarantees this. It returns 0 for an empty list.
        /// </summary>
        private static UInt16 ArrayAverageUshort(ref ArrayList array)
        {
            int sum = 0;
            lock (array)
            {
                if (array.Count > 0)
                {
                    foreach (UInt16 val in array)
                    {
                        sum += val;
                    }
                }
            }
            // The sum is kept in an int and the division truncates. For example, {65535, 65534}
            // sums to 131069, and 131069 / 2 gives 65534.
            return (UInt16)(array.Count > 0 ? (sum / array.Count) : 0);
        }

        /// <summary>
        /// Averages a window of boxed ints, filled by the int ArrayAdd overload. It returns 0 when
        /// the window is empty.
        /// </summary>
        private static int ArrayAverage(ref ArrayList array)
        {
            int sum = 0;
            lock (array)
            {
                if (array.Count > 0)
                {
                    foreach (int val in array)
                    {
                        sum += val;
                    }
                }
            }
            // Integer division truncates toward zero. For example, {3, 4} gives 3 and {-3, -4}
            // gives -3.
            return (array.Count > 0 ? (sum / array.Count) : 0);
        }

        /// <summary>
        /// Keeps the list as a sliding window of at most limit entries, dropping the oldest first.
        /// If limit has shrunk, for example from 25 to 3, the while loop trims the list to 2 before
        /// the append, so it holds 3 afterwards.
        /// </summary>
        private static void ArrayAdd(ref ArrayList array, int newVal, uint limit)
        {
            // Locking the window keeps a concurrent average from seeing it half trimmed.
            lock (array)
            {
                while (array.Count >= limit) array.RemoveAt(0);

                array.Add(newVal);
            }
        }

        /// <summary>
        /// This overload boxes the value as UInt16, which is what ArrayAverageUshort expects when
        /// it unboxes. Passing an int here would box as int and break that reader.
        /// </summary>
        private static void ArrayAdd(ref ArrayList array, UInt16 newVal, uint limit)
        {
            lock (array)
            {
                while (array.Count >= limit) array.RemoveAt(0);

                array.Add(newVal);
            }
        }

        /// <summary>
        /// For this and every calibration property below, the setter does not replace anything. It
        /// appends to a window, and the getter returns the truncated integer average of that
        /// window. Reading right after writing therefore gives the window average, not the value
        /// just written. The volt windows keep _voltCalstoKeep entries.
        /// </summary>
        public int MainCalVolts
        {
            get { return ArrayAverage(ref _MainCalVolts); }
            set { ArrayAdd(ref _MainCalVolts, value, _voltCalstoKeep); }
        }

        public int USBCalVolts
        {
            get { return ArrayAverage(ref _USBCalVolts); }
            set { ArrayAdd(ref _USBCalVolts, value, _voltCalstoKeep); }
        }

        public int AuxCalVolts
        {
            get { return ArrayAverage(ref _AuxCalVolts); }
            set { ArrayAdd(ref _AuxCalVolts, value, _voltCalstoKeep); }
        }

        /// <summary>
        /// Zero and reference windows hold up to _calsToKeep entries, so their length follows
        /// TrackCalStatus (25 normally, 3 after a warning or failure).
        /// </summary>
        public int MainZeroCalFine
        {
            get { return ArrayAverage(ref _mainZeroCalFine); }
            set { ArrayAdd(ref _mainZeroCalFine, value, _calsToKeep); }
        }

        public int MainRefCalFine
        {
            get { return ArrayAverage(ref _mainRefCalFine); }
            set { ArrayAdd(ref _mainRefCalFine, value, _calsToKeep); }
        }

        public int MainZeroCalCoarse
        {
            get { return ArrayAverage(ref _mainZeroCalCoarse); }
            set { ArrayAdd(ref _mainZeroCalCoarse, value, _calsToKeep); }
        }

        public int MainRefCalCoarse
        {
            get { return ArrayAverage(ref _mainRefCalCoarse); }
            set { ArrayAdd(ref _mainRefCalCoarse, value, _calsToKeep); }
        }

        public int UsbZeroCalFine
        {
            get { return ArrayAverage(ref _usbZeroCalFine); }
            set { ArrayAdd(ref _usbZeroCalFine, value, _calsToKeep); }
        }

        public int UsbRefCalFine
        {
            get { return ArrayAverage(ref _usbRefCalFine); }
            set { ArrayAdd(ref _usbRefCalFine, value, _calsToKeep); }
        }

        public int UsbZeroCalCoarse
        {
            get { return ArrayAverage(ref _usbZeroCalCoarse); }
            set { ArrayAdd(ref _usbZeroCalCoarse, value, _calsToKeep); }
        }

        public int UsbRefCalCoarse
        {
            get { return ArrayAverage(ref _usbRefCalCoarse); }
            set { ArrayAdd(ref _usbRefCalCoarse, value, _calsToKeep); }
        }

        public int AuxZeroCalFine
        {
            get { return ArrayAverage(ref _auxZeroCalFine); }
            set { ArrayAdd(ref _auxZeroCalFine, value, _calsToKeep); }
        }

        public int AuxRefCalFine
        {
            get { return ArrayAverage(ref _auxRefCalFine); }
            set { ArrayAdd(ref _auxRefCalFine, value, _calsToKeep); }
        }

        public int AuxZeroCalCoarse
        {
            get { return ArrayAverage(ref _auxZeroCalCoarse); }
            set { ArrayAdd(ref _auxZeroCalCoarse, value, _calsToKeep); }
        }

        public int AuxRefCalCoarse
        {
            get { return ArrayAverage(ref _auxRefCalCoarse); }
            set { ArrayAdd(ref _auxRefCalCoarse, value, _calsToKeep); }
        }
        /// <summary>
        /// The unsigned variants keep separate windows for main and USB only. They are filled by
        /// HVStoreCalibration and are the windows that the second test in IsCalibrated checks.
        /// </summary>
        public UInt16 MainZeroCalFineUnsigned
        {
            get { return ArrayAverageUshort(ref _mainZeroCalFineUnsigned); }
            set { ArrayAdd(ref _mainZeroCalFineUnsigned, value, _calsToKeep); }
        }

        public UInt16 MainRefCalFineUnsigned
        {
            get { return ArrayAverageUshort(ref _mainRefCalFineUnsigned); }
            set { ArrayAdd(ref _mainRefCalFineUnsigned, value, _calsToKeep); }
        }

        public UInt16 MainZeroCalCoarseUnsigned
        {
            get { return ArrayAverageUshort(ref _mainZeroCalCoarseUnsigned); }
            set { ArrayAdd(ref _mainZeroCalCoarseUnsigned, value, _calsToKeep); }

        }

        public UInt16 MainRefCalCoarseUnsigned
        {
            get { return ArrayAverageUshort(ref _mainRefCalCoarseUnsigned); }
            set { ArrayAdd(ref _mainRefCalCoarseUnsigned, value, _calsToKeep); }
        }

        public UInt16 UsbZeroCalFineUnsigned
        {
            get { return ArrayAverageUshort(ref _usbZeroCalFineUnsigned); }
            set { ArrayAdd(ref _usbZeroCalFineUnsigned, value, _calsToKeep); }
        }

        public UInt16 UsbRefCalFineUnsigned
        {
            get { return ArrayAverageUshort(ref _usbRefCalFineUnsigned); }
            set { ArrayAdd(ref _usbRefCalFineUnsigned, value, _calsToKeep); }
        }

        public UInt16 UsbZeroCalCoarseUnsigned
        {
            get { return ArrayAverageUshort(ref _usbZeroCalCoarseUnsigned); }
            set { ArrayAdd(ref _usbZeroCalCoarseUnsigned, value, _calsToKeep); }

        }

        public UInt16 UsbRefCalCoarseUnsigned
        {
            get { return ArrayAverageUshort(ref _usbRefCalCoarseUnsigned); }
            set { ArrayAdd(ref _usbRefCalCoarseUnsigned, value, _calsToKeep); }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Starts a fresh capture: it zeroes both sample counters, empties the output queues and
        /// the signed calibration windows, and clears markers and sync state. The unsigned and volt
        /// windows are left as they are. Scale factors are reloaded at the end, so calling this
        /// after construction also resets any scales set since.
        /// </summary>
        public void Reset()
        {
            _sampleCount = 0;
            _totalSampleCount = 0;
            ClearPoints();
            // Emptying the signed windows makes IsCalibrated false, so measurements are skipped
            // until enough new calibration arrives.
            _mainZeroCalFine.Clear();
            _mainRefCalFine.Clear();
            _mainZeroCalCoarse.Clear();
            _mainRefCalCoarse.Clear();
            _usbZeroCalFine.Clear();
            _usbRefCalFine.Clear();
            _usbZeroCalCoarse.Clear();
            _usbRefCalCoarse.Clear();
            _auxZeroCalFine.Clear();
            _auxRefCalFine.Clear();
            _auxZeroCalCoarse.Clear();
            _auxRefCalCoarse.Clear();
            _orMarker0 = _andMarker0 = false;
            _orMarker1 = _andMarker1 = false;
            _syncCounter = 0;
            _lastMarker1 = false;
            // With checkFirmwareRevision set, scales and zero offsets are copied from the device
            // status packet. Otherwise fixed scales are used, and the zero offsets keep their
            // previous values, which are 0 on a new instance.
            if (_d.checkFirmwareRevision)
            {
                _mainFineScale = _d._statusPacket.mainFineScale;
                _mainCoarseScale = _d._statusPacket.mainCoarseScale;
                _usbFineScale = _d._statusPacket.usbFineScale;
                _usbCoarseScale = _d._statusPacket.usbCoarseScale;
                _auxFineScale = _d._statusPacket.auxFineScale;
                _auxCoarseScale = _d._statusPacket.auxCoarseScale;
                _mainFineZeroOffset = _d._statusPacket.mainFineZeroOffset;
                _mainCoarseZeroOffset = _d._statusPacket.mainCoarseZeroOffset;
                _usbFineZeroOffset = _d._statusPacket.USBFineZeroOffset;
                _usbCoarseZeroOffset = _d._statusPacket.USBCoarseZeroOffset;
            }
            else
            {
                // Because CommonInit calls Reset as its last step, these constants replace the _g
                // scale values CommonInit assigned when checkFirmwareRevision is false.
                _mainFineScale = 33225F;
                _mainCoarseScale = 6606F;
                _usbFineScale = 16000F;
                _usbCoarseScale = 190F;
                _auxFineScale = 1F;
                _auxCoarseScale = 1F;
            }
        }

        /// <summary>
        /// Each list is cleared only if it is not null. GetPointList and GetCalObsList can also
        /// recreate a list that is null.
        /// </summary>
        public void ClearPoints()
        {
            if (_newDfpList != null) _newDfpList.Clear();
            if (_calObsList != null) _calObsList.Clear();
        }

        /// <summary>
        /// Shared body of every constructor. It records the output options, refreshes and copies
        /// the status packet from _d, derives resistor values and initial voltages from it, and
        /// then calls Reset. The statusPacket byte array argument is not read here.
        /// </summary>
        private void CommonInit(byte[] statusPacket, uint obsPerSample, bool newdfp, bool calibratedObs, bool trackingCalStatus, bool doingSync)
        {
            _calibratedObs = calibratedObs;
            _newDfp = newdfp;
            // _statusPacket is taken from _d only after this call, and every derived value below
            // reads that copy.
            _d.UpdateStatus(pmapi.PacketType.oldStatus);
            _statusPacket = _d._statusPacket;
            if (_d.checkFirmwareRevision)
            {
                _d.UpdateStatus(pmapi.PacketType.nonVolatileSettings);
            }
            _trackCalStatus = trackingCalStatus;
            // The cast assumes hardwareRevision in the status packet maps directly onto the
            // HardwareRevision enum values used in the comparisons below.
            _hardwareRevision = (HardwareRevision)_statusPacket.hardwareRevision;
            _obsPerSample = obsPerSample;

            // Each resistor offset is a number of 0.0001 steps added to a 0.050 base (0.10 for
            // aux). For example, an offset of 25 gives 0.050 + 0.0025 = 0.0525.
            _mainResistorFine = 0.050F + _statusPacket.mainFineResistorOffset * 0.0001F;
            _mainResistorCoarse = 0.050F + _statusPacket.mainCoarseResistorOffset * 0.0001F;
            _usbResistorFine = 0.050F + _statusPacket.usbFineResistorOffset * 0.0001F;
            _usbResistorCoarse = 0.050F + _statusPacket.usbCoarseResistorOffset * 0.0001F;
            _auxResistorFine = 0.10F + _statusPacket.auxFineResistorOffset * 0.0001F;
            _auxResistorCoarse = 0.10F + _statusPacket.auxCoarseResistorOffset * 0.0001F;

            // The main voltage setting counts 0.01 steps above 2.0. For example, a setting of 170
            // gives 2.0 + 1.70 = 3.70.
            _initMainVoltage = 2.0F + _statusPacket.mainVoltageSetting * 0.01F;
            // Converts counts at 62.5 per million per count. For example, 32000 counts give 2.0,
            // and hardware revision C or later doubles that to 4.0.
            _initUsbVoltage = _statusPacket.usbVoltage * 62.5F / 1000000F;
            if (_hardwareRevision >= HardwareRevision.C)
                _initUsbVoltage *= 2;
            // The aux value can be doubled twice: once for revision D or later and again when
            // checkHardwareModel is set. For example, 16000 counts give 1.0, then 2.0, then 4.0.
            _initAuxVoltage = _statusPacket.auxVoltage * 62.5F / 1000000F;
            if (_hardwareRevision >= HardwareRevision.D)
                _initAuxVoltage *= 2;
            if (_d.checkHardwareModel)
                _initAuxVoltage *= 2;

            // The voltage channel is copied here, but processUSBPacket copies it again from _d
            // whenever the two differ.
            _voltChannel = _d._voltChannel;
            _syncCounter = 0;
            _doingSync = doingSync;

            // These scales can be overwritten by Reset, which runs at the end of this method.
            if (_d.checkFirmwareRevision)
            {
                _mainFineScale = _d._statusPacket.mainFineScale;
                _mainCoarseScale = _d._statusPacket.mainCoarseScale;
                _usbFineScale = _d._statusPacket.usbFineScale;
                _usbCoarseScale = _d._statusPacket.usbCoarseScale;
                _auxFineScale = _d._statusPacket.auxFineScale;
                _auxCoarseScale = _d._statusPacket.auxCoarseScale;
            }
            else
            {
                _mainFineScale = _g.mainFineScale;
                _mainCoarseScale = _g.mainCoarseScale;
                _usbFineScale = _g.usbFineScale;
                _usbCoarseScale = _g.usbCoarseScale;
                _auxFineScale = _g.auxFineScale;
                _auxCoarseScale = _g.auxCoarseScale;
            }
            // Must stay last, because it clears state and reselects scales using the fields set
            // above.
            Reset();
        }

        /// <summary>
        /// Full constructor. The shorter overloads below pass false for each omitted flag, except
        /// newdfp, which the two-argument form sets to true.
        /// </summary>
        public SampleEngine(byte[] statusPacket, uint obsPerSample, bool newdfp, bool calibratedObs, bool trackingCalStatus, bool doingSync)
        {
            CommonInit(statusPacket, obsPerSample, newdfp, calibratedObs, trackingCalStatus, doingSync);
        }

        public SampleEngine(byte[] statusPacket, uint obsPerSample, bool newdfp, bool calibratedObs, bool trackingCalStatus)
        {
            CommonInit(statusPacket, obsPerSample, newdfp, calibratedObs, trackingCalStatus, false);
        }

        public SampleEngine(byte[] statusPacket, uint obsPerSample, bool newdfp, bool calibratedObs)
        {
            CommonInit(statusPacket, obsPerSample, newdfp, calibratedObs, false, false);
        }

        /// <summary>
        /// With only the required arguments, the engine queues newDataFilePoint items and no
        /// CalibratedObs, with calibration tracking and sync turned off.
        /// </summary>
        public SampleEngine(byte[] statusPacket, uint obsPerSample)
        {
            CommonInit(statusPacket, obsPerSample, true, false, false, false);
        }

        public struct Measurement
        {
            public UInt16 mainCoarse;
            public UInt16 MainFine;
            public UInt16 usbCoarse;
            public UInt16 usbFine;
            public UInt16 auxCoarse;
            public UInt16 auxFine;
            public UInt16 gain;
            public UInt16 mainVoltage;
            public UInt16 usbVoltage;
        }
        /// <summary>
        /// Holds one decoded observation inside processUSBPacket. The int fields take UInt16 or
        /// Int16 values depending on which packet layout is being read.
        /// </summary>
        public struct USBMeasurement
        {
            public int mainCoarse;       // Coarse DAC counts (main fixture)
            public int MainFine;  // Fine DAC counts (main fixture)
            public int usbCoarse;       // Coarse DAC counts (usb fixture)
            public int usbFine;       // Fine DAC counts (usb fixture)
            public int auxCoarse;       // Coarse DAC counts (aux fixture)
            public int auxFine;       // Fine DAC counts (aux fixture)
            public byte mainGain;  // Gain bits (main fixture)
            public byte usbGain_Status;  // Gain bits (usb fixture)  & ERROR/USBchipID/HardwareModel bits
            public UInt16 mainVoltage;
            public UInt16 usbVoltage;
        }
        #endregion

        #region non-public methods

        /// <summary>
        /// Decodes one 8-byte observation at offset, advances offset past it, converts it to
        /// currents and voltages, and folds it into the running group statistics. Only the channel
        /// selected by _voltChannel gets a measured voltage. The other two use the initial voltages
        /// from CommonInit. It relies on the calibration window averages, so it should only run
        /// when IsCalibrated is true, as ProcessPacket ensures.
        /// </summary>
        void AddMeasurementToDataPoint(byte[] packet, ref int offset)
        {
            Int16 raw_main_current = 0;
            Int16 raw_usb_current = 0;
            bool setMainCoarseRange = false;
            bool setUSBCoarseRange = false;
            Int16 RawAux = 0;
            bool setAuxCoarseRange = false;
            UInt16 voltages = 0;
            UInt16 usbMantissa = 0;

            // Get the raw measurement count values and determine coarse/fine flags.
            if (_voltChannel == Channel.USB)
            {
                // Bit 0 of each current word is the range flag (1 means coarse). It is cleared so
                // the flag does not leak into the count value.
                raw_main_current = System.BitConverter.ToInt16(packet, offset);
                setMainCoarseRange = ((raw_main_current & 0x0001) != 0);
                raw_main_current &= ~0x0001;
                offset += 2;

                raw_usb_current = System.BitConverter.ToInt16(packet, offset);
                setUSBCoarseRange = ((raw_usb_current & 0x0001) != 0);
                raw_usb_current &= ~0x0001;
                offset += 2;

                // In USB mode the third word is the USB voltage mantissa rather than an aux
                // current, so RawAux stays 0.
                usbMantissa = System.BitConverter.ToUInt16(packet, offset);
                setAuxCoarseRange = ((RawAux & 0x0001) != 0);
                RawAux &= ~0x0001;
                offset += 2;

                // The last word carries the measured voltage in its upper bits and two marker
                // flags in bits 0 and 1.
                voltages = System.BitConverter.ToUInt16(packet, offset);
                offset += 2;
            }
            else
            {
                raw_main_current = System.BitConverter.ToInt16(packet, offset);
                setMainCoarseRange = ((raw_main_current & 0x0001) != 0);
                raw_main_current &= ~0x0001;
                offset += 2;

                raw_usb_current = System.BitConverter.ToInt16(packet, offset);
                setUSBCoarseRange = ((raw_usb_current & 0x0001) != 0);
                raw_usb_current &= ~0x0001;
                offset += 2;

                RawAux = System.BitConverter.ToInt16(packet, offset);
                setAuxCoarseRange = ((RawAux & 0x0001) != 0);
                RawAux &= ~0x0001;
                offset += 2;

                voltages = System.BitConverter.ToUInt16(packet, offset);
                offset += 2;
            }

            // Marker 0 comes from bit 0 and marker 1 from bit 1. For example, a word of 0x8003
            // sets both markers.
            bool marker0 = ((voltages & 0x0001) != 0);
            bool marker1 = ((voltages & 0x0002) != 0);

            // Defaults to the configured voltages, so channels not being measured still report a
            // plausible voltage and therefore a non-zero power.
            float vmain = _initMainVoltage;
            float vusb = _initUsbVoltage;
            float vaux = _initAuxVoltage;
            // Clearing the marker bits leaves the voltage counts. For example, 0x8003 becomes
            // 0x8000 = 32768, which at 62.5 per million per count is 2.048.
            voltages &= 0xfffC;
            float volts = (voltages * 62.5F / 1000000F);
            // Firmware version 17 or higher doubles the reading. On Main, checkHardwareModel
            // doubles it again. On Aux, checkHardwareModel multiplies by 4 instead, and the
            // firmware doubling is skipped. For example, 2.048 on Main with firmware 17 becomes
            // 4.096.
            switch (_voltChannel)
            {
                case Channel.Main:
                    if(_d._statusPacket.firmwareVersion >= 17)
                        volts = volts * 2;
                    if (_d.checkHardwareModel)
                        volts *= 2;
                    break;
                case Channel.USB:
                    if (_d._statusPacket.firmwareVersion >= 17)
                        volts = volts * 2;
                    break;
                case Channel.Aux:
                    if(_d.checkHardwareModel)
                        volts = volts * 4;
                    else if(_d._statusPacket.firmwareVersion >= 17)
                        volts = volts * 2;
                    break;
            }
            switch (_voltChannel)
            {
                case Channel.Main:
                    vmain = volts;
                    break;
                case Channel.USB:
                    // USB voltage is taken from the separate mantissa word, always doubled; the
                    // scaled volts value is not used for USB.
                    vusb = (usbMantissa * 62.5F / 1000000F)*2;
                    break;
                case Channel.Aux:
                    vaux = volts;
                    break;
            }

            // The main current is (shunt adjustment / resistor) × (full scale / (ref − zero)) ×
            // (raw − zero). For example, if ref − zero is 1000 counts and raw − zero is 500, the
            // result is half the full-scale factor times the shunt ratio, and a fine reading is
            // then divided by 1000.
            float fullScaleVal = 0;
            float currentScale = (setMainCoarseRange ? _mainResistorCoarse : _mainResistorFine);
            fullScaleVal = (setMainCoarseRange ? Parameters.COARSE_CURRENT_SCALING_FACTOR : Parameters.FINE_CURRENT_SCALING_FACTOR);
            float newShntAdj = _d.checkHardwareModel ? 0.054f : 0.050f;
            float refCalElement = (setMainCoarseRange ? MainRefCalCoarse : MainRefCalFine);
            float zeroCalElement = (setMainCoarseRange ? MainZeroCalCoarse : MainZeroCalFine);
            // When the ref and zero averages are equal, for example both windows empty and
            // averaging to 0, the scale becomes 0 instead of dividing by zero, so the current
            // reads 0.
            float elementScale = (refCalElement == zeroCalElement) ? 0 : fullScaleVal / (refCalElement - zeroCalElement);
            float mainCurrent = ((newShntAdj / currentScale) * elementScale * (raw_main_current - zeroCalElement));
            if (!setMainCoarseRange)
                mainCurrent = mainCurrent / 1000.0F;//Convert fine range measurement to uA or uA.

            // USB follows the same formula as main, with its own resistors and windows, and reuses
            // the same locals.
            if (setUSBCoarseRange)
                currentScale = _usbResistorCoarse;
            else
                currentScale = _usbResistorFine;

            fullScaleVal = (setUSBCoarseRange ? Parameters.COARSE_CURRENT_SCALING_FACTOR : Parameters.FINE_CURRENT_SCALING_FACTOR);
            if (setUSBCoarseRange)
                refCalElement = UsbRefCalCoarse;
            else
                refCalElement = UsbRefCalFine;

            if (setUSBCoarseRange)
                zeroCalElement = UsbZeroCalCoarse;
            else
                zeroCalElement = UsbZeroCalFine;

            if (refCalElement == zeroCalElement)
                elementScale = 0;
            else
                elementScale = fullScaleVal / (refCalElement - zeroCalElement);

            float usbCurrent = ((newShntAdj / currentScale * elementScale * (raw_usb_current - zeroCalElement)));
            if (!setUSBCoarseRange)
                usbCurrent = usbCurrent / 1000.0F;//Convert fine range measurement to uA or uA.

            // Aux uses no reference average. The count above zero is scaled by 0.1 / resistor and
            // the aux full-scale factor.
            currentScale = (setAuxCoarseRange ? _auxResistorCoarse : _auxResistorFine);
            fullScaleVal = (setAuxCoarseRange ? Parameters.COARSE_AUX_SCALING_FACTOR : Parameters.FINE_AUX_SCALING_FACTOR);
            zeroCalElement = (setAuxCoarseRange ? AuxZeroCalCoarse : AuxZeroCalFine);
            float auxCurrent = ((0.1F / currentScale) * fullScaleVal * (RawAux - zeroCalElement));
            if (!setAuxCoarseRange)
                auxCurrent = auxCurrent / 1000.0F;//Convert fine range measurement to uA or uA.


            // The post-increment means the first observation of a group seeds min, max and sum,
            // and later ones accumulate into them. _avg fields hold sums until OutputDataPoint
            // divides them.
            if (_sampleCount++ == 0)
            {
                _maxMainCurrent = _minMainCurrent = _avgMainCurrent = mainCurrent;
                _maxUsbCurrent = _minUsbCurrent = _avgUsbCurrent = usbCurrent;
                _maxAuxCurrent = _minAuxCurrent = _avgAuxCurrent = auxCurrent;
                _maxMainVoltage = _minMainVoltage = _avgMainVoltage = vmain;
                _maxUsbVoltage = _minUsbVoltage = _avgUsbVoltage = vusb;
                _maxAuxVoltage = _minAuxVoltage = _avgAuxVoltage = vaux;

                _andMarker0 = _orMarker0 = marker0;
                _andMarker1 = _orMarker1 = marker1;
            }
            else
            {
                // The _avg fields keep running sums here, not averages. Reading them before
                // OutputDataPoint divides them gives totals.
                _avgMainCurrent += mainCurrent;
                _minMainCurrent = Math.Min(_minMainCurrent, mainCurrent);
                _maxMainCurrent = Math.Max(_maxMainCurrent, mainCurrent);
                _avgUsbCurrent += usbCurrent;
                _minUsbCurrent = Math.Min(_minUsbCurrent, usbCurrent);
                _maxUsbCurrent = Math.Max(_maxUsbCurrent, usbCurrent);

                _avgAuxCurrent += auxCurrent;
                _minAuxCurrent = Math.Min(_minAuxCurrent, auxCurrent);
                _maxAuxCurrent = Math.Max(_maxAuxCurrent, auxCurrent);

                _avgMainVoltage += vmain;
                _minMainVoltage = Math.Min(_minMainVoltage, vmain);
                _maxMainVoltage = Math.Max(_maxMainVoltage, vmain);

                _avgUsbVoltage += vusb;
                _minUsbVoltage = Math.Min(_minUsbVoltage, vusb);
                _maxUsbVoltage = Math.Max(_maxUsbVoltage, vusb);

                _avgAuxVoltage += vaux;
                _minAuxVoltage = Math.Min(_minAuxVoltage, vaux);
                _maxAuxVoltage = Math.Max(_maxAuxVoltage, vaux);

                // OR records whether a marker appeared in any observation of the group, and AND
                // records whether it was set in all of them.
                _orMarker0 |= marker0;
                _orMarker1 |= marker1;
                _andMarker0 &= marker0;
                _andMarker1 &= marker1;
            }

        }


        /// <summary>
        /// Closes the current group: it turns sums into averages, builds one or more output items,
        /// and resets _sampleCount. It returns the number of items ready to drain: the count of
        /// whichever queue is non-empty, or the smaller count if both hold items. If no
        /// observations are pending it only reports counts. It returns 0 when a group is discarded
        /// by the sync logic.
        /// </summary>
        public int OutputDataPoint()
        {
            if (_sampleCount != 0)
            {
                // _sampleCount is non-zero here, so the divisions are safe. For example, sums of
                // 30 over 3 observations give an average of 10.
                _avgMainCurrent /= _sampleCount;
                _avgUsbCurrent /= _sampleCount;
                _avgAuxCurrent /= _sampleCount;

                _avgMainVoltage /= _sampleCount;
                _avgUsbVoltage /= _sampleCount;
                _avgAuxVoltage /= _sampleCount;

                // Min and max power are products of the minimum (or maximum) current and voltage,
                // not the extremes of per-observation power. A group whose lowest current and
                // lowest voltage came from different observations reports their product.
                float avgMainPower = _avgMainCurrent * _avgMainVoltage;
                float minMainPower = _minMainCurrent * _minMainVoltage;
                float maxMainPower = _maxMainCurrent * _maxMainVoltage;

                float avgUsbPower = _avgUsbCurrent * _avgUsbVoltage;
                float minUsbPower = _minUsbCurrent * _minUsbVoltage;
                float maxUsbPower = _maxUsbCurrent * _maxUsbVoltage;

                float avgAuxPower = _avgAuxCurrent * _avgAuxVoltage;
                float minAuxPower = _minAuxCurrent * _minAuxVoltage;
                float maxAuxPower = _maxAuxCurrent * _maxAuxVoltage;

                // The output markers use the OR values, so a marker seen in any observation marks
                // the whole point.
                float markerZero = (_orMarker0) ? 1.0F : 0.0F;
                float markerOne = (_orMarker1) ? 1.0F : 0.0F;

                // Normally each group yields one item. Sync mode can repeat it to pad the stream,
                // so each marker-1 period contains samplerate items.
                int numPointsToGen = 1;
                if (_doingSync)
                {
                    if (_g.usbPassthroughMode == UsbPassthroughMode.Sync)
                    {
                        int samplerate = _g.hwSampleRate;
                        // A rising edge on marker 1, false in the previous group and true now, is
                        // treated as the start of a new period.
                        bool thisisidle = _orMarker1 && !_lastMarker1;
                        _lastMarker1 = _orMarker1;
                        // Once samplerate − 1 groups have been counted without a rising edge,
                        // further groups are thrown away. For example, at samplerate 100, groups
                        // are dropped once the counter reaches 99. Clearing _lastMarker1 makes the
                        // next group with marker 1 count as an edge.
                        if (_syncCounter >= samplerate - 1 && !thisisidle)
                        {
                            _lastMarker1 = false;
                            _sampleCount = 0;
                            return 0;
                        }
                        else
                        {
                            _syncCounter++;
                            // If the edge arrives early, the current group is repeated to fill the
                            // period. For example, at samplerate 100 with the counter at 90 after
                            // the increment, 100 − 90 + 1 = 11 copies are emitted. The counter
                            // then restarts at 0.
                            if (thisisidle && _syncCounter < samplerate && _syncCounter > 1)
                                numPointsToGen = (samplerate - _syncCounter) + 1;
                            if (thisisidle)
                                _syncCounter = 0;
                        }
                    }
                }
                for (int i = 0; i < numPointsToGen; i++)
                {
                    if (_doingSync)
                    {
                        if (_g.usbPassthroughMode == UsbPassthroughMode.Sync)
                        {
                            if (numPointsToGen > 1)
                            {
                                // When padding, only the last copy carries marker 1, so downstream
                                // sees a single edge per period.
                                _orMarker1 = i == (numPointsToGen - 1);
                                markerOne = (_orMarker1) ? 1.0F : 0.0F;
                            }
                        }
                    }
                    // Values go in a fixed order: for main, USB and aux in turn, power, current
                    // and voltage, each as min/avg/max, followed by the two markers, 29 values in
                    // all. _missingDataArray matches that length.
                    if (_newDfp)
                    {
                        newDataFilePoint dfp = new newDataFilePoint(new float[]{
                        minMainPower,       avgMainPower,       maxMainPower,       //Main - Outputting in units of Watts
                        _minMainCurrent,    _avgMainCurrent,    _maxMainCurrent,    //Main - Outputting in units of A (or uA)
                        _minMainVoltage,    _avgMainVoltage,    _maxMainVoltage,    //Main - Outputting in units of Volts
                        minUsbPower,        avgUsbPower,        maxUsbPower,        //USB - Outputting in units of Watts
                        _minUsbCurrent,     _avgUsbCurrent,     _maxUsbCurrent,     // ditto on units, amps or uAmps            
                        _minUsbVoltage,     _avgUsbVoltage,     _maxUsbVoltage,
                        minAuxPower,        avgAuxPower,        maxAuxPower,        //Aux - Outputting in units of Watts 
                        _minAuxCurrent,     _avgAuxCurrent,     _maxAuxCurrent,      // ditto on units
                        _minAuxVoltage,     _avgAuxVoltage,     _maxAuxVoltage,
                        markerZero,         markerOne }, _g.captureDataMask, true);
                        lock (_newDfpList)
                        {
                            _newDfpList.Add(dfp);
                        }
                    }

                    if (_calibratedObs)
                    {
                        // Receives the sample count as well as AND/OR marker states, so a consumer
                        // can see how many observations built the point and whether markers were
                        // steady.
                        CalibratedObs calob = new CalibratedObs(_minMainCurrent, _avgMainCurrent, _maxMainCurrent,
                            _minUsbCurrent, _avgUsbCurrent, _maxUsbCurrent,
                            _minAuxCurrent, _avgAuxCurrent, _maxAuxCurrent,
                            _minMainVoltage, _avgMainVoltage, _maxMainVoltage,
                            _minUsbVoltage, _avgUsbVoltage, _maxUsbVoltage,
                            _minAuxVoltage, _avgAuxVoltage, _maxAuxVoltage,
                            minMainPower, avgMainPower, maxMainPower,
                            minUsbPower, avgUsbPower, maxUsbPower,
                            minAuxPower, avgAuxPower, maxAuxPower,
                            _orMarker0, _andMarker0, _orMarker1, _andMarker1,
                            _sampleCount, false);

                        lock (_calObsList)
                        {
                            _calObsList.Add(calob);
                        }
                    }
                }
                // Resetting here makes the next observation seed a new group in either packet
                // path.
                _sampleCount = 0;
            }

            // Each count is read under its own lock. Items may be added between the two reads, so
            // the result is a snapshot, not an exact pairing.
            int dfpCount = 0;
            lock (_newDfpList)
            {
                dfpCount = _newDfpList.Count;
            }
            int calObsCount = 0;
            lock (_calObsList)
            {
                calObsCount = _calObsList.Count;
            }
            int rtn = 0;
            if (dfpCount == 0)
                rtn = calObsCount;
            else if (calObsCount == 0)
                rtn = dfpCount;
            else
                rtn = Math.Min(calObsCount, dfpCount);
            return rtn;
        }


        /// <summary>
        /// For zero calibration the band is absolute: ±100 counts on fine and ±10 on coarse. For
        /// reference calibration it is ±10 % of the average. Min and Max keep low ≤ high for
        /// negative averages. For example, an average of 2000 gives 1800 to 2200, and −2000 gives
        /// −2200 to −1800.
        /// </summary>
        double LowFailCalLimit(pmapi.SampleType sampleType, bool fineScale, int avg)
        {
            return ((sampleType == pmapi.SampleType.zeroCal) ?
                (fineScale ? (avg - 100) : (avg - 10)) :
                Math.Min(avg * 0.90, avg * 1.1));
        }

        /// <summary>
        /// Upper fail bound, paired with LowFailCalLimit. For example, a zero-cal fine average of
        /// 500 gives 600.
        /// </summary>
        double HighFailCalLimit(pmapi.SampleType sampleType, bool fineScale, int avg)
        {
            return ((sampleType == pmapi.SampleType.zeroCal) ?
                (fineScale ? (avg + 100) : (avg + 10)) :
                Math.Max(avg * 0.90, avg * 1.1));
        }

        /// <summary>
        /// The warning band is half as wide as the fail band: ±50 or ±5 counts for zero, ±5 % for
        /// reference. For example, a reference average of 2000 gives 1900 to 2100.
        /// </summary>
        double LowWarnCalLimit(pmapi.SampleType sampleType, bool fineScale, int avg)
        {
            return ((sampleType == pmapi.SampleType.zeroCal) ?
                (fineScale ? (avg - 50) : (avg - 5)) :
                Math.Min(avg * 0.95, avg * 1.05));
        }

        /// <summary>
        /// Upper warning bound, paired with LowWarnCalLimit. A zero-cal coarse average of 40 gives
        /// 45.
        /// </summary>
        double HighWarnCalLimit(pmapi.SampleType sampleType, bool fineScale, int avg)
        {
            return ((sampleType == pmapi.SampleType.zeroCal) ?
                (fineScale ? (avg + 50) : (avg + 5)) :
                Math.Max(avg * 0.95, avg * 1.05));
        }

        /// <summary>
        /// Widens the unsigned values to int and defers to the int version, so both windows share
        /// one rule set.
        /// </summary>
        bool CheckCalibration(pmapi.SampleType sampleType, bool fineScale, UInt16 val, UInt16 avg, int count,
            ref CalibrationStatus status, ref ulong lastWarningCount, ref ulong lastFailureCount, string channelname)
        {
            return CheckCalibration(sampleType, fineScale, (int)val, (int)avg, count,
            ref status, ref lastWarningCount, ref lastFailureCount, channelname);
        }

        /// <summary>
        /// Updates one channel's status from a single calibration reading, compared against the
        /// window average, and returns true only when the status ends up OK. Status is not touched
        /// until the window is full and more than 1000 samples have passed, so early readings from
        /// a short window cannot raise alarms.
        /// </summary>
        bool CheckCalibration(pmapi.SampleType sampleType, bool fineScale, int val, int avg, int count,
            ref CalibrationStatus status, ref ulong lastWarningCount, ref ulong lastFailureCount, string channelname)
        {
            // count comes from the caller's window. With _calsToKeep at 3 after a warning, checks
            // resume as soon as three readings are stored.
            if ((count >= _calsToKeep) && (_totalSampleCount > 1000))
            {
                double lowFailLimit = LowFailCalLimit(sampleType, fineScale, avg);
                double highFailLimit = HighFailCalLimit(sampleType, fineScale, avg);
                double offByFactor;
                double next = val;
                // Outside the fail band in either direction counts as a failure reading.
                bool ret = ((next < lowFailLimit) || (next > highFailLimit));
                if (next < lowFailLimit)
                    offByFactor = (lowFailLimit / next) * 100.0;
                else
                    offByFactor = (next / highFailLimit) * 100.0;

                // A Failed status only drops to Warning, never straight to OK. That happens once
                // Utils.WrapDiff of the sample count and lastFailureCount exceeds half of
                // hwSampleRate; each new failing reading restarts that wait. For example, at
                // hwSampleRate 5000 it takes more than 2500 samples.
                if (status == CalibrationStatus.Failed)
                {
                    if (ret)
                    {
                        lastFailureCount = _totalSampleCount;
                    }
                    else if (Utils.WrapDiff(_totalSampleCount,  lastFailureCount) > (ulong)(_g.hwSampleRate / 2))
                    {
                        status = CalibrationStatus.Warning;
                        lastWarningCount = _totalSampleCount;
                    }
                }
                else if (ret)
                {
                    // Any single out-of-band reading moves OK or Warning straight to Failed.
                    lastFailureCount = _totalSampleCount;
                    status = CalibrationStatus.Failed;
                }
                else
                {
                    // Inside the fail band, the narrower warning band decides between staying OK,
                    // moving to or staying in Warning, or recovering.
                    double lowWarnLimit = LowWarnCalLimit(sampleType, fineScale, avg);
                    double highWarnLimit = HighWarnCalLimit(sampleType, fineScale, avg);
                    bool ret2 = ((next < lowWarnLimit) || (next > highWarnLimit));

                    // Both warning branches refresh lastWarningCount, so recovery to OK measures
                    // the quiet period from the latest warning reading.
                    if ((status == CalibrationStatus.OK) && ret2)
                    {
                        lastWarningCount = _totalSampleCount;
                        status = CalibrationStatus.Warning;
                    }
                    else if (ret2)
                    {
                        lastWarningCount = _totalSampleCount;
                    }
                    else if ((Utils.WrapDiff(_totalSampleCount, lastWarningCount) > (ulong)(_g.hwSampleRate / 2)))
                    {
                        // Recovery needs more than half of hwSampleRate samples without a warning
                        // reading. This branch also runs when the status is already OK, where it
                        // changes nothing.
                        status = CalibrationStatus.OK;
                    }
                }
            }
            // When the gating test fails, the status is returned unchanged, so a channel that is
            // already Failed still reports false.
            return (status == CalibrationStatus.OK);
        }

        /// <summary>
        /// Returns whichever status has the larger enum value. Callers rely on a worse status
        /// having a larger value.
        /// </summary>
        CalibrationStatus WorstStatus(CalibrationStatus status1, CalibrationStatus status2)
        {
            return ((status1 > status2) ? status1 : status2);
        }

        /// <summary>
        /// Publishes the overall and per-channel statuses to _g, and sets the window length that
        /// every calibration property will use from then on.
        /// </summary>
        void TrackCalStatus()
        {
            _g.calStatus = WorstStatus(WorstStatus(_mainCalStatus, _usbCalStatus), _auxCalStatus);
            _g.mainStatus = _mainCalStatus;
            _g.USBStatus = _usbCalStatus;
            _g.AuxStatus = _auxCalStatus;

            // Shrinking the windows to 3 after a warning or failure makes the averages follow
            // recent readings closely and lets checks restart after only three readings. A clean
            // status restores 25 entries.
            if (_g.calStatus == CalibrationStatus.Warning || _g.calStatus == CalibrationStatus.Failed)
            {
                _calsToKeep = 3;
            }
            else
            {
                _calsToKeep = 25;
            }
        }

        /// <summary>
        /// Returns the largest value in the list, or 0 if the list is empty or holds only values ≤
        /// 0. Elements must be boxed ints, and the result is cast to short.
        /// </summary>
        static short MaxDeviation(ref ArrayList array)
        {
            short ret = 0;
            foreach (int val in array)
                if (val > ret)
                    ret = (short)val;
            return ret;
        }

        /// <summary>
        /// Records the calibration ADC reading in the voltage window for the current channel and
        /// returns a ratio against that window's average: 1 for Main, latest ÷ average for USB,
        /// largest ÷ average for Aux. It returns 0 for any other channel value.
        /// </summary>
        float VoltCalDeviation(Int16 volts)
        {
            float ret = 0.0F;
            switch (_voltChannel)
            {
                case Channel.Main:
                    ret = 1.0F;
                    break;
                case Channel.USB:
                    // The new reading is stored before averaging, so the average already includes
                    // it. For example, a window of {98, 102} plus a new 100 averages 100, giving a
                    // ratio of 1.0.
                    USBCalVolts = volts;
                    ret = (float)volts / (float)USBCalVolts;
                    break;
                case Channel.Aux:
                    // Aux compares the window maximum, not the newest reading. For example, {100,
                    // 110, 120} averages 110 and has a maximum of 120, giving about 1.09. A zero
                    // average gives an infinite or NaN float result.
                    AuxCalVolts = volts;
                    volts = MaxDeviation(ref _AuxCalVolts);
                    ret = (float)volts / (float)AuxCalVolts;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Stores one calibration observation of 8 bytes at offset and advances offset. Main and
        /// USB values go to the unsigned windows and aux to the signed ones. fine picks fine or
        /// coarse windows, and sampleType picks zero or reference.
        /// </summary>
        void HVStoreCalibration(byte[] packet, pmapi.SampleType sampleType, bool fine, ref int offset)
        {
            // Main and USB are read as unsigned and aux and the ADC word as signed. The four reads
            // must stay in this order to match the packet layout.
            UInt16 MainMant = System.BitConverter.ToUInt16(packet, offset);
            offset += 2;
            UInt16 usbMant = System.BitConverter.ToUInt16(packet, offset);
            offset += 2;
            Int16 auxMant = System.BitConverter.ToInt16(packet, offset);
            offset += 2;
            Int16 adc = System.BitConverter.ToInt16(packet, offset);
            offset += 2;

            float dev = Math.Abs(1F - VoltCalDeviation(adc)) + 1F;
            dev *= 10;
            if (fine)
            {
                if (sampleType == pmapi.SampleType.zeroCal)
                {
                    if (_trackCalStatus)
                    {
                        // Each reading is checked against the average before it is appended, so it
                        // is judged against earlier readings only. Only channels enabled in
                        // _g.captureDataMask are checked.
                        if ((_g.captureDataMask & _g.chanMain) != 0) CheckCalibration(sampleType, fine, MainMant, MainZeroCalFineUnsigned, _mainZeroCalFine.Count,
                         ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine zero");
                        if ((_g.captureDataMask & _g.chanUSB) != 0) CheckCalibration(sampleType, fine, usbMant, UsbZeroCalFineUnsigned, _usbZeroCalFine.Count,
                            ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine zero");
                        if ((_g.captureDataMask & _g.chanAux) != 0) CheckCalibration(sampleType, fine, auxMant, AuxZeroCalFine, _auxZeroCalFine.Count,
                            ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine zero");
                    }
                    // Stored whether or not tracking is on, so the averages stay current even when
                    // no checks run.
                    MainZeroCalFineUnsigned = MainMant;
                    UsbZeroCalFineUnsigned = usbMant;
                    AuxZeroCalFine = auxMant;
                }
                else
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0) CheckCalibration(sampleType, fine, MainMant, MainRefCalFineUnsigned, _mainRefCalFine.Count,
                            ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine ref");
                        if ((_g.captureDataMask & _g.chanUSB) != 0) CheckCalibration(sampleType, fine, usbMant, UsbRefCalFineUnsigned, _usbRefCalFine.Count,
                            ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine ref");
                        if ((_g.captureDataMask & _g.chanAux) != 0) CheckCalibration(sampleType, fine, auxMant, AuxRefCalFine, _auxRefCalFine.Count,
                            ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine ref");
                    }
                    MainRefCalFineUnsigned = MainMant;
                    UsbRefCalFineUnsigned = usbMant;
                    AuxRefCalFine = auxMant;
                }
            }
            else
            {
                if (sampleType == pmapi.SampleType.zeroCal)
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0) CheckCalibration(sampleType, fine, MainMant, MainZeroCalCoarseUnsigned, _mainZeroCalCoarse.Count,
                            ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse zero");
                        if ((_g.captureDataMask & _g.chanUSB) != 0) CheckCalibration(sampleType, fine, usbMant, UsbZeroCalCoarseUnsigned, _usbZeroCalCoarse.Count,
                            ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse zero");
                        if ((_g.captureDataMask & _g.chanAux) != 0) CheckCalibration(sampleType, fine, auxMant, AuxZeroCalCoarse, _auxZeroCalCoarse.Count,
                            ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse zero");
                    }
                    MainZeroCalCoarseUnsigned = MainMant;
                    UsbZeroCalCoarseUnsigned = usbMant;
                    AuxZeroCalCoarse = auxMant;
                }
                else
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0) CheckCalibration(sampleType, fine, MainMant, MainRefCalCoarseUnsigned, _mainRefCalCoarse.Count,
                            ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse ref");
                        if ((_g.captureDataMask & _g.chanUSB) != 0) CheckCalibration(sampleType, fine, usbMant, UsbRefCalCoarseUnsigned, _usbRefCalCoarse.Count,
                            ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse ref");
                        if ((_g.captureDataMask & _g.chanAux) != 0) CheckCalibration(sampleType, fine, auxMant, AuxRefCalCoarse, _auxRefCalCoarse.Count,
                            ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse ref");
                    }
                    MainRefCalCoarseUnsigned = MainMant;
                    UsbRefCalCoarseUnsigned = usbMant;
                    AuxRefCalCoarse = auxMant;
                }
            }
            // Publishes the combined status once per observation, after all three channels have
            // been checked.
            if (_trackCalStatus) TrackCalStatus();
        }

        /// <summary>
        /// Same arithmetic as calculateCurrent, but taking unsigned counts and a float zero.
        /// </summary>
        float processCurrent(bool coarse, float scale, UInt16 Raw, UInt16 calRef, float calZero)
        {
            float elementScale = (calRef == calZero) ? 0 : scale / (calRef - calZero);
            float masterCurrent = (elementScale * (Raw - calZero));
            if (!coarse)
                masterCurrent = masterCurrent / 1000.0F;//Convert fine range measurement to uA or uA.
            return masterCurrent;
        }
        /// <summary>
        /// Scales the count difference from calZero by scale / 30000 per count. For example, scale
        /// 1000 and raw − zero of 300 give 10, and a fine reading is then divided by 1000, giving
        /// 0.01.
        /// </summary>
        float processCurrent(bool coarse, float scale, int Raw, int calRef, int calZero)
        {
            float elementScale = scale / 30000;
            float masterCurrent = (elementScale * (Raw - calZero));
            if (!coarse)
                masterCurrent = masterCurrent / 1000.0F;//Convert fine range measurement to uA or uA.
            return masterCurrent;
        }
        /// <summary>
        /// Parses one packet that holds a header and obsCount 18-byte observations. Each
        /// observation's status bits mark it as zero calibration, reference calibration, ignored,
        /// or a measurement. Calibration readings update the windows; measurements are folded into
        /// the group statistics, and OutputDataPoint is called each time _obsPerSample are
        /// gathered. It returns the observation count from the header.
        /// </summary>
        public int processUSBPacket(byte[] packet)
        {
            // Bit 0x10 of the header error byte is the one that sets _g.voutError. The flag is
            // only ever set here, never cleared.
            Byte obsError = 0x10;
            if (!(_d._voltChannel == _voltChannel))
                _voltChannel = _d._voltChannel;
            int fptr = 0;
            // The first word is treated as a running dropped-observation total. The difference
            // from the value stored in _d gives the drops since the previous packet, and _d is
            // updated at once, even if this packet holds no observations.
            Int32 droppedObsCount = System.BitConverter.ToUInt16(packet, fptr);
            Int32 obsdiff = droppedObsCount - _d._droppedObs;
            _d._droppedObs = droppedObsCount;
            fptr += 2;
            byte obsError8Bit = packet[fptr++];
            if ((obsError8Bit & obsError) > 0)
            {
                _g.voutError = true;
            }
            // Observation count for this packet. With 0, the loop does not run and no gap points
            // are queued for obsdiff.
            byte obsCount = packet[fptr++];
            float mainCurrent = 0;
            float usbCurrent = 0;
            float auxCurrent = 0;
            bool useMainCoarseScale = true;
            bool useUsbCoarseScale = true;
            bool useAuxFullScale = true;
            float volts = 0F;
            float usbVolts = 0F;
            float auxVolts = 0F;
            // For example, a raw main voltage word of 20000 gives 20000 × 0.0000625 = 1.25, then
            // ×2 (or ×4 with checkHardwareModel) for the main channel.
            float USBGain = 0.0000625F; // ADC range is 0 to 4V * 2 = 8V / 128k codes max range / gain 1 to 128
            float calVoltDivider;
            // The main voltage divider is 4 with checkHardwareModel and 2 otherwise. USB and aux
            // always use 2.
            if (_d.checkHardwareModel)
                calVoltDivider = 4;
            else
                calVoltDivider = 2;
            float usbcalVoltDivider = 2;
            float auxcalVoltDivider = 2;
            int calRef = 0;
            int calZero = 0;
            float zeroOffset = 0F;
            // Overwritten from every observation before the switch, so this starting value is
            // never the one the switch tests.
            Byte chipIDbits = 32;
            for (int i = 0; i < obsCount; i++)
            {
                int raw = 0;
                float scale = 0F;
                USBMeasurement tmpMeasurement = new USBMeasurement();
                // The two layouts differ: with checkHardwareModel, main and USB currents are
                // unsigned and aux coarse comes before aux fine; otherwise all currents are signed
                // and aux fine comes first. Both end with two voltage words, the USB gain/status
                // byte and the main gain byte, 18 bytes in total.
                if (_d.checkHardwareModel)
                {
                    tmpMeasurement.mainCoarse = System.BitConverter.ToUInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.MainFine = System.BitConverter.ToUInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.usbCoarse = System.BitConverter.ToUInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.usbFine = System.BitConverter.ToUInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.auxCoarse = System.BitConverter.ToInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.auxFine = System.BitConverter.ToInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.mainVoltage = System.BitConverter.ToUInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.usbVoltage = System.BitConverter.ToUInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.usbGain_Status = packet[fptr];
                    fptr += 1;
                    tmpMeasurement.mainGain = packet[fptr];
                    fptr += 1;
                    // Mask 48 (0x30) keeps bits 4 and 5 of the status byte, which select the
                    // observation type in the switch below.
                    chipIDbits = (byte)(48 & tmpMeasurement.usbGain_Status);
                }
                else
                {
                    tmpMeasurement.mainCoarse = System.BitConverter.ToInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.MainFine = System.BitConverter.ToInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.usbCoarse = System.BitConverter.ToInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.usbFine = System.BitConverter.ToInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.auxFine = System.BitConverter.ToInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.auxCoarse = System.BitConverter.ToInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.mainVoltage = System.BitConverter.ToUInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.usbVoltage = System.BitConverter.ToUInt16(packet, fptr);
                    fptr += 2;
                    tmpMeasurement.usbGain_Status = packet[fptr];
                    fptr += 1;
                    tmpMeasurement.mainGain = packet[fptr];
                    fptr += 1;
                    chipIDbits = (byte)(48 & tmpMeasurement.usbGain_Status);
                }
                // A value of 0x20 and any unmatched case leave the observation unused. Only 0x10,
                // 0x30 and 0x00 change state.
                switch (chipIDbits)
                {
                    case 0x10: // Zero calibration data
                        // Unlike StoreCalibration, these windows are appended before checking, so
                        // the average each reading is compared with already includes that reading.
                        MainZeroCalCoarse = tmpMeasurement.mainCoarse;
                        MainZeroCalFine = tmpMeasurement.MainFine;
                        UsbZeroCalCoarse = tmpMeasurement.usbCoarse;
                        UsbZeroCalFine = tmpMeasurement.usbFine;
                        AuxZeroCalCoarse = tmpMeasurement.auxCoarse;
                        AuxZeroCalFine = tmpMeasurement.auxFine;
                        _ZeroCalCount++;
                        if (_trackCalStatus)
                        {
                            if ((_g.captureDataMask & _g.chanMain) != 0)
                            {
                                CheckCalibration(pmapi.SampleType.zeroCal, true, tmpMeasurement.MainFine, MainZeroCalFine, _mainZeroCalFine.Count,
                                    ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine zero");
                                CheckCalibration(pmapi.SampleType.zeroCal, false, tmpMeasurement.mainCoarse, MainZeroCalCoarse, _mainZeroCalCoarse.Count,
                                    ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse zero");
                            }
                            if ((_g.captureDataMask & _g.chanUSB) != 0)
                            {
                                CheckCalibration(pmapi.SampleType.zeroCal, true, tmpMeasurement.usbFine, UsbZeroCalFine, _usbZeroCalFine.Count,
                                    ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine zero");
                                CheckCalibration(pmapi.SampleType.zeroCal, false, tmpMeasurement.usbCoarse, UsbZeroCalCoarse, _usbZeroCalCoarse.Count,
                                    ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse zero");
                            }
                            if ((_g.captureDataMask & _g.chanAux) != 0)
                            {
                                CheckCalibration(pmapi.SampleType.zeroCal, true, tmpMeasurement.auxFine, AuxZeroCalFine, _auxZeroCalFine.Count,
                                    ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine zero");
                                CheckCalibration(pmapi.SampleType.zeroCal, false, tmpMeasurement.auxCoarse, AuxZeroCalCoarse, _auxZeroCalCoarse.Count,
                                    ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse zero");
                            }

                            TrackCalStatus();
                        }
                        // Each calibration observation counts toward _totalSampleCount, which
                        // feeds the IsCalibrated threshold and the CheckCalibration gate.
                        _totalSampleCount++;
                        break;
                    case 0x30: // Reference calibration data
                        // A new main coarse reference is accepted only if it lies within 10 % of
                        // the current average, or the average is 0. For example, an average of
                        // 1000 accepts 901 to 1099 and ignores 1200. A negative average accepts
                        // nothing here.
                        if ((Math.Abs(tmpMeasurement.mainCoarse - MainRefCalCoarse) < (MainRefCalCoarse * 0.10)) ||
                            MainRefCalCoarse == 0)
                            MainRefCalCoarse = tmpMeasurement.mainCoarse;

                        // Main fine and both aux references are always accepted, with no 10 %
                        // filter.
                        MainRefCalFine = tmpMeasurement.MainFine;

                        if ((Math.Abs(tmpMeasurement.usbCoarse - UsbRefCalCoarse) < (UsbRefCalCoarse * 0.10)) ||
                            UsbRefCalCoarse == 0)
                            UsbRefCalCoarse = tmpMeasurement.usbCoarse;

                        if ((Math.Abs(tmpMeasurement.usbFine - UsbRefCalFine) < (UsbRefCalFine * 0.10)) ||
                            UsbRefCalFine == 0)
                            UsbRefCalFine = tmpMeasurement.usbFine;

                        AuxRefCalCoarse = tmpMeasurement.auxCoarse;
                        AuxRefCalFine = tmpMeasurement.auxFine;
                        _refCalCount++;

                        if (_trackCalStatus)
                        {
                            if ((_g.captureDataMask & _g.chanMain) != 0)
                            {
                                CheckCalibration(pmapi.SampleType.refCal, true, tmpMeasurement.MainFine, MainRefCalFine, _mainRefCalFine.Count,
                                    ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine ref");
                                CheckCalibration(pmapi.SampleType.refCal, false, tmpMeasurement.mainCoarse, MainRefCalCoarse, _mainRefCalCoarse.Count,
                                    ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse ref");
                            }
                            if ((_g.captureDataMask & _g.chanUSB) != 0)
                            {
                                CheckCalibration(pmapi.SampleType.refCal, true, tmpMeasurement.usbFine, UsbRefCalFine, _usbRefCalFine.Count,
                                    ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine ref");
                                CheckCalibration(pmapi.SampleType.refCal, false, tmpMeasurement.usbCoarse, UsbRefCalCoarse, _usbRefCalCoarse.Count,
                                    ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse ref");
                            }
                            if ((_g.captureDataMask & _g.chanAux) != 0)
                            {
                                CheckCalibration(pmapi.SampleType.refCal, true, tmpMeasurement.auxFine, AuxRefCalFine, _auxRefCalFine.Count,
                                    ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine ref");
                                CheckCalibration(pmapi.SampleType.refCal, false, tmpMeasurement.auxCoarse, AuxRefCalCoarse, _auxRefCalCoarse.Count,
                                    ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse ref");
                            }
                        }
                        _totalSampleCount++;
                        break;
                    // Observations of this type are skipped and do not count toward
                    // _totalSampleCount.
                    case 0x20:
                        break;
                    case 0x00: // Measurement data
                        // Uncalibrated measurements are counted but produce no output, so the
                        // sample threshold in IsCalibrated can still be reached.
                        if (IsCalibrated())
                        {
                            // A fine reading at or above 30000 counts (60000 with
                            // checkHardwareModel) selects the coarse reading for this channel. For
                            // example, a fine value of 45000 uses coarse on the signed layout and
                            // stays fine on the unsigned one.
                            useMainCoarseScale = _d.checkHardwareModel ? (tmpMeasurement.MainFine >= 60000) : (tmpMeasurement.MainFine >= 30000);
                            raw = useMainCoarseScale ? tmpMeasurement.mainCoarse : tmpMeasurement.MainFine;
                            scale = useMainCoarseScale ? _mainCoarseScale : _mainFineScale;
                            calRef = useMainCoarseScale ? MainRefCalCoarse : MainRefCalFine;
                            calZero = useMainCoarseScale ? MainZeroCalCoarse : MainZeroCalFine;
                            // The firmware zero offset and the zero window average are added
                            // together to form the effective zero point passed to
                            // calculateCurrent.
                            zeroOffset = useMainCoarseScale ? _mainCoarseZeroOffset : _mainFineZeroOffset;
                            zeroOffset += calZero;
                            mainCurrent = calculateCurrent(useMainCoarseScale, scale, raw, calRef, zeroOffset);

                            useUsbCoarseScale = _d.checkHardwareModel ? (tmpMeasurement.usbFine >= 60000) : (tmpMeasurement.usbFine >= 30000);
                            raw = useUsbCoarseScale ? tmpMeasurement.usbCoarse : tmpMeasurement.usbFine;
                            scale = useUsbCoarseScale ? _usbCoarseScale : _usbFineScale;
                            calRef = useUsbCoarseScale ? UsbRefCalCoarse : UsbRefCalFine;
                            calZero = useUsbCoarseScale ? UsbZeroCalCoarse : UsbZeroCalFine;
                            zeroOffset = useUsbCoarseScale ? _usbCoarseZeroOffset : _usbFineZeroOffset;
                            zeroOffset += calZero;
                            usbCurrent = calculateCurrent(useUsbCoarseScale, scale, raw, calRef, zeroOffset);

                            // Aux switches range at a fine count of 10000 and goes through
                            // processCurrent, which ignores the aux ref average and uses scale /
                            // 30000.
                            useAuxFullScale = tmpMeasurement.auxFine >= 10000;
                            raw = useAuxFullScale ? tmpMeasurement.auxCoarse : tmpMeasurement.auxFine;
                            scale = useAuxFullScale ? _auxCoarseScale : _auxFineScale;
                            calRef = useAuxFullScale ? AuxRefCalCoarse : AuxRefCalFine;
                            calZero = useAuxFullScale ? AuxZeroCalCoarse : AuxZeroCalFine;
                            auxCurrent = processCurrent(useAuxFullScale, scale, raw, calRef, calZero);

                            volts = tmpMeasurement.mainVoltage * USBGain * calVoltDivider;
                            // With Aux selected, the main voltage word is read as the aux voltage
                            // with divider 2, and the main voltage is reported as 0.
                            if (_voltChannel == Channel.Aux)
                            {
                                auxVolts = tmpMeasurement.mainVoltage * USBGain * auxcalVoltDivider;
                                volts = 0;
                            }
                            usbVolts = tmpMeasurement.usbVoltage * USBGain * usbcalVoltDivider;

                            // Uses the same group fields as AddMeasurementToDataPoint, so the two
                            // packet paths must not feed one group at the same time.
                            if (_sampleCount++ == 0)
                            {
                                _maxMainCurrent = _minMainCurrent = _avgMainCurrent = mainCurrent;
                                _maxUsbCurrent = _minUsbCurrent = _avgUsbCurrent = usbCurrent;
                                _maxAuxCurrent = _minAuxCurrent = _avgAuxCurrent = auxCurrent;
                                _maxMainVoltage = _minMainVoltage = _avgMainVoltage = volts;
                                _maxUsbVoltage = _minUsbVoltage = _avgUsbVoltage = usbVolts;
                                _maxAuxVoltage = _minAuxVoltage = _avgAuxVoltage = auxVolts;
                            }
                            else
                            {
                                _avgMainCurrent += mainCurrent;
                                _minMainCurrent = Math.Min(_minMainCurrent, mainCurrent);
                                _maxMainCurrent = Math.Max(_maxMainCurrent, mainCurrent);
                                _avgUsbCurrent += usbCurrent;
                                _minUsbCurrent = Math.Min(_minUsbCurrent, usbCurrent);
                                _maxUsbCurrent = Math.Max(_maxUsbCurrent, usbCurrent);

                                _avgAuxCurrent += auxCurrent;
                                _minAuxCurrent = Math.Min(_minAuxCurrent, auxCurrent);
                                _maxAuxCurrent = Math.Max(_maxAuxCurrent, auxCurrent);

                                _avgMainVoltage += volts;
                                _minMainVoltage = Math.Min(_minMainVoltage, volts);
                                _maxMainVoltage = Math.Max(_maxMainVoltage, volts);

                                _avgUsbVoltage += usbVolts;
                                _minUsbVoltage = Math.Min(_minUsbVoltage, usbVolts);
                                _maxUsbVoltage = Math.Max(_maxUsbVoltage, usbVolts);

                                _avgAuxVoltage += auxVolts;
                                _minAuxVoltage = Math.Min(_minAuxVoltage, auxVolts);
                                _maxAuxVoltage = Math.Max(_maxAuxVoltage, auxVolts);
                            }

                            // Closes the group as soon as it holds _obsPerSample observations. A
                            // value of 0 closes after every observation.
                            if (_sampleCount >= _obsPerSample)
                            {
                                OutputDataPoint();
                            }
                            _totalSampleCount++;
                        }
                        else
                        {
                            _totalSampleCount++;
                        }
                        break;
                }

                // Gap-filler points for dropped observations are queued once per packet, with its
                // first observation.
                if (_newDfp && i == 0)
                {
                    lock (_newDfpList)
                    {
                        // Gap points are queued once per packet, while handling its first
                        // observation. Integer division drops the remainder. For example, 25
                        // dropped at 10 per sample gives 2 points, and a negative difference gives
                        // none.
                        for (uint j = 0; j < obsdiff / Math.Max(1, _obsPerSample); j++)
                        {
                            _newDfpList.Add(new newDataFilePoint(_missingDataArray, _g.captureDataMask, true));
                        }
                    }
                }

                // The same number of missing CalibratedObs is queued, each marked with a full
                // sample count.
                if (_calibratedObs && i == 0)
                {
                    lock (_calObsList)
                    {
                        for (uint j = 0; j < obsdiff / Math.Max(1, _obsPerSample); j++)
                        {
                            CalibratedObs calob = CalibratedObs.Missing(1);
                            calob.sampleCount = _obsPerSample;
                            _calObsList.Add(calob);
                        }
                    }
                }
            }
            // Returns the header count, not the number of points produced.
            return obsCount;
        }

        /// <summary>
        /// Linear two-point scaling. For example, scale 33225 with ref 31000 and zero 1000 gives
        /// 1.1075 per count. A raw value of 16000 then gives 15000 × 1.1075 = 16612.5, and a fine
        /// reading is divided by 1000 to 16.6125. Equal ref and zero give 0.
        /// </summary>
        float calculateCurrent(bool coarse, float scale, int Raw, int calRef, float calZero)
        {
            float elementScale = (calRef == calZero) ? 0 : scale / (calRef - calZero);

            float masterCurrent = (elementScale * (Raw - calZero));
            if (!coarse)
                masterCurrent = masterCurrent / 1000.0F;//Convert fine range measurement to uA or uA.
            return masterCurrent;
        }
        /// <summary>
        /// Handles packets whose second byte has a high nibble of 0x20 or 0x30; anything else
        /// returns 0 with no state change. It decodes measurement or calibration observations, then
        /// queues gap points for missing observations. It returns the current size of the larger
        /// output queue, not the number of items added by this call.
        /// </summary>
        public uint ProcessPacket(byte[] packet)
        {
            uint ptAdded = 0;

            if (((packet[1] & 0xf0) == 0x30) || ((packet[1] & 0xf0) == 0x20))
            {
                // The observation count is worked out by pmapi from the packet and the protocol
                // version.
                uint numObs = pmapi.NumObs(packet, _d._statusPacket.protocolVersion);
                // The two low bits of the third byte give the sample type: measurement, zero
                // calibration or reference calibration.
                pmapi.SampleType sampleType = (pmapi.SampleType)(packet[2] & 0x03);
                // Observations start at byte 5, or at byte 6 for 0x30 packets, whose missing count
                // takes two bytes.
                int offset = 5;
                if ((packet[1] & 0xf0) == 0x30)
                    offset = 6;
                // The missing count starts as the single byte at index 4. The steps below may
                // widen or replace it.
                uint missingObs = (uint)packet[4];
                    if(_d._statusPacket.protocolVersion >= 16)
                        {
                            // With protocol 16 or later, the high byte of the missing count sits
                            // right after the observations. For example, 3 observations put it at
                            // index 5 + 24 = 29.
                            uint tmpo = (uint)(5 + numObs * 8);
                            missingObs |= (uint)packet[tmpo] << 8; // added to support up to 65535 missing observations.
                        }
                // For 0x30 packets, the 16-bit value at index 4 replaces whatever was assembled
                // above.
                if ((packet[1] & 0xf0) == 0x30)
                    missingObs = System.BitConverter.ToUInt16(packet, 4); //added to support 65535+
                // Measurement observations are processed only when calibrated. Otherwise the whole
                // packet is skipped and not counted.
                if (sampleType == pmapi.SampleType.meas)
                {
                    if (IsCalibrated())
                    {
                        for (uint i = 0; i < numObs; i++)
                        {
                            AddMeasurementToDataPoint(packet, ref offset);
                            if (_sampleCount >= _obsPerSample)
                            {
                                OutputDataPoint();
                            }
                            _totalSampleCount++;
                        }
                    }
                    else
                    {
                        // While uncalibrated, missing observations are not padded either, so no
                        // gap points are queued for this packet.
                        missingObs = 0;
                    }
                }
                else
                {
                    // Calibration observations alternate fine (even index) and coarse (odd index),
                    // so a batch should hold fine/coarse pairs.
                    for (uint i = 0; i < numObs; i++)
                    {
                        StoreCalibration(packet, sampleType, (i % 2) == 0, ref offset);
                    }
                    // Each fine/coarse pair counts as one sample. For example, 4 calibration
                    // observations add 2.
                    _totalSampleCount += numObs / 2;
                    // Small batches of one pair or less are added to the missing count, and to the
                    // sync counter in Sync mode, so the output timeline keeps a slot for them.
                    // Larger batches cancel any missing count.
                    if (numObs <= 2)
                    {
                        missingObs += numObs / 2; // we cant count on markers to correctly count missing obs
                        if (_g.usbPassthroughMode == UsbPassthroughMode.Sync && _doingSync) _syncCounter += (int)numObs / 2;
                    }
                    else
                        missingObs = 0;
                }

                if (_newDfp)
                {
                    lock (_newDfpList)
                    {
                        // One gap point is queued per whole _obsPerSample missing observations.
                        // For example, 250 missing at 100 per sample queue 2 points, and the
                        // remainder of 50 is dropped.
                        for (uint i = 0; i < (uint)(missingObs / Math.Max(1, _obsPerSample)); i++)
                        {
                            _newDfpList.Add(new newDataFilePoint(_missingDataArray, _g.captureDataMask, true));
                        }
                        // This is the total queue length, which includes items left over from
                        // earlier calls.
                        ptAdded = (uint)_newDfpList.Count;
                    }
                }

                if (_calibratedObs)
                {
                    lock (_calObsList)
                    {
                        for (uint i = 0; i < (uint)(missingObs / Math.Max(1, _obsPerSample)); i++)
                        {
                            CalibratedObs ob = CalibratedObs.Missing(1);
                            ob.sampleCount = _obsPerSample;
                            _calObsList.Add(ob);
                        }
                        // When both queues are active, the larger count is reported.
                        ptAdded = Math.Max(ptAdded, (uint)_calObsList.Count);
                    }
                }
            }
            return (ptAdded);
        }

        /// <summary>
        /// Signed counterpart of HVStoreCalibration, used by ProcessPacket. It reads 8 bytes at
        /// offset (main, USB, aux, ADC) and advances offset, checks the reading against the signed
        /// window averages when tracking, then appends it.
        /// </summary>
        void StoreCalibration(byte[] packet, pmapi.SampleType sampleType, bool fine, ref int offset)
        {
            // All four words are read as signed 16-bit values and must stay in this order.
            Int16 main = System.BitConverter.ToInt16(packet, offset);
            offset += 2;
            Int16 usb = System.BitConverter.ToInt16(packet, offset);
            offset += 2;
            Int16 aux = System.BitConverter.ToInt16(packet, offset);
            offset += 2;
            Int16 adc = System.BitConverter.ToInt16(packet, offset);
            offset += 2;


            float dev = Math.Abs(1F - VoltCalDeviation(adc)) + 1F;
            dev *= 10;
            if (fine)
            {
                if (sampleType == pmapi.SampleType.zeroCal)
                {

                    if (_trackCalStatus)
                    {
                        // The check uses the average before this reading is appended, so a first
                        // outlier is judged against earlier data only.
                        if ((_g.captureDataMask & _g.chanMain) != 0) CheckCalibration(sampleType, fine, main, MainZeroCalFine, _mainZeroCalFine.Count,
                            ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine zero");
                        if ((_g.captureDataMask & _g.chanUSB) != 0) CheckCalibration(sampleType, fine, usb, UsbZeroCalFine, _usbZeroCalFine.Count,
                            ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine zero");
                        if ((_g.captureDataMask & _g.chanAux) != 0) CheckCalibration(sampleType, fine, aux, AuxZeroCalFine, _auxZeroCalFine.Count,
                            ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine zero");
                    }
                    // Appending here moves the zero point used by the next measurements straight
                    // away.
                    MainZeroCalFine = main;
                    UsbZeroCalFine = usb;
                    AuxZeroCalFine = aux;
                }
                else
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0) CheckCalibration(sampleType, fine, main, MainRefCalFine, _mainRefCalFine.Count,
                            ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine ref");
                        if ((_g.captureDataMask & _g.chanUSB) != 0) CheckCalibration(sampleType, fine, usb, UsbRefCalFine, _usbRefCalFine.Count,
                            ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine ref");
                        if ((_g.captureDataMask & _g.chanAux) != 0) CheckCalibration(sampleType, fine, aux, AuxRefCalFine, _auxRefCalFine.Count,
                            ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine ref");
                    }
                    MainRefCalFine = main;
                    UsbRefCalFine = usb;
                    AuxRefCalFine = aux;
                }
            }
            else
            {
                if (sampleType == pmapi.SampleType.zeroCal)
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0) CheckCalibration(sampleType, fine, main, MainZeroCalCoarse, _mainZeroCalCoarse.Count,
                            ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse zero");
                        if ((_g.captureDataMask & _g.chanUSB) != 0) CheckCalibration(sampleType, fine, usb, UsbZeroCalCoarse, _usbZeroCalCoarse.Count,
                            ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse zero");
                        if ((_g.captureDataMask & _g.chanAux) != 0) CheckCalibration(sampleType, fine, aux, AuxZeroCalCoarse, _auxZeroCalCoarse.Count,
                            ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse zero");
                    }
                    MainZeroCalCoarse = main;
                    UsbZeroCalCoarse = usb;
                    AuxZeroCalCoarse = aux;
                }
                else
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0) CheckCalibration(sampleType, fine, main, MainRefCalCoarse, _mainRefCalCoarse.Count,
                            ref _mainCalStatus, ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse ref");
                        if ((_g.captureDataMask & _g.chanUSB) != 0) CheckCalibration(sampleType, fine, usb, UsbRefCalCoarse, _usbRefCalCoarse.Count,
                            ref _usbCalStatus, ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse ref");
                        if ((_g.captureDataMask & _g.chanAux) != 0) CheckCalibration(sampleType, fine, aux, AuxRefCalCoarse, _auxRefCalCoarse.Count,
                            ref _auxCalStatus, ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse ref");
                    }
                    MainRefCalCoarse = main;
                    UsbRefCalCoarse = usb;
                    AuxRefCalCoarse = aux;
                }
            }
            // Runs once per observation, after all enabled channels have been checked.
            if (_trackCalStatus) TrackCalStatus();
        }

        # endregion

        #region non-public fields

        /// <summary>
        /// Copy taken from _d in CommonInit and read for resistor offsets, voltage settings and
        /// hardware revision. Later code reads _d._statusPacket directly for firmware and protocol
        /// versions.
        /// </summary>
        private pmapi.StatusPacket _statusPacket = new pmapi.StatusPacket();
        /// <summary>
        /// Number of observations per output group, and also the divisor when turning missing
        /// observations into gap points.
        /// </summary>
        private uint _obsPerSample = 0;
        /// <summary>
        /// Window length for zero and reference calibration. TrackCalStatus switches it between 25
        /// and 3.
        /// </summary>
        private uint _calsToKeep = 25;

        /// <summary>
        /// When set, OutputDataPoint and the gap logic queue CalibratedObs items.
        /// </summary>
        private bool _calibratedObs = false;
        /// <summary>
        /// When set, newDataFilePoint items are queued. The two flags are independent, and either
        /// or both may be on.
        /// </summary>
        private bool _newDfp = false;
        /// <summary>
        /// 29 values, matching the 27 power/current/voltage statistics plus two markers in
        /// OutputDataPoint. Infinity makes each value test true in IsMissingFloat.
        /// </summary>
        private float[] _missingDataArray = new float[29] { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
				float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
				float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
				float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
				float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
				float.PositiveInfinity, float.PositiveInfinity };

        private Device _d = Device.Instance();
        /// <summary>
        /// Signed calibration windows hold boxed ints, and must only be filled through the int
        /// ArrayAdd overload.
        /// </summary>
        private ArrayList _mainZeroCalFine = new ArrayList();
        private ArrayList _mainRefCalFine = new ArrayList();
        private ArrayList _mainZeroCalCoarse = new ArrayList();
        private ArrayList _mainRefCalCoarse = new ArrayList();

        /// <summary>
        /// Voltage calibration windows filled by VoltCalDeviation, at most _voltCalstoKeep entries
        /// each. The main one is never written by VoltCalDeviation.
        /// </summary>
        private ArrayList _MainCalVolts = new ArrayList();
        private ArrayList _USBCalVolts = new ArrayList();
        private ArrayList _AuxCalVolts = new ArrayList();
        /// <summary>
        /// Fixed length for the voltage windows; TrackCalStatus does not change it.
        /// </summary>
        private uint _voltCalstoKeep = 10;


        private ArrayList _usbZeroCalFine = new ArrayList();
        private ArrayList _usbRefCalFine = new ArrayList();
        private ArrayList _usbZeroCalCoarse = new ArrayList();
        private ArrayList _usbRefCalCoarse = new ArrayList();
        private ArrayList _auxZeroCalFine = new ArrayList();
        private ArrayList _auxRefCalFine = new ArrayList();
        private ArrayList _auxZeroCalCoarse = new ArrayList();
        private ArrayList _auxRefCalCoarse = new ArrayList();


        /// <summary>
        /// Unsigned windows hold boxed UInt16 values for main and USB only, written by
        /// HVStoreCalibration and read by the second test in IsCalibrated.
        /// </summary>
        private ArrayList _mainZeroCalFineUnsigned = new ArrayList();
        private ArrayList _mainRefCalFineUnsigned = new ArrayList();
        private ArrayList _mainZeroCalCoarseUnsigned = new ArrayList();
        private ArrayList _mainRefCalCoarseUnsigned = new ArrayList();
        private ArrayList _usbZeroCalFineUnsigned = new ArrayList();
        private ArrayList _usbRefCalFineUnsigned = new ArrayList();
        private ArrayList _usbZeroCalCoarseUnsigned = new ArrayList();
        private ArrayList _usbRefCalCoarseUnsigned = new ArrayList();

        /// <summary>
        /// Derived in CommonInit from status packet offsets, and used only by
        /// AddMeasurementToDataPoint.
        /// </summary>
        private float _mainResistorFine = 0.0F;
        private float _mainResistorCoarse = 0.0F;
        private float _usbResistorFine = 0.0F;
        private float _usbResistorCoarse = 0.0F;
        private float _auxResistorFine = 0.0F;
        private float _auxResistorCoarse = 0.0F;

        /// <summary>
        /// Full-scale factors for fine and coarse ranges, chosen by CommonInit and then again by
        /// Reset, which runs last.
        /// </summary>
        private float _mainFineScale = 0.0F;
        private float _mainCoarseScale = 0.0F;
        private float _usbFineScale = 0.0F;
        private float _usbCoarseScale = 0.0F;
        private float _auxFineScale = 0.0F;
        private float _auxCoarseScale = 0.0F;

        /// <summary>
        /// Added to the zero window average in processUSBPacket. They are only loaded when
        /// checkFirmwareRevision is set.
        /// </summary>
        private float _mainFineZeroOffset = 0.0F;
        private float _mainCoarseZeroOffset = 0.0F;
        private float _usbFineZeroOffset = 0.0F;
        private float _usbCoarseZeroOffset = 0.0F;


        /// <summary>
        /// Voltages reported for channels not measured by AddMeasurementToDataPoint.
        /// </summary>
        private float _initMainVoltage = 0.0F;
        private float _initUsbVoltage = 0.0F;
        private float _initAuxVoltage = 0.0F;

        /// <summary>
        /// Overwritten in CommonInit from the status packet.
        /// </summary>
        private HardwareRevision _hardwareRevision = HardwareRevision.D;

        /// <summary>
        /// Observations in the current group. It is reset to 0 by OutputDataPoint, Clear and Reset.
        /// </summary>
        private uint _sampleCount = 0U;
        /// <summary>
        /// These hold sums while a group is being built and averages only after OutputDataPoint
        /// divides them.
        /// </summary>
        private float _avgMainCurrent = 0.0F;
        private float _avgUsbCurrent = 0.0F;
        private float _avgAuxCurrent = 0.0F;


        private float _avgMainVoltage = 0.0F;
        private float _avgUsbVoltage = 0.0F;
        private float _avgAuxVoltage = 0.0F;

        /// <summary>
        /// Min and max fields are seeded by the first observation of each group, so their starting
        /// values are never compared against.
        /// </summary>
        private float _minMainCurrent = 0.0F;
        private float _minUsbCurrent = 0.0F;
        private float _minAuxCurrent = 0.0F;

        private float _minMainVoltage = 0.0F;
        private float _minUsbVoltage = 0.0F;
        private float _minAuxVoltage = 0.0F;

        private float _maxMainCurrent = 0.0F;
        private float _maxUsbCurrent = 0.0F;
        private float _maxAuxCurrent = 0.0F;

        private float _maxMainVoltage = 0.0F;
        private float _maxUsbVoltage = 0.0F;
        private float _maxAuxVoltage = 0.0F;


        private Channel _voltChannel = Channel.Main;

        /// <summary>
        /// OR/AND accumulators for the two marker bits over the current group.
        /// </summary>
        private bool _orMarker0 = false;
        private bool _andMarker0 = false;
        private bool _orMarker1 = false;
        private bool _andMarker1 = false;

        /// <summary>
        /// Samples seen since Reset, counting calibration pairs, calibration and measurement
        /// observations. It gates IsCalibrated and CheckCalibration and timestamps warnings and
        /// failures.
        /// </summary>
        private ulong _totalSampleCount = 0;

        /// <summary>
        /// Defaults to true on the field, but CommonInit always overwrites it with the constructor
        /// argument.
        /// </summary>
        private bool _trackCalStatus = true;
        /// <summary>
        /// Per-channel status, with the sample counts of its most recent warning and failure
        /// readings, used by CheckCalibration's recovery timing.
        /// </summary>
        private CalibrationStatus _mainCalStatus = CalibrationStatus.OK;
        private ulong _lastMainCalWarning = 0;
        private ulong _lastMainCalFailure = 0;

        private CalibrationStatus _usbCalStatus = CalibrationStatus.OK;
        private ulong _lastUsbCalWarning = 0;
        private ulong _lastUsbCalFailure = 0;

        private CalibrationStatus _auxCalStatus = CalibrationStatus.OK;
        private ulong _lastAuxCalWarning = 0;
        private ulong _lastAuxCalFailure = 0;

        /// <summary>
        /// Output queues shared with consumer threads. Every add, count and drain locks the list
        /// itself.
        /// </summary>
        private ArrayList _newDfpList = new ArrayList();
        private ArrayList _calObsList = new ArrayList();

        /// <summary>
        /// Incremented for each zero or reference calibration observation in processUSBPacket.
        /// </summary>
        int _ZeroCalCount = 0;
        int _refCalCount = 0;
        #endregion

    }
}
