using System;
using System.Runtime.InteropServices;

namespace PowerTool {

    /// <summary>
    /// Notifies the library about hardware status changes.
    /// </summary>
    public delegate void StatusChanged(Device device, NotificationStatus status);

    /// <summary>
    /// Notifications that hardware is collecting data.
    /// </summary>
    public enum NotificationStatus {
        /// <summary>
        /// Zero is the default value of an unassigned field, so Null marks that no notification has
        /// been set.
        /// </summary>
        Null = 0,
        /// <summary>
        /// Hardware is stopped.
        ///
        /// Issued from any state to STOPPED state.
        /// </summary>
        Stopped,
        /// <summary>
        /// Hardware is collecting data.
        ///
        /// Issued from RUNNING state to ACQUIRING state.
        /// </summary>
        Acquiring,
        /// <summary>
        /// Hardware device list changed.
        /// </summary>
        DeviceListChanged,
        /// <summary>
        /// Temperature is greater than 7C away from last calibration.
        /// </summary>
        TemperatureChanged,
        /// <summary>
        /// Could not reach 3.8.
        /// </summary>
        NotAtVoltage,
        /// <summary>
        /// Checksum failed.
        /// </summary>
        ChecksumError,
        /// <summary>
        /// When the sent packet pairs were inconsistent.
        /// </summary>
        SentPacketError,
        /// <summary>
        /// When the measurement count in the main packet was inconsistent.
        /// </summary>
        MeasurementCountError,
        /// <summary>
        /// When the number of missing packets is too large.
        /// </summary>
        SequenceNumberError,
        /// <summary>
        /// Disconnected.
        /// </summary>
        Disconnected,

        InvalidPacketLength,

        test1,
        test2,
        test3,
    }

    /// <summary>
    /// The PowerMonitor hardware state.
    /// </summary>
    public enum RunState {
        /// <summary>
        /// Hardware is not collecting measurement data.
        ///
        /// isRunning == false, Config.triggerEnabled == false
        /// </summary>
        Stopped,
        /// <summary>
        /// Hardware is collecting measurement data unconditionally.
        ///
        /// isRunning == true, isAcquiring == true; Config.triggerEnabled == false
        /// </summary>
        Running,
        /// <summary>
        /// Hardware is collecting measurement data, but waiting to capture.
        ///
        /// isRunning == true, isAcquiring == false; Config.triggerEnabled == true
        /// </summary>
        RunningArmed,
        /// <summary>
        /// Hardware is collecting measurement data and capturing.
        ///
        /// isRunning == true, isAcquiring == true; Config.triggerEnabled == true
        /// </summary>
        RunningCapturing,
        /// <summary>
        /// Hardware is collecting capture data unconditionally
        /// and zooming graph while collection.
        ///
        /// isRunning == true, isAcquiring == true; Config.triggerEnabled == false
        /// </summary>
        RunningZoomWhenRun,
        /// <summary>
        /// Hardware is stopped and zooming graph.
        ///
        /// isRunning == false, Config.triggerEnabled == true
        /// </summary>
        RunningZoomWhenStop,
        /// <summary>
        /// Hardware is in config view for unplugging or disconnection.
        ///
        /// isRunning == false, Config.triggerEnabled == true
        /// </summary>
        Config,
    }

    /// <summary>
    /// Indicates SerialPort data packet type.
    /// </summary>
    public enum PacketType {
        /// <summary>
        /// Explicit values tie each type to its numeric code; Unrecognized must stay distinct from
        /// the others.
        /// </summary>
        Status = 0,
        Current = 1,
        CalibZero = 2,
        CalibRef = 3,
        Unrecognized = 4,
    }

    public enum IsCapture {
        /// <summary>
        /// A is zero and so is the default for an unset Stop.isCaptureAfter.
        /// </summary>
        A=0,
        N=1
    }

    /// <summary>
    /// USB passthrough modes.
    /// </summary>
    [ComVisible(true)]
    public enum UsbPassthroughMode : byte {
        Off = 0,
        On = 1,
        Auto = 2,
        Trigger = 3,
        Sync = 4,
        /// <summary>
        /// Not a mode the hardware knows: marks that none was given on the command line.
        /// </summary>
        Invalid = 0xFF,
    }

