// Stand-in for the Windows API (kernel32), WinUSB and the monitor's USB reader library, none of
// which exist here. Handles, events, waits, console and priority calls work on managed
// primitives; the device calls (open, list, read, write, control and bulk transfers) reach the
// simulated monitor of SimulatedMonitor.cs.
using System;
using System.Collections.Generic;
using System.Threading;

namespace PowerTool
{
    public static class Win32
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        public const int ERROR_IO_PENDING = 997;
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_INVALID_HANDLE = 6;
        const int WAIT_OBJECT_0 = 0;
        const int WAIT_TIMEOUT = 0x102;
        const int WAIT_FAILED = -1;
        const uint INFINITE = 0xFFFFFFFF;
        const uint NORMAL_PRIORITY_CLASS = 0x20;
        // WinUSB interface handles are numbered from here, so they print with more than six
        // digits, as the callers expect; file and event handles stay short.
        const long UsbHandleBase = 0x10000000;

        public struct OVERLAPPED
        {
            public uint Offset;
            public uint OffsetHigh;
            public IntPtr hEvent;
        }

        [ThreadStatic]
        static int _lastError;
        [ThreadStatic]
        static int _threadPriority;
        static uint _priorityClass = NORMAL_PRIORITY_CLASS;

        static readonly Dictionary<long, object> _handles = new Dictionary<long, object>();
        static long _nextHandle = 0x100;

        static IntPtr NewHandle(object target, bool usb)
        {
            lock (_handles)
            {
                long h = (usb ? UsbHandleBase : 0) + _nextHandle++;
                _handles[h] = target;
                return new IntPtr(h);
            }
        }

        static T Get<T>(IntPtr handle) where T : class
        {
            object target;
            lock (_handles)
                _handles.TryGetValue(handle.ToInt64(), out target);
            if (!(target is T))
                _lastError = ERROR_INVALID_HANDLE;
            return target as T;
        }

        public static int GetLastError()
        {
            return _lastError;
        }

        // ---- handles and events

