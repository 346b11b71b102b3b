/*
 * Base of the device state machine: a Device hands each operation to its current State, and each
 * subclass overrides the operations that apply in that state. All states share the read result
 * codes, the Close and Purge helpers, and an overlapped-I/O event created at construction. An
 * operation a subclass does not override returns true without contacting the device, so a call
 * made in the wrong state still reports success. Transitions go through ChangeState, which passes
 * the new state to the Device.
 */
using System;
using PowerTool;
using System.Runtime.InteropServices;

namespace PowerTool
{
    public abstract class State
    {
        // Device::ReadPacket return codes
        public const int READ_NULL = 0;
        public const int READ_TIMEOUT = -1;
        public const int READ_CANCELIO = -2;
        public const int READ_EXCEPTION = -3;
        public const int READ_CSERROR = -4;
        public const int READ_ERR_PK_TYPE = -5;
        public const int READ_UNRECOGNIZED = -6;
        public const int STATUS_RECEIVED = -7;
        public const int IN_SAMPLE_SEQ_ERR = -8;
        public const int NOT_AT_VOLTAGE = -9;
        public const int TEMP_CHANGED = -10;
        public const int MEASUREMENT_COUNT = -11;
        public const int SETNULL_RTN_FALSE = -12;
        public const int INVALID_PACKET_LENGTH = -13;

        /// <summary>
        /// Each ReadPacket implementation sets buf to null whenever it returns a non-positive code,
        /// so callers should use buf only after a positive return.
        /// </summary>
        abstract public int ReadPacket(Device d, ref byte[] buf, int timeout);

        abstract public int ReadUSBPacket(Device d, ref byte[] buf, Byte[] mybuf, UInt32 transferred, int timeout, GCHandle pinnedBuffer, GCHandle Overlap, System.Threading.NativeOverlapped Over);

        public const int BUF_MAX = 256;

        public const int BUF_MAX_COM = 4096;

        /// <summary>
        /// Event handle for overlapped transfers; it stays IntPtr.Zero if CreateEvent throws in
        /// PrepareForOverlappedTransfer.
        /// </summary>
        IntPtr EventObject = IntPtr.Zero;

        Win32.OVERLAPPED overlapped = new Win32.OVERLAPPED();

        /// <summary>
        /// Each State object creates its own event here. Because of the Instance singletons, that
        /// comes to one event per state class.
        /// </summary>
        protected State()
        {
            PrepareForOverlappedTransfer(ref overlapped, ref EventObject);
        }

        public void DoCalibration(Device d, byte[] packet, PacketType type)
        {
            // Any packet type other than the two calibration types is ignored without error, so
            // callers can pass packets unfiltered.
            if ((type != PacketType.CalibRef) && (type != PacketType.CalibZero))
                return;

            d._engine.ProcessPacket(packet);
        }