    /// <summary>
    /// PowerMonitor hardware revisions.
    /// </summary>
    [ComVisible(true)]
    public enum HardwareRevision : byte {
        A = 0x01,
        B = 0x02,
        C = 0x03,
        D = 0x04,

        // Supported hardware has version number between "Oldest" and "Newest" inclusive.
        Oldest = A,
        Newest = D
    }

    /// <summary>
    /// Values are distinct powers of two so fields can be combined with | and tested with &amp;;
    /// new members need an unused bit, and 128 is the only bit left in a byte.
    /// </summary>
    [Flags()]
    public enum SelectField : byte {
        None = 0,
        Avg = 1,
        Min = 2,
        Max = 4,
        Main = 8,
        Usb = 16,
        Aux = 32,
        Marker = 64,
        /// <summary>
        /// All is 0x07, which is Avg | Min | Max only; it does not include Main, Usb, Aux or
        /// Marker, so callers wanting channels must add those bits themselves.
        /// </summary>
        All = 0x07,
    }

    public enum SampleMode {
        /// <summary>
        /// Default is zero, so an unset SampleMode reads as Default.
        /// </summary>
        Default = 0,
        Fine = 1,
        Coarse = 2
    };

    [ComVisible(true)]
    public enum ExitCode {
        /// <summary>
        /// These numbers are the process exit status seen by calling scripts; keep existing values
        /// stable and append new codes at the end.
        /// </summary>
        Success = 0,

        UnableToFindHardware = 1,

        HardwareCalibrationFailed = 2,

        DiskSpaceCheckFailed = 3,

        CaptureFileWriteError = 4,

        CaptureHardwareError = 5,

        CaptureBufferOverrun = 6,

        TestMinMaxPowerFailureInCaptureData = 7,

        TestMinMaxPowerFailuerInFileData = 8,

        VoutParameterError = 9,

        CaptureDataMaskParameterError = 10,

        CaptureFileReadError = 11,

        CommandLineSwitchError = 12,

        TriggerCodeAnalysisError = 13,

        LoadFileNotFound = 14,

        TempDirectoryDoesNotExist = 15,

        SaveFileError = 16,

        ExitRequested = 17
    };

    public enum VoutSetting {
        Typical,
        Low,
        High,
        Digital,
        threeCell,
        Custom
    }

    public struct VoutSettings {
        public string Type;
        public float Value;
    }


    public struct Field {
        public string Power;
        public string Current;
        public string Vout;
    }

    public struct Measurement {
        public bool MainCoarse;
        /// <summary>
        /// Raw signed 16-bit channel readings; each Coarse flag marks which range its value was
        /// taken in.
        /// </summary>
        public short MainValue;
        public bool UsbCoarse;
        public short UsbValue;
        public bool AuxCoarse;
        public short AuxValue;
        public ushort Voltage;
        public bool Marker0;
        public bool Marker1;
    }

    public enum ExitState {
        NormalExit,
        UnSaveExit
    }

    public enum SaveState {
        NoChange,
        UnSaved,
        Saved,
        NoData,
        TempSaved
    }

    public enum UnitOfPower {
        /// <summary>
        /// Each value is the number of that unit in one watt, e.g. 0.25 W is 250000 uW and 250 mW,
        /// so values must stay nonzero.
        /// </summary>
        uW = 1000000,
        mW = 1000,
        W = 1
    }

    public enum UnitOfCurrent {
        /// <summary>
        /// Unlike UnitOfPower these take implicit values 0, 1, 2 and carry no scale factor.
        /// </summary>
        uA,
        mA,
        A
    }

    public enum UnitOfVoltage {
        uV,
        mV,
        V
    }

    public enum UnitOfTime {
        uS,
        mS,
        S,
        M,
        H
    }

    public enum RunMode {
        NoGUI,
        GUI,
        /// <summary>
        /// Only in this mode does a manual start trigger fire by itself.
        /// </summary>
        DEBUG
    }

