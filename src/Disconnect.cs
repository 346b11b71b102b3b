/*
 * Represents a device with no open connection, where reads return no data. Open is the way
 * forward: it tries the standard open and then the HV open, and on success purges the link, moves
 * the device to Stopped and requests a status update.
 */
using System;

namespace PowerTool
{
	public class Disconnect : State
	{
		protected Disconnect()
		{
		}
		
		/// <summary>
		/// Lazily creates the one Disconnect instance under a lock on the type, so every caller
		/// gets the same object.
		/// </summary>
		public static State Instance()
		{
			lock(typeof(Disconnect))
			{
				if(_instance == null)
					_instance = new Disconnect();
			}

			return _instance;
		}
		
		public override int ReadPacket(Device d, ref byte[] buf, int timeout)
		{
			buf = null;
			return READ_NULL;
		}
		
		public override int ReadUSBPacket(Device d, ref byte[] buf, Byte[] mybuf, UInt32 transferred, int timeout, System.Runtime.InteropServices.GCHandle pinnedBuffer, System.Runtime.InteropServices.GCHandle Overlap, System.Threading.NativeOverlapped Over)
		{
			buf = null;
			return READ_NULL;
		}

		public override bool Open(Device d, string path)
		{
			if(d.IsOpened) 
			{
				System.Console.WriteLine("(Error) Already open one device.");
				return false;
			}

			UInt32 id = 0;

			// Builds the id from every decimal digit in path, skipping other characters: "COM12"
			// gives 12 and "dev3x4" gives 34.
			for (int i = 0; i < path.Length; ++i)
				if (path[i] >= '0' && path[i]<='9')
				id = id * 10 + (uint)(path[i] - '0');

			d._HVPMProtcol = false;
			// The HV open runs only when the standard open fails, and it also yields a serial
			// handle and sets the HV protocol flag.
			d._handle = pmapi.Open(id);
			if(d._handle == Win32.INVALID_HANDLE_VALUE)
			{
				IntPtr serial;
                serial = Win32.INVALID_HANDLE_VALUE;
				d._handle = pmapi.HVPM_Open(id, ref serial);
				d._serialHandle = serial;
				d._HVPMProtcol = true;
			}

			if(d.IsOpened)
			{
				Purge(d);
				ChangeState(d, Stopped.Instance());
                d.UpdateStatus(pmapi.PacketType.oldStatus);
			}

			return d.IsOpened;
		}
		

		public override bool ResetDevice(Device d)
		{
			return (pmapi.SendSetPacket(d, pmapi.Operation.resetDevice, 0, 1) != 0);
		}

		protected static volatile State _instance = null;
	}
}
