using System;
using System.IO;

namespace PowerTool
{
    /* This singleton class is used to define all constants and global data fields. */
    public class GlobalSetting
    {
        /// <summary>
        /// volatile so a thread that reads the field outside the lock sees a fully published
        /// instance once another thread has assigned it.
        /// </summary>
        private static volatile GlobalSetting _instance = null;
        /* Public static method - Get Settings */
        public static GlobalSetting GetSettings()
        {
            // Locking on the type object serialises first use across threads, so two callers
            // racing here get the same instance rather than each building one.
            lock (typeof(GlobalSetting))
            {
                // Only the first call constructs; every later call returns the same object, so all
                // fields below are shared process-wide state.
                if (_instance == null)
                    _instance = new GlobalSetting();
            }
            return _instance;
        }
        /* Thread Instance - for data logging */
        public System.Threading.Thread _thread = null;
        /* Stop Event Instance */
        public IntPtr _event = Win32.INVALID_HANDLE_VALUE;
        /* UI Refresh Event Instance */
        public IntPtr _refreshUIEvent = Win32.CreateEvent(
                        IntPtr.Zero, true, false, IntPtr.Zero);
        /* Flag telling that the exit event is activated. */
        public volatile bool _bThreadExit = false;
        /* Flag telling that the UI refresh event is activated. */
        public volatile bool _bRefreshThreadExit = false;
        /* Operating system information */
        public System.OperatingSystem osInfo = System.Environment.OSVersion;
        /* System parameters */
        /* Obtain the user domain name. */
        public string userDomainName = System.Environment.UserDomainName;
        /* Obtain the user name. */
        public string userName = System.Environment.UserName;
        /* Get directory of "My Document" folder. */
        public string myDocumentsFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        /* Default save directory under "My Documents". */
        public string lastSaveDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\PowerTool";
        /* This folder to save the last open file that user open. */
        public string lastOpenDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\PowerTool";
        /* This folder to save the last open EXPORT file that user open. */
        public string lastExportDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\PowerTool";
        /* The calibration data, not factory mode */
        public bool isConfig = false;
        public bool isFactory = false;
        /* Field mask bits */
        public ushort fieldMinPwr = 0x0001;
        public ushort fieldAvgPwr = 0x0002;
        public ushort fieldMaxPwr = 0x0004;
        public ushort fieldMinCurr = 0x0010;
        public ushort fieldAvgCurr = 0x0020;
        public ushort fieldMaxCurr = 0x0040;
        public ushort fieldMinVolt = 0x0100;
        public ushort fieldAvgVolt = 0x0200;
        public ushort fieldMaxVolt = 0x0400;
        public ushort fieldPwrMask = 0x7;
        public ushort fieldCurrMask = 0x70;
        public ushort fieldVoltMask = 0x700;
        /// <summary>
        /// Min bits sit in the lowest nibble of each field group: 0x001 power, 0x010 current, 0x100
        /// voltage, giving 0x111. The avg and max masks are the same pattern shifted left by one
        /// and two bits.
        /// </summary>
        public ushort fieldMinMask = 0x111;
        public ushort fieldAvgMask = 0x222;
        public ushort fieldMaxMask = 0x444;
        /// <summary>
        /// Channel bits occupy the top nibble (0xF000), so a channel OR-ed with a field bit makes
        /// one entry of fieldMask, e.g. chanMain 0x1000 | fieldAvgCurr 0x0020 = 0x1020.
        /// </summary>
        public ushort chanMain = 0x1000;
        public ushort chanUSB = 0x2000;
        public ushort chanAux = 0x4000;
        public ushort chanMarker = 0x8000;
        public ushort chanMask = 0xF000;
        /// <summary>
        /// Marker bits reuse bit 3 of the power and current nibbles, which no min, avg or max field
        /// uses, so they never collide with those fields.
        /// </summary>
        public ushort fieldMarker0 = 0x0008;
        public ushort fieldMarker1 = 0x0080;
        public ushort fieldMarkerMask = 0x88;
        /* All of above used to do "or" with following fields. */
        public ushort[] fieldMask = { 0x1001, 0x1002, 0x1004,	/* 0x1007: Main Power, Min, Avg, Max */
                                      0x1010, 0x1020, 0x1040,	/* 0x1070: Main Current, Min, Avg, Max */
                                      0x1100, 0x1200, 0x1400,	/* 0x1700: Main Voltage, Min, Avg, Max */
                                      0x2001, 0x2002, 0x2004,   /* 0x2007: USB Power, Min, Avg, Max */
                                      0x2010, 0x2020, 0x2040,   /* 0x2070: USB Current, Min, Avg, Max */
                                      0x2100, 0x2200, 0x2400,   /* 0x2700: USB Voltage, Min, Avg, Max */
                                      0x4001, 0x4002, 0x4004,   /* 0x4007: Aux Power, Min, Avg, Max */
                                      0x4010, 0x4020, 0x4040,   /* 0x4070: Aux Current, Min, Avg, Max */
                                      0x4100, 0x4200, 0x4400,   /* 0x4700: Aux Voltage, Min, Avg, Max */
                                      0x8008, 0x8080 };         /* 0x8088: Marker, Min, Max */
        /// <summary>
        /// Starts at zero and is not derived from fieldMask here; fieldMask itself holds 29
        /// entries.
        /// </summary>
        public uint fieldCount = 0;
        /* 
         * For Command-line interface (CLI)
         * Command Line Mode Setting 
         */
        public bool bCmdLine = false;
        public RunMode runMode = RunMode.GUI;
        public bool immediateStart = false;
        public bool noExitWait = false;
        /* For test max and min power watt set in Command Mode */
        public float testMinMainPower = Single.MinValue;      // Set default value;
        public float testMaxMainPower = Single.MaxValue;      // Set default value;

