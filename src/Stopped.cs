/*
 * Represents an open, idle device; configuration happens in this state. Most setter and query
 * overrides send one set packet through pmapi and turn a nonzero result into true. Start sends a
 * start command, in legacy or USB form depending on checkFirmwareRevision, and on success moves
 * the device to Ready. Reads here check packets but never change state. fillStatusPacket rebuilds
 * a status structure with one read request per field, using the setters' operation codes with the
 * last PM_SendUSBPacket argument set to true.
 */
using System;
using System.Runtime.InteropServices;

namespace PowerTool
{
	public class Stopped : State
	{
		protected Stopped()
		{
		}

		/// <summary>
		/// Lazily creates the one Stopped instance under a lock on the type; Disconnect.Open and
		/// Ready.ReadPacket both switch to this instance.
		/// </summary>
		public static State Instance()
		{
			lock(typeof(Stopped))
			{
				if(_instance == null)
					_instance = new Stopped();
			}

			return _instance;
		}

		/// <summary>
		/// Reads and checks packets the same way Ready.ReadPacket does, but accepts every packet
		/// type and never changes state, so replies to the setters can be read here.
		/// </summary>
		public override int ReadPacket(Device d, ref byte[] buf, int timeout)
		{
			int status;

			byte[] mybuf = new byte[128];

			status = (int)pmapi.GetPacket(d._handle, mybuf, (uint)timeout);

			if (buf != null)
				buf = null;

			UInt32 error = pmapi.GetLastError();

			if(status > 0)
			{ 
				// Copies the length given by the first byte plus one: a first byte of 20 yields a
				// 21-byte packet.
				buf = new byte[mybuf[0]+1];
				Array.Copy(mybuf, buf, mybuf[0]+1);

			}
			else
			{
				// A pending I/O means the timeout elapsed; any other failure closes the handle
				// through CancelTransfer.
				if (error == Win32.ERROR_IO_PENDING)
				{ 
                    status = READ_TIMEOUT;
				}
				else
				{ 
					status = READ_CANCELIO;
					// force our handle to cancel (doesn't seem to matter)
					CancelTransfer(d._handle);
				}
			}

			mybuf = null;

			if (status <= 0)
			{
                //No need to wait for Full packet if host received a error code
				buf = null;
				return status;
			}

			// A packet with a bad length is reported as such.
			if (!Protocol.ValidPacketLength(buf))
			{
				status = INVALID_PACKET_LENGTH;
				buf = null;
			}
            else
            {
                // The checksum is checked only after the length passes, and a packet that passes
                // both returns its byte count.
                if (!Protocol.VerifyChecksum(buf))
                {
                    status = READ_CSERROR;
                    buf = null;
                }
                else
                {
                    status = buf.Length;
                }
            }
			if(status <= 0)
			{
				buf = null;
				return status;
			}

            return status;

		}

        /// <summary>
        /// Reads into the caller's buffer with GetPacket and copies all of it on success, with no
        /// length or checksum check and no state change.
        /// </summary>
        public override int ReadUSBPacket(Device d, ref byte[] buf, Byte[] mybuf, UInt32 transferred, int timeout, System.Runtime.InteropServices.GCHandle pinnedBuffer, System.Runtime.InteropServices.GCHandle Overlap, System.Threading.NativeOverlapped Over)
		{
			int status;

			status = (int)pmapi.GetPacket(d._handle, mybuf, (uint)timeout);

			if (buf != null)
				buf = null;

            int error = Win32.GetLastError();

            if (status > 0)
			{
                buf = new Byte[mybuf.Length];
                Array.Copy(mybuf, buf, mybuf.Length); 
            }
			else
			{
				if (error == Win32.ERROR_IO_PENDING)
				{
                    status = READ_TIMEOUT;
				}
				else
				{
                    // Other errors cancel I/O and flush the input pipe instead of closing the
                    // handle.
                    status = READ_CANCELIO;
                    // force our handle to cancel (doesn't seem to matter)
					Win32.CancelIo(d._handle);
					Win32.WinUsb_FlushPipe(d._handle, d._inPipe);
				}
			}
			return status;

		}

