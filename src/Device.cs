/*
 * Keeps one shared connection to a power monitor: it lists the attached units, opens one through a
 * swappable state object, and sends configuration commands and capture requests through that
 * state. Most setters take the process-wide pmapi lock and branch on checkFirmwareRevision. On the
 * newer protocol they send the command through _state and read the value back with
 * PM_SendUSBPacket. On the legacy protocol they send the command, read a reply packet and parse it
 * into _statusPacket with NewStatusPacket. StartCapture starts ReadThreadProc, and
 * ReadThreadProcTwo as well on the newer protocol; these fill _DataQueue and _PacketQueue, and
 * consumers drain the queues under their locks once the global event is signalled. StopCapture
 * raises _stopping and clears _runFlag, so the read thread sends the stop request, returns the
 * state to Stopped and notifies listeners.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;
using System.Management;
using System.Runtime.InteropServices;

using System.Threading;

namespace PowerTool
{
    /** 
     * @brief Class <c>Device<c>
     * the root singleton class including all the basic operations to communicate with the device
     */
    public class Device
    {
        #region USBInterface
        /// <summary>
        /// Pipe id passed to PM_GetBulkData and Win32.StartReading for the bulk reads made on the
        /// newer protocol.
        /// </summary>
        public byte _inPipe = 0x81;
        /// <summary>
        /// Event handle that StartCapture closes and creates again on each start; ReadThreadProcTwo
        /// waits on it and ReadThreadProc passes it to StartReading.
        /// </summary>
        IntPtr _BulkHandle = new IntPtr();
        /// <summary>
        /// Firmware at or above this version counts as the newer protocol in checkFirmwareRevision,
        /// unless _forceLvBehavior is set.
        /// </summary>
        public const byte _minFirmwareVersion = 0x15;
        /// <summary>
        /// Not used as a read timeout by any method in this class; the legacy calls here pass
        /// DEFAULT_TIMEOUT or _packetTimeout.
        /// </summary>
        public uint QUICK_TIMEOUT    = 100;                //Quick Packet Timeout (ms)
        /// <summary>
        /// Wait used for most single legacy reply reads, and for the first read of the
        /// GetStatusPacket drain.
        /// </summary>
        public uint DEFAULT_TIMEOUT  = 1000;               //Default Packet Timeout (ms) 
        /// <summary>
        /// 3 * 60 * 1000 = 180000 ms.
        /// </summary>
        public uint TRIGGER_TIMEOUT  = 3 * 60 * 1000;      //3 minutes
        /// <summary>
        /// Timeout for each legacy read in ReadThreadProc; after every successful read it is reset
        /// to DEFAULT_TIMEOUT.
        /// </summary>
        public uint _packetTimeout   = 1000;               //initial value, but can be changed ...
        System.Diagnostics.Stopwatch _timer = new Stopwatch();
        #endregion



        #region  global variables for device management
        private const int _TimeErrorWaitFor = 10;
        private const int MAX_ERROR    = 2;
        /// <summary>
        /// Sizes the four enumeration arrays in Refresh, giving 32 slots each for serial numbers
        /// and paths.
        /// </summary>
        private const int MAX_DEVICE   = 0x20;  //usually less than 32

        /// <summary>
        /// Volatile because the read thread and the GUI thread both read it; the _handle setter
        /// swaps in a whole new wrapper rather than changing this one.
        /// </summary>
        public  volatile SomeSafeHandle safeHandle  = new SomeSafeHandle(Win32.INVALID_HANDLE_VALUE);	//handle when attached
        /// <summary>
        /// IsOpened and every legacy send compare this value with INVALID_HANDLE_VALUE to decide
        /// whether a port is attached.
        /// </summary>
        public  IntPtr _handle
        {
            get { return safeHandle.gethandle(); }
            // Assigning a new handle first closes and disposes the previous wrapper, so the old
            // handle is released before its replacement is wrapped.
            set { safeHandle.Close();  safeHandle.Dispose();  safeHandle = new SomeSafeHandle(value);}
        }
        /// <summary>
        /// Same wrapper pattern as safeHandle, kept for a serial port handle.
        /// </summary>
        public SomeSafeHandle serialHandle = new SomeSafeHandle(Win32.INVALID_HANDLE_VALUE); //serial port for the hardware
        public IntPtr _serialHandle
        {
            get { return serialHandle.gethandle(); }
            // Same close-then-wrap order as the _handle setter: the earlier serial handle is
            // released first.
            set { serialHandle.Close();  serialHandle.Dispose();  serialHandle = new SomeSafeHandle(value);}
        }
        /// <summary>
        /// Overwritten by HandleReceived from the power status byte of each status packet that
        /// arrives during capture.
        /// </summary>
        public volatile byte _PMStatus = 0;
        /// <summary>
        /// Loaded from the status packet by commonInit and set to 0 again by CloseDevice, so
        /// checkFirmwareRevision stays false until the next commonInit unless _HVPMProtcol is set.
        /// </summary>
        private byte _firmwareVersion = 0;
        /// <summary>
        /// When true, checkFirmwareRevision is true whatever the firmware version is, and
        /// GetStatusPacket and SetHvVout take their own branch; CloseDevice clears it.
        /// </summary>
        public bool _HVPMProtcol = false;
        /// <summary>
        /// Set by StopCapture to end both read loops; ReadThreadProc clears it again after the stop
        /// handshake.
        /// </summary>
        public volatile bool _stopping = false;
        public IntPtr BulkDataArrived = Win32.INVALID_HANDLE_VALUE;
        /// <summary>
        /// Created lazily by Recalibrate and replaced by every StartCapture, both times with
        /// statusBuffer as its calibration source.
        /// </summary>
        public SampleEngine _engine = null;
        /// <summary>
        /// True only while GetCurrentMainVoltage is running its status poll.
        /// </summary>
        public volatile bool _polling = false;
        /// <summary>
        /// GetCurrentMainVoltage returns false at once while this is cleared; ReadThreadProc sets
        /// it back to true when capture ends.
        /// </summary>
        public volatile bool _allowPolling = true;
        /// <summary>
        /// Forces checkFirmwareRevision to false for any firmware version, unless the HVPM protocol
        /// flag is set.
        /// </summary>
        public bool _forceLvBehavior = false;
        /// <summary>
        /// Recalibrate divides this by the software sample rate to get the decimation factor, e.g.
        /// 5000 / 1000 = 5.
        /// </summary>
        public int _hwSampleRate = 5000; //5KHz
        public byte _protocolVersion = 18;
        public byte _hardwareRevision = 4;
        public byte _hardwareModel = 3;
        public int _droppedObs = 0;
        public ulong _blockedPackets = 0;
        public float _usbVoltage = 0.0f;  //set these to defaults for now.
        public float _auxVoltage = 0.0f;
        /// <summary>
        /// This and the five resistor values below are recomputed by commonInit as a base of 0.05
        /// or 0.1 plus 0.0001 times the device's offset.
        /// </summary>
        public float _mainFineResistorValue = 0.05f;
        public float _mainCoarseResistorValue = 0.05f;
        public float _usbFineResistorValue = 0.05f;
        public float _usbCoarseResistorValue = 0.05f;
        public float _auxFineResistorValue = 0.1f;
        public float _auxCoarseResistorValue = 0.1f;
        /// <summary>
        /// Full-scale amps for the HV current-limit mapping in raw_from_amps and amps_from_raw.
        /// </summary>
        public float _HVCurrentLimitMax = 15.625f;
        /// <summary>
        /// Raw value at the top of the HV current-limit range, matching _HVCurrentLimitMax amps.
        /// </summary>
        public float _HVCurrentTrackbarLimit = 65535.0f;
        /// <summary>
        /// Raw value at the bottom of the HV range (0xF00 = 3840), matching 0 A; amps_from_raw
        /// raises smaller raw values to this floor.
        /// </summary>
        public int  _HVCurrentTrackbarMin = 0xF00;
        public float _CurrentTrackbarLimit = 1023.0f;
        /// <summary>
        /// True for HVPM units; otherwise true only when firmware is at least 0x15 and LV behaviour
        /// is not forced. For example, firmware 0x14 gives false and 0x15 gives true.
        /// </summary>
        public bool checkFirmwareRevision { get { return !(_firmwareVersion < _minFirmwareVersion || _forceLvBehavior) || _HVPMProtcol; } }
        /// <summary>
        /// Reads the model field of the most recently parsed status packet, so its answer changes
        /// whenever _statusPacket is replaced.
        /// </summary>
        public bool checkHardwareModel    { get { return this._statusPacket.hardwareModel == 2; } }
        /// <summary>
        /// Raw copy of the latest status packet, filled with buf[0] + 1 bytes; SampleEngine is
        /// built from this buffer.
        /// </summary>
        public byte[] statusBuffer = new byte[0x80];
        /// <summary>
        /// Parsed status; replaced wholesale by NewStatusPacket and HandleReceived, and patched
        /// field by field by the newer-protocol setters.
        /// </summary>
        public pmapi.StatusPacket _statusPacket = new pmapi.StatusPacket();
        public pmapi.HvStatusPacket _HvStatusPacket = new pmapi.HvStatusPacket();
        public pmapi.measurementsStatusPacket _measurementStatusPacket = new pmapi.measurementsStatusPacket();
        public pmapi.HandshakePacket _handshakePacket = new pmapi.HandshakePacket();
        public pmapi.FirmwareInformationPacket _firmwareInfoPacket = new pmapi.FirmwareInformationPacket();
        public pmapi.ValuesPacket _valuesPacket = new pmapi.ValuesPacket();
        /// <summary>
        /// Sends a single status request through the current state, without the lock, a retry or a
        /// reply read; an unlisted packet type returns false.
        /// </summary>
        public bool debugStatus(pmapi.PacketType statustype)
        {
            bool retval = false;
            switch (statustype)
            {
                case pmapi.PacketType.Handshake:
                    retval = _state.GetHandshake(this);
                    break;
                case pmapi.PacketType.measurementStatus:
                    retval = _state.GetMeasurements(this);
                    break;
                case pmapi.PacketType.nonVolatileSettings:
                    retval = _state.GetNonVolatile(this);
                    break;
                case pmapi.PacketType.firmwareInfo:
                    retval = _state.GetFirmwareInfo(this);
                    break;
                case pmapi.PacketType.values:
                    retval = _state.GetValues(this);
                    break;
                case pmapi.PacketType.oldStatus:
                    retval = _state.GetLVStatus(this);
                    break;

            }
            return retval;
        }
        /// <summary>
        /// Clears the caller's buffer and then fills it from one read; returns true only when
        /// ReadPacket returns 1 or more within DEFAULT_TIMEOUT.
        /// </summary>
        public bool debugReadPacket(ref byte[] buf)
        {
            buf = null;
            bool retval = (_state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT) >= 1);
            return retval;
        }
        #endregion


        #region spinhalt public functions
        /// <summary>
        /// Copies the six scale factors from the last status packet into the shared settings;
        /// GetStatusPacket runs this after an HVPM status fill.
        /// </summary>
        private void updateScales()
        {
            _setting.mainFineScale   = _statusPacket.mainFineScale;
            _setting.mainCoarseScale = _statusPacket.mainCoarseScale;
            _setting.usbFineScale    = _statusPacket.usbFineScale;
            _setting.usbCoarseScale  = _statusPacket.usbCoarseScale;
            _setting.auxFineScale    = _statusPacket.auxFineScale;
            _setting.auxCoarseScale  = _statusPacket.auxCoarseScale;
        }
        public void disconnect()
        {
            // Goes through the current state's own ChangeState, unlike the public ChangeState
            // method, which only replaces the field.
            _state.ChangeState(this, Disconnect.Instance());
        }
        #endregion

        #region obsolete_functions
        /// <summary>
        /// Fetches status while capture is stopped. HVPM units fill _statusPacket directly; legacy
        /// units send the request with retries and then drain every reply packet. Returns whether
        /// any status was stored.
        /// </summary>
        public bool GetStatusPacket(ref byte[] buf, pmapi.PacketType statusType)
        {
            buf = null;
            bool retval = false;
            // Status is refused outside the Stopped state, so that these requests do not
            // interleave with a running capture stream.
            if (!(_state is Stopped))
            {
                return false;
            }
            int ret = 0;
            bool received = false;
            if (this._HVPMProtcol)
            {
                // _currentSN is set only after OpenDevice succeeds and is cleared by CloseDevice,
                // so no HVPM fill is attempted without an open unit.
                if (_currentSN != null)
                {
                    _statusPacket = this._state.fillStatusPacket(this, _statusPacket);
                    updateScales();
                    received = true;
                }
            }
            else
            {
                pmapi.Lock();
                try
                {
                    // One counter covers both request failures and the LV status follow-up, so the
                    // two kinds of failure together are allowed about four attempts.
                    int i = 0;
                    for (;;)
                    {
                        switch (statusType)
                        {
                            case pmapi.PacketType.Handshake:
                                retval = _state.GetHandshake(this);
                                break;
                            case pmapi.PacketType.measurementStatus:
                                retval = _state.GetMeasurements(this);
                                break;
                            case pmapi.PacketType.nonVolatileSettings:
                                retval = _state.GetNonVolatile(this);
                                break;
                            case pmapi.PacketType.firmwareInfo:
                                retval = _state.GetFirmwareInfo(this);
                                break;
                            case pmapi.PacketType.values:
                                retval = _state.GetValues(this);
                                break;
                            case pmapi.PacketType.oldStatus:
                                retval = _state.GetLVStatus(this);
                                break;
                        }
                        // A failed request is purged and retried while i is 3 or less, so there
                        // are four attempts; after that a SentPacketError is raised and the code
                        // goes on to the checks below.
                        if (retval == false)
                        {
                            if (++i <= 3)
                            {
                                pmapi.Purge(this._handle);
                                continue;
                            }
                            else
                            {
                                HandleError(State.SETNULL_RTN_FALSE);
                            }
                        }

                        // On the newer protocol the request alone is enough; older firmware must
                        // also answer an LV status request before the loop ends.
                        if (checkFirmwareRevision)
                            break;

                        if (_state.GetLVStatus(this))
                            break;

                        // Ends the retries when the shared counter passes 3, raising
                        // SentPacketError once more.
                        if (++i > 3)
                        {
                            HandleError(State.SETNULL_RTN_FALSE);
                            break;
                        }
                        pmapi.Purge(_handle);
                    }

                    // The first read waits DEFAULT_TIMEOUT (1000 ms) and each later read waits
                    // only 20 ms, so the loop drains packets already queued and ends at the first
                    // negative read. The last packet parsed wins.
                    for (uint timeout = DEFAULT_TIMEOUT; (ret = _state.ReadPacket(this, ref buf, (int) timeout)) >= 0; timeout = 20)
                    {
                        NewStatusPacket(buf);
                        received = true;
                    }
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
            return received;
        }
        /// <summary>
        /// Swaps each pair of bytes in place from offset 4 onward and returns the same array; the
        /// first four bytes are left as they are. For example, bytes 0x12 0x34 at offsets 4 and 5
        /// become 0x34 0x12.
        /// </summary>
        public byte[] SwizzleUSB(byte[] packet)
        {
            int i = 0;
            for (i = 4; i < packet.Length; i = i + 2)
                Array.Reverse(packet, i, 2);
            return packet;
        }
        /// <summary>
        /// Parses a raw status reply into _statusPacket and statusBuffer; a null buffer is ignored.
        /// </summary>
        public void NewStatusPacket(byte[] buf)
        {
            if (buf != null)
            {
                GlobalSetting _setting = GlobalSetting.GetSettings();
                // Only a 62-byte packet whose byte 1 is the old status id also updates the
                // passthrough and VOUT settings; other packets carrying that id update just the
                // packet and the buffer.
                if ((buf[1] == (int)pmapi.PacketType.oldStatus) && (buf.Length == 62))
                {
                    _statusPacket = pmapi.MakeStatusPacket(buf);
                    _setting.usbPassthroughMode = _statusPacket.usbPassthroughMode;
                    // VOUT is treated as enabled when the VOUT_DISABLE bit of pmStatus is clear;
                    // GetCurrentMainVoltage applies a stricter test afterwards.
                    _setting.voutEnable = ((_statusPacket.pmStatus & (int)pmapi.PowerStatus.VOUT_DISABLE) == 0);
                    // Copies buf[0] + 1 bytes, so buf[0] = 61 copies the whole 62-byte packet into
                    // the 128-byte statusBuffer.
                    Array.Copy(buf, statusBuffer, buf[0] + 1);
                }
                else
                {
                    // Other packet shapes are routed by the id at vital.PacketId, and only the old
                    // status id is parsed.
                    byte packetid = buf[(int)pmapi.vital.PacketId];
                    switch (packetid)
                    {
                        case (int)pmapi.PacketType.oldStatus:
                            _statusPacket = pmapi.MakeStatusPacket(buf);
                            Array.Copy(buf, statusBuffer, buf[0] + 1);
                            break;
                    }
                }
            }
        }
        #endregion public functions

        #region  public GUI functions
        public void NewMeasurementPacket(byte[] buf)
        {
            // Replaces the cached measurement status with the packet built from buf.
            _measurementStatusPacket = pmapi.makeMeasurementPacket(buf);
        }
        public NotificationStatus Status
        {
            get
            {
                // Last value recorded by NotifyStatus.
                return _currentStatus;
            }
        }
        /// <summary>
        /// Swaps the state object directly and runs no transition logic in either state.
        /// </summary>
        public void ChangeState(State s)
        {
            _state = s;
        }
        public State getState()
        {
            return _state;
        }

        //snlist should be allocated before call this function
        public int RetrieveDeviceList(ref ArrayList snlist)
        {
            // A null list is allocated here. The return value counts every entry in _sn, blank
            // ones included, so it can be larger than the number of items added.
            if (snlist == null)
                snlist = new ArrayList();
            snlist.Clear();
            // Copies the serial numbers that the last Refresh found, skipping null and empty
            // entries.
            foreach (string str in _sn)
                if (str != null && str != "")
                    snlist.Add(str);
            return _sn.Count;
        }
        /// <summary>
        /// Later calls replace the earlier callbacks; HandleReceived raises the DataArrived
        /// callback and NotifyStatus raises the StatusChanged one.
        /// </summary>
        public bool AttachEvent(DataArrived arrived, StatusChanged changed)
        {
            _eventArrived = arrived;
            _eventChanged = changed;
            return true;
        }
        /// <summary>
        /// Opens the unit with serial number sn from the last Refresh; returns true without any
        /// checks when a handle is already open.
        /// </summary>
        public bool OpenDevice(string sn)
        {
            if (IsOpened)
            {
                return true;
            }
            // The state is reset to Disconnect before the lookup, so a failed lookup or open
            // leaves the device disconnected.
            ChangeState(Disconnect.Instance());
            bool retval = false;
            // _sn and _path are filled in parallel by Refresh, so the same index gives the
            // matching port path; an unknown serial returns false.
            int i = _sn.IndexOf(sn);
            if (-1 == i)
                return retval;

            // _currentSN is set only when the state opens the path, which lets SerialNumber and
            // GetStatusPacket tell whether an open succeeded.
            if (OpenDeviceByPath((string)_path[i]))
            {
                _currentSN = sn;
                retval = true;
            }

            return retval;
        }
        /// <summary>
        /// Runs a calibration pass: it starts sampling, feeds only zero and reference calibration
        /// packets to the engine, and then restores the passthrough mode and the engine's tracking
        /// flag.
        /// </summary>
        public void Recalibrate()
        {

            // The handle is checked once before the lock and again inside it, because it can be
            // closed while this thread waits for the lock.
            if (_handle == Win32.INVALID_HANDLE_VALUE)
                return;

            pmapi.Lock();
            try
            {
                if (_handle != Win32.INVALID_HANDLE_VALUE)
                {
                    if (_engine == null)
                    {
                        // Integer division, so rates 5000 and 1000 give 5 and rates 5000 and 3000
                        // give 1.
                        uint sampleMod = (uint)_hwSampleRate / (uint)_setting.swSampleRate;
                        _engine = new SampleEngine(statusBuffer, sampleMod, true, true, true, true);
                    }
                    // Calibration tracking is switched off during the drain, and its earlier value
                    // is saved so that it can be restored afterwards.
                    bool state = _engine.SetTrackCalStatus(false);
                    byte[] buf = new byte[128];
                    // The mode read here is applied again after the drain, so an Auto setting
                    // survives the forced change to On.
                    UsbPassthroughMode mode = _statusPacket.usbPassthroughMode;
                    //upstream channels must be off to enter calibration mode
                    //so force the enable mode.
                    if (mode == UsbPassthroughMode.Auto)
                        SetUsbPassthroughMode(UsbPassthroughMode.On);
                    // Only zeroCal and refCal samples are passed to the engine. They arrive either
                    // as sample packets or as packets whose id is 0x20, and the
                    // drain stops at the first GetPacket timeout.
                    if (pmapi.SendStartPacket(_handle, 200, 500) != 0)
                    {
                        // Each GetPacket waits up to DEFAULT_TIMEOUT, so the drain ends only after
                        // a full second with no packet.
                        while (pmapi.GetPacket(_handle, buf, DEFAULT_TIMEOUT) != 0)
                        {
                            if (pmapi.IsValidPacket(buf))
                            {
                                // The id byte is masked with PacketIdMask before it is compared,
                                // so any flag bits outside the mask are ignored.
                                switch ((pmapi.PacketType)(byte)((buf[(int)pmapi.vital.PacketId]) & (int)pmapi.vital.PacketIdMask))
                                {
                                    case pmapi.PacketType.sample:
                                        // For plain sample packets the calibration type is read at
                                        // observation_cur.sequence.
                                        switch ((pmapi.SampleType)buf[(int)pmapi.observation_cur.sequence])
                                        {
                                            case pmapi.SampleType.zeroCal:
                                            case pmapi.SampleType.refCal:
                                                _engine.ProcessPacket(buf);
                                                break;
                                        }
                                        break;
                                    case (pmapi.PacketType)0x20:
                                        // For packets with id 0x20 the same type is read at
                                        // observation_cal.sequence instead.
                                        switch ((pmapi.SampleType)buf[(int)pmapi.observation_cal.sequence])
                                        {
                                            case pmapi.SampleType.zeroCal:
                                            case pmapi.SampleType.refCal:
                                                _engine.ProcessPacket(buf);
                                                break;
                                        }
                                        break;
                                }
                            }
                        }
                    }

                    if (mode == UsbPassthroughMode.Auto)
                        SetUsbPassthroughMode(mode);
                    _engine.SetTrackCalStatus(state);
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            // Set after the lock is released on every run that found the handle open on entry,
            // whatever packets arrived.
            _setting.calStatus = CalibrationStatus.OK;
        }
        /// <summary>
        /// Waits for the stream to go quiet. The port is purged first; on older firmware a stop
        /// request is sent and packets are read until none arrives within milliSeconds.
        /// </summary>
        public void WaitQuiet(uint milliSeconds)
        {
            if (_handle != Win32.INVALID_HANDLE_VALUE)
            {
                pmapi.Lock();
                try
                {
                    pmapi.Purge(_handle);
                    byte[] buf = new byte[128];
                    if (checkFirmwareRevision)
                    { }
                    else
                    {
                        if (pmapi.SendStopPacket(_handle) != 0)
                            while (pmapi.GetPacket(_handle, buf, milliSeconds) != 0)
                            { }
                        ;           // Just make sure that we get all measurements
                    }
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
        }
        /// <summary>
        /// Clears _runFlag so a running read loop exits, and resets the firmware and HVPM flags so
        /// that checkFirmwareRevision is false until commonInit runs again.
        /// </summary>
        public bool CloseDevice()
        {
            _runFlag = false;
            // The state handles the actual port close and returns the result of this method.
            bool retval = _state.Close(this);
            _firmwareVersion = 0;
            _HVPMProtcol = false;
            _currentSN = null;
            return retval;
        }
        /// <summary>
        /// Legacy voltage set: the request is sent and retried with a purge, then a reply is read;
        /// returns true only when the reply is a Status packet.
        /// </summary>
        public bool SetVout(int value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool retval = false;
            int ret = 0;
            bool received = false;
            pmapi.Lock();
            try
            {
                int i = 0;
                for (;;)
                {
                    // Send failures are purged and retried while i is 3 or less; once the retries
                    // are used up the code falls through to a read attempt.
                    if (!_state.SetVout(this, value))
                    {
                        if (++i <= 3)
                        {
                            pmapi.Purge(_handle);
                            continue;
                        }
                    }
                    // Read failures share counter i with send failures. When it passes 3 the error
                    // is reported through HandleError and the method gives up.
                    if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        if (++i > 3)
                        {
                            HandleError(ret);
                            break;
                        }
                        pmapi.Purge(_handle);
                        continue;
                    }
                    received = true;
                    break;
                }
                // The Status reply is parsed so that _statusPacket shows the new output setting.
                if (received && Protocol.GetPacketType(buf) == PacketType.Status)
                {
                    NewStatusPacket(buf);
                    retval = true;
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Sets the HV main voltage. On HVPM units it sends the value and reads it back; otherwise
        /// it follows the legacy send, retry and read pattern.
        /// </summary>
        public bool SetHvVout(int value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool retval = false;
            int ret = 0;
            if (this._HVPMProtcol)
            {
                // The HVPM result is the send status itself, not a comparison with the value read
                // back below.
                retval = _state.SetHvVout(this, value);
                // Queries four bytes with the setHVMainVoltage operation and caches them as an
                // Int32 in the host's byte order.
                this._statusPacket.HVmainVoltageSetting = BitConverter.ToInt32(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setHVMainVoltage, 0, 4, true), 0);
            }
            else
            {
                try
                {
                    pmapi.Lock();
                    int i = 0;
                    bool received = false;
                    for (;;)
                    {
                        // Unlike SetVout, the loop ends after four failed sends without trying a
                        // read.
                        if (!_state.SetHvVout(this, value))
                        {
                            if (++i <= 3)
                            {
                                pmapi.Purge(_handle);
                                continue;
                            }
                            else
                                break;
                        }
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            if (++i > 3)
                            {
                                HandleError(ret);
                                break;
                            }
                            pmapi.Purge(_handle);
                            continue;
                        }
                        received = true;
                        break;
                    }
                    if (received && Protocol.GetPacketType(buf) == PacketType.Status)
                    {
                        NewStatusPacket(buf);
                        retval = true;
                    }
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
            return retval;
        }
        /// <summary>
        /// Sends the DAC value through the state without the lock or any reply read.
        /// </summary>
        public bool SetManualDAC(UInt16 value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            retval = _state.SetManualDAC(this, value);
            return retval;
        }
        public bool SendCalibrate(int value)
        {
            // The value is cast to byte, so 300 is sent as 44; unlike the other setters, there is
            // no disconnect check here.
            return _state.SendCalibrate(this, (byte)value);
        }
        /// <summary>
        /// Refreshes the cached HV voltage with a four-byte query, without the lock or a state
        /// check, and returns it.
        /// </summary>
        public int getHVVoltageSetting()
        {
            _statusPacket.HVmainVoltageSetting = BitConverter.ToInt32(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setHVMainVoltage, 0, 4, true), 0);
            return _statusPacket.HVmainVoltageSetting;
        }
        /// <summary>
        /// Converts amps to a raw limit and sets it. On HV models and newer firmware the device is
        /// queried directly; on legacy units the value is sent as low and high bytes, with a status
        /// reply for each.
        /// </summary>
        public bool SetRunTimeCurrentLimit(float value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            // The conversion depends on checkHardwareModel, so the same amps give very different
            // raw values on HV and LV units.
            UInt16 i = raw_from_amps(value);
            int ret = 0;
            bool retval = false;
            pmapi.Lock();
            try
            {
                // The model-2 and newer-firmware branches are identical: send, read back two bytes
                // and compare them with the raw value sent.
                if (this.checkHardwareModel)
                {
                    _state.SetHVRunTimeCurrentLimit(this, i);
                    this._statusPacket.runtimeCurrentLimit = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetHVRunCurrentLimit, 0, 2, true), 0);
                    retval = (i == _statusPacket.runtimeCurrentLimit);
                }
                else if (this.checkFirmwareRevision)
                {
                    _state.SetHVRunTimeCurrentLimit(this, i);
                    this._statusPacket.runtimeCurrentLimit = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetHVRunCurrentLimit, 0, 2, true), 0);
                    retval = (i == _statusPacket.runtimeCurrentLimit);
                }
                else
                {
                    // The low byte goes first, and the high byte is sent only after the low byte's
                    // reply is a Status packet. For example, raw 0x0312 is sent as 0x12 and then
                    // 0x03.
                    if (_state.SetRunTimeCurrentLimitLow(this, (byte)(i & 0xFF)))
                    {
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            HandleError(ret);
                        }
                        else if (Protocol.GetPacketType(buf) == PacketType.Status &&
                            _state.SetRunTimeCurrentLimitHigh(this, (byte)((i & 0xFF00) >> 8)))
                        {
                            if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                            {
                                HandleError(ret);
                            }
                            else if (Protocol.GetPacketType(buf) == PacketType.Status)
                            {
                                NewStatusPacket(buf);
                                // Succeeds only when the status the device reports holds exactly
                                // the raw value sent.
                                retval = (i == _statusPacket.runtimeCurrentLimit);
                            }
                        }
                    }
                }
            }
            finally // unlock here
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// HV: raw = (65535 - 3840) * amps / 15.625 + 3840, so 7.8125 A gives 34687 after
        /// truncation. LV: raw = 1023 * (1 - amps / 8) with a floor of 0, so 0 A gives 1023, 4 A
        /// gives 511 and 8 A or more gives 0.
        /// </summary>
        public UInt16 raw_from_amps(float amps)
        {
            if (this.checkHardwareModel)
            {
                UInt16 raw = (UInt16)((_HVCurrentTrackbarLimit - _HVCurrentTrackbarMin) * (amps / _HVCurrentLimitMax) + _HVCurrentTrackbarMin);
                return raw;
            }
            else
                return (UInt16)Math.Max(0.0f, (1023.0f * (1.0f - amps / 8.0f)));
        }

        /// <summary>
        /// Inverse of raw_from_amps. On HV units, raw values below 3840 are raised to 3840, i.e. 0
        /// A, and 34687 gives about 7.812 A.
        /// </summary>
        public float amps_from_raw(UInt16 raw)
        {
            if (this.checkHardwareModel)
            {
                if (raw < _HVCurrentTrackbarMin)
                    raw = (UInt16)_HVCurrentTrackbarMin;
                // raw minus the minimum is computed as an int and divided by a float, so the
                // fraction is not truncated to zero.
                float amps = (float)(_HVCurrentLimitMax * ((raw - _HVCurrentTrackbarMin) / (_HVCurrentTrackbarLimit - _HVCurrentTrackbarMin)));
                return amps;
            }
            else
            {
                // LV raw values above 1023 are capped, so the result stays between 0 and 8 A; for
                // example, 511 gives about 4.004 A.
                raw = Math.Min((UInt16)1023, raw);
                return 8.0f * (1.0f - raw / 1023.0f);
            }
        }
        /// <summary>
        /// Same flow as SetRunTimeCurrentLimit, applied to the power-up current limit.
        /// </summary>
        public bool SetPowerUpCurrentLimit(float value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            UInt16 i = raw_from_amps(value);
            int ret = 0;
            bool retval = false;
            pmapi.Lock();
            try
            {
                // HV models and the newer protocol both send the raw value and then compare the
                // two bytes read back.
                if (this.checkHardwareModel)
                {
                    _state.setHVPowerUpCurrentLimit(this, i);
                    this._statusPacket.powerupCurrentLimit = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetHVPowerUpCurrentLimit, 0, 2, true), 0);
                    retval = (i == this._statusPacket.powerupCurrentLimit);
                }
                else if (this.checkFirmwareRevision)
                {
                    _state.setHVPowerUpCurrentLimit(this, i);
                    this._statusPacket.powerupCurrentLimit = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetHVPowerUpCurrentLimit, 0, 2, true), 0);
                    retval = (i == this._statusPacket.powerupCurrentLimit);
                }
                else
                {
                    // Legacy units receive the low byte and then the high byte, each acknowledged
                    // by a Status reply, before the final comparison.
                    if (_state.SetPowerUpCurrentLimitLow(this, (byte)(i & 0xFF)))
                    {
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            HandleError(ret);
                        }
                        else if (Protocol.GetPacketType(buf) == PacketType.Status &&
                            _state.SetPowerUpCurrentLimitHigh(this, (byte)((i & 0xFF00) >> 8)))
                        {
                            if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                            {
                                HandleError(ret);
                            }
                            else if (Protocol.GetPacketType(buf) == PacketType.Status)
                            {
                                NewStatusPacket(buf);
                                retval = (i == _statusPacket.powerupCurrentLimit);
                            }
                        }
                    }
                }
            }
            finally // unlock here
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Sets the power-up time. Newer firmware reads back one byte; legacy units parse the
        /// Status reply. Success means the reported time equals the value.
        /// </summary>
        public bool SetPowerUpTime(byte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            int ret = 0;
            bool retval = false;
            pmapi.Lock();
            try
            {
                if (this.checkFirmwareRevision)
                {
                    _state.SetPowerUpTime(this, value);
                    // Byte 0 of the one-byte query is the power-up time the device now holds.
                    _statusPacket.powerupTime = pmapi.PM_SendUSBPacket(this, pmapi.Operation.setPowerUpTime, 0, 1, true)[0];
                    retval = (value == _statusPacket.powerupTime);
                }
                else
                {
                    if (_state.SetPowerUpTime(this, value))
                    {
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            HandleError(ret);
                        }
                        else if (Protocol.GetPacketType(buf) == PacketType.Status)
                        {
                            NewStatusPacket(buf);
                            retval = (value == _statusPacket.powerupTime);
                        }
                    }
                }
            }
            finally // unlock here
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Selects the voltage channel. On newer firmware the main, aux or USB command is sent;
        /// legacy units take only main or aux and check the result in the LED bits.
        /// </summary>
        public bool SetVoltageChannel(Channel voltchannel)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool isMainChannel = (voltchannel == Channel.Main);
            bool retval = false;
            int ret = 0, ret1 = 0;
            
            // Inside this branch, retval becomes true on the first pass, so the while loop body
            // runs once.
            if (this.checkFirmwareRevision)
            {
                int i = 0;
                while (retval == false && i < 3)
                {
                    switch (voltchannel)
                    {
                        case Channel.Main:
                            this._state.SetMainVoltageChannel(this);
                            this._voltChannel = Channel.Main;
                            break;
                        case Channel.Aux:
                            this._state.SetAuxVoltageChannel(this);
                            this._voltChannel = Channel.Aux;
                            break;
                        case Channel.USB:
                            if (this.checkFirmwareRevision)
                            {
                                this._state.SetUSBVoltageChannel(this);
                                this._voltChannel = Channel.USB;
                            }
                            break;
                    }
                    // The channel is recorded as requested, whatever the device reports back.
                    _statusPacket.measurementDataset = pmapi.PM_SendUSBPacket(this, pmapi.Operation.setMainCoarseScale, 0, 1, true)[0];
                    retval = true;
                    this._voltChannel = voltchannel;
                }
            }
            else
            {
                // On the legacy protocol, any channel other than Main sends the aux command, so
                // Channel.USB selects aux.
                pmapi.Lock();
                try
                {
                    bool received = false;
                    for (; ; )
                    {
                        // Here ret counts retries and ret1 holds the read result; after more than
                        // three failures the loop ends without a reply.
                        if (isMainChannel && !_state.SetMainVoltageChannel(this))
                        {
                            if (++ret <= 3)
                            {
                                pmapi.Purge(_handle);
                                continue;
                            }
                            else
                                break;
                        }
                        if (!isMainChannel && !_state.SetAuxVoltageChannel(this))
                        {
                            if (++ret <= 3)
                            {
                                pmapi.Purge(_handle);
                                continue;
                            }
                            else
                                break;
                        }
                        if ((ret1 = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            if (++ret > 3)
                            {
                                break;
                            }
                            pmapi.Purge(_handle);
                            continue;
                        }
                        received = true;
                        break;
                    }
                    if (received && Protocol.GetPacketType(buf) == PacketType.Status)
                    {
                        NewStatusPacket(buf);
                        // The code treats a clear 0x08 LED bit as main selected, so success means
                        // that bit agrees with the channel requested.
                        retval = isMainChannel == ((_statusPacket.leds & 0x08) == 0);
                    }
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
            return retval;
        }
        /// <summary>
        /// Sets the USB passthrough mode; Invalid is rejected before anything is sent.
        /// </summary>
        public bool SetUsbPassthroughMode(UsbPassthroughMode value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            if (value == UsbPassthroughMode.Invalid)
                return false;
            bool retval = false;
            int ret = 0;
            pmapi.Lock();
            try
            {
                int i = 0;
                bool received = false;
                for (;;)
                {
                    // On newer firmware the device's reply is cached and true is returned without
                    // comparing it with the value requested.
                    if (this.checkFirmwareRevision)
                    {
                        _state.SetUsbPassthroughMode(this, value);
                        _statusPacket.usbPassthroughMode = (UsbPassthroughMode)pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUsbPassthroughMode, 0, 1, true)[0];
                        retval = true;
                        break;
                    }
                    if (!_state.SetUsbPassthroughMode(this, value))
                    {
                        if (++i <= 3)
                        {
                            pmapi.Purge(_handle);
                            continue;
                        }
                        break;
                    }
                    // This read treats a zero result as a failure too, which is stricter than the
                    // < 0 test used by the other setters.
                    if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) <= 0)
                    {
                        if (++i > 3)
                        {
                            HandleError(ret);
                            break;
                        }
                        pmapi.Purge(_handle);
                        continue;
                    }
                    received = true;
                    break;
                }
                if (received && Protocol.GetPacketType(buf) == PacketType.Status)
                {
                    NewStatusPacket(buf);
                    retval = (value == _statusPacket.usbPassthroughMode);
                    // Only a confirmed mode updates both the live and the commanded passthrough
                    // settings.
                    if (retval) _setting.usbPassthroughMode = _setting.cmdPassthroughMode = value;
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Applies only on the newer protocol, retrying with a purge, and returns whether the
        /// device took it.
        /// </summary>
        public bool setCalibrationOnlyMode(CalibrationOnlyMode mode)
        {
            // Stays false on older firmware, where nothing is sent.
            bool retval = false;
            if (this.checkFirmwareRevision)
            {
                if (_state is Disconnect)
                    return false;
                pmapi.Lock();
                try
                {
                    int i = 0;
                    for (;;)
                    {
                        // Up to four attempts are made, with a purge between failures.
                        retval = _state.SetCalibrationOnlyMode(this, mode);
                        if (retval)
                            break;
                        if (++i > 3)
                            break;
                        pmapi.Purge(_handle);
                        continue;
                    }
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
            return retval;
        }

        /// <summary>
        /// Sets the dynamic gain for one channel; there is no disconnect check, and the attempts
        /// stop after four.
        /// </summary>
        public bool SetDynamicGain(DynamicGainChannel Channel, DynamicGainSetting Setting)
        {
            // The setting goes in the low byte and the channel in the high byte. On a
            // little-endian host, channel 1 with setting 2 becomes 0x0102, which is 258.
            byte[] Dummy = new byte[2];
            Dummy[1] = (byte)Channel;
            Dummy[0] = (byte)Setting;

            Int16 DynamicGainSelection = BitConverter.ToInt16(Dummy, 0);
            bool retval = false;
            pmapi.Lock();
            try
            {
                int i = 0;
                for (; ;)
                {
                    if (_state.SetDynamicGain(this, DynamicGainSelection, Channel))
                        break;
                    if (++i > 3)
                        break;
                    pmapi.Purge(_handle);
                    continue;
                }
                retval = true; //The past behavior was to return true no matter what.  I think we should keep it that way.
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Resistor offset setter: newer firmware sends the value and compares a one-byte readback,
        /// while legacy units parse a Status reply. The five sibling setters below follow the same
        /// pattern.
        /// </summary>
        public bool SetMainResistorOffsetFine(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool retval = false;
            int ret = 0;
            pmapi.Lock();
            try
            {
                if (this.checkFirmwareRevision)
                {
                    _state.SetMainResistorOffsetFine(this, value);
                    // The byte read back is cast to sbyte, so 0xFF is read as -1 before the
                    // comparison.
                    _statusPacket.mainFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(this, pmapi.Operation.setMainFineResistorOffset, 0, 1, true)[0];
                    retval = value == _statusPacket.mainFineResistorOffset;
                }
                else
                {
                    if (_state.SetMainResistorOffsetFine(this, value))
                    {
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            HandleError(ret);
                        }
                        else if (Protocol.GetPacketType(buf) == PacketType.Status)
                        {
                            NewStatusPacket(buf);
                            retval = (value == _statusPacket.mainFineResistorOffset);
                        }
                    }
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Same pattern as SetMainResistorOffsetFine, for the USB fine resistor.
        /// </summary>
        public bool SetUsbResistorOffsetFine(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool retval = false;
            int ret = 0;
            pmapi.Lock();
            try
            {
                if (this.checkFirmwareRevision)
                {
                    _state.SetUsbResistorOffsetFine(this, value);
                    _statusPacket.usbFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUsbFineResistorOffset, 0, 1, true)[0];
                    retval = value == _statusPacket.usbFineResistorOffset;
                }
                else
                {
                    if (_state.SetUsbResistorOffsetFine(this, value))
                    {
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            HandleError(ret);
                        }
                        else if (Protocol.GetPacketType(buf) == PacketType.Status)
                        {
                            NewStatusPacket(buf);
                            retval = value == _statusPacket.usbFineResistorOffset;
                        }
                    }
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Same pattern as SetMainResistorOffsetFine, for the aux fine resistor.
        /// </summary>
        public bool SetAuxResistorOffsetFine(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool retval = false;
            int ret = 0;
            pmapi.Lock();
            try
            {
                if (this.checkFirmwareRevision)
                {
                    _state.SetAuxResistorOffsetFine(this, value);
                    _statusPacket.auxFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxFineResistorOffset, 0, 1, true)[0];
                    retval = value == _statusPacket.auxFineResistorOffset;
                }
                else
                {
                    if (_state.SetAuxResistorOffsetFine(this, value))
                    {
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            HandleError(ret);
                        }
                        else if (Protocol.GetPacketType(buf) == PacketType.Status)
                        {
                            NewStatusPacket(buf);
                            retval = value == _statusPacket.auxFineResistorOffset;
                        }
                    }
                }
            }
            finally
            { 
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Same pattern as SetMainResistorOffsetFine, for the main coarse resistor.
        /// </summary>
        public bool SetMainResistorOffsetCoarse(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool retval = false;
            int ret = 0;
            pmapi.Lock();
            try
            {
                if (this.checkFirmwareRevision)
                {
                    _state.SetMainResistorOffsetCoarse(this, value);
                    _statusPacket.mainCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(this, pmapi.Operation.setMainCoarseResistorOffset, 0, 1, true)[0];
                    retval = value == _statusPacket.mainCoarseResistorOffset;
                }
                else
                {
                    if (_state.SetMainResistorOffsetCoarse(this, value))
                    {
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            HandleError(ret);
                        }
                        else if (Protocol.GetPacketType(buf) == PacketType.Status)
                        {
                            NewStatusPacket(buf);
                            retval = (_statusPacket.mainCoarseResistorOffset == value);
                        }
                    }
                }
            }
            finally
            {      
                pmapi.Unlock();
            }
            return retval;
        }

        /// <summary>
        /// Sets the fan temperature limit on newer firmware only; on older firmware it returns
        /// false and sends nothing.
        /// </summary>
        public bool SetFanTempLimit(float value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                if (this.checkFirmwareRevision)
                {
                    sbyte integer = (sbyte)Math.Floor(value);
                    // The value is encoded as 8.8 fixed point: 45.5 gives integer 45 and fraction
                    // 0.5 * 256 = 128, so the bytes are {128, 45}, which is 0x2D80.
                    byte fractional = (byte)((value - integer) * Math.Pow(2, 8));
                    byte[] dummy = new byte[2];
                    dummy[1] = (byte)(integer & 0xFF);
                    dummy[0] = (byte)(fractional & 0xFF);
                    Int16 Setting = BitConverter.ToInt16(dummy, 0);
                    _state.SetFanTempLimit(this, Setting);
                    dummy = pmapi.PM_SendUSBPacket(this, pmapi.Operation.setTemperatureLimit, 0, 2, true);
                    // Decoded as high byte plus low byte / 256, so {128, 45} gives 45.5 again.
                    _statusPacket.temperatureLimit = dummy[1] + (dummy[0] * (float)Math.Pow(2.0, -8));
                    // Exact float equality: 45.3 is sent as fraction 76 and reads back as
                    // 45.296875, so the method returns false for it.
                    retval = value == _statusPacket.temperatureLimit;
                }
            }
            finally { pmapi.Unlock(); }
            return retval;
        }
        /// <summary>
        /// Same pattern as SetMainResistorOffsetFine, for the USB coarse resistor.
        /// </summary>
        public bool SetUsbResistorOffsetCoarse(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool retval = false;
            int ret = 0;
            pmapi.Lock();
            try
            {
                if (this.checkFirmwareRevision)
                {
                    _state.SetUsbResistorOffsetCoarse(this, value);
                    _statusPacket.usbCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUsbCoarseResistorOffset, 0, 1, true)[0];
                    retval = value == _statusPacket.usbCoarseResistorOffset;
                }
                else
                {
                    if (_state.SetUsbResistorOffsetCoarse(this, value))
                    {
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            HandleError(ret);
                        }
                        else if (Protocol.GetPacketType(buf) == PacketType.Status)
                        {
                            NewStatusPacket(buf);
                            retval = value == _statusPacket.usbCoarseResistorOffset;
                        }
                    }
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Scale setters have no firmware branch: they send through the state, read back four bytes
        /// as UInt32 and succeed only on an exact match.
        /// </summary>
        public bool setMainFineScale(int value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.SetMainFineScale(this, value);
                _statusPacket.mainFineScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setMainFineScale, 0, 4, true), 0);
                // The int and the uint are both widened to long for this comparison, so a negative
                // value never matches.
                retval = (_statusPacket.mainFineScale == value);
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Same send-and-read-back pattern as setMainFineScale, for the main coarse scale.
        /// </summary>
        public bool setMainCoarseScale(int value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.SetMainCoarseScale(this, value);
                _statusPacket.mainCoarseScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setMainCoarseScale, 0, 4, true), 0);
                retval = (_statusPacket.mainCoarseScale == value);
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Same pattern as setMainFineScale, for the USB fine scale.
        /// </summary>
        public bool setUsbFineScale(int value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.setUsbFineScale(this, value);
                _statusPacket.usbFineScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUSBFineScale, 0, 4, true), 0);
                retval = (_statusPacket.usbFineScale == value);
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Same pattern as setMainFineScale, for the USB coarse scale.
        /// </summary>
        public bool setUsbCoarseScale(int value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.setUsbCoarseScale(this, value);
                _statusPacket.usbCoarseScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUSBCoarseScale, 0, 4, true), 0);
                retval = (_statusPacket.usbCoarseScale == value);
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Same pattern as setMainFineScale, for the aux fine scale.
        /// </summary>
        public bool setAuxFineScale(int value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.setAuxFineScale(this, value);
                _statusPacket.auxFineScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxFineScale, 0, 4, true), 0);
                retval = _statusPacket.auxFineScale == value;
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Same pattern as setMainFineScale, for the aux coarse scale.
        /// </summary>
        public bool setAuxCoarseScale(int value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.SetAuxCoarseScale(this, value);
                _statusPacket.auxCoarseScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxCoarseScale, 0, 4, true), 0);
                retval = (_statusPacket.auxCoarseScale == value);
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Zero-offset setters send the value, read back two bytes as Int16 and succeed on an exact
        /// match; the three below work the same way.
        /// </summary>
        public bool SetMainFineZeroOffset(short value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.SetMainFineZeroOffset(this, value);
                _statusPacket.mainFineZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetMainFineZeroOffset, 0, 2, true), 0);
                retval = (_statusPacket.mainFineZeroOffset == value);
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        public bool SetMainCoarseZeroOffset(short value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.SetMainCoarseZeroOffset(this, value);
                _statusPacket.mainCoarseZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetMainCoarseZeroOffset, 0, 2, true), 0);
                retval = (_statusPacket.mainCoarseZeroOffset == value);
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        public bool SetUSBFineZeroOffset(short value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.SetUSBFineZeroOffset(this, value);
                _statusPacket.USBFineZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetUSBFineZeroOffset, 0, 2, true), 0);
                retval = (_statusPacket.USBFineZeroOffset == value);
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        public bool SetUSBCoarseZeroOffset(short value)
        {
            if (_state is Disconnect)
                return false;
            bool retval = false;
            pmapi.Lock();
            try
            {
                retval = _state.SetUSBCoarseZeroOffset(this, value);
                _statusPacket.USBCoarseZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetUSBCoarseZeroOffset, 0, 2, true), 0);
                retval = (_statusPacket.USBCoarseZeroOffset == value);
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        /// <summary>
        /// Same pattern as SetMainResistorOffsetFine, for the aux coarse resistor.
        /// </summary>
        public bool SetAuxResistorOffsetCoarse(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
                return false;
            bool retval = false;
            int ret = 0;
            pmapi.Lock();
            try
            {
                if (this.checkFirmwareRevision)
                {
                    _state.SetAuxResistorOffsetCoarse(this, value);
                    _statusPacket.auxCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxCoarseResistorOffset, 0, 1, true)[0];
                    retval = value == _statusPacket.auxCoarseResistorOffset;
                }
                else
                {
                    if (_state.SetAuxResistorOffsetCoarse(this, value))
                    {
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            HandleError(ret);
                        }
                        else if (Protocol.GetPacketType(buf) == PacketType.Status)
                        {
                            NewStatusPacket(buf);
                            retval = (value == _statusPacket.auxCoarseResistorOffset);
                        }
                    }
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return retval;
        }
        #endregion

        public bool UpdateStatus(pmapi.PacketType statusType)
        {
            byte[] buf = null;
            // The packet buffer is thrown away; callers read the result from _statusPacket.
            return GetStatusPacket(ref buf, statusType);
        }

        #region timer functions
        /// <summary>
        /// Loads status and stores the versions and resistor values derived from it. It must run
        /// after opening, because checkFirmwareRevision depends on the firmware version stored
        /// here.
        /// </summary>
        public void commonInit()
        {
            // After CloseDevice the firmware version is 0, so unless the unit is HVPM this request
            // takes the legacy path that also needs an LV status reply.
            UpdateStatus(pmapi.PacketType.oldStatus);
            _protocolVersion = _statusPacket.protocolVersion;
            _hardwareRevision = _statusPacket.hardwareRevision;
            _firmwareVersion = _statusPacket.firmwareVersion;
            // Each value is a base plus 0.0001 times the offset; for example, an aux offset of -5
            // gives 0.1 - 0.0005 = 0.0995.
            _mainFineResistorValue = 0.05f + (0.0001f * _statusPacket.mainFineResistorOffset);
            _mainCoarseResistorValue = 0.05f + (0.0001f * _statusPacket.mainCoarseResistorOffset);
            _usbFineResistorValue = 0.05f + (0.0001f * _statusPacket.usbFineResistorOffset);
            _usbCoarseResistorValue = 0.05f + (0.0001f * _statusPacket.usbCoarseResistorOffset);
            _auxFineResistorValue = 0.1f + (0.0001f * _statusPacket.auxFineResistorOffset);
            _auxCoarseResistorValue = 0.1f + (0.0001f * _statusPacket.auxCoarseResistorOffset);
        }

        /// <summary>
        /// Polls one LV status packet while stopped and returns the main voltage, the measurements
        /// and the power status from it. It returns false when capture is running, polling is
        /// disallowed or no handle is open.
        /// </summary>
        public bool GetCurrentMainVoltage(ref Measurement[] pMeasurementArray, ref byte pMainVoltage, ref byte pmStatus)
        {

            if (!(_state is Stopped))
                return false;
            if (!_allowPolling)
                return false;
            if (_handle == Win32.INVALID_HANDLE_VALUE)
                return false;
            _polling = true;
            bool retval = false;
            int i = 0, ret = 0;
            byte[] buf = null;
            pmapi.Lock();
            try
            {
                // The HVPM branch fills nothing, so on HVPM units this method returns false.
                if (this._HVPMProtcol)
                {
                    
                }
                else
                {
                    bool received = false;
                    for (;;)
                    {

                        // After four failed sends an error is reported, but the loop still tries a
                        // read.
                        if (!_state.GetLVStatus(this))
                        {
                            if (++i <= 3)
                            {
                                pmapi.Purge(_handle);
                                continue;
                            }
                            else
                                HandleError(State.SETNULL_RTN_FALSE);
                        }
                        if ((ret = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0 || buf == null)
                        {
                            if (++i <= 3)
                            {
                                pmapi.Purge(_handle);
                                continue;
                            }
                            else
                                break;
                        }
                        // From protocol 15 onward, a reply shorter than LVstatusPacketSize counts
                        // as a failed attempt.
                        if (_protocolVersion >= 15 && buf.Length < pmapi.LVstatusPacketSize)
                        {
                            if (++i <= 3)
                            {
                                pmapi.Purge(_handle);
                                continue;
                            }
                            else
                                break;
                        }
                        // A reply that is not a Status packet also uses up one of the shared
                        // retries.
                        if (Protocol.GetPacketType(buf) != PacketType.Status)
                        {
                            if (++i <= 3)
                            {
                                pmapi.Purge(_handle);
                                continue;
                            }
                            else
                                break;
                        }
                        received = true;
                        break;
                    }
                    // On newer firmware, byte 1 of the reply must also hold the old status id.
                    if (received && (!checkFirmwareRevision || buf[1] == (int)pmapi.PacketType.oldStatus))
                    {
                        pMainVoltage = Protocol.PickupMainVoltage(buf);
                        pMeasurementArray = Protocol.PickupMeasurement(buf);
                        pmStatus = Protocol.PickupPMStatus(buf);
                        NewStatusPacket(buf);
                        Array.Copy(buf, statusBuffer, buf[0] + 1);
                        // This overwrites the value NewStatusPacket just set, and requires both
                        // the VOUT and the POWERTAP disable bits to be clear.
                        _setting.voutEnable = (_statusPacket.pmStatus & ((int)pmapi.PowerStatus.VOUT_DISABLE | (int)pmapi.PowerStatus.POWERTAP_DISABLE))== 0;
                        retval = true;
                    }
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            // Cleared only after the lock is released, so _polling covers the whole exchange.
            _polling = false;
            return retval;
        }

        /// <summary>
        /// Starts a capture: it builds a new sample engine, empties both queues, creates the bulk
        /// event and starts the read threads.
        /// </summary>
        public bool StartCapture(int size)
        {
            GlobalSetting _setting = GlobalSetting.GetSettings();
            // Uses the rates in the global settings rather than _hwSampleRate; for example, 5000 /
            // 1000 gives a decimation of 5.
            uint sampleMod = (uint)(_setting.hwSampleRate / _setting.swSampleRate);
            _engine = new SampleEngine(statusBuffer, sampleMod, true, true, true, true);
            // Both queues are emptied before the threads start, so no packets from an earlier
            // capture reach the new consumers.
            _DataQueue.Clear();
            _PacketQueue.Clear();
            bool retval = false;
            // This is an auto-reset event that ReadThreadProcTwo waits on. It is created again on
            // every start, and the previous start's event is closed.
            if (_BulkHandle != IntPtr.Zero)
                Win32.CloseHandle(_BulkHandle);
            _BulkHandle = Win32.CreateEvent(IntPtr.Zero, false, false, "ReadRequestSent");
            // Set before the threads start so that their loop conditions pass on the first check.
            _runFlag = true;
            // The bulk-reader thread exists only on the newer protocol; the legacy protocol reads
            // packets in ReadThreadProc itself.
            if (checkFirmwareRevision)
            {
                _threadtwo = new Thread(new ThreadStart(ReadThreadProcTwo));
                _threadtwo.Start();
            }
            // ReadThreadProc raises its own OS thread priority later on, in addition to the
            // managed priority set here.
            _thread = new Thread(new ThreadStart(ReadThreadProc));
            _thread.Priority = ThreadPriority.Highest;
            _thread.Start();
            retval = true;
            return retval;
        }
        /// <summary>
        /// On newer firmware, reads one bulk status record and converts the main voltage; otherwise
        /// returns the cached fine main voltage.
        /// </summary>
        public float getInstantVoltage()
        {
            if (checkFirmwareRevision)
            {
                //must put device into run state
                _state.ChangeState(this, Run.Instance());
                List<byte[]> packets = new List<byte[]>();
                packets.Clear();
                byte[] buf = new byte[64];
                byte[] pktClk = new byte[64];
                uint ret = 0;
                // The clock buffer is pinned so its address stays fixed during the bulk read; it
                // is freed before the state returns to Stopped.
                GCHandle pktClkGC = GCHandle.Alloc(pktClk, GCHandleType.Pinned);
                ushort TimeError = 10;               //Default time error (%)
                ushort TimeLimit = 1000;            //(ms)
                // Requests status with a 1000 ms limit and a 10 percent time error before the
                // single bulk read.
                pmapi.PM_SendUSBStartPacket(this, pmapi.Operation.sendStatus, TimeLimit, TimeError);
                ret = pmapi.PM_GetBulkData(this, ref buf, _inPipe, 64, ret, pktClkGC);
                // The bytes are swapped first, so the 16-bit voltage at offset 16 reads correctly
                // with BitConverter.
                buf = SwizzleUSB(buf);
                ushort temp = BitConverter.ToUInt16(buf, 16);
                // raw * 0.0000625 * 4 = raw * 0.00025 V, so a raw value of 16000 gives 4.0 V.
                float voltage = temp * 0.0000625f * 4; //raw to volt conversion for main channel with 4x gain.
                pktClkGC.Free();
                // The state goes back to Stopped before returning, so the Run state set above is
                // not left active.
                _state.ChangeState(this, Stopped.Instance());
                return voltage;
            }
            else
            {
                return _statusPacket.fineObs.mainVoltage;
            }
        }

        /// <summary>
        /// Asks the read loops to finish and waits up to 1000 ms for ReadThreadProc, unless it is
        /// called from that thread; it does not join ReadThreadProcTwo and returns true in every
        /// case.
        /// </summary>
        public bool StopCapture()
        {
            _stopping = true;
            _runFlag = false;
            if (_thread != null)
                if (Thread.CurrentThread != _thread)
                    _thread.Join(1000);
            return true;
        }

        /// <summary>
        /// Maps Default, Fine and Coarse to 0, 1 and 2 and sends the result with operation 0x20;
        /// any other mode sends 0.
        /// </summary>
        public bool SetSampleDataMeasurement(SampleMode mode)
        {
            int sampleChannel = 0;
            switch (mode)
            {
                case SampleMode.Default:
                    sampleChannel = 0;
                    break;
                case SampleMode.Fine:
                    sampleChannel = 1;
                    break;
                case SampleMode.Coarse:
                    sampleChannel = 2;
                    break;
            }
            pmapi.SendSetPacket(_handle, (pmapi.Operation)0x20, sampleChannel, 1);
            return true;
        }
        #endregion

        #region data storage
        /// <summary>
        /// Holds current-sample packets from HandleReceived and all bulk records from
        /// ReadThreadProcTwo; every access takes a lock on this list.
        /// </summary>
        public List<byte[]> _DataQueue = new List<byte[]>();
        /// <summary>
        /// Queue length beyond which the read threads signal the global event.
        /// </summary>
        public int _sizeNotify = 100;

        /// <summary>
        /// Holds every status and sample packet received; locked on itself, and nested inside the
        /// _DataQueue lock in HandleReceived.
        /// </summary>
        public List<byte[]> _PacketQueue = new List<byte[]>();

        /// <summary>
        /// Moves every queued data packet into data at once. If the queue is empty, data is left
        /// unchanged; the method returns true in both cases.
        /// </summary>
        public bool GetDataFromQueue(ref List<byte[]> data)
        {
            lock (_DataQueue)
            {
                // Stores the queue length in the shared count field, which HandleReceived also
                // increments for calibration packets.
                count = _DataQueue.Count;
                if (count > 0)
                {
                    data = _DataQueue.GetRange(0, count);
                    _DataQueue.RemoveRange(0, count);
                }
            }
            return true;
        }
        /// <summary>
        /// Removes up to size packets from the front of the queue, where 0 means all of them;
        /// returns false and leaves packets unchanged when nothing is queued.
        /// </summary>
        public bool GetPacketsFromQueue(int size, ref List<byte[]> packets)
        {
            bool retval = false;
            // The count for size 0 is taken before the lock, and the lock then caps n at the
            // current count.
            if (size == 0)
                size = _PacketQueue.Count;
            lock (_PacketQueue)
            {
                int n = Math.Min(size, _PacketQueue.Count);
                if (n > 0)
                {
                    if (packets == null)
                        packets = new List<byte[]>();
                    // packets is replaced by a new list from GetRange, so a list passed in by the
                    // caller is not filled.
                    packets = _PacketQueue.GetRange(0, n);
                    _PacketQueue.RemoveRange(0, n);
                    retval = true;
                }
            }
            return retval;
        }
        #endregion

        #region internal routine
        /// <summary>
        /// Delegates to the current state, which performs the open and stores the handle.
        /// </summary>
        private bool OpenDeviceByPath(string path)
        {
            bool retval = _state.Open(this, path);
            return retval;
        }

        /// <summary>
        /// Records the status and raises the StatusChanged callback on the calling thread, which
        /// can be a read thread.
        /// </summary>
        public void NotifyStatus(NotificationStatus status)
        {
            _currentStatus = status;

            if (_eventChanged != null)
            {
                _eventChanged(this, status);
            }
        }
        /// <summary>
        /// Enumerates LV units and then HV units and rebuilds the parallel _sn and _path lists,
        /// with HV entries after LV ones. For example, 2 LV and 1 HV give LV at indexes 0 and 1 and
        /// HV at index 2.
        /// </summary>
        public bool Refresh()
        {
            // Both enumerations pass a capacity of 32, the length of these arrays.
            UInt32[] path = new UInt32[MAX_DEVICE];
            UInt16[] sn   = new UInt16[MAX_DEVICE];
            UInt32[] hvpath = new UInt32[MAX_DEVICE];
            UInt16[] hvsn = new UInt16[MAX_DEVICE];
            uint numlvdevs = 0;
            uint numhvdevs = 0;

            numlvdevs = pmapi.EnumerateDevices(path, sn, (uint)path.Length);

            numhvdevs = pmapi.HVEnumerateDevices(hvpath, hvsn, (uint)path.Length);

            // Copies the HV results into the slots that follow the LV results in the shared
            // arrays.
            for (uint i = numlvdevs; i < numlvdevs + numhvdevs; i++)
            {
                sn[i] = hvsn[i - numlvdevs];
                path[i] = hvpath[i - numlvdevs];
            }

            numlvdevs = numhvdevs + numlvdevs; //this sets to total number of devices.

            _sn.Clear();
            _path.Clear();

            for (int i = 0; i < numlvdevs; i++)
            {
                _sn.Add(sn[i].ToString());
                // Each port number becomes a Windows COM device path; for example, 3 becomes
                // \\.\COM3.
                _path.Add(@"\\.\COM" + path[i].ToString());
            }
            return true;
        }

        public bool Reset()
        {
            // The current state performs the reset and returns its result.
            return _state.ResetDevice(this);
        }

        public static int _Count = 30;
        /// <summary>
        /// Sorts one received packet. Status packets update the cached status and first flush a
        /// DataArrived notice, while sample packets are queued and checked; the return code is one
        /// of the State constants, or 0.
        /// </summary>
        private int HandleReceived(ref byte[] buf)
        {
            int ret = 0;
            // The _DataQueue lock is taken first and _PacketQueue second, so any other code that
            // nests these locks must use the same order.
            lock (_DataQueue)
            {
                PacketType type = Protocol.GetPacketType(buf);
                if (type == PacketType.Status)//status packet
                {
                    // Before a status packet is stored, pending data is announced with its count
                    // and the global event is signalled.
                    if (_DataQueue.Count != 0)
                    {
                        _eventArrived(this, _DataQueue.Count);
                        Win32.SetEvent(GlobalSetting.GetSettings()._event);
                    }
                    lock (_PacketQueue)
                    {
                        _PacketQueue.Add(buf);
                    }
                    _PMStatus = Protocol.PickupPMStatus(buf);
                    _statusPacket = pmapi.MakeStatusPacket(buf);
                    Array.Copy(buf, statusBuffer, buf[0] + 1);
                    ret = State.STATUS_RECEIVED;
                }
                else if (type == PacketType.Current || type == PacketType.CalibRef ||
                    type == PacketType.CalibZero)
                {
                    lock (_PacketQueue)
                    {
                        // Sample packets are cloned, so later reuse of buf by the caller cannot
                        // change a queued entry.
                        _PacketQueue.Add((byte[])buf.Clone());
                    }
                    // The sequence is a byte and wraps from 255 to 0, and the check compares each
                    // packet with the next expected value.
                    NotificationStatus status = Protocol.CheckSamplePacket(buf, _sequence++);
                    if (status != NotificationStatus.Null)
                    {
                        if (status == NotificationStatus.SequenceNumberError)
                            ret = State.IN_SAMPLE_SEQ_ERR;
                        else
                            ret = State.MEASUREMENT_COUNT;
                    }
                    else
                    {
                        // Info bit 0x20 has priority over 0x40, and either one still lets the
                        // packet through to the queues below.
                        byte inform_field = Protocol.GetInfoField(buf);
                        if ((inform_field & 0x20) != 0)
                        {
                            ret = State.NOT_AT_VOLTAGE;
                        }
                        else if ((inform_field & 0x40) != 0)
                        {
                            ret = State.TEMP_CHANGED;
                        }
                        // Only current samples go to the data queue; calibration packets are just
                        // counted.
                        if (type == PacketType.Current)
                        {
                            _DataQueue.Add((byte[])buf.Clone());
                        }
                        else
                        {
                            count++;
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Reports an error code to listeners and returns whether capture may continue; read errors
        /// also stop the capture. ReadThreadProc stores the return value in _runFlag.
        /// </summary>
        private bool HandleError(int errorCode)
        {
            //break between , normal or critical error
            bool retval = false;
            switch(errorCode)
            {
                case State.INVALID_PACKET_LENGTH:
                case State.READ_UNRECOGNIZED:
                case State.READ_ERR_PK_TYPE:
                case State.READ_CSERROR:
                case State.READ_TIMEOUT:
                case State.READ_NULL:
                    // When called outside the read thread, as the setters do, StopCapture can
                    // block for up to 1000 ms while it joins that thread.
                    StopCapture();
                    retval = false;
                    break;
                case State.SETNULL_RTN_FALSE:
                case State.STATUS_RECEIVED:
                    retval = false;
                    break;
                case State.MEASUREMENT_COUNT:
                case State.TEMP_CHANGED:
                case State.NOT_AT_VOLTAGE:
                case State.IN_SAMPLE_SEQ_ERR:
                    retval = true;
                    break;
                default:
                    retval = true;
                    break;
            }
            // Only four codes produce a notification; a read timeout is reported as Disconnected.
            switch (errorCode)
            {
                case State.INVALID_PACKET_LENGTH:
                    NotifyStatus(NotificationStatus.InvalidPacketLength);
                    break;
                case State.SETNULL_RTN_FALSE:
                    NotifyStatus(NotificationStatus.SentPacketError);
                    break;
                case State.READ_CSERROR:
                    NotifyStatus(NotificationStatus.ChecksumError);
                    break;
                case State.READ_TIMEOUT:
                    NotifyStatus(NotificationStatus.Disconnected);
                    break;
            }
            return retval;
        }


        /// <summary>
        /// Capture loop. Legacy units read and sort packets here; newer firmware only reissues bulk
        /// reads for ReadThreadProcTwo. After the loop it runs the stop handshake, restores
        /// priorities and notifies listeners.
        /// </summary>
        private void ReadThreadProc()
        {
            //no need of spin lock here, since only one read thread can access this. 
            //Watch out this, when add read timeout differently for different devices
            byte[] buf = null;
            NotifyStatus(NotificationStatus.Acquiring);

            //Try to force ourselves into a higher priority class and
            //thread priority to be certain of maintaining our data rate
            //even when some other system task is active.
            IntPtr CurrentProcess = Win32.GetCurrentProcess();
            IntPtr ReadThread = Win32.GetCurrentThread();
            // The earlier priority class and thread priority are saved here and restored after the
            // loop.
            uint oldPriority = Win32.GetPriorityClass(CurrentProcess);
            int oldThreadPrio = Win32.GetThreadPriority(ReadThread);
            Boolean Result;

            Result = Win32.SetPriorityClass(CurrentProcess, pmapi.REALTIME_PRIORITY_CLASS);
            Debug.WriteLine("SetPriorityClass returned: " + Result.ToString());
            Result = Win32.SetThreadPriority(ReadThread, pmapi.THREAD_PRIORITY_TIME_CRITICAL);

            Debug.WriteLine("SetThreadPriority returned: " + Result.ToString());

            int ret = 0;
            // The sequence check starts again at 0 for each capture.
            _sequence = 0;
            byte[] event_buf = new byte[64];

            // Newer firmware moves through Ready and Run around Win32.Init; legacy units start the
            // stream through the state.
            if (checkFirmwareRevision)
            {
                this._state.ChangeState(this, Ready.Instance());
                Win32.Init();
                this._state.ChangeState(this, Run.Instance());
            }
            else
            {
                _state.Start(this, uint.MaxValue, 2500);
            }
            while (_runFlag && !_stopping)
            {
                // In this branch each loop pass only sends a start packet and queues a read; the
                // data arrives in ReadThreadProcTwo when _BulkHandle is signalled.
                if (checkFirmwareRevision)
                {
                    pmapi.PM_SendUSBStartPacket(this, pmapi.Operation.sendStatus, 1250, uint.MaxValue); //actually this sets the data rate of board in bulk mode.
                    Win32.StartReading(_handle, _inPipe, _BulkHandle); //this is a USBIO function call.
                }
                else
                {
                    ret = _state.ReadPacket(this, ref buf, (int)_packetTimeout); //this is typically 1000ms fixed timeout, this function call appears to cause of the delay of samples sometime.

                    // The flags are checked again after the blocking read, so a stop requested
                    // during the read discards the packet it returned.
                    if (!_runFlag || _stopping)
                    {
                        break;
                    }
                    // On a read error, HandleError decides whether _runFlag stays set, and the
                    // loop condition acts on that.
                    if (ret < 0)
                    {
                        if (!_runFlag)
                        {
                            continue;
                        }
                        _runFlag = HandleError(ret);
                        continue;
                    }
                    _packetTimeout = DEFAULT_TIMEOUT;
                    // The packet is only inspected for drops after HandleReceived has accepted it.
                    ret = HandleReceived(ref buf);
                    if (ret < 0)
                    {
                        _runFlag = HandleError(ret);
                        continue;
                    }
                    if (buf != null)
                    {
                        // Drop counters are read only from observation packets, or packets whose
                        // id is 0x20, when the low two bits of the sequence byte
                        // are zero.
                        if ((((buf[(int)pmapi.vital.PacketId] & (int)pmapi.vital.PacketIdMask) == (int)pmapi.PacketType.observation) &&
                        ((buf[(int)pmapi.observation_cur.sequence] & 0x03) == 0)) ||
                        (((buf[(int)pmapi.vital.PacketId] & (int)pmapi.vital.PacketIdMask) == 0x20) &&
                        ((buf[(int)pmapi.observation_cur.sequence] & 0x03) == 0)))
                        {
                            // The low byte comes from drops and, from protocol 0x10 onward, the
                            // high byte from the last byte of the packet; 5 and 1 give 0x0105,
                            // which is 261. For observation packets this is replaced by a 16-bit
                            // read at drops.
                            ushort cur_droppedObs = buf[(int)pmapi.observation_cur.drops];
                            if (_statusPacket.protocolVersion >= 0x10)
                                cur_droppedObs |= (ushort)(buf[buf[(int)pmapi.vital.PacketLength] - 1] << 8);
                            if ((buf[(int)pmapi.vital.PacketId] & (int)pmapi.vital.PacketIdMask) == (int)pmapi.PacketType.observation)
                                cur_droppedObs = BitConverter.ToUInt16(buf, (int)pmapi.observation_cur.drops);

                            // 0xFFFF is counted as a blocked packet rather than added to the drop
                            // total.
                            if (cur_droppedObs == 0xFFFF) { _blockedPackets++; }
                            else if (cur_droppedObs > 0)
                            {
                                _droppedObs += (int)cur_droppedObs;
                            }
                        }
                    }
                }
                buf = null;

                // Either threshold signals the consumer event; with _sizeNotify at its default of
                // 100, the 50 check fires first.
                if (_DataQueue.Count >= 50)
                {
                    Win32.SetEvent(GlobalSetting.GetSettings()._event);
                }
                else if (_DataQueue.Count >= _sizeNotify)
                {
                    Win32.SetEvent(GlobalSetting.GetSettings()._event);
                }
            }
            // The stop handshake runs only for a requested stop; when the loop ends because
            // HandleError cleared _runFlag, it is skipped.
            if (_stopping)
            {
                uint ulRetVal = 0;
                if (checkFirmwareRevision)
                {
                    pmapi.SendUSBStopPacket(this);
                }
                else
                {
                    ulRetVal = pmapi.SendStopPacket(_handle);
                }
                byte[] get_buf = new byte[128];
                int again = 0;
                if (!checkFirmwareRevision)
                {
                    // Packets are read until an old status packet arrives or a read times out, and
                    // the stop request is sent again every 20 non-status packets.
                    while ((ulRetVal = pmapi.GetPacket(_handle, get_buf, DEFAULT_TIMEOUT)) != 0)
                    {
                        if (get_buf[1] == (int)pmapi.PacketType.oldStatus)
                        {
                            break;
                        }
                        if (again >= 20)
                        {
                            ulRetVal = pmapi.SendStopPacket(_handle);
                            again = 0;
                        }
                        again++;
                    }
                    // Leftover packets are purged so that the next command starts with an empty
                    // pipe.
                    pmapi.Purge(_handle);
                }
                {
                    ChangeState(Stopped.Instance());
                    GlobalSetting.GetSettings().runState = RunState.Stopped;
                    // StopCapture is called from this read thread itself, so it does not join it.
                    StopCapture();
                    // Must follow StopCapture, which sets _stopping to true again; clearing it
                    // here lets the next capture run.
                    _stopping = false;
                    _allowPolling = true;
                }
            }
            // This cleanup runs for every way the loop can end.
            _samplingTimer.Stop();
            Win32.SetPriorityClass(CurrentProcess, oldPriority); //Restore priority
            Win32.SetThreadPriority(ReadThread, oldThreadPrio);
            buf = null;


            NotifyStatus(NotificationStatus.Stopped);
            GlobalSetting.GetSettings().runState = RunState.Stopped;
            _allowPolling = true;
            // Wakes the UI so it can redraw with the stopped state.
            Win32.SetEvent(_setting._refreshUIEvent);
        }


        /// <summary>
        /// Bulk reader for the newer protocol: it waits up to 80 ms for the read event, splits the
        /// transfer into 64-byte records and adds a copy of each record to both queues.
        /// </summary>
        private void ReadThreadProcTwo()
        {
            // 9600 bytes hold 150 records of 64 bytes.
            byte[] m_RxTransferBuffers = new byte[9600];
            byte[] m_RxBuf = new byte[64];
            int Count;
            int i;
            int j;
            while (_runFlag && !_stopping)
            {
                Win32.WaitForSingleObject(_BulkHandle, 80);
                // The count returned is a number of 64-byte records; for example, 3 records start
                // at offsets 0, 64 and 128.
                Count = Win32.ReadBulkData(m_RxTransferBuffers);

                for (i = 0; i < Count; i++)
                {
                    // All 64 bytes of each record are copied.
                    for (j = 0; j < 64; j++)
                    {
                        m_RxBuf[j] = m_RxTransferBuffers[i * 64 + j];
                    }
                    lock (_DataQueue)
                    {
                        _DataQueue.Add((byte[])m_RxBuf.Clone());
                    }
                    lock (_PacketQueue)
                    {
                        _PacketQueue.Add((byte[])m_RxBuf.Clone());
                    }
                }
                // This threshold is strictly greater than _sizeNotify, unlike the >= test in
                // ReadThreadProc.
                if (_DataQueue.Count > _sizeNotify)
                {
                    Win32.SetEvent(GlobalSetting.GetSettings()._event);
                }
                // The event is reset after each batch, so the next wait lasts until a new signal
                // or the 80 ms timeout.
                Win32.ResetEvent(_BulkHandle);
            }
            // Bulk data left over is cleared when the loop ends.
            Win32.ClearBulkData();
        }

        /// <summary>
        /// Protected so that callers go through Instance; a new object starts in Disconnect.
        /// </summary>
        protected Device()
        {
            _state = Disconnect.Instance();
        }


        #region variables

        /// <summary>
        /// The single instance, created on the first Instance call.
        /// </summary>
        private static volatile Device _instance = null;
        private System.Threading.Thread _thread = null;
        private System.Threading.Thread _threadtwo = null;
        /// <summary>
        /// Cleared by CloseDevice, StopCapture and HandleError's result to end the read loops.
        /// </summary>
        private volatile bool _runFlag = false;
        /// <summary>
        /// The next expected sample sequence; it is a byte, so it wraps from 255 to 0.
        /// </summary>
        private byte _sequence = 0;
        private int count = 0;
        /// <summary>
        /// Port paths, index-matched with _sn and rebuilt by Refresh.
        /// </summary>
        private System.Collections.ArrayList _path = new ArrayList();
        /// <summary>
        /// Serial numbers as decimal strings, looked up by OpenDevice.
        /// </summary>
        private System.Collections.ArrayList _sn = new ArrayList();
        /// <summary>
        /// Null unless a unit is open; OpenDevice sets it and CloseDevice clears it.
        /// </summary>
        private string _currentSN = null;
        /// <summary>
        /// The shared settings object, taken when the instance is built; StartCapture and
        /// NewStatusPacket use locals of the same name.
        /// </summary>
        private GlobalSetting _setting = GlobalSetting.GetSettings();
        //callback event
        private DataArrived _eventArrived = null;
        private StatusChanged _eventChanged = null;
        public volatile NotificationStatus _currentStatus = NotificationStatus.Null;
        //state machine state handler
        private State _state = null;
        /// <summary>
        /// The voltage channel last selected through the newer-protocol branch of
        /// SetVoltageChannel.
        /// </summary>
        public Channel _voltChannel = Channel.Main;

        /// <summary>
        /// Stopped when ReadThreadProc finishes.
        /// </summary>
        public Stopwatch _samplingTimer = new Stopwatch();

        #endregion
        #endregion
        #region properties
        public static Device Instance()
        {
            // The type lock is taken on every call, so two threads cannot both create the
            // instance.
            lock (typeof(Device))
            {
                if (_instance == null)
                {
                    _instance = new Device();
                    // The first creation also enumerates devices, so RetrieveDeviceList and
                    // OpenDevice work right away.
                    _instance.Refresh();
                }
            }
            return _instance;
        }

        public bool IsOpened
        {
            get
            {
                // Open means the wrapped handle differs from INVALID_HANDLE_VALUE.
                return (_handle != Win32.INVALID_HANDLE_VALUE);
            }
        }

        public String SerialNumber
        {
            get
            {
                // Null when no unit is open.
                return _currentSN;
            }
        }

        #endregion

    }
}