        // For Load File
        public string loadFileName = null;
        // FOR Save File
        public string saveFileName = null;
        /// <summary>
        /// Zero means no rate was given on the command line, so zero cannot be used as a real
        /// requested rate.
        /// </summary>
        public float sampling = 0; // Not specified from command line

        // Extended Capture Data
        public ushort captureDataMask = 6007;

        /* For PowerBox capture */
        public bool noPowerBox = false; // PowerBox unplugged
        public string serialNumber = ""; // Serial number
        public long captureDate = 0;     // Capture date
        public CalibrationStatus calStatus = CalibrationStatus.OK;      // Power Box calibration status
        public CalibrationStatus mainStatus = CalibrationStatus.OK;     // Main
        public CalibrationStatus USBStatus = CalibrationStatus.OK;      // USB
        public CalibrationStatus AuxStatus = CalibrationStatus.OK;      // Aux
        public bool keepPower = false;

        public string tempDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\PowerTool";

        /// <summary>
        /// Used as an index into GlobalString.ExitCodeStrings, so the enum order has to match that
        /// array.
        /// </summary>
        public ExitCode exitCode = ExitCode.Success;
        public bool convertVoltage = false;

        public bool HVPowerOnWarning = true;

        /* 
         * Rendering - Capture related and GUI related parameters
         */
        /// <summary>
        /// The capturing state
        /// </summary>
        public volatile RunState runState = RunState.Stopped;
        /// <summary>
        /// The software rate starts equal to the hardware rate of 5000; compressedSampleRate is
        /// 1000, a 5:1 reduction.
        /// </summary>
        public int hwSampleRate = 5000;
        public float swSampleRate = 5000;
        public int compressedSampleRate = 1000;

        public VoutSetting voutSetting = VoutSetting.Typical;
        public float vout = 3.7f;
        public bool voutEnable = false;
        public bool startWithVout = false;
        public bool ignoreVoutDiable = false;
        public bool voutError = false;

        /// <summary>
        /// Each selection is a flag set combining a statistic (Avg) with a channel (Main).
        /// </summary>
        public SelectField powerField = SelectField.Avg | SelectField.Main;
        public SelectField currentField = SelectField.Avg | SelectField.Main;
        public SelectField voltageField = SelectField.Avg | SelectField.Main;
        public SelectField markerField = SelectField.Marker;

        public uint batterySize = 1000;  // 1000mah
        public volatile bool bStartMapping = false;

