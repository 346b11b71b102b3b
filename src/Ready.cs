/*
 * Handles a device whose start command was accepted but whose data has not begun. ReadPacket pulls
 * one packet and checks its length and checksum, then lets the packet type pick the next state. A
 * current packet moves the device to Run, a status packet moves it back to Stopped, and
 * calibration packets go to the calibration engine. A positive result is a packet length; a
 * non-positive one is one of State's read codes.
 */
using System;
using System.Runtime.InteropServices;


namespace PowerTool
{
	public class Ready : State
	{
		protected Ready()
		{
		}
		
		public static State Instance()
		{
			lock(typeof(Ready))
			{
				if(_instance == null)
					_instance = new Ready();
			}
			
			return _instance;
		}

		/// <summary>
		/// Purges pending input, then sends the start packet. Success leaves the state unchanged,
		/// so the switch to Run happens later, when ReadPacket receives a current packet.
		/// </summary>
		public override bool Start(Device d, UInt32 maxTime, UInt16 calTime)
		{
			Purge(d);
			bool _started = (pmapi.SendStartPacket(d._handle, maxTime, calTime) != 0);
			if (_started)
			{
			}
			return _started;
		}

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
				// The first byte is taken as a length, and the copy is that value plus one, capped
				// at the 128-byte buffer: a first byte of 10 copies 11 bytes.
				buf = new byte[Math.Min(mybuf[0]+1, mybuf.Length)];
				Array.Copy(mybuf, buf, buf.Length);

			}
			else
			{
				// A pending I/O means nothing arrived within the timeout. Any other error goes
				// through CancelTransfer, which closes the handle.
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

			if (!Protocol.ValidPacketLength(buf))
			{
				status = INVALID_PACKET_LENGTH;
				buf = null;
			}
            else
            {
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

			if (!Protocol.ValidPacketLength(buf))
			{
				status = INVALID_PACKET_LENGTH;
				buf = null;
			}
			else if (!Protocol.VerifyChecksum(buf))
			{
				status = READ_CSERROR;
				buf = null;
			}
			else
			{
				status = buf.Length;
			}
            
            // Only a packet that passed the length and checksum checks reaches here. An unknown
            // type is reported as unrecognized and its buffer dropped.
            PacketType type = Protocol.GetPacketType(buf);
			if (PacketType.CalibZero == type || 
				PacketType.CalibRef == type)
			{
				DoCalibration(d, buf, type);
			}
			else if (PacketType.Current == type)
			{
				ChangeState(d, Run.Instance());
			}
			else if (type == PacketType.Status)
			{
				ChangeState(d, Stopped.Instance());
			}
			else
			{
                System.Console.WriteLine("Ready::ReadPacket() - Unrecognized packet.");
                status = READ_UNRECOGNIZED;
				buf = null;
			}
			return status;
		}

        public override int ReadUSBPacket(Device d, ref byte[] buf, Byte[] mybuf, UInt32 transferred, int timeout, System.Runtime.InteropServices.GCHandle pinnedBuffer, System.Runtime.InteropServices.GCHandle Overlap, System.Threading.NativeOverlapped Over)
        {
            int status = (int)pmapi.PM_GetBulkData(d, ref mybuf, d._inPipe, 64u, transferred, pinnedBuffer, Overlap, Over);

            if (buf != null)
                buf = null;

            int error = Win32.GetLastError();
            // Success is judged by the fourth byte of the bulk buffer, not by the transfer's
            // return value. On success the whole buffer is copied and status keeps
            // PM_GetBulkData's result.
            if (mybuf[3] > 0)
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
                    status = READ_CANCELIO;
                    // force our handle to cancel (doesn't seem to matter)
                    Win32.CancelIo(d._handle);
                    Win32.WinUsb_FlushPipe(d._handle, d._inPipe);
                }
            }
            mybuf = null;
            // Switches to Run after every call, including timeouts and cancelled reads.
            ChangeState(d, Run.Instance());
            return status;
        }
		
		public override bool Stop(Device d)
		{
            return (pmapi.SendStopPacket(d._handle) != 0);
		}		
		
		protected static volatile State _instance = null;
	}
}
