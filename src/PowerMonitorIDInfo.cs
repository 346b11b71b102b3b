/*
 * Holds a device instance id, a 16-bit serial number and a handle as plain settable properties,
 * with no checks or logic of its own.
 */
using System;

namespace PowerTool
{
	public class PowerMonitorIDInfo
	{
		private uint deviceInstanceId;

		private ushort serialNumber;

		private IntPtr handle;

		public uint DeviceInstanceId
		{
			get
			{
				return this.deviceInstanceId;
			}
			set
			{
				this.deviceInstanceId = value;
			}
		}

		public IntPtr Handle
		{
			get
			{
				return this.handle;
			}
			set
			{
				this.handle = value;
			}
		}

		public ushort SerialNumber
		{
			get
			{
				return this.serialNumber;
			}
			set
			{
				this.serialNumber = value;
			}
		}

		public PowerMonitorIDInfo()
		{
		}
	}
}