        /// <summary>
        /// Purges pending input first. A device flagged by checkFirmwareRevision gets the USB start
        /// packet, which takes calTime before maxTime; any other device gets the legacy start
        /// packet.
        /// </summary>
        public override bool Start(Device _device, UInt32 maxTime, UInt16 calTime)
        {

            Purge(_device);
            bool started = false;
            if (!_device.checkFirmwareRevision)
            {
                started = (pmapi.SendStartPacket(_device._handle, maxTime, calTime) != 0);
            }
            else
            {
                started = pmapi.PM_SendUSBStartPacket(_device, pmapi.Operation.sendStatus, calTime, maxTime);
            }

            if (started)
            {
                // Only a successful send moves the device to Ready; a failure leaves it in
                // Stopped.
                ChangeState(_device, Ready.Instance());
            }
        
            return started;
        }

		/// <summary>
		/// Returns true when SendSetPacket returns nonzero, the pattern most setters below follow.
		/// </summary>
		public override bool SetVout(Device d, int Vout)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.setVoutPacket, Vout, 1) != 0);
		}
        /// <summary>
        /// The HV voltage uses its own operation with a size argument of 3, and fillStatusPacket
        /// reads it back as a 4-byte Int32.
        /// </summary>
        public override bool SetHvVout(Device d, int Vout)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.setHVMainVoltage, Vout, 3) != 0);
        }

        /// <summary>
        /// Uses the SendSetPacket overload that returns a byte array, sending op with value 0 and
        /// size 3. Success means the first byte of that array is greater than zero.
        /// </summary>
        public override bool getValue(Device d, pmapi.Operation op, ref byte[] buf)
        {
            byte[] dummy = pmapi.SendSetPacket(d, op, 0, 3, ref buf);
            if (dummy[0] > 0)
            {
                return true;
            }
            else return false;
        }

		public override bool SetManualDAC(Device d, UInt16 val)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.setManualDAC, val, 2) != 0);
		}

		public override bool SetPowerUpTime(Device d, byte val)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.setPowerUpTime, val, 1) != 0);
		}

        public override bool SendCalibrate(Device d, byte val)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.sendCalibrate, 0, 1)!=0);
        }

        public override bool SetPowerUpCurrentLimitHigh(Device d, byte val)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.setPowerUpCurrentLimitHigh, val, 1) != 0);
		}

        public override bool SetHVRunTimeCurrentLimit(Device d, UInt16 val)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.SetHVRunCurrentLimit, val, 2) != 0);
        }
        public override bool SetPowerUpCurrentLimitLow(Device d, byte val)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.setPowerUpCurrentLimitLow, val, 1) != 0);
		}

        public override bool setHVPowerUpCurrentLimit(Device d, UInt16 val)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.SetHVPowerUpCurrentLimit, val, 2) != 0);
        }

        public override bool SetRunTimeCurrentLimitHigh(Device d, byte val)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.setRunTimeCurrentLimitHigh, val, 1) != 0);
		}

		public override bool SetRunTimeCurrentLimitLow(Device d, byte val)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.setRunTimeCurrentLimitLow, val, 1) != 0);
		}

		public override bool SetUsbPassthroughMode(Device d, UsbPassthroughMode val)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.setUsbPassthroughMode, (byte)val, 1) != 0);
		}

		public override bool SetCalibrationOnlyMode(Device d, CalibrationOnlyMode val)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.setCalibrationOnlyMode, (byte)val, 1) != 0);
		}
		/// <summary>
		/// Picks the operation by channel; an unrecognized channel returns false without sending
		/// anything.
		/// </summary>
		public override bool SetDynamicGain(Device d, Int16 val, DynamicGainChannel chan)
		{
			switch (chan)
			{
			case DynamicGainChannel.MainCoarse:
				return (pmapi.SendSetPacket(d, pmapi.Operation.setMainCoarseDynamicGain, val, 2) != 0);
			case DynamicGainChannel.MainFine:
                return (pmapi.SendSetPacket(d, pmapi.Operation.setMainFineDynamicGain, val, 2) != 0);
			case DynamicGainChannel.USB: 
                return (pmapi.SendSetPacket(d, pmapi.Operation.setUSBDynamicGain, val, 2) != 0);
			default: 
				return false;
			}
		}
		/// <summary>
		/// With checkFirmwareRevision set, the shared channel-select operation is sent with 0 for
		/// main; otherwise a separate main-channel operation is sent.
		/// </summary>
		public override bool SetMainVoltageChannel(Device d)
		{
            if (d.checkFirmwareRevision)
            {
                return (pmapi.SendSetPacket(d, pmapi.Operation.setVoltageChannel, 0, 1) != 0);
            }
            else
            {
                return (pmapi.SendSetPacket(d, pmapi.Operation.ssetMainVoltageChannel, 0, 1) != 0);
            }
           
		}
		/// <summary>
		/// Same scheme as the main channel, with value 1 for aux.
		/// </summary>
		public override bool SetAuxVoltageChannel(Device d)
		{
            if (d.checkFirmwareRevision)
            {
                return (pmapi.SendSetPacket(d, pmapi.Operation.setVoltageChannel,1, 1) != 0);
            }
            else return (pmapi.SendSetPacket(d, pmapi.Operation.ssetAuxVoltageChannel, 1, 1) != 0);
		}
		/// <summary>
		/// USB selection always uses the shared operation, with value 2.
		/// </summary>
		public override bool SetUSBVoltageChannel(Device d)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.setVoltageChannel, 2, 1) != 0);
		}
		/// <summary>
		/// Casting sbyte to byte keeps the bit pattern, so an offset of -3 is sent as 253.
		/// </summary>
		public override bool SetMainResistorOffsetFine(Device d, sbyte val)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.setMainFineResistorOffset, (byte)val, 1) != 0);
		}
		public override bool SetUsbResistorOffsetFine(Device d, sbyte val)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.setUsbFineResistorOffset, (byte)val, 1) != 0);
		}
        public override bool SetFanTempLimit(Device d, short val)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.setTemperatureLimit, (int)val, 2) != 0);
        }
        public override bool SetAuxResistorOffsetFine(Device d, sbyte val)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.setAuxFineResistorOffset, (byte)val, 1) != 0);
		}
		public override bool SetMainResistorOffsetCoarse(Device d, sbyte val)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.setMainCoarseResistorOffset, (byte)val, 1) != 0);
		}
		public override bool SetUsbResistorOffsetCoarse(Device d, sbyte val)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.setUsbCoarseResistorOffset, (byte)val, 1) != 0);
		}
		public override bool SetAuxResistorOffsetCoarse(Device d, sbyte val)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.setAuxCoarseResistorOffset, (int)val, 1) != 0);
		}

        /// <summary>
        /// Scales go through PM_SendUSBPacket with 4 bytes and the final flag false. Success means
        /// the reply's first byte is greater than zero, and fillStatusPacket reads the same
        /// operations back with the flag true.
        /// </summary>
        public override bool SetMainFineScale(Device d, Int32 val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainFineScale, val, 4, false)[0] > 0);
        }
        public override bool SetMainCoarseScale(Device d, Int32 val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainCoarseScale, val, 4, false)[0] > 0);
        }
        public override bool setUsbFineScale(Device d, Int32 val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUSBFineScale, val, 4, false)[0] > 0);
        }
        public override bool setUsbCoarseScale(Device d, Int32 val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUSBCoarseScale, val, 4, false)[0] > 0);
        }
        public override bool setAuxFineScale(Device d, Int32 val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxFineScale, val, 4, false)[0] > 0);
        }
        public override bool SetAuxCoarseScale(Device d, Int32 val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxCoarseScale, val, 4, false)[0] > 0);
        }


		//
		// Database Interface        
		//
		public override bool SetMainFineZeroOffset(Device d, Int16 val)
		{
			// Zero offsets are 16-bit signed values sent with a size argument of 2.
			return (pmapi.SendSetPacket(d, pmapi.Operation.SetMainFineZeroOffset, val, 2) != 0);
		}
		public override bool SetMainCoarseZeroOffset(Device d, Int16 val)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.SetMainCoarseZeroOffset, val, 2) != 0);
		}
        public override bool SetUSBFineZeroOffset(Device d, Int16 val)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.SetUSBFineZeroOffset, val, 2) != 0);
		}
		public override bool SetUSBCoarseZeroOffset(Device d, Int16 val)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.SetUSBCoarseZeroOffset, val, 2) != 0);
		}

		/// <summary>
		/// This state does not support calibration: it returns false without contacting the device.
		/// </summary>
		public override bool Calibration(Device d)
		{
			return false;
		}

		/// <summary>
		/// Sends the same stop packet as Stop.
		/// </summary>
		public override bool SetNull(Device d)
		{
            return (pmapi.SendStopPacket(d._handle) != 0);
		}
		/// <summary>
		/// Sends the respond operation with value 0; SetHvProtocol sends the same request.
		/// </summary>
		public override bool GetHandshake(Device d)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.respond, 0, 1) != 0);
		}
		public override bool GetNonVolatile(Device d)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.GetNonVolatile, 0, 1) != 0);
		}
		public override bool GetValues(Device d)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.getValues, 0, 1) != 0);
		}
		public override bool GetFirmwareInfo(Device d)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.getFirmwareInfo, 0, 1) != 0);
		}
		/// <summary>
		/// LV status uses the sendStatus operation, the same one the USB start path passes.
		/// </summary>
		public override bool GetLVStatus(Device d)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.sendStatus, 0, 1) != 0);
		}
		public override bool GetMeasurements(Device d)
		{
            return (pmapi.SendSetPacket(d, pmapi.Operation.sendMeasurements, 0, 1) != 0);
		}

		/// <summary>
		/// Sends the stop packet; the device stays in Stopped.
		/// </summary>
		public override bool Stop(Device d)
		{
            return (pmapi.SendStopPacket(d._handle) != 0);
		}

		public override bool ResetDevice(Device d)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.resetDevice, 0, 1) != 0);
		}

		public override bool SetHvProtocol(Device d)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.respond, 0, 1) != 0);
		}

        /// <summary>
        /// Each field is read with its own PM_SendUSBPacket request, one after another, so building
        /// the packet takes many round trips. Fields not assigned here keep the values passed in.
        /// </summary>
        public override pmapi.StatusPacket fillStatusPacket(Device d, pmapi.StatusPacket _statuspacket)
        {
            byte[] myBuf = new byte[4];
            // length is the marshalled size of the structure, truncated to a byte.
            _statuspacket.length = (byte)Marshal.SizeOf(_statuspacket);
            _statuspacket.type = pmapi.PacketType.oldStatus;

            myBuf = pmapi.PM_SendUSBPacket(d, pmapi.Operation.setTemperatureLimit, 0, 2, true);
            // Byte 1 is the whole part and byte 0 the fraction in 256ths: bytes [128, 40] give 40
            // + 128/256 = 40.5.
            _statuspacket.temperatureLimit = myBuf[1] + (myBuf[0] * (float)Math.Pow(2, -8));

            // resistor offset

            _statuspacket.mainFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainFineResistorOffset, 0, 1, true)[0];
            // Each offset is one reply byte read as signed, so 0xFE becomes -2.
            _statuspacket.mainCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainCoarseResistorOffset, 0, 1, true)[0];

            _statuspacket.auxFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxFineResistorOffset, 0, 1, true)[0];
            _statuspacket.auxCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxCoarseResistorOffset, 0, 1, true)[0];

            _statuspacket.usbFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUsbFineResistorOffset, 0, 1, true)[0];
            _statuspacket.usbCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUsbCoarseResistorOffset, 0, 1, true)[0];

            _statuspacket.factoryMainFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryMainFineResistorOffset, 0, 1, true)[0];
            _statuspacket.factoryMainCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryMainCoarseResistorOffset, 0, 1, true)[0];

            _statuspacket.factoryAuxFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryAuxFineResistorOffset, 0, 1, true)[0];
            _statuspacket.factoryAuxCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryAuxCoarseResistorOffset, 0, 1, true)[0];

            _statuspacket.factoryUsbFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryUsbFineResistorOffset, 0, 1, true)[0];
            _statuspacket.factoryUsbCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryUsbCoarseResistorOffset, 0, 1, true)[0];




            // The sample rate is stored in thousands, truncated and then narrowed to a byte: 5000
            // becomes 5.
            _statuspacket.sampleRate = (byte)(d._hwSampleRate / 1000);
            // measurementDataset is the first byte of a one-byte read using the main coarse scale
            // operation.
            _statuspacket.measurementDataset = pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainCoarseScale, 0, 1, true)[0];


            ///////////////SCALE///////////////

            _statuspacket.mainFineScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainFineScale, 0, 4, true), 0);
            // BitConverter reads each reply from index 0 in the machine's byte order, so each
            // reply must hold at least as many bytes as the type being converted.
            _statuspacket.mainCoarseScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainCoarseScale, 0, 4, true), 0);
            _statuspacket.auxFineScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxFineScale, 0, 4, true), 0);
            _statuspacket.auxCoarseScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxCoarseScale, 0, 4, true), 0);
            _statuspacket.usbFineScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUSBFineScale, 0, 4, true), 0);
            _statuspacket.usbCoarseScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUSBCoarseScale, 0, 4, true), 0);

            _statuspacket.serialNumber = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetSerialNumber, 0, 2, true), 0);

            // Firmware version, hardware revision, powerup time, protocol version and model are
            // each the first byte of a one-byte read.
            _statuspacket.firmwareVersion = pmapi.PM_SendUSBPacket(d, pmapi.Operation.FirmwareVersion, 0, 1, true)[0];
            _statuspacket.hardwareRevision = pmapi.PM_SendUSBPacket(d, pmapi.Operation.HardwareRevision, 0, 1, true)[0];

            _statuspacket.powerupTime = pmapi.PM_SendUSBPacket(d, pmapi.Operation.setPowerUpTime, 0, 1, true)[0];
            _statuspacket.protocolVersion = pmapi.PM_SendUSBPacket(d, pmapi.Operation.ProtocolVersion, 0, 1, true)[0];
            _statuspacket.hardwareModel = pmapi.PM_SendUSBPacket(d, pmapi.Operation.HardwareModel, 0, 1, true)[0];

            // The mode byte is cast directly to the enum, so a value with no named member is kept
            // as it is.
            _statuspacket.usbPassthroughMode = (UsbPassthroughMode)(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUsbPassthroughMode, 0, 1, true)[0]);

            _statuspacket.HVmainVoltageSetting = BitConverter.ToInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setHVMainVoltage, 0, 4, true), 0);                  

            // Zero offsets are read as signed 16-bit values, while the DAC and current-limit
            // fields below are read as unsigned.
            _statuspacket.mainFineZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetMainFineZeroOffset, 0, 2, true), 0);
            _statuspacket.mainCoarseZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetMainCoarseZeroOffset, 0, 2, true), 0);
            _statuspacket.USBFineZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetUSBFineZeroOffset, 0, 2, true), 0);
            _statuspacket.USBCoarseZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetUSBCoarseZeroOffset, 0, 2, true), 0);

            _statuspacket.dacCalLow = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.dacCalLow, 0, 2, true), 0);
            _statuspacket.dacCalHigh = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.dacCalHigh, 0, 2, true), 0);

            // Both current limits are read through the HV limit operations as UInt16.
            _statuspacket.runtimeCurrentLimit = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetHVRunCurrentLimit, 0, 2, true), 0);
            _statuspacket.powerupCurrentLimit = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetHVPowerUpCurrentLimit, 0, 2, true), 0);
            return _statuspacket;
        
        }


		/// <summary>
		/// Each state class declares its own field with this name, so this one holds only the
		/// Stopped instance.
		/// </summary>
		protected static volatile State _instance = null;
	}
}
