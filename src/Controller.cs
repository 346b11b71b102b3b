/*
 * Drives a power-capture session from the console. A singleton Controller opens the device,
 * applies output voltage and passthrough settings, builds start and stop trigger objects, and runs
 * a capture until a stop trigger, a power-limit failure or a device status sets the shared wait
 * handle ewh. During capture two worker threads run: ReadDataProc waits on a Win32 event and calls
 * HandleData to turn queued packets into points, and SaveThread repeatedly asks the data file to
 * write packets. HandleData passes each point through the Trgg subclasses, which latch once fired
 * and count pre-trigger, delay or after-trigger samples before their capture state changes. Nearly
 * all state lives in the GlobalSetting singleton, so StartWithTrigger must run before
 * WaitForCompleted. A file-only mode instead reads a saved file buffer by buffer and checks main
 * power limits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PowerTool
{
    /*
     *      Summary:
     * class Controller - the controller class of USBProtocol it implements singleton pattern
     * functions:
     *      public static Controller Instance() - get this class singleton object
     */
    class Controller
    {
        /// <summary>
        /// Divisor applied to the device's hardware sample rate when capture starts; a hardware
        /// rate of 5000 gives StartCapture an argument of 500.
        /// </summary>
        public const int g_rate = 10;
        /// <summary>
        /// volatile so that any thread reading the reference sees the instance once Instance has
        /// assigned it; creation itself is guarded by the lock in Instance.
        /// </summary>
        private static volatile Controller _instance = null;//instance pointer
        /// <summary>
        /// Shared completion signal: StartWithTrigger and AutomationDataFile create it, HandleData
        /// and HandleStatus set it, and WaitForCompleted blocks on it. Because it is static, every
        /// path shares one handle, and each new assignment replaces the previous one.
        /// </summary>
        private static EventWaitHandle ewh = null;

        /// <summary>
        /// Holds nearly all session state (data file, buffers, triggers, worker threads, exit
        /// code), which both this class and the trigger classes read and write.
        /// </summary>
        private GlobalSetting _setting = GlobalSetting.GetSettings();//class GlobalSetting singleton instance
        /// <summary>
        /// Second device reference, used for firmware checks, HV settings and CSV export alongside
        /// _device.
        /// </summary>
        private Device g_device = Device.Instance();
        /// <summary>
        /// Keeps the settings passed to StartWithTrigger; the trigger objects themselves are built
        /// from _setting.triggerSettingStruct.
        /// </summary>
        private TriggerSetting _settings = null;//class TriggerSetting instance
        private System.Threading.Thread _saveThread = null;//save file thread

        public Device _device = null;//class Device instance

        /// <summary>
        /// Records the last non-terminal status reported to HandleStatus; terminal statuses end the
        /// capture instead.
        /// </summary>
        NotificationStatus _errorStatus = NotificationStatus.Null;

        /// <summary>
        /// volatile because SaveThread polls it on its own thread while StopSampling, Close and
        /// WaitForCompleted clear it; it must be true before the save thread starts, or that loop
        /// exits at once.
        /// </summary>
        public volatile bool runSaveThread = true;//control saveThread state
        #region New PowerTool
        /// <summary>
        /// Create a controller
        /// </summary>
        protected Controller()
        {
        }

        /// <summary>
        /// Public interface to access this singleton object
        /// </summary>
        /// <returns>the controller</returns>
        public static Controller Instance()
        {
            // Locks on the Controller type for every call, so concurrent first calls create only
            // one instance.
            lock (typeof(Controller))
            {
                if (_instance == null)
                    _instance = new Controller();
            }
            return _instance;
        }

        ///////////////////////////////////////////////////////////////////////
        //
        //    RunAtConsole, controls open/close, capture, arming, etc. all from console
        //
        public void RunAtConsole()
        {
            // Takes one of three paths: checking a saved file when noPowerBox is set and a load
            // file is named, reporting missing hardware when there is no device, or configuring
            // the device and running a triggered capture.
            Console.WriteLine("    Controller: Run at Console");
            GlobalSetting setting = GlobalSetting.GetSettings();

            if (setting.noPowerBox == false)
            {
                // A device is requested only when hardware use is enabled; otherwise _device keeps
                // its previous value.
                _device = Device.Instance();
            }

            if (setting.noPowerBox && setting.loadFileName != null)
            {
                if (setting.dataFile == null)
                {
                    // Reuses a data file already held in the settings; otherwise opens the load
                    // file for reading.
                    setting.dataFile = new DataFileOperator(setting.loadFileName, FileMode.Open, false, false);
                }

                PowerToolBinData configInfoOld = new PowerToolBinData();
                // Read configurational informationOld
                setting.dataFile.ReadConfigSectionPt5(ref configInfoOld);//First: read configurational informationOld
                // The header is read before any samples, so the updated GlobalSetting is in place
                // before ValidateReadData reads its capture mask and field masks.
                DataFileOperator.ReadConfig(ref configInfoOld);//Update GlobalSetting

                UInt64 totalCount = configInfoOld.totalCount;//How many points
                setting.lCurBufferPos = 0;//Initialize pointer pos accotding File position


                setting.newCurBuffer = new newDataFileBuffer();

                // Walks the file one buffer at a time. Each pass reads at lCurBufferPos, validates
                // main power, and advances by the buffer's point count until the next step would
                // reach totalCount or validation fails. With totalCount 25000 and 10000-point
                // buffers, reads start at 0, 10000 and 20000; the third pass then stops because
                // 30000 is not below 25000.
                while (true)
                {
                    setting.dataFile.ReadSamplesBuffer(setting.lCurBufferPos, setting.newCurBuffer, 1);
                    if (!ValidateReadData(setting.newCurBuffer))
                        break;

                    if (totalCount > (setting.lCurBufferPos + setting.newCurBuffer.PointCount))
                    {
                        // Update pointer to file

                        setting.lCurBufferPos += setting.newCurBuffer.PointCount;
                        // The buffer is cleared before reuse, so the next read starts from an
                        // empty buffer object.
                        setting.newCurBuffer.Clear();
                        continue;
                    }
                    break;
                }

                // On a validation failure the exit code is the one set by ValidateReadData;
                // otherwise it is unchanged.
                Console.WriteLine("Exit Code [{0}] ({1})", (int)setting.exitCode, setting.exitCode);

                if (setting.noExitWait == false)
                {
                    Console.WriteLine("Please press Enter to exit...");
                    Console.ReadLine();
                }
            }
            else if (_device == null)
            {
                // /NoHardware with no file to load: there is no device to capture from.
                setting.exitCode = ExitCode.UnableToFindHardware;
                Console.WriteLine("Exit Code [{0}] ({1})", (int)setting.exitCode, setting.exitCode);
            }
            else
            {
                // StartWithTrigger opens the device again and sets UnableToFindHardware if that
                // open fails.
                _device.OpenDevice(setting.serialNumber);
                // checkFirmwareRevision selects between the HV calls (commonInit, current limits,
                // SetHvVout) and the classic SetVout calls throughout this class.
                if (g_device.checkFirmwareRevision)
                {
                    g_device.commonInit();
                }

                UsbPassthroughMode defValue = _device._statusPacket.usbPassthroughMode;
                // The passthrough mode is written only when one was requested (not Invalid) and it
                // differs from the mode the device reports in its status packet.
                if ((setting.cmdPassthroughMode != _device._statusPacket.usbPassthroughMode) && setting.cmdPassthroughMode != UsbPassthroughMode.Invalid)
                {
                    // config
                    _device.SetUsbPassthroughMode(setting.cmdPassthroughMode);
                }

                if (setting.startWithVout)
                {
                    if (g_device.checkFirmwareRevision)
                    {
                        // Both current limits are set to 65535 before any output voltage is
                        // applied.
                        g_device.SetRunTimeCurrentLimit(65535);
                        g_device.SetPowerUpCurrentLimit(65535);
                        if (setting.vout > 0)
                        {
                            setting.voutEnable = true;
                            // Converts the voltage to the device's integer form by multiplying by
                            // Parameters.FLOAT_TO_INT_SCALING_FACTOR; the cast then truncates
                            // toward zero.
                            int vout = (int)(setting.vout * Parameters.FLOAT_TO_INT_SCALING_FACTOR);
                            g_device.SetHvVout(vout);
                        }
                    }
                    else //classic pt5
                    {
                        if (setting.vout > 0)
                        {
                            setting.voutEnable = true;
                            // Classic units encode the offset above 2.0 in hundredths: vout 3.3
                            // gives 1.3 × 100, which Convert.ToByte rounds to 130. Convert.ToByte
                            // throws OverflowException when the result rounds below 0 or above
                            // 255, so vout must lie between 2.0 and about 4.55.
                            byte vout = Convert.ToByte((setting.vout - 2.0) * 100);
                            _device.SetVout(vout);
                        }
                        else
                        {
                            // A vout of zero or less turns the classic output off explicitly.
                            _device.SetVout(0);
                        }
                    }
                }


                // Capture runs only when a save file name is given. StartWithTrigger prepares the
                // file and triggers; WaitForCompleted then starts capture and blocks until ewh is
                // set.
                if (!string.IsNullOrEmpty(setting.saveFileName) && StartWithTrigger(setting.triggerSettingStruct))
                {
                    WaitForCompleted();
                }

                Console.WriteLine("Exit Code [{0}] ({1})", (int)setting.exitCode, setting.exitCode);

                if (setting.noExitWait == false)
                {
                    Console.WriteLine("Please press Enter to exit...");
                    Console.ReadLine();
                }
            }
        }


        /// <summary>
        /// Sets or clears the given bits in captureDataMask and returns which of them are now set:
        /// with Mask 0x0004, true returns 0x0004 and false returns 0.
        /// </summary>
        public UInt16 AddMask(UInt16 Mask, bool Value)
        {
            if (Value)
                _setting.captureDataMask |= Mask;
            else
                _setting.captureDataMask &= (UInt16)~Mask;

            return (UInt16)(_setting.captureDataMask & Mask);
        }

        /// <summary>
        /// Read-only overload: reports which bits of Mask are set without changing captureDataMask.
        /// </summary>
        public UInt16 AddMask(UInt16 Mask)
        {
            return (UInt16)(_setting.captureDataMask & Mask);
        }

        /// <summary>
        /// Returns the current data file name, or an empty string when that name is null.
        /// </summary>
        public string getFileName()
        {
            string fileName = "";
            if (_setting.dataFile.FileName != null)
                fileName = _setting.dataFile.FileName;

            return fileName;
        }

        /// <summary>
        /// When no data file is open, creates a temporary capture file at
        /// tempDirectory\serialNumber\tempFile, creating the serial-number folder as needed, and
        /// writes its configuration header before any samples. Returns the data file name.
        /// </summary>
        public string AutomationDataFile()
        {
            string fileName = "";
            if (_setting.dataFile == null)
            {

                PowerToolBinData newData = new PowerToolBinData();
                // Fill new file configurational information
                UInt16 captureDataMaskBak = _setting.captureDataMask;
                // The parse calls are run for their effect on the settings, including fieldCount
                // passed by ref; the mask they return is discarded when the saved captureDataMask
                // is restored.
                CmdLineParser.ParseCaptureField(_setting.captureDataMask);
                _setting.captureDataMask = CmdLineParser.ParseCaptureMask(_setting, ref _setting.fieldCount);
                _setting.captureDataMask = captureDataMaskBak;
                // Fill BIN configurational information
                DataFileOperator.FillBinStruct(ref newData);

                try
                {
                    string tempfileName = _setting.tempDirectory + '\\' + _setting.serialNumber;
                    if (!Directory.Exists(tempfileName))
                        Directory.CreateDirectory(tempfileName);


                    _setting.dataFile = new DataFileOperator(
                        tempfileName + "\\" + _setting.tempFile, FileMode.Create, false, false);

                    // Write new file configurational information
                    _setting.dataFile.WriteConfigSectionPt5(ref newData);
                    // The handle is manual-reset and created already signalled, so a WaitOne on it
                    // returns at once until another call replaces it.
                    ewh = new EventWaitHandle(false, EventResetMode.ManualReset);
                    ewh.Set();      
                }
                catch (Exception)
                {
                    // On failure, an opened file is closed and the exception is not passed on.
                    if (_setting.dataFile != null)
                        _setting.dataFile.CloseFile();
                }
            }
            if (_setting.dataFile.FileName != null)
                fileName = _setting.dataFile.FileName;

            return fileName;
        }

        /// <summary>
        /// Starts a capture on the given device without creating a save file. It opens the device,
        /// applies output voltage when voutEnable is set, builds triggers, starts capture, and
        /// launches the save and read threads. It returns false only when opening fails.
        /// </summary>
        public bool inDefStartSampling(Device device)
        {
            _device = device;
            string deviceSerialNumber = _setting.serialNumber;

            if (_device != null && !_device.OpenDevice(deviceSerialNumber))
            {
                Console.WriteLine("Cannot open the device: {0}", deviceSerialNumber);
                _setting.exitCode = ExitCode.UnableToFindHardware;
                Console.WriteLine("Exit Code [{0}]", (int)_setting.exitCode);

                return false;
            }
            // Uses the same two voltage encodings as RunAtConsole. The HV path takes a scaled
            // integer; the classic path takes (vout - 2.0) × 100 in a byte, where Convert.ToInt32
            // rounds and Convert.ToByte throws outside 0 to 255.
            if (_setting.voutEnable)
            {
                 if (_device.checkFirmwareRevision)
                 {
                     int vout = Convert.ToInt32(_setting.vout * Parameters.FLOAT_TO_INT_SCALING_FACTOR);
                     _device.SetHvVout(vout);
                 }
                 else
                 {
                    int vout = Convert.ToInt32((_setting.vout - 2.0) * 100);
                    _device.SetVout(Convert.ToByte(vout));
                 }
            }

            Thread.Sleep(1000);
            TriggerSetting ts = _setting.triggerSettingStruct;

            // Rebuilds the trigger objects from the current settings, so each capture starts with
            // unfired triggers and fresh sample counters.
            CalTriggerClass(ref _setting.trggStart, ref _setting.trggStop, ts);

            _device.StartCapture(_device._hwSampleRate / g_rate);

            _setting.captureDate = DateTime.Now.ToBinary();

            // Given the Windows CreateEvent arguments, this is an auto-reset event created
            // signalled, so ReadDataProc's first wait returns at once and drains whatever is
            // already queued.
            _setting._event = Win32.CreateEvent(IntPtr.Zero, false, true, IntPtr.Zero);
            _saveThread = new Thread(new ThreadStart(this.SaveThread));
            // runSaveThread and _bThreadExit are set before their threads start; both loops test
            // the flag on entry and would end immediately if it were false.
            runSaveThread = true;
            _saveThread.Start();

            _setting._thread = new Thread(new ThreadStart(this.ReadDataProc));
            _setting._bThreadExit = true;
            _setting._thread.Start();

            return true;
        }

        /// <summary>
        /// Ends a capture started by inDefStartSampling. It stops the device, tells the read thread
        /// to exit, closes the event, stops the save thread, and then turns output voltage off
        /// unless keepPower is set. The returned value is false.
        /// </summary>
        public bool StopSampling()
        {
            bool f = false;

            if (_device != null)
            {
                _device.StopCapture();

                if (_setting._thread != null)
                {
                    // Clearing _bThreadExit ends ReadDataProc at its next loop test, once its
                    // current wait returns or times out; the thread is not joined, only its
                    // reference dropped.
                    _setting._bThreadExit = false;
                    _setting._thread = null;
                }

                if (_setting._event != Win32.INVALID_HANDLE_VALUE)
                {
                    // The handle is replaced with INVALID_HANDLE_VALUE, so this block and the
                    // matching one in WaitForCompleted close it at most once.
                    Win32.CloseHandle(_setting._event);
                    _setting._event = Win32.INVALID_HANDLE_VALUE;
                }
            }

            runSaveThread = false;
            // Waits up to one second for SaveThread to finish its current WritePackets call; the
            // result of the join is not used.
            if (_saveThread.Join(1000))
            {
            }

            _saveThread = null;
            System.Threading.Thread.Sleep(1000);

            if (!_setting.keepPower)
            {
                if (_device.checkFirmwareRevision)
                    _device.SetHvVout(0);
                else
                    _device.SetVout(0);
            }
            return f;
        }

        /// <summary>
        /// Stops the save loop, finalizes the data file and closes the device. Finalizing updates
        /// the total count, rewrites the header from the current settings and closes the file.
        /// dataFile is then set to null, so a second Close skips the file work.
        /// </summary>
        public bool Close()
        {
            bool f = true;
            if (runSaveThread)
                runSaveThread = false;


            if (_setting.dataFile != null)
            {
                // Update configurational information
                UInt64 count = 0;
                if (_setting.newCurBuffer != null)
                {
                    _setting.newCurBuffer.PointCount = _setting.newCurBuffer.PointCount;
                    count = _setting.newCurBuffer.PointCount;
                }
                // Passes lCurBufferPos together with the number of points still held in the
                // current buffer, or zero when there is no buffer.
                _setting.dataFile.ModifyConfigTotalCount(_setting.lCurBufferPos, count);
                // Write  config information
                PowerToolBinData newData = new PowerToolBinData();

                // Fill BIN configurational information
                DataFileOperator.FillBinStruct(ref newData);
                _setting.dataFile.WriteConfigSectionPt5(ref newData);
                _setting.dataFile.CloseFile();

                _setting.dataFile = null;
            }

            if (_device != null)
                _device.CloseDevice();

            return f;
        }
        #endregion

        /// <summary>
        /// The last sample count recorded in the shared selection data; the private WriteCSVFile
        /// uses it as the end of the export range.
        /// </summary>
        public ulong sampleEnd { get { return GlobalSetting.GetSettings().selectionData.sampleCount; } }

        /*
         *      Summary:
         * Properties:
         * */
        public SelectionData SelectionData
        {
            get
            {
                return _setting.selectionData;
            }
        }

        public ulong missingSampleCount { get { return GlobalSetting.GetSettings().selectionData.missingCount; } }

        /*
         *      Summary:
         * Functions:
         * */
        public bool StartWithTrigger(TriggerSetting settings)
        {
            // Prepares a triggered capture without starting it. It passes HandleData and
            // HandleStatus to the device as its data and status callbacks, opens the device,
            // creates the save file with its header and an empty buffer at position 0, and builds
            // the trigger objects. WaitForCompleted must follow, since it starts the capture and
            // waits on the ewh created here.
            _device = Device.Instance();
            if (_device != null)
            {
                _device.AttachEvent(new DataArrived(HandleData), new StatusChanged(HandleStatus));
            }
            // check self power property
            _settings = settings;
            bool bVoutEnable = _setting.voutEnable;
            string deviceSerialNumber = _setting.serialNumber;

            if (_device != null && !_device.OpenDevice(deviceSerialNumber))
            {
                Console.WriteLine("Cannot open the device: {0}", deviceSerialNumber);
                _setting.exitCode = ExitCode.UnableToFindHardware;
                Console.WriteLine("Exit Code [{0}]", (int)_setting.exitCode);

                return false;
            }
            // voutEnable is read before OpenDevice and written back afterwards, so the value in
            // effect afterwards is the one from before the open.
            _setting.voutEnable = bVoutEnable;
            // Makes tempDirectory end with a backslash so file names can be appended directly; an
            // empty tempDirectory makes Substring throw.
            if (!_setting.tempDirectory.Substring(_setting.tempDirectory.Length - 1).Equals("\\"))
                _setting.tempDirectory += '\\';
            // create the file
            // Fill in Fields

            UInt16 captureDataMaskBak = _setting.captureDataMask;
            CmdLineParser.ParseCaptureField(_setting.captureDataMask);
            _setting.captureDataMask = CmdLineParser.ParseCaptureMask(_setting, ref _setting.fieldCount);
            _setting.captureDataMask = captureDataMaskBak;

            PowerToolBinData newData = new PowerToolBinData();
            // Fill BIN configurational information
            DataFileOperator.FillBinStruct(ref newData);

            // With no save file name, no file or buffer is created here.
            if (_setting.saveFileName != null)
            {
                try
                {
                    _setting.dataFile = new DataFileOperator(_setting.saveFileName, FileMode.Create, false, false);

                    // Write new file configurational information
                    _setting.dataFile.WriteConfigSectionPt5(ref newData);
                    // The first buffer starts at point index 0 and holds fieldCount values per
                    // point, as set by the parse calls above.
                    _setting.newCurBuffer = new newDataFileBuffer(0, _setting.fieldCount);

                    _setting.lCurBufferPos = 0;//Current buffer pointer pos start as 0
                }
                catch
                {
                    // Any failure while creating or writing the file aborts with
                    // CaptureFileWriteError before the triggers are built.
                    Console.WriteLine("Write Data File Error.");
                    _setting.exitCode = ExitCode.CaptureFileWriteError;
                    Console.WriteLine("Exit Code [{0}]", (int)_setting.exitCode);
                    return false;
                }
            }

            _setting.captureSample = new CaptureSample();
            _setting.captureSample.sampleRate = _setting.hwSampleRate / _setting.swSampleRate;
            TriggerSetting ts = _setting.triggerSettingStruct;

            CalTriggerClass(ref _setting.trggStart, ref _setting.trggStop, ts);
            // A fresh manual-reset handle created unsignalled: once HandleData or HandleStatus
            // sets it, it stays set and WaitForCompleted's wait returns.
            ewh = new EventWaitHandle(false, EventResetMode.ManualReset);
            return true;
        }

        /// <summary>
        /// Builds the start and stop trigger objects from the settings and stores them through the
        /// ref parameters. Start type A fires immediately only in DEBUG run mode, since TrggManual
        /// keeps bFlag false otherwise; type E always starts fired. A type with no matching case
        /// leaves the existing trigger in place.
        /// </summary>
        public static void CalTriggerClass(ref Trgg trggStart, ref Trgg trggStop, TriggerSetting ts)
        {
            switch (ts.start.startType)
            {
                case StartType.A: trggStart = new TrggManual(true, GlobalSetting.GetSettings().runMode); break;
                case StartType.B: trggStart = new TrggMarker(ts.start.markerNum); break;
                case StartType.C: trggStart = new TrggTime(ts.start.timeNum, ts.start.timeScale); break;
                case StartType.D: 
                    trggStart = new TrggCondition(ts.start.field, ts.start.condition, ts.start.value); break;
                case StartType.E: trggStart = new TrggManual(true); break; 
                default: break;
            }

            // Pre-trigger buffering is not applied to a manual start. For other starts, setting
            // SamplesBefore clears CaptureState, so capture waits until the buffered points are
            // moved in.
            if (ts.start.capBefore == CaptureBefore.B && !(trggStart is TrggManual))
                trggStart.SamplesBefore = ts.start.beforeNum;

            // A start delay counts points after the trigger fires, and capture begins when it
            // reaches zero. The delay is ignored when SamplesBefore is also set, because
            // ProcessConditionBuffer returns early once fired with samplesBefore above zero.
            if (ts.start.capAfter == CaptureAfter.A)
                trggStart.SamplesDelay = ts.start.afterNum;

            switch (ts.stop.endType)
            {
                // A manual stop never fires on its own, so the capture ends only when ewh is set
                // by a power-limit failure or a device status.
                case EndType.A: trggStop = new TrggManual(false); break;
                case EndType.B: trggStop = new TrggMarker(ts.stop.markerNum); break;
                case EndType.C: trggStop = new TrggSamples(ts.stop.samplesNum); break;
                case EndType.D: trggStop = new TrggTime(ts.stop.timeNum, ts.stop.timeScale); break;
                case EndType.E: trggStop = new TrggCondition(ts.stop.field, ts.stop.condition, ts.stop.value); break;
                default: break;
            }

            // After-trigger samples keep CaptureState false once the stop fires, so HandleData
            // ends the capture only when that count runs out.
            if (ts.stop.isCaptureAfter == IsCapture.A)
                trggStop.SamplesAfter = ts.stop.afterNum;

        }

        /// <summary>
        /// Returns iInput if it divides iHWRate; otherwise returns the nearest divisor of iHWRate
        /// above or below it. With iHWRate 1000 and iInput 300, the search finds 500 and 250; 500
        /// is 200 away and 250 only 50, so 250 is returned. iInput must be positive, since zero
        /// makes the modulo throw.
        /// </summary>
        public static int calClosestValueOfSampleRate(int iHWRate, int iInput)
        {
            int iCalInput = 0;

            int iMax = 0;			//Max
            int iMin = 0;			//Min

            if ((iHWRate % iInput) > 0)		//SW % HW = remainder, if the result has a remainder, use closest input
            {
                for (int i = iInput; i <= iHWRate; i++)
                {
                    if ((iHWRate % i) == 0)
                    {
                        iMax = i;
                        break;
                    }
                }

                // When iInput exceeds iHWRate, the upward search finds nothing and iMax stays 0.
                // This downward search then yields iHWRate itself: 1500 against 1000 gives 1000.
                for (int j = iInput; j > 0; j--)
                {
                    if ((iHWRate % j) == 0)
                    {
                        iMin = j;
                        break;
                    }
                }

                // A tie goes to iMax: with iHWRate 1000 and iInput 15, both 20 and 10 are 5 away,
                // so 20 is returned.
                if (iMax == 0 || (iMax - iInput) > (iInput - iMin))
                    iCalInput = iMin;
                else
                    iCalInput = iMax;
            }
            else
            {
                iCalInput = iInput;
            }

            return iCalInput;
        }
        /*
         *      Summary: write packets into file
         */
        public void SaveThread()
        {
            // Runs on its own thread while runSaveThread is true, calling WritePackets repeatedly.
            // The flag is checked only between calls, so stopping waits for the current call to
            // return.
            while (runSaveThread == true)
            {
                _setting.dataFile.WritePackets(true, true);
            }
        }

        public int WaitForCompleted()
        {
            // Runs a capture prepared by StartWithTrigger to its end. It opens the device, starts
            // capture and both worker threads, and blocks on ewh. It then stops the device, turns
            // off output unless keepPower is set, and stops the save thread. Finally it finalizes
            // the file header and the optional CSV, closes the file and the device, and returns 0.
            Thread saveThread = null;
            Console.WriteLine("    Controller: Waiting For Completion...");
            if (_device != null)
            {
                _setting.captureDate = DateTime.Now.ToBinary();

                _device.OpenDevice(_setting.serialNumber);
                _device.StartCapture(_device._hwSampleRate / g_rate);

                _setting.captureDate = DateTime.Now.ToBinary();
                _setting._event = Win32.CreateEvent(IntPtr.Zero, false, true, IntPtr.Zero);
                saveThread = new Thread(new ThreadStart(this.SaveThread));
                runSaveThread = true;
                saveThread.Start();

                _setting._thread = new Thread(new ThreadStart(this.ReadDataProc));
                _setting._bThreadExit = true;
                _setting._thread.Start();
            }
            // Blocks until HandleData signals a stop trigger or a power-limit failure, or
            // HandleStatus signals a terminal device status; with a manual stop, only the latter
            // two end the wait.
            ewh.WaitOne();

            if (_device != null)
            {
                _device.StopCapture();

                if (_device.checkFirmwareRevision)
                {
                    // On the HV firmware path, a separate Win32.stopSampling call follows
                    // StopCapture.
                    Win32.stopSampling();
                }
                if (_setting._thread != null)
                {
                    _setting._bThreadExit = false;
                    _setting._thread = null;
                }

                if (_setting._event != Win32.INVALID_HANDLE_VALUE)
                {
                    Win32.CloseHandle(_setting._event);
                    _setting._event = Win32.INVALID_HANDLE_VALUE;
                }

                if (!_setting.keepPower)
                {
                    // The device is reopened before the voltage is turned off, because
                    // HandleStatus closes it when a terminal status ends the capture.
                    _device.OpenDevice(_setting.serialNumber);
                    if (_device.checkFirmwareRevision)
                    {
                        _device.SetHvVout(0);
                    }
                    else
                    {
                        _device.SetVout(0);
                    }
                }
            }

            runSaveThread = false;
            if (!saveThread.Join(1000))
            {
            }
            saveThread = null;

           

            // Update configurational information
            if (_setting.dataFile != null)
            {
                UInt64 count = 0;
                if (_setting.newCurBuffer != null)
                {
                    _setting.newCurBuffer.PointCount = _setting.newCurBuffer.PointCount;
                    count = _setting.newCurBuffer.PointCount;
                }

                // The same finalization as Close: the total count is updated and the header is
                // rewritten from the current settings.
                _setting.dataFile.ModifyConfigTotalCount(_setting.lCurBufferPos, count);
                // Write  config information
                PowerToolBinData newData = new PowerToolBinData();

                // Fill BIN configurational information
                DataFileOperator.FillBinStruct(ref newData);
                _setting.dataFile.WriteConfigSectionPt5(ref newData);

                // Write CSV file
                if (_setting.triggerSettingStruct.stop.exportCsv)
                {
                    // CSV export must run before CloseFile and before dataFile is set to null,
                    // because WriteCSVFile takes its name from the open data file.
                    WriteCSVFile(null);
                }

                _setting.dataFile.CloseFile();

                _setting.dataFile = null;
            }

            _device.CloseDevice();

            return 0;
        }

        private void WriteCSVFile(string fileName)
        {
            // Exports from the recorded trigger start to the last sample count, at the granularity
            // chosen in the stop settings. The CSV name is the data file's name with no directory
            // or extension, plus .csv, so the path handed to FileExport has no directory; a
            // non-null fileName replaces that name.
            string csvFileName = System.IO.Path.GetFileNameWithoutExtension(_setting.dataFile.FileName) + ".csv";
            if (fileName != null)
            {
                csvFileName = fileName + ".csv";
            }

            ulong sampleStart = _setting.selectionData.triggerStart;
            ulong sampleEnd = _setting.selectionData.sampleCount;

            // Create list of fields to output
            bool[] visible = new bool[65535]; //enough to hold all (androgynous) masks                
            // visible is indexed by a combined channel|field mask, so the 65535 entries cover
            // every mask value up to 65534.
            getVisible(ref visible);

            // The units follow the order of fieldMasks in getVisible: average, then minimum, then
            // maximum, each as current, power and voltage.
            string[] filedunits = { "mA", "mW", "V", "mA", "mW", "V", "mA", "mW", "V" };

            FileExport.WriteCSVFileParams p = new FileExport.WriteCSVFileParams();
            p.fileName = csvFileName;
            Console.WriteLine(p.fileName);
            p.sampleStart = sampleStart;
            p.sampleEnd = sampleEnd;
            p.granularity = (uint)_setting.triggerSettingStruct.stop.exportGranularity;
            p.visible = visible;
            p.timeUnit = "seconds";
            p.timeIndex = 0;
            p.currentIndex = 1;
            p.voltIndex = 0;
            p.powerIndex = 1;
            p.fieldUnits = filedunits;
                       
            FileExport.WriteCSVFile(_setting, this.g_device, p);
        }

        /// <summary>
        /// Public variant that exports an explicit sample range at a given granularity instead of
        /// the trigger-based range; the same naming rule and field selection apply.
        /// </summary>
        public void WriteCSVFile(string fileName, ulong lowIndex, ulong highIndex,UInt32 granularity)
        {
            string csvFileName = System.IO.Path.GetFileNameWithoutExtension(_setting.dataFile.FileName) + ".csv";
            if (fileName != null)
            {
                csvFileName = fileName + ".csv";
            }

            ulong sampleEnd = _setting.selectionData.sampleCount;

            // Create list of fields to output
            bool[] visible = new bool[65535]; //enough to hold all (androgynous) masks                
            getVisible(ref visible);
            string[] filedunits = { "mA", "mW", "V", "mA", "mW", "V", "mA", "mW", "V" };

            FileExport.WriteCSVFileParams p = new FileExport.WriteCSVFileParams();
            p.fileName = csvFileName;
            Console.WriteLine(p.fileName);
            p.sampleStart = lowIndex;
            p.sampleEnd = highIndex;
            p.granularity = granularity;
            p.visible = visible;
            p.timeUnit = "seconds";
            p.timeIndex = 0;
            p.currentIndex = 1;
            p.voltIndex = 0;
            p.powerIndex = 1;
            p.fieldUnits = filedunits;

            FileExport.WriteCSVFile(_setting, g_device, p);
        }

        /// <summary>
        /// Marks visible[channel | field] for each channel and each field that captureDataMask both
        /// include. With Main and Aux captured and only the average and maximum current fields,
        /// four entries are set: Main|AvgCurr, Main|MaxCurr, Aux|AvgCurr and Aux|MaxCurr.
        /// </summary>
        private void getVisible(ref bool[] visible)
        {
            // Create list of fields to output

            UInt16[] chanMasks = new UInt16[3] {
                _setting.chanMain,
                _setting.chanUSB,
                _setting.chanAux
            };

            string[] chanName = new string[3] {
                "Main",
                "USB",
                "Aux"
            };

            UInt16[] fieldMasks = new UInt16[] {    _setting.fieldAvgCurr, 
                                                           _setting.fieldAvgPwr, 
                                                           _setting.fieldAvgVolt, 
                                                           _setting.fieldMinCurr, 
                                                           _setting.fieldMinPwr,
                                                           _setting.fieldMinVolt, 
                                                           _setting.fieldMaxCurr, 
                                                           _setting.fieldMaxPwr, 
                                                           _setting.fieldMaxVolt
            };


            for (int chanCounter = 0; chanCounter < chanMasks.GetLength(0); chanCounter++)
            {
                for (int fieldCounter = 0; fieldCounter < fieldMasks.GetLength(0); fieldCounter++)
                {
                    // A channel whose bits are absent from captureDataMask contributes no entries
                    // for any field.
                    if ((_setting.captureDataMask & chanMasks[chanCounter]) == 0)   // channel not selected - skip it
                        continue;
                    UInt16 curmask = (UInt16)(chanMasks[chanCounter] | fieldMasks[fieldCounter]);
                    if ((_setting.captureDataMask & fieldMasks[fieldCounter]) != 0)
                    {
                        visible[curmask] = true;
                    }
                }
            }

        }

        /// <summary>
        /// Writes a fixed-width field of maxLen + 1 bytes: a length byte, the first min(maxLen,
        /// length) characters each cast to a byte, then zeros. For "abc" with maxLen 8 this is 3,
        /// the three character bytes and five zeros, nine bytes in all. The cast keeps only the low
        /// eight bits of each character.
        /// </summary>
        private void WritePaddedString(BinaryWriter wr, string str, byte maxLen)
        {
            byte len = (byte)Math.Min(maxLen, str.Length);
            wr.Write(len);
            Int32 i;
            for (i = 0; i < len; i++)
            {
                byte b = (byte)(str[i]);
                wr.Write(b);
            }
            for (; i < maxLen; i++)
            {
                wr.Write((byte)0);
            }
        }

        private void MissingCalObs(ref CalibratedObs obs)
        {
            obs.SetMissing(1);
        }

        private void ZeroCalObs(ref CalibratedObs obs)
        {
            obs.SetZero();
        }


        /// <summary>
        /// Read Data Thread
        /// </summary>
        public void ReadDataProc()
        {
            // Loops until StopSampling or WaitForCompleted clears _bThreadExit. A wait that times
            // out after DEFAULT_TIMEOUT returns a non-zero code and simply repeats the loop, which
            // lets the flag be checked again.
            while (_setting._bThreadExit)
            {
                Int32 dwEvent = Win32.WaitForSingleObject(_setting._event, _device.DEFAULT_TIMEOUT);

                // A return of 0 (WAIT_OBJECT_0) means the event was signalled.
                if (dwEvent == 0)
                {
                    if (_device != null)
                    {
                        // The event is reset before the queue is drained, so packets that
                        // arrive during HandleData are picked up on the next pass.
                        Win32.ResetEvent(_setting._event);
                        HandleData(_device,_device._DataQueue.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Lists, in fieldMask order, the field masks whose channel bits and non-channel bits both
        /// overlap what captureDataMask selects. ValidateReadData uses each entry's position in
        /// this list as its index into a point's values.
        /// </summary>
        public static ArrayList GetFieldMaskUint16Array()
        {
            ArrayList a = new ArrayList();

            GlobalSetting gs = GlobalSetting.GetSettings();

            UInt16 ChanField = (UInt16)(gs.captureDataMask & gs.chanMask);
            UInt16 OtherField = (UInt16)(gs.captureDataMask & ~gs.chanMask);

            for (int i = 0; i < gs.fieldMask.Length; i++)
            {
                UInt16 ChanFieldMask = (UInt16)(gs.fieldMask[i] & gs.chanMask);
                UInt16 OtherFieldMask = (UInt16)(gs.fieldMask[i] & ~gs.chanMask);

                // For example, with Main and AvgPwr captured, an entry combining chanMain and
                // fieldAvgPwr is kept, while one combining chanUSB and fieldAvgPwr is skipped
                // because its channel bit is not captured.
                if ((ChanField & ChanFieldMask) != 0 && (OtherField & OtherFieldMask) != 0)
                {
                    a.Add(gs.fieldMask[i]);
                }
            }

            return a;
        }
        /// <summary>
        /// </summary>
        /// <param name="device">class device instance</param>
        /// <param name="size">data amount</param>
        /// <remarks>
        ///     Function: Analysis buffer data, output to file. Transfer  Package data to CalibratedObs(may include testing)
        ///     Calculated with Triggering.
        /// </remarks>
        public void HandleData(Device device, int size)
        {
            // Called from ReadDataProc and also passed to the device as its DataArrived callback.
            // It drains the device queue and decodes the packets, swizzling them first on the HV
            // firmware path. It then pairs each processed point with the calibrated observation at
            // the same index, checks main power limits, runs the start trigger, fills the capture
            // buffer and checks the stop trigger. The size argument is not read.
            if (_device == null)
                return;

            // The raw single byte arrays are returned from this call:
            List<byte[]> packets = new List<byte[]>();
            _device.GetDataFromQueue(ref packets);
            
            if (_device.checkFirmwareRevision)
            {
                foreach (byte[] b in packets)
                {
                    byte[] c = _device.SwizzleUSB(b);
                    _device._engine.processUSBPacket(c);
                }
            }
            else
            {
                foreach (byte[] b in packets)
                    _device._engine.ProcessPacket(b);
            }   
            
            // Retrieve processed points and calibrated observations
            ArrayList pointList = _device._engine.GetPointList();

            if (pointList == null || pointList.Count == 0)
                return;

            ArrayList calibratedObsList = _device._engine.GetCalObsList();
                
            if (calibratedObsList == null || calibratedObsList.Count == 0)
                return;

            bool marker = false;
            // Only the common length of the two lists is visited; extra entries in the longer list
            // are not handled in this call.
            for (int counter = 0; counter < Math.Min(pointList.Count, calibratedObsList.Count); counter++)
            {
                // These will have the same sampleCounter in their datapacket
                newDataFilePoint dfp = (newDataFilePoint)pointList[counter];
                CalibratedObs cal = (CalibratedObs)calibratedObsList[counter];

                if (cal == null)
                    continue;
                marker = cal.orMarker0;

                // Observations marked missing are skipped entirely, reaching neither the triggers
                // nor the buffer.
                if (!cal.isMissing)
                {
                    // Detect power min/max errors                      
                    if (cal.avgMainPower >= _setting.testMaxMainPower || cal.avgMainPower < _setting.testMinMainPower)
                    {
                        // Average main power at or above testMaxMainPower, or below
                        // testMinMainPower, fails the test: the exit code is set, ewh is
                        // signalled, and the remaining points of this batch are dropped.
                        _setting.exitCode = ExitCode.TestMinMaxPowerFailureInCaptureData;
                        Console.WriteLine("Exit On " + _setting.exitCode.ToString());
                        //Stop
                        ewh.Set();
                        return;
                    }
                    bool isTrigger = false;
                    // The start trigger is evaluated until it has both fired and enabled capture,
                    // and is skipped after that. isTrigger marks the point on which it was
                    // evaluated, so that point is not also fed to the stop trigger.
                    if(!_setting.trggStart.CurState || !_setting.trggStart.CaptureState)
                        isTrigger = _setting.trggStart.IsOK(dfp, marker);
                    if (_setting.trggStart.CurState)
                    {
                        if (_setting.newCurBuffer == null)
                        {
                            // A new buffer is created at lCurBufferPos after each 10000-point
                            // rollover below.
                            _setting.newCurBuffer = new newDataFileBuffer(_setting.lCurBufferPos, _setting.fieldCount);
                        }
                        // Fired but not yet capturing: the trigger's pre-trigger points are moved
                        // into the buffer, and curvePointCount restarts at their count. A delayed
                        // start has no pre-trigger window, so this returns 0 on each delayed point
                        // until the delay runs out.
                        if (!_setting.trggStart.CaptureState)
                        {
                            // Add points to buffer while waiting for condition
                            _setting.curvePointCount = _setting.trggStart.AddBufferBeforeTrigger(_setting.newCurBuffer, (UInt64)_setting.lCurBufferPos, _setting.fieldCount);
                        }
                        else
                        {
                            _setting.newCurBuffer.AddPoint(dfp);
                            _setting.curvePointCount += 1;

                            // Every 10000 captured points, lCurBufferPos advances by 10000 and the
                            // buffer is dropped, so the next point starts a new buffer at the new
                            // position; prePos records the running point count.
                            if (_setting.newCurBuffer.PointCount >= 10000)
                            {
                                _setting.prePos = (long)(_setting.curvePointCount);
                                _setting.lCurBufferPos += 10000;
                                _setting.newCurBuffer.Clear();
                                _setting.newCurBuffer = null;
                            }
                        }
                    }
                    if (_setting.trggStart.CurState && _setting.trggStart.CaptureState  && !isTrigger)
                    {
                        // The stop trigger ends the capture only when it has fired and any
                        // after-trigger count has also run out.
                        _setting.trggStop.IsOK(dfp, marker);
                        if (_setting.trggStop.CurState && _setting.trggStop.CaptureState)
                        {
                            ewh.Set();
                            packets.Clear();
                            Console.WriteLine("Exit On Trigger Stopped:{0}", _setting.curvePointCount);
                            return;
                        }
                    }
                }
            }
            // prePos is brought up to the running count after each batch that ends without a stop.
            _setting.prePos = (long)_setting.curvePointCount;
            packets.Clear();
        }

        /// <summary>
        /// Stopped, send-error, checksum-error and disconnect statuses end the session: capture is
        /// stopped, the device is closed and ewh is set so WaitForCompleted resumes. Any other
        /// status is only recorded.
        /// </summary>
        private void HandleStatus(Device device, NotificationStatus status)
        {
            if (status == NotificationStatus.Stopped ||
                status == NotificationStatus.SentPacketError ||
                status == NotificationStatus.ChecksumError ||
                status == NotificationStatus.Disconnected)
            {
                Console.WriteLine("Exit On HandleStatus Stopped");
                _device.StopCapture();
                _device.CloseDevice();
                ewh.Set();
            }
            else
            {
                _errorStatus = status;
            }
        }

        /// <summary>
        /// Checks each point of a buffer against the main power limits and returns false at the
        /// first failure, with an exit code that depends on whether a file was loaded. Without the
        /// average power field in captureDataMask, no point is checked and the result is false. If
        /// no listed field equals chanMain|fieldAvgPwr, mainPower stays 0, and 0 is tested against
        /// the limits.
        /// </summary>
        public bool ValidateReadData(newDataFileBuffer buffer)
        {
            bool fReturn = true;

            if ((_setting.captureDataMask & _setting.fieldAvgPwr) != 0)
            {
                ArrayList fieldArray = GetFieldMaskUint16Array();

                for (int counter = 0; counter < buffer.PointCount; counter++)
                {
                    newDataFilePoint dfp = buffer.GetPoint(counter);
                    Single mainPower = 0;
                    for (int iIndex = 0; iIndex < fieldArray.Count; iIndex++)
                    {
                        if ((UInt16)fieldArray[iIndex] == (_setting.chanMain | _setting.fieldAvgPwr))
                            mainPower = dfp.Point[iIndex];
                    }
                    // Detect power min/max errors                      
                    if (mainPower >= _setting.testMaxMainPower || mainPower < _setting.testMinMainPower)
                    {
                        fReturn = false;
                        _setting.exitCode = _setting.loadFileName == null ? ExitCode.TestMinMaxPowerFailureInCaptureData : ExitCode.TestMinMaxPowerFailuerInFileData;
                        Console.WriteLine("Exit On " + _setting.exitCode.ToString());
                        break;
                    }
                }
            }
            else
            {
                fReturn = false;
                Console.WriteLine("Exit On no Power Avg field(s) selected when test power.");
                _setting.exitCode = _setting.loadFileName == null? ExitCode.TestMinMaxPowerFailureInCaptureData : ExitCode.TestMinMaxPowerFailuerInFileData;
            }

            return fReturn;
        }
    }

    #region New Powertool Trggs

    /*
     *      Summary:
     * class Trgg:
     * Methods:
     * public bool IsOK(newDataFilePoint dfp, bool marker):
     *      To determine if the DataFilePoint should be saved or not
     * */
    public abstract class Trgg
    {
        /// <summary>
        /// Decides for each point whether the trigger has fired. Subclasses call
        /// ProcessConditionBuffer first, then latch bFlag once their condition holds.
        /// </summary>
        public abstract bool IsOK(newDataFilePoint dfp, bool marker);

        /// <summary>
        /// True once the trigger has fired; each subclass returns early once it is set. For a
        /// manual trigger created false, only this setter can make it true.
        /// </summary>
        public bool CurState
        {
            get
            {
                return bFlag;
            }
            set
            {
                bFlag = value;
            }
        }

        /// <summary>
        /// True when points may be captured (start trigger) or the stop may take effect (stop
        /// trigger). It starts true and is cleared by any of the three sample-count setters. It
        /// becomes true again when the pre-trigger points are moved in, or when a delay or after
        /// count runs out.
        /// </summary>
        public bool CaptureState
        {
            get
            {
                return bCapture;
            }
        }

        public int SamplesBefore
        {
            get
            {
                return samplesBefore;
            }
            set
            {
                samplesBefore = value;
                bCapture = false;                    
            }
        }

        public int SamplesDelay
        {
            get
            {
                return samplesDelay;
            }
            set
            {
                samplesDelay = value;
                bCapture = false;
            }
        }

        public int SamplesAfter
        {
            get
            {
                return samplesAfter;
            }
            set
            {
                samplesAfter = value;
                bCapture = false;
            }
        }
        public newDataFileBuffer NewBuffer
        {
            get
            {
                return newBuffer;
            }
        }

        protected bool bFlag = false;

        protected bool bCapture = true;
        protected int samplesBefore = 0;
        protected int samplesDelay = 0;
        protected int samplesAfter = 0;
        /// <summary>
        /// Sliding window of pre-trigger points kept by ProcessConditionBuffer. It is created on
        /// first use, then handed over and released by AddBufferBeforeTrigger.
        /// </summary>
        public newDataFileBuffer newBuffer = null;

        /// <summary>
        /// Runs at the start of every IsOK, before the subclass updates bFlag. So the point on
        /// which a trigger fires still enters the pre-trigger window, and delay or after counts
        /// start on the following point. Only one count acts per call, checked in the order before,
        /// delay, after.
        /// </summary>
        protected void ProcessConditionBuffer(newDataFilePoint dfp)
        {
            if (bFlag && samplesBefore > 0) return;
            // Keeps at most samplesBefore points by dropping the oldest: with samplesBefore 3,
            // after five points the window holds points 3, 4 and 5.
            if (samplesBefore > 0)
            {
                if (newBuffer == null) newBuffer = new newDataFileBuffer();
                if (newBuffer.PointCount >= samplesBefore)
                    newBuffer.RemoveEntry(0);
                newBuffer.AddPoint(dfp);
            }
            else if (samplesDelay > 0 && bFlag)
            {
                // With SamplesDelay 2 and a trigger on point n, the count reaches zero on point
                // n+2, and capture is enabled from then on.
                samplesDelay--;
                if (samplesDelay == 0)
                {
                    Console.WriteLine(DateTime.Now + " Start:delay trigger over.");
                    bCapture = true;
                }
            }
            else if (samplesAfter > 0 && bFlag) // Continue to collect samples after trigger
            {               
                samplesAfter--;
                if (samplesAfter == 0)
                {
                    bCapture = true;
                    Console.WriteLine(DateTime.Now + " Stop:After trigger over.");
                }
            }
        }

        /// <summary>
        /// Appends the pre-trigger window to bufSource in order, releases the window, enables
        /// capture, and returns how many points were moved. With no window it returns 0 and leaves
        /// CaptureState unchanged.
        /// </summary>
        public ulong AddBufferBeforeTrigger(newDataFileBuffer bufSource,UInt64 pos,uint fieldCount)
        {
            if (newBuffer == null) return 0;
            Console.WriteLine("Start:before trigger over: Buffer size= {0}", newBuffer.PointCount);
            newBuffer.PointCount = newBuffer.PointCount;
            newBuffer.FieldCount = fieldCount;
            UInt64 iRet = newBuffer.PointCount;
            if (bufSource == null)
            {
                bufSource = new newDataFileBuffer(pos, fieldCount); // Set trigger point index 
            }
            for (UInt64 i = 0; i < newBuffer.PointCount; i++)
            {
                bufSource.AddPoint(newBuffer.GetPoint((int)i));
            }
            newBuffer.Clear();
            newBuffer = null;
            bCapture = true;

            return iRet;
        }
    }

    /*
     *      Summary:
     * class TrggManual:
     * */
    public class TrggManual : Trgg
    {
        /// <summary>
        /// Fires only as constructed: IsOK never changes bFlag, so true starts fired and false
        /// never fires by itself.
        /// </summary>
        public TrggManual(bool f)
        {
            bFlag = f;
        }

        /// <summary>
        /// Outside RunMode.DEBUG the trigger starts unfired, whatever f is.
        /// </summary>
        public TrggManual(bool f, RunMode run)
        {
            bFlag = run == RunMode.DEBUG ? f : false;
        }

        public override bool IsOK(newDataFilePoint dfp, bool marker)
        {
            ProcessConditionBuffer(dfp);
            return bFlag;
        }
    }

    /*
     *      Summary: 
     * class TrggMarker
     * */
    public class TrggMarker : Trgg
    {
        /// <summary>
        /// Number of marked points still to be seen before firing.
        /// </summary>
        int markers;

        public TrggMarker(int m)
        {
            markers = m;
        }

        /// <summary>
        /// Counts down on each point whose marker flag is set and fires when the count reaches
        /// zero. With markers 2, the second marked point fires it; with 0, the first point does.
        /// </summary>
        public override bool IsOK(newDataFilePoint dfp, bool marker)
        {
            ProcessConditionBuffer(dfp);
            if (bFlag) return bFlag;
            if (marker && markers > 0) markers--;
            if (markers == 0) bFlag = true;
            return bFlag;
        }
    }


    /*
     *      Summary:
     * class TrggCondition:
     * */
    public class TrggCondition : Trgg
    {
        /*Field options: can be monitor voltage selection, main, usb, aux, and aggregate main+usb+aux
         *Range Monitor options: below, above, increasing, descreasing
         *with a value*/
        CaptureField _type;
        Condition _con;
        Single _value;
        /// <summary>
        /// Single.MinValue marks that no value has been seen yet, so the first reading becomes the
        /// baseline for the rise and fall conditions.
        /// </summary>
        private Single _lastValue = Single.MinValue;
        private newDataFilePoint newLast = null;

        public TrggCondition(CaptureField type, Condition con, Single v)
        {
            _type = type;
            _con = con;
            _value = v;
        }

        public override bool IsOK(newDataFilePoint dfp, bool marker)
        {
            ProcessConditionBuffer(dfp);

            GlobalSetting gs = GlobalSetting.GetSettings();

            if (bFlag) return bFlag;

            Single newValue = -1;
            // The watched value's position in the point is the number of captured fields up to and
            // including _type, minus one: with fields 0, 2 and 5 captured and _type 5, pos is 2.
            if ((gs.captureDataMask & gs.fieldMask[(UInt16)_type]) != 0)
            {
                int pos = -1;
                for (int i = 0; i <= (UInt16)_type; i++)
                {
                    if ((gs.captureDataMask & gs.fieldMask[i]) != 0)
                        pos++;
                }
                newValue = dfp.Point[pos];
            }
            // -1 marks an uncaptured field, which cannot fire the trigger; a real reading of
            // exactly -1 is treated the same way.
            if (newValue == -1) return false;
            // On the first reading the previous value equals the new one, so conditions C and D
            // compare a change of zero and fire only if _value is negative.
            if (_lastValue == Single.MinValue) _lastValue = newValue;

            newLast = dfp;
            switch (_con)
            {
                // A fires at or above _value, B at or below it, and C on a rise from the previous
                // reading larger than _value.
                case Condition.A: bFlag = newValue >= _value; break;
                case Condition.B: bFlag = newValue <= _value; break;
                case Condition.C: bFlag = newValue - _lastValue > _value; break;
                // Fires on a fall larger than _value, as C does on a rise.
                case Condition.D: bFlag = _lastValue - newValue > _value; break;
                default: break;
            }

            _lastValue = newValue;
            if (bFlag)
            {
                // On firing, the current sample count is saved as the trigger start that the CSV
                // export begins from.
                gs.selectionData.triggerStart = gs.selectionData.sampleCount;
            }

            return bFlag;
        }
    }

    /*
     *      Summary:
     * class TrggSamples:
     * */
    public class TrggSamples : Trgg
    {
        private long samples = 0;

        public TrggSamples(long s)
        {
            samples = s;
        }

        public override bool IsOK(newDataFilePoint dfp, bool marker)
        {
            // Counts down once per point seen and fires when the count reaches zero, so samples 3
            // fires on the third point and 0 fires on the first.
            ProcessConditionBuffer(dfp);
            if (bFlag) return bFlag;
            if (samples > 0)
            {
                samples--;
            }
            if (samples == 0) bFlag = true;
            return bFlag;
        }
    }
    #endregion
}
