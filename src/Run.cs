using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PowerTool
{
	// Use the run state when the device is currently
	// running an experiment, acquiring data.
	public class Run : State
	{
		protected Run() { }

		// Implement singleton pattern
		protected static volatile State _instance = null;
		public static State Instance()
		{
			lock (typeof(Run))
				if (_instance == null) _instance = new Run();
			return _instance;
		}

		// Receive the next packet during a run, while pumping data
		public override int ReadPacket(Device d, ref byte[] buf, int timeout)
		{
			int retval;
			byte[] mybuf = new byte[128];

			retval = (int)pmapi.GetPacket(d._handle, mybuf, (uint)timeout);

			buf = null;
			uint err = pmapi.GetLastError();

			if (retval > 0)
			{
				// The first byte holds the payload length, so the copy keeps that byte plus the
				// length; a first byte of 10 gives an 11-byte packet.
				buf = new byte[Math.Min(mybuf[0] + 1, mybuf.Length)];
				Array.Copy(mybuf, buf, buf.Length);
			}
			else if (err == pmapi.ERROR_IO_PENDING)
			{
				// The timeout was exceeded. Look ahead to see if
				// the pended read is still there.
				retval = READ_TIMEOUT;
			}
			else
			{
				// This is some kind of error in the transfer.
				// Signal the caller to reset the device state
				// and possibly retry the transfer.
				
				retval = READ_CANCELIO; // transfer error, full reset
				CancelTransfer(d._handle);
			}
			mybuf = null;

			if (retval <= 0)
			{
				// Non-positive results are error codes: -1 for a timeout with the read still
				// pending, -2 for a transfer error after the transfer is cancelled.
				buf = null;
				return retval;
			}

			// Make sure that the length given in the buffer
			// matches the length that we received.
			if (!Protocol.ValidPacketLength(buf))
			{
				// Length is checked before the checksum, so a truncated packet reports -13 rather
				// than -4.
				retval = INVALID_PACKET_LENGTH; // bad packet
				buf = null;
			}
			else if (!Protocol.VerifyChecksum(buf))
			{
				retval = READ_CSERROR; // bad checksum
				buf = null;
			}
			else
				retval = buf.Length;

			if (retval <= 0)
			{
				buf = null;
				return retval;
			}

			// Handle the packet that came in. Current is the most
			// common and it won't change our state. Status means
			// that we should stop the experiment since the device
			// is getting ready to stop the experiment. Also if
			// we receive the other two calibration packets,
			// then pass it off to a calibration function.

			PacketType pt = Protocol.GetPacketType(buf);

			if (PacketType.Current == pt)
			{
				// Get out of here with retval = length
			}
			else if (pt == PacketType.Status)
			{
				// A Status packet still returns its length to the caller after the state switches
				// to Stopped.
				ChangeState(d, Stopped.Instance());
			}
			else if (PacketType.CalibZero == pt || PacketType.CalibRef == pt)
			{
				DoCalibration(d, buf, pt);
				// Return length of buf (should be three)
			}
			else
			{
				Console.WriteLine("Run::ReadPacket - Unrecognized packet.");
				// Unknown packet types return -6 with no buffer, and the state stays unchanged.
				retval = READ_UNRECOGNIZED; // parm error
				buf = null;
			}

			return retval;
		}

        public override int ReadUSBPacket(Device d, ref byte[] buf, byte[] mybuf,
                uint transferred, int timeout, GCHandle pinnedBuffer, GCHandle Overlap, NativeOverlapped Over)
        {
			int retval = (int)pmapi.PM_GetBulkData(d, ref mybuf, d._inPipe, 64, transferred, pinnedBuffer, Overlap,
                    Over);

			// The caller's buffer is handed back as the result, so both names refer to the same
			// array.
			buf = mybuf;
            return retval;
        }
	
		public override bool Stop(Device d)
		{
			return (pmapi.SendStopPacket(d._handle) != 0);
		}
	}
}