        /// <summary>
        /// The parsed struct and the code string start from the same "ATA" code, so changing one
        /// default needs the other changed too.
        /// </summary>
        public TriggerSetting triggerSettingStruct = TriggerCodeAnalyzer.CodeToTriggerSetting("ATA");
        public string triggerSettingCode = "ATA";

        public newDataFileBuffer newCurBuffer = null;
        public newDataFileBuffer newPreBuffer = null;
        public newDataFileBuffer newNxtBuffer = null;

        public DataFileOperator dataFile = null;
        public UInt64 lCurBufferPos = 0;
        /// <summary>
        /// The binary form of the current time is folded into the name so that each run gets a
        /// distinct temp file name.
        /// </summary>
        public string tempFile = "PowerBox" + System.DateTime.Now.ToBinary().ToString() + ".pt5";

        /* The saving state now */
        public SaveState saveState = SaveState.NoData;

        public Trgg trggStart = null;
        public Trgg trggStop = null;

        /* This variable records the number of filled data array when driver calls the callback. */
        /* This is the key describing the number of points, after decimatiion */
        public double curvePointCount = 0;

        public long prePos = 0;         /* The Stopped buffer position */
        public float RangeOfMinTime = 2;
        public float xAxisUnit = 1;
        public UnitOfPower unitOfPowerOld;
        public UnitOfCurrent unitOfCurrentOld;
        public UnitOfVoltage unitOfVoutOld;
        public UnitOfTime unitOfTimeOld = UnitOfTime.M;
        public UnitOfTime unitOfTime_Old = UnitOfTime.M;
        public bool unitSetFlag = false;

        public CaptureSample captureSample = null;
        
        public SelectionData selectionData = new SelectionData();

        public bool IsRecovery = false;

        public DiscCache discCache = null;
        public int iCurrentProgress = -1;

        /// <summary>
        /// Captured once when the singleton is created; a later change of working directory does
        /// not update it.
        /// </summary>
        public string homeDirectory = Directory.GetCurrentDirectory();

        // Keeps track of the USB passthrough state, since it must be
        // explicitly toggled on and off when capture is started and stopped.
        public UsbPassthroughMode usbPassthroughMode = UsbPassthroughMode.Auto;

        /// <summary>
        /// Invalid marks that no passthrough mode was given on the command line.
        /// </summary>
        public UsbPassthroughMode cmdPassthroughMode = UsbPassthroughMode.Invalid;
        
        // Keep track of the device scanning state.
        public bool deviceScanningState = true;
        
        // Device scale
        public float mainFineScale = 33225.0f;
        public float mainCoarseScale = 6600.0f;
        public float usbFineScale = 35946.0f;
        public float usbCoarseScale = 3103.4f;
        public float auxFineScale = 1.289f;
        public float auxCoarseScale = 0.05049f;
        public float maxHVVoltage = 13.5f;
        public float maxLVVoltage = 4.5f;

        // For Axis 
        public double MAXSCALE_OF_POWERAXIS = 40;  // Power limit max   
        public double MINSCALE_OF_POWERAXIS = -20;  // Power limit min   

        public double MAXSCALE_OF_CURRENTAXIS = 10.0;  // Current limit max   
        public double MINSCALE_OF_CURRENTAXIS = -5.0;  // Current limit min

        public double MAXSCALE_OF_VOLTAGEAXIS = 10.0;  // Voltage limit max   
        public double MINSCALE_OF_VOLTAGEAXIS = -5.0;  // Voltage limit min

        public double MAXTICK_OF_POWERAXIS = 40;  // Power tick number
        public double MAXTICK_OF_CURRENTAXIS = 10.0;  // Current tick number 
        public double MAXTICK_OF_VOLTAGEAXIS = 10.0;  // Voltage tick number

        /// <summary>
        /// Lower bound on the vertical axis span: 0.001 is 1 mW for power or 0.001 V for voltage.
        /// </summary>
        public double MINRANGE_OF_VERTICALAXIS = 0.001; // Minrange of vertical axis >= 1mW or 0.001V

    }   // End of class GlobalSetting
}