        /// <summary>
        /// The name is not used: events here are private to the process.
        /// </summary>
        public static IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, string name)
        {
            return NewHandle(new EventWaitHandle(initialState, manualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset), false);
        }

        public static IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, IntPtr name)
        {
            return CreateEvent(attributes, manualReset, initialState, (string)null);
        }

        public static bool SetEvent(IntPtr handle)
        {
            EventWaitHandle e = Get<EventWaitHandle>(handle);
            return e != null && e.Set();
        }

        public static bool ResetEvent(IntPtr handle)
        {
            EventWaitHandle e = Get<EventWaitHandle>(handle);
            return e != null && e.Reset();
        }

        public static int WaitForSingleObject(IntPtr handle, uint milliseconds)
        {
            WaitHandle e = Get<WaitHandle>(handle);
            if (e == null)
                return WAIT_FAILED;
            return e.WaitOne(milliseconds == INFINITE ? -1 : (int)milliseconds) ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
        }

        /// <summary>
        /// Drops the handle; an event stays alive for a wait already on it. Closing a monitor's
        /// file handle ends its connection.
        /// </summary>
        public static bool CloseHandle(IntPtr handle)
        {
            object target;
            lock (_handles)
            {
                if (!_handles.TryGetValue(handle.ToInt64(), out target))
                {
                    _lastError = ERROR_INVALID_HANDLE;
                    return false;
                }
                _handles.Remove(handle.ToInt64());
            }
            SimulatedMonitor monitor = target as SimulatedMonitor;
            if (monitor != null)
                monitor.StopStream();
            return true;
        }

        public static bool CancelIo(IntPtr handle)
        {
            return Get<object>(handle) != null;
        }

        // ---- console and priorities

        public static bool AllocConsole()
        {
            return true;
        }

        public static bool FreeConsole()
        {
            Console.Out.Flush();
            return true;
        }

        public static IntPtr GetCurrentProcess()
        {
            return new IntPtr(-1);
        }

        public static IntPtr GetCurrentThread()
        {
            return new IntPtr(-2);
        }

        public static uint GetPriorityClass(IntPtr process)
        {
            return _priorityClass;
        }

        public static bool SetPriorityClass(IntPtr process, uint priorityClass)
        {
            _priorityClass = priorityClass;
            return true;
        }

        public static int GetThreadPriority(IntPtr thread)
        {
            return _threadPriority;
        }

        public static bool SetThreadPriority(IntPtr thread, int priority)
        {
            _threadPriority = priority;
            Thread.CurrentThread.Priority = priority >= 2 ? ThreadPriority.Highest : priority == 1 ? ThreadPriority.AboveNormal :
                priority == 0 ? ThreadPriority.Normal : priority == -1 ? ThreadPriority.BelowNormal : ThreadPriority.Lowest;
            return true;
        }

        // ---- the monitor's driver: device list, serial port and WinUSB

        /// <summary>
        /// The driver's list of attached monitors of one kind: their port or USB device number and
        /// serial number.
        /// </summary>
        public static uint ListMonitors(bool usb, uint[] path, ushort[] sn, uint max)
        {
            SimulatedMonitor m = SimulatedMonitor.Attached;
            if (m == null || m.IsUsb != usb || max == 0)
                return 0;
            path[0] = SimulatedMonitor.Port;
            sn[0] = m.Serial;
            return 1;
        }

        public static IntPtr CreateFile(string fileName)
        {
            SimulatedMonitor m = SimulatedMonitor.Attached;
            if (m == null || m.DevicePath != fileName)
            {
                _lastError = ERROR_FILE_NOT_FOUND;
                return INVALID_HANDLE_VALUE;
            }
            m.StopStream();
            return NewHandle(m, false);
        }

        public static bool WriteFile(IntPtr file, byte[] buffer, uint count, out uint written)
        {
            written = 0;
            SimulatedMonitor m = Get<SimulatedMonitor>(file);
            if (m == null)
                return false;
            m.SerialWrite(buffer, count);
            written = count;
            return true;
        }

        /// <summary>
        /// Reads count bytes, waiting up to timeout ms as the port's timeouts are set; when they do
        /// not come in time it fails with ERROR_IO_PENDING.
        /// </summary>
        public static bool ReadFile(IntPtr file, byte[] buffer, uint count, out uint read, uint timeout)
        {
            read = 0;
            SimulatedMonitor m = Get<SimulatedMonitor>(file);
            if (m == null)
                return false;
            if (!m.SerialRead(buffer, count, timeout))
            {
                _lastError = ERROR_IO_PENDING;
                return false;
            }
            read = count;
            return true;
        }

        public static bool PurgeComm(IntPtr file)
        {
            SimulatedMonitor m = Get<SimulatedMonitor>(file);
            if (m != null)
                m.Purge();
            return m != null;
        }

        public static bool WinUsb_Initialize(IntPtr device, out IntPtr usb)
        {
            SimulatedMonitor m = Get<SimulatedMonitor>(device);
            usb = m == null ? INVALID_HANDLE_VALUE : NewHandle(m, true);
            return m != null;
        }

        /// <summary>
        /// Bit 0x80 of requestType sends data from the device to the host.
        /// </summary>
        public static bool WinUsb_ControlTransfer(IntPtr usb, byte requestType, byte request, ushort value, byte[] buffer, ushort length, out uint transferred)
        {
            SimulatedMonitor m = Get<SimulatedMonitor>(usb);
            transferred = 0;
            if (m == null || !m.Control((requestType & 0x80) != 0, request, value, buffer, length))
                return false;
            transferred = length;
            return true;
        }

        /// <summary>
        /// Waits for the next record of the bulk pipe; false when none came.
        /// </summary>
        public static bool WinUsb_ReadPipe(IntPtr usb, byte pipe, byte[] buffer, uint length, out uint transferred)
        {
            transferred = 0;
            SimulatedMonitor m = Get<SimulatedMonitor>(usb);
            if (m == null)
                return false;
            m.WaitForRecords(1);
            byte[] record = m.NextRecord();
            if (record == null)
                return false;
            transferred = Math.Min(length, (uint)record.Length);
            Array.Copy(record, buffer, transferred);
            return true;
        }

        public static bool WinUsb_AbortPipe(IntPtr usb, byte pipe)
        {
            return Get<SimulatedMonitor>(usb) != null;
        }

        public static bool WinUsb_FlushPipe(IntPtr usb, byte pipe)
        {
            return Get<SimulatedMonitor>(usb) != null;
        }

        public static bool WinUsb_Free(IntPtr usb)
        {
            lock (_handles)
                return _handles.Remove(usb.ToInt64());
        }

        // ---- the USB reader library: reads the bulk pipe ahead into its own buffer

        static readonly Queue<byte[]> _bulk = new Queue<byte[]>();
        static SimulatedMonitor _reading;
        const int ReadBatchMilliseconds = 10;

        public static void Init()
        {
            ClearBulkData();
        }

        /// <summary>
        /// Reads the records that come within the next batch time, then signals readDone.
        /// </summary>
        public static void StartReading(IntPtr usb, byte pipe, IntPtr readDone)
        {
            SimulatedMonitor m = Get<SimulatedMonitor>(usb);
            if (m == null)
                return;
            _reading = m;
            m.WaitForRecords(ReadBatchMilliseconds);
            byte[] record;
            while ((record = m.NextRecord()) != null)
                lock (_bulk)
                    _bulk.Enqueue(record);
            SetEvent(readDone);
        }

        /// <summary>
        /// Moves as many whole 64-byte records as fit into buffer and returns their number.
        /// </summary>
        public static int ReadBulkData(byte[] buffer)
        {
            int count = 0;
            lock (_bulk)
            {
                for (; _bulk.Count > 0 && (count + 1) * 64 <= buffer.Length; count++)
                    _bulk.Dequeue().CopyTo(buffer, count * 64);
            }
            return count;
        }

        public static void ClearBulkData()
        {
            lock (_bulk)
                _bulk.Clear();
        }

        /// <summary>
        /// Stops the reads and the stream of the monitor they came from.
        /// </summary>
        public static void stopSampling()
        {
            if (_reading != null)
                _reading.StopStream();
            _reading = null;
            ClearBulkData();
        }
    }
}