        /// <summary>
        /// Sets offset zero on the OVERLAPPED and attaches a fresh event. Any exception is
        /// swallowed, so both arguments keep whatever they held before the step that failed.
        /// </summary>
        internal void PrepareForOverlappedTransfer(ref Win32.OVERLAPPED overlapped, ref IntPtr eventObject)
        {
            try
            {
                // event object: auto reset, init to signalled, not named
                eventObject = Win32.CreateEvent(IntPtr.Zero, false, true, IntPtr.Zero);
                overlapped.Offset = 0;
                overlapped.OffsetHigh = 0;
                overlapped.hEvent = eventObject;
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Cancels by closing the handle through pmapi.Close and swallows any exception. The
        /// Device's handle field is left unchanged.
        /// </summary>
        internal void CancelTransfer(IntPtr handle)
        {
            try
            {
                pmapi.Close(handle);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Subclasses make every transition through this method, and the Device stores the state it
        /// is given.
        /// </summary>
        public void ChangeState(Device d, State s)
        {
            d.ChangeState(s);
        }

        //
        // Base Interface
        //
        public bool Close(Device d)
        {

            try
            {
                // The pmapi lock is held for the whole close, and the finally block releases it
                // even when a call throws.
                pmapi.Lock();
                if (d.IsOpened)
                {
                    // A handle whose decimal text is longer than six characters, such as 1234567,
                    // takes this path. Pipe 1 is flushed and aborted and pending I/O is cancelled
                    // before the handles are invalidated.
                    if (d._handle.ToString().Length > 6) //USB
                    {
                        Win32.WinUsb_FlushPipe(d._handle, 1);
                        Win32.WinUsb_AbortPipe(d._handle, 1);
                        Win32.CancelIo(d._handle);
                        d._handle = Win32.INVALID_HANDLE_VALUE;
                        if (d._serialHandle != Win32.INVALID_HANDLE_VALUE)
                        {
                            d._serialHandle = Win32.INVALID_HANDLE_VALUE;
                        }
                    }
                    else
                    {
                        // This path only marks both handles invalid and makes no driver calls.
                        try
                        {
                            d._serialHandle = Win32.INVALID_HANDLE_VALUE;
                            d._handle = Win32.INVALID_HANDLE_VALUE;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                    // Either way the device ends up in Disconnect, but the result is true only if
                    // it was open.
                    d.ChangeState(Disconnect.Instance());
                    return true;
                }
                else
                {
                    d.ChangeState(Disconnect.Instance());
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return false;
        }

        /// <summary>
        /// Discards pending data on the device handle; Open and Start call this before talking to
        /// the device.
        /// </summary>
        public bool Purge(Device d)
        {
            return pmapi.Purge (d._handle);
        }

        public bool SendPacket(Device d, ref byte[] buf)
        {
            return pmapi.SendPacket(d._handle, buf) != 0;
        }

        /// <summary>
        /// Default for every operation below: report success without sending anything. Stopped
        /// overrides most of them, and Disconnect overrides only Open and ResetDevice.
        /// </summary>
        public virtual bool Open(Device d, string path)
        {
            return true;
        }

        public virtual bool SetVout(Device d, int Vout)
        {
            return true;
        }
        public virtual bool SetHvVout(Device d, int Vout)
        {
            return true;
        }

        public virtual bool getValue(Device d, pmapi.Operation op, ref byte[] buf)
        {
            return true;
        }

        public virtual bool SetManualDAC(Device d, UInt16 val)
        {
            return true;
        }

        public virtual bool SetPowerUpTime(Device d, byte val)
        {
            return true;
        }

        public virtual bool SendCalibrate(Device d, byte val)
        {
            return true;
        }

        public virtual bool SetPowerUpCurrentLimitHigh(Device d, byte val)
        {
            return true;
        }

        public virtual bool SetPowerUpCurrentLimitLow(Device d, byte val)
        {
            return true;
        }

        public virtual bool SetHVRunTimeCurrentLimit(Device d, UInt16 val)
        {
            return true;
        }
        public virtual bool setHVPowerUpCurrentLimit(Device d, UInt16 val)
        {
            return true;
        }
        

        public virtual bool SetRunTimeCurrentLimitHigh(Device d, byte val)
        {
            return true;
        }

        public virtual bool SetRunTimeCurrentLimitLow(Device d, byte val)
        {
            return true;
        }

        public virtual bool SetUsbPassthroughMode(Device d, UsbPassthroughMode val)
        {
            return true;
        }

        public virtual bool SetCalibrationOnlyMode(Device d, CalibrationOnlyMode val)
        {
            return true;
        }

        public virtual bool SetDynamicGain(Device d, Int16 val, DynamicGainChannel chan)
        {
            return true;
        }

        public virtual bool SetMainVoltageChannel(Device d)
        {
            return true;
        }

        public virtual bool SetAuxVoltageChannel(Device d)
        {
            return true;
        }

        public virtual bool getHardwareModel(Device d)
        {
            return true;
        }

        public virtual bool SetUSBVoltageChannel(Device d)
        {
            return true;
        }

        public virtual bool SetMainResistorOffsetFine(Device d, sbyte val)
        {
            return true;
        }

        public virtual bool SetUsbResistorOffsetFine(Device d, sbyte val)
        {
            return true;
        }

        public virtual bool SetAuxResistorOffsetFine(Device d, sbyte val)
        {
            return true;
        }

        public virtual bool SetMainResistorOffsetCoarse(Device d, sbyte val)
        {
            return true;
        }
        public virtual bool SetFanTempLimit(Device d, Int16 val)
        {
            return true;
        }

        public virtual bool SetUsbResistorOffsetCoarse(Device d, sbyte val)
        {
            return true;
        }

        public virtual bool SetAuxResistorOffsetCoarse(Device d, sbyte val)
        {
            return true;
        }

        public virtual bool SetMainFineScale(Device d, int val)
        {
            return true;
        }

        public virtual bool SetMainCoarseScale(Device d, int val)
        {
            return true;
        }

        public virtual bool setUsbFineScale(Device d, int val)
        {
            return true;
        }

        public virtual bool setUsbCoarseScale(Device d, int val)
        {
            return true;
        }


        public virtual bool setAuxFineScale(Device d, int val)
        {
            return true;
        }
        public virtual bool SetAuxCoarseScale(Device d, int val)
        {
            return true;
        }
        public virtual bool SetMainFineZeroOffset(Device d, Int16 val)
        {
            return true;
        }
        public virtual bool SetMainCoarseZeroOffset(Device d, Int16 val)
        {
            return true;
        }
        public virtual bool SetUSBFineZeroOffset(Device d, Int16 val)
        {
            return true;
        }
        public virtual bool SetUSBCoarseZeroOffset(Device d, Int16 val)
        {
            return true;
        }

        public virtual bool Calibration(Device d)
        {
            return true;
        }

        public virtual bool Start(Device d, uint maxtime, ushort calctime)
        {
            return true;
        }

        public virtual bool Stop(Device d)
        {
            return true;
        }

        public virtual bool SetNull(Device d)
        {
            return true;
        }

        public virtual bool GetHandshake(Device d)
        {
            return true;
        }
        public virtual bool GetNonVolatile(Device d)
        {
            return true;
        }
        public virtual bool GetValues(Device d)
        {
            return true;
        }
        public virtual bool GetFirmwareInfo(Device d)
        {
            return true;
        }
        public virtual bool GetLVStatus(Device d)
        {
            return true;
        }
        public virtual bool GetMeasurements(Device d)
        {
            return true;
        }

        public virtual bool ResetDevice(Device d)
        {
            return true;
        }

        public virtual bool SetHvProtocol(Device d)
        {
            return true;
        }


        /// <summary>
        /// Returns the packet unchanged. Ready and Disconnect keep this default, while Stopped
        /// fills the packet from the device.
        /// </summary>
        public virtual pmapi.StatusPacket fillStatusPacket(Device d,pmapi.StatusPacket _statusPacket)
        {
            return _statusPacket;
        }

    }
}