    public struct Samples {
        public int Count;
        public CapData dataAvg;
        public CapData dataMin;
        public CapData dataMax;
        public Marker marker;
    }

    public struct CapData {
    }

    public struct Config {
    }

    public struct Marker {
        public int Offset;
        public int Interval;

    }

    public enum YAxisType {
        Y,
        Y2,
        Y3,
        None
    }

    public struct PowerToolDataStore {
        public Config config;
        public Samples samples;
    }

    /// <summary>
    /// Sequential layout with one-byte packing means field order and type sizes fix the marshaled
    /// layout; reordering or retyping fields changes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PowerToolBinData {
        /// <summary>
        /// The string members have no fixed marshaled size here, so the layout attribute alone does
        /// not give a fixed byte length for the whole struct.
        /// </summary>
        public int headSize;
        public string name;
        public uint batterySize;
        public long captureDate;
        public string serialNumber;
        public CalibrationStatus calibrationStatus;
        public VoutSetting voutSetting;
        public float voutValue;
        public int hardwareRate;
        public float softwareRate;
        public SelectField powerField;
        public SelectField currentField;
        public SelectField voutField;

        public string captureSetting;
        public string swVersion;
        public RunMode runMode;
        /// <summary>
        /// Holds an ExitCode stored as int.
        /// </summary>
        public int exitCode;


        public ulong totalCount;
        public ulong missingCount;
    }

    public enum StartType {
        A,
        B,
        C,
        D,
        E
    }
    public enum TimeScale {
        A,
        B
    }

    /// <summary>
    /// Capture start settings; beforeNum and afterNum sit alongside the capBefore and capAfter
    /// choices.
    /// </summary>
    public struct Start {
        public StartType startType;
        public int markerNum;
        public long timeNum;
        public TimeScale timeScale;
        public CaptureField field;
        public Condition condition;
        public float value;
        public CaptureBefore capBefore;
        public CaptureAfter capAfter;
        public int beforeNum;
        public int afterNum;
    }

    /// <summary>
    /// Capture stop settings; exportCsv and exportGranularity also govern output when the capture
    /// ends.
    /// </summary>
    public struct Stop {
        public EndType endType;
        public int markerNum;
        public long samplesNum;
        public long timeNum;
        public TimeScale timeScale;
        public CaptureField field;
        public Condition condition;
        public float value;
        public IsCapture isCaptureAfter;
        public int afterNum;
        public bool exportCsv;
        public int exportGranularity;
    }

    /// <summary>
    /// Notifies the library that captured data is waiting in the device queue.
    /// </summary>
    public delegate void DataArrived(Device device, int size);

    /// <summary>
    /// Larger is worse: the engine keeps the larger of two statuses.
    /// </summary>
    public enum CalibrationStatus {
        OK,
        Warning,
        Failed
    }

    public enum Channel {
        Main,
        Aux,
        USB
    }

    public enum DynamicGainChannel : byte {
        MainCoarse,
        MainFine,
        USB
    }

    public enum DynamicGainSetting : byte {
    }

    public enum CalibrationOnlyMode : byte {
    }

    /// <summary>
    /// Stop types: A manual, B after markers, C after samples, D after a time, E on a field
    /// condition.
    /// </summary>
    public enum EndType {
        A,
        B,
        C,
        D,
        E
    }

    /// <summary>
    /// B captures beforeNum samples ahead of the start trigger; N does not.
    /// </summary>
    public enum CaptureBefore {
        B,
        N
    }

    /// <summary>
    /// A delays the capture afterNum samples after the start trigger; N does not.
    /// </summary>
    public enum CaptureAfter {
        A,
        N
    }

    /// <summary>
    /// Min, Avg and Max of main power (A..C), current (D..F) and voltage (G..I); the value is the
    /// index of the field in GlobalSetting.fieldMask.
    /// </summary>
    public enum CaptureField {
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I
    }

    /// <summary>
    /// A at or above the value, B at or below it, C rises by more than it, D falls by more than it.
    /// </summary>
    public enum Condition {
        A,
        B,
        C,
        D
    }

    public class TriggerSetting {
        public Start start;
        public Stop stop;
    }
}
