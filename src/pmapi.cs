using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PowerTool
{
    /// <summary>
    /// Protocol layer of the monitor: builds and parses its packets and moves them through the
    /// driver. The classic unit is spoken to over its serial port; each packet is a length byte
    /// (the size without itself), a type byte, the body and a checksum byte that Protocol checks.
    /// The newer unit takes the same operations as USB control transfers and streams its
    /// observations in 64-byte records over the bulk IN pipe.
    /// </summary>
    public static class pmapi
    {
        // len, type, operation, three value bytes (least significant first), checksum
        public const int setPacketSize = 7;
        // len, type, maximum run time in ms (4 bytes), calibration time in ms (2 bytes), checksum
        public const int startPacketSize = 9;
        // len, type, checksum
        public const int stopPacketSize = 3;
        public const int handshakePacketSize = 4;
        public const int firmwareInformationPacketSize = 16;
        public const int valuesPacketSize = 16;
        public const int measurementStatusPacketSize = 21;
        // The non volatile settings carry the resistor offsets up to byte 49.
        public const int nonVolatileSettingsPacketSize = 51;
        // Layout in MakeStatusPacket; its last byte is the checksum.
        public const int LVstatusPacketSize = 62;
        public const int maxPacketSize = 128;

        public const uint ERROR_IO_PENDING = Win32.ERROR_IO_PENDING;
        public const uint REALTIME_PRIORITY_CLASS = 0x100;
        public const int THREAD_PRIORITY_TIME_CRITICAL = 15;

        // The USB control request that carries each packet type.
        const byte USB_DIR_OUT = 0x40;
        const byte USB_DIR_IN = 0xC0;

        public enum PacketType : byte
        {
            // 0x02 and 0x03 are the old start and stop ids, so the current ones come after them.
            set = 4,
            start,
            stop,
            Handshake,
            firmwareInfo,
            nonVolatileSettings,
            values,
            measurementStatus,
            oldStatus = 16,
            sample = 0x30,
            observation
        }

        public enum SampleType : byte
        {
            meas = 0,
            zeroCal = 1,
            refCal = 2
        }

        /// <summary>
        /// Settings and requests of a set packet, one register each.
        /// </summary>
        public enum Operation : byte
        {
            respond = 1,
            sendStatus,
            sendMeasurements,
            GetNonVolatile,
            getValues,
            getFirmwareInfo,
            resetDevice,
            sendCalibrate,
            setVoutPacket,
            setHVMainVoltage,
            setManualDAC,
            setPowerUpTime,
            setPowerUpCurrentLimitLow,
            setPowerUpCurrentLimitHigh,
            setRunTimeCurrentLimitLow,
            setRunTimeCurrentLimitHigh,
            SetHVRunCurrentLimit,
            SetHVPowerUpCurrentLimit,
            setUsbPassthroughMode,
            setCalibrationOnlyMode,
            setMainFineDynamicGain,
            setMainCoarseDynamicGain,
            setUSBDynamicGain,
            setVoltageChannel,
            ssetMainVoltageChannel,
            ssetAuxVoltageChannel,
            setMainFineResistorOffset,
            setMainCoarseResistorOffset,
            setUsbFineResistorOffset,
            setUsbCoarseResistorOffset,
            setAuxFineResistorOffset,
            setAuxCoarseResistorOffset,
            setFactoryMainFineResistorOffset,
            setFactoryMainCoarseResistorOffset,
            setFactoryUsbFineResistorOffset,
            setFactoryUsbCoarseResistorOffset,
            setFactoryAuxFineResistorOffset,
            setFactoryAuxCoarseResistorOffset,
            setMainFineScale,
            setMainCoarseScale,
            setUSBFineScale,
            setUSBCoarseScale,
            setAuxFineScale,
            setAuxCoarseScale,
            SetMainFineZeroOffset,
            SetMainCoarseZeroOffset,
            SetUSBFineZeroOffset,
            SetUSBCoarseZeroOffset,
            setTemperatureLimit,
            SetSerialNumber,
            FirmwareVersion,
            HardwareRevision,
            ProtocolVersion,
            HardwareModel,
            dacCalLow,
            dacCalHigh
        }

        /// <summary>
        /// Bits of StatusPacket.pmStatus.
        /// </summary>
        public enum PowerStatus
        {
            VOUT_DISABLE = 0x01,
            POWERTAP_DISABLE = 0x02
        }

        /// <summary>
        /// Offsets in every packet: its length byte and its id, whose high nibble is the type.
        /// </summary>
        public enum vital
        {
            PacketLength = 0,
            PacketId = 1,
            PacketIdMask = 0xF0
        }

        /// <summary>
        /// Offsets in a sample packet: the sample type byte and the count of dropped observations.
        /// </summary>
        public enum observation_cur
        {
            sequence = 2,
            drops = 4
        }

        public enum observation_cal
        {
            sequence = 2
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Observation
        {
            public short mainCurrent;
            public short usbCurrent;
            public short auxCurrent;
            public ushort mainVoltage;
        }

        /// <summary>
        /// Fields stand in the byte order of the classic status packet up to hardwareModel at byte
        /// 59; the registers that only the newer unit reports fill its gaps and follow it.
        /// DataFileOperator.writeField stores them in this order (a float as one byte), which is
        /// how MakeStatusPacket can read a capture file's status section back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct StatusPacket
        {
            public byte length;
            public PacketType type;
            public byte firmwareVersion;
            public byte protocolVersion;
            public Observation fineObs;
            public Observation coarseObs;
            public byte mainVoltageSetting;                 // 20
            public UsbPassthroughMode usbPassthroughMode;
            public byte pmStatus;
            public byte leds;
            public byte powerupTime;
            public sbyte mainFineResistorOffset;            // 25
            public ushort serialNumber;
            public byte sampleRate;
            public ushort runtimeCurrentLimit;
            public ushort powerupCurrentLimit;
            public float temperatureLimit;                  // 33
            public byte measurementDataset;
            public ushort dacCalLow;
            public sbyte factoryMainFineResistorOffset;
            public sbyte usbFineResistorOffset;             // 38
            public sbyte auxFineResistorOffset;
            public ushort usbVoltage;
            public ushort auxVoltage;
            public byte hardwareRevision;                   // 44
            public sbyte factoryMainCoarseResistorOffset;
            public sbyte factoryUsbFineResistorOffset;
            public sbyte mainCoarseResistorOffset;          // 47
            public sbyte usbCoarseResistorOffset;
            public sbyte auxCoarseResistorOffset;
            public sbyte factoryUsbCoarseResistorOffset;
            public sbyte factoryAuxFineResistorOffset;
            public sbyte factoryAuxCoarseResistorOffset;
            public ushort dacCalHigh;
            public short mainFineZeroOffset;
            public short mainCoarseZeroOffset;
            public byte hardwareModel;                      // 59
            public short USBFineZeroOffset;
            public short USBCoarseZeroOffset;
            public uint mainFineScale;
            public uint mainCoarseScale;
            public uint usbFineScale;
            public uint usbCoarseScale;
            public uint auxFineScale;
            public uint auxCoarseScale;
            public int HVmainVoltageSetting;
        }

        public struct HvStatusPacket
        {
        }

        public struct measurementsStatusPacket
        {
        }

        public struct HandshakePacket
        {
        }

        public struct FirmwareInformationPacket
        {
        }

        public struct ValuesPacket
        {
        }

        static readonly object _lock = new object();

        /// <summary>
        /// Serialises a command and its reply; the same thread may take it again.
        /// </summary>
        public static void Lock()
        {
            Monitor.Enter(_lock);
        }

        public static void Unlock()
        {
            Monitor.Exit(_lock);
        }

        public static uint GetLastError()
        {
            return (uint)Win32.GetLastError();
        }

        public static uint EnumerateDevices(UInt32[] path, UInt16[] sn, uint max)
        {
            return Win32.ListMonitors(false, path, sn, max);
        }

        public static uint HVEnumerateDevices(UInt32[] path, UInt16[] sn, uint max)
        {
            return Win32.ListMonitors(true, path, sn, max);
        }

        /// <summary>
        /// Opens the classic unit on serial port COM{id}.
        /// </summary>
        public static IntPtr Open(uint id)
        {
            return Win32.CreateFile(@"\\.\COM" + id);
        }

        /// <summary>
        /// Opens USB monitor {id}: serial gets the device's file handle, and the WinUSB interface
        /// handle is returned.
        /// </summary>
        public static IntPtr HVPM_Open(uint id, ref IntPtr serial)
        {
            IntPtr usb = Win32.INVALID_HANDLE_VALUE;
            serial = Win32.CreateFile(@"\\.\USB" + id);
            if (serial != Win32.INVALID_HANDLE_VALUE && !Win32.WinUsb_Initialize(serial, out usb))
                usb = Win32.INVALID_HANDLE_VALUE;
            return usb;
        }

        public static void Close(IntPtr handle)
        {
            Win32.CloseHandle(handle);
        }

        public static bool Purge(IntPtr handle)
        {
            if (handle.ToString().Length > 6)
                return Win32.WinUsb_FlushPipe(handle, 0x81);
            return Win32.PurgeComm(handle);
        }

        /// <summary>
        /// Writes a whole packet and returns the number of bytes sent, 0 on failure.
        /// </summary>
        public static uint SendPacket(IntPtr handle, byte[] buf)
        {
            uint written;
            return Win32.WriteFile(handle, buf, (uint)buf.Length, out written) ? written : 0;
        }

        static uint SendPacket(IntPtr handle, PacketType type, byte[] body)
        {
            byte[] packet = new byte[body.Length + 3];
            packet[0] = (byte)(packet.Length - 1);
            packet[1] = (byte)type;
            body.CopyTo(packet, 2);
            packet[packet.Length - 1] = Protocol.CalcChecksum(packet, packet.Length - 1);
            return SendPacket(handle, packet);
        }

        public static uint SendSetPacket(IntPtr handle, Operation op, int value, int size)
        {
            byte[] body = new byte[setPacketSize - 3];
            body[0] = (byte)op;
            Array.Copy(BitConverter.GetBytes(value), 0, body, 1, Math.Min(size, body.Length - 1));
            return SendPacket(handle, PacketType.set, body);
        }

        /// <summary>
        /// Writes size bytes of value to the register op: over USB on the newer unit, as a set
        /// packet on the classic one, which answers it with a status packet.
        /// </summary>
        public static uint SendSetPacket(Device d, Operation op, int value, int size)
        {
            if (d._HVPMProtcol)
                return PM_SendUSBPacket(d, op, value, size, false)[0];
            return SendSetPacket(d._handle, op, value, size);
        }

        /// <summary>
        /// Sends op and returns the reply, also left in buf: the register's size bytes over USB,
        /// or the classic unit's reply packet. A failure returns a single zero byte.
        /// </summary>
        public static byte[] SendSetPacket(Device d, Operation op, int value, int size, ref byte[] buf)
        {
            buf = null;
            if (d._HVPMProtcol)
                buf = PM_SendUSBPacket(d, op, value, size, true);
            else if (SendSetPacket(d._handle, op, value, size) != 0)
            {
                byte[] reply = new byte[maxPacketSize];
                uint len = GetPacket(d._handle, reply, (uint)Parameters.DEFAULT_TIMEOUT);
                if (len != 0)
                {
                    buf = new byte[len];
                    Array.Copy(reply, buf, len);
                }
            }
            return buf ?? new byte[1];
        }

        /// <summary>
        /// Control transfer to the register op of the newer unit. A read returns length bytes of
        /// it; a write stores length bytes of value and returns { 1 } on success, { 0 } otherwise.
        /// </summary>
        public static byte[] PM_SendUSBPacket(Device d, Operation op, int value, int length, bool read)
        {
            uint done;
            byte[] data = new byte[length];
            if (read)
            {
                Win32.WinUsb_ControlTransfer(d._handle, USB_DIR_IN, (byte)PacketType.set, (byte)op, data, (ushort)length, out done);
                return data;
            }
            Array.Copy(BitConverter.GetBytes(value), data, Math.Min(length, 4));
            bool ok = Win32.WinUsb_ControlTransfer(d._handle, USB_DIR_OUT, (byte)PacketType.set, (byte)op, data, (ushort)length, out done);
            return new byte[] { (byte)(ok ? 1 : 0) };
        }

        /// <summary>
        /// Starts the observation stream of the newer unit; op is the status it reports with it.
        /// </summary>
        public static bool PM_SendUSBStartPacket(Device d, Operation op, uint calTime, uint maxTime)
        {
            uint done;
            byte[] data = new byte[6];
            BitConverter.GetBytes(maxTime).CopyTo(data, 0);
            BitConverter.GetBytes((ushort)calTime).CopyTo(data, 4);
            return Win32.WinUsb_ControlTransfer(d._handle, USB_DIR_OUT, (byte)PacketType.start, (byte)op, data, (ushort)data.Length, out done);
        }

        public static bool SendUSBStopPacket(Device d)
        {
            uint done;
            return Win32.WinUsb_ControlTransfer(d._handle, USB_DIR_OUT, (byte)PacketType.stop, 0, new byte[0], 0, out done);
        }

        public static uint SendStartPacket(IntPtr handle, uint maxTime, uint calTime)
        {
            byte[] body = new byte[startPacketSize - 3];
            BitConverter.GetBytes(maxTime).CopyTo(body, 0);
            BitConverter.GetBytes((ushort)calTime).CopyTo(body, 4);
            return SendPacket(handle, PacketType.start, body);
        }

        public static uint SendStopPacket(IntPtr handle)
        {
            return SendPacket(handle, PacketType.stop, new byte[0]);
        }

        /// <summary>
        /// Reads the next packet of the classic unit into buf and returns its length. It returns 0
        /// when none came within timeout ms, GetLastError then being ERROR_IO_PENDING.
        /// </summary>
        public static uint GetPacket(IntPtr handle, byte[] buf, uint timeout)
        {
            uint read;
            if (!Win32.ReadFile(handle, buf, 1, out read, timeout))
                return 0;
            byte[] body = new byte[buf[0]];
            if (!Win32.ReadFile(handle, body, (uint)body.Length, out read, timeout))
                return 0;
            Array.Copy(body, 0, buf, 1, Math.Min(body.Length, buf.Length - 1));
            return (uint)body.Length + 1;
        }

        /// <summary>
        /// Reads one record of length bytes from the bulk pipe and returns its size.
        /// </summary>
        public static uint PM_GetBulkData(Device d, ref byte[] buf, byte pipe, uint length, uint transferred, GCHandle pinned)
        {
            if (!Win32.WinUsb_ReadPipe(d._handle, pipe, buf, length, out transferred))
                return 0;
            return transferred;
        }

        public static uint PM_GetBulkData(Device d, ref byte[] buf, byte pipe, uint length, uint transferred, GCHandle pinned, GCHandle overlap, NativeOverlapped over)
        {
            return PM_GetBulkData(d, ref buf, pipe, length, transferred, pinned);
        }

        /// <summary>
        /// Checks the packet that starts at buf[0], whatever the size of buf.
        /// </summary>
        public static bool IsValidPacket(byte[] buf)
        {
            if (buf == null || buf.Length == 0 || buf[0] + 1 > buf.Length)
                return false;
            byte[] packet = new byte[buf[0] + 1];
            Array.Copy(buf, packet, packet.Length);
            return Protocol.ValidPacketLength(packet) && Protocol.VerifyChecksum(packet);
        }

        /// <summary>
        /// Observations in a sample packet: they start at byte 6, or at byte 5 in the 0x20 packets
        /// of protocols before 16, which have no high byte of the missing count after them.
        /// </summary>
        public static uint NumObs(byte[] packet, byte protocolVersion)
        {
            int header = ((packet[1] & 0xf0) == 0x20 && protocolVersion < 16) ? 5 : 6;
            return (uint)Math.Max(0, (packet[0] - header) / 8);
        }

        public static measurementsStatusPacket makeMeasurementPacket(byte[] buf)
        {
            return new measurementsStatusPacket();
        }

        /// <summary>
        /// Reads a classic status packet, or a capture file's status section.
        /// </summary>
        public static StatusPacket MakeStatusPacket(byte[] packet)
        {
            StatusPacket sp = new StatusPacket();
            Measurement[] obs = Protocol.PickupMeasurement(packet);
            sp.length = packet[0];
            sp.type = (PacketType)packet[1];
            sp.firmwareVersion = Protocol.PickupFirmwareVersion(packet);
            sp.protocolVersion = Protocol.PickupProtocolVersion(packet);
            sp.fineObs = MakeObservation(obs[0]);
            sp.coarseObs = MakeObservation(obs[1]);
            sp.mainVoltageSetting = Protocol.PickupMainVoltage(packet);
            sp.usbPassthroughMode = (UsbPassthroughMode)packet[21];
            sp.pmStatus = Protocol.PickupPMStatus(packet);
            sp.leds = packet[23];
            sp.powerupTime = packet[24];
            sp.mainFineResistorOffset = Protocol.PickupMainFineResistorOffset(packet);
            sp.serialNumber = Convert.ToUInt16(Protocol.PickupSerialNumber(packet));
            sp.sampleRate = packet[28];
            sp.runtimeCurrentLimit = BitConverter.ToUInt16(packet, 29);
            sp.powerupCurrentLimit = BitConverter.ToUInt16(packet, 31);
            sp.usbFineResistorOffset = Protocol.PickupUsbFineResistorOffset(packet);
            sp.auxFineResistorOffset = Protocol.PickupAuxFineResistorOffset(packet);
            sp.usbVoltage = Protocol.PickupUsbVoltage(packet);
            sp.auxVoltage = Protocol.PickupAuxVoltage(packet);
            sp.hardwareRevision = Protocol.PickupHardwareRevision(packet);
            sp.mainCoarseResistorOffset = Protocol.PickupMainCoarseResistorOffset(packet);
            sp.usbCoarseResistorOffset = Protocol.PickupUsbCoarseResistorOffset(packet);
            sp.auxCoarseResistorOffset = Protocol.PickupAuxCoarseResistorOffset(packet);
            sp.hardwareModel = Protocol.PickupHardwareModel(packet);
            return sp;
        }

        static Observation MakeObservation(Measurement m)
        {
            Observation o = new Observation();
            o.mainCurrent = m.MainValue;
            o.usbCurrent = m.UsbValue;
            o.auxCurrent = m.AuxValue;
            o.mainVoltage = m.Voltage;
            return o;
        }
    }
}
