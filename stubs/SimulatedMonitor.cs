// Stand-in for the power monitor hardware, which cannot be attached here. Win32.cs hands the
// driver calls of pmapi to it. It answers as the monitor does: it keeps its registers, replies
// to commands, and streams observations of a load at 5000 a second in real time, in the serial
// packets of the classic unit or the bulk records of the USB unit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace PowerTool
{
    /// <summary>
    /// POWERMONITOR_STANDIN names a text file that attaches one monitor: "serial=NNNNN",
    /// "model=HV" (USB unit) or "model=LV" (classic unit), and load lines "samples mainCurrent_mA
    /// [usbCurrent_mA auxCurrent_mA] [marker0 marker1]", steps that play in order and repeat. The
    /// registers live in the file's ".state" companion, as a powered monitor keeps them.
    /// </summary>
    internal class SimulatedMonitor
    {
        public const int ObservationsPerSecond = 5000;
        public const uint Port = 1;

        const int ObservationsPerRecord = 3;
        const int RecordSize = 64;
        // The classic unit opens a run with calibration packets of 7 fine/coarse pairs, enough
        // for the engine's 500, then sends measurements 10 to a packet.
        const int OpeningCalibrationObservations = 1120;
        const int CalibrationPerPacket = 14;
        const int MeasurementsPerPacket = 10;

        // Calibration counts: each range reads ZeroCounts at no current and RefCounts at its
        // reference current. The USB unit interleaves a zero and a reference observation in every
        // 100.
        const int ZeroCounts = 1000, RefCounts = 31000;
        const int LvZeroCounts = 100, LvRefCounts = 30100;

        struct LoadStep
        {
            public long Samples;
            public float Main, Usb, Aux;
            public bool Marker0, Marker1;
        }

        public readonly ushort Serial;
        public readonly bool IsUsb;
        readonly List<LoadStep> _load = new List<LoadStep>();
        long _loadLength;
        readonly Dictionary<pmapi.Operation, byte[]> _registers = new Dictionary<pmapi.Operation, byte[]>();
        readonly string _statePath;

        bool _streaming;
        readonly Stopwatch _clock = new Stopwatch();
        long _nextObservation;
        byte _sequence;
        readonly Queue<byte> _serialOut = new Queue<byte>();

        public static readonly SimulatedMonitor Attached = Load(Environment.GetEnvironmentVariable("POWERMONITOR_STANDIN"));

        static SimulatedMonitor Load(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            return new SimulatedMonitor(path);
        }

        SimulatedMonitor(string path)
        {
            _statePath = path + ".state";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("serial="))
                    Serial = ushort.Parse(line.Substring(7));
                else if (line.StartsWith("model="))
                    IsUsb = line.Substring(6).Trim().ToUpper() == "HV";
                else
                {
                    string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    LoadStep step = new LoadStep();
                    step.Samples = long.Parse(f[0]);
                    step.Main = Number(f, 1);
                    step.Usb = Number(f, 2);
                    step.Aux = Number(f, 3);
                    step.Marker0 = Number(f, 4) != 0;
                    step.Marker1 = Number(f, 5) != 0;
                    _load.Add(step);
                    _loadLength += step.Samples;
                }
            }

            SetRegister(pmapi.Operation.setUsbPassthroughMode, (int)UsbPassthroughMode.Auto);
            // USB unit: 30000 counts between zero and reference are 30 mA on the fine ranges
            // (the scale over 1000) and 3000 mA on the coarse ones.
            SetRegister(pmapi.Operation.setMainFineScale, 30000);
            SetRegister(pmapi.Operation.setMainCoarseScale, 3000);
            SetRegister(pmapi.Operation.setUSBFineScale, 30000);
            SetRegister(pmapi.Operation.setUSBCoarseScale, 3000);
            SetRegister(pmapi.Operation.setAuxFineScale, 30000);
            SetRegister(pmapi.Operation.setAuxCoarseScale, 3000);
            if (File.Exists(_statePath))
            {
                foreach (string line in File.ReadAllLines(_statePath))
                {
                    string[] kv = line.Split('=');
                    SetRegister((pmapi.Operation)Enum.Parse(typeof(pmapi.Operation), kv[0]), int.Parse(kv[1]));
                }
            }
            // What the monitor is comes from the load file, whatever the state says.
            SetRegister(pmapi.Operation.SetSerialNumber, Serial);
            SetRegister(pmapi.Operation.FirmwareVersion, IsUsb ? 0x20 : 0x14);
            SetRegister(pmapi.Operation.ProtocolVersion, IsUsb ? 0x14 : 0x10);
            SetRegister(pmapi.Operation.HardwareRevision, (int)HardwareRevision.D);
            SetRegister(pmapi.Operation.HardwareModel, IsUsb ? 2 : 3);
        }

        static float Number(string[] fields, int i)
        {
            return i < fields.Length ? float.Parse(fields[i], CultureInfo.InvariantCulture) : 0;
        }

        public string DevicePath
        {
            get { return (IsUsb ? @"\\.\USB" : @"\\.\COM") + Port; }
        }

        void SetRegister(pmapi.Operation op, int value)
        {
            _registers[op] = BitConverter.GetBytes(value);
        }

        int Register(pmapi.Operation op)
        {
            byte[] value;
            return _registers.TryGetValue(op, out value) ? BitConverter.ToInt32(value, 0) : 0;
        }

        void WriteRegister(pmapi.Operation op, byte[] data, int offset, int length)
        {
            int at = 0;
            bool oneByte = true;
            // The classic unit takes its 16-bit current limits a byte at a time.
            switch (op)
            {
                case pmapi.Operation.setRunTimeCurrentLimitHigh: at = 1; op = pmapi.Operation.SetHVRunCurrentLimit; break;
                case pmapi.Operation.setRunTimeCurrentLimitLow: op = pmapi.Operation.SetHVRunCurrentLimit; break;
                case pmapi.Operation.setPowerUpCurrentLimitHigh: at = 1; op = pmapi.Operation.SetHVPowerUpCurrentLimit; break;
                case pmapi.Operation.setPowerUpCurrentLimitLow: op = pmapi.Operation.SetHVPowerUpCurrentLimit; break;
                default: oneByte = false; break;
            }
            byte[] value = BitConverter.GetBytes(oneByte ? Register(op) : 0);
            Array.Copy(data, offset, value, at, oneByte ? 1 : Math.Min(length, 4));
            _registers[op] = value;
            List<string> lines = new List<string>();
            foreach (KeyValuePair<pmapi.Operation, byte[]> r in _registers)
                lines.Add(r.Key + "=" + BitConverter.ToInt32(r.Value, 0));
            File.WriteAllLines(_statePath, lines.ToArray());
        }

        /// <summary>
        /// The output voltage: the USB unit holds it in volts times 2^20, the classic unit in 10 mV
        /// steps above 2 V, 0 meaning off.
        /// </summary>
        float OutputVolts
        {
            get
            {
                if (IsUsb)
                    return Register(pmapi.Operation.setHVMainVoltage) / 1048576f;
                int setting = Register(pmapi.Operation.setVoutPacket) & 0xFF;
                return setting == 0 ? 0 : 2.0f + setting * 0.01f;
            }
        }

        LoadStep StepAt(long observation)
        {
            long t = _loadLength > 0 ? observation % _loadLength : 0;
            foreach (LoadStep step in _load)
            {
                if (t < step.Samples)
                    return step;
                t -= step.Samples;
            }
            return new LoadStep();
        }

        static int Counts(float current, double perCount, int zero, int max)
        {
            return (int)Math.Max(0, Math.Min(max, Math.Round(zero + current / perCount)));
        }

        void StartStream()
        {
            if (_streaming)
                return;
            _streaming = true;
            _nextObservation = 0;
            _clock.Restart();
        }

        /// <summary>
        /// Ends the stream, as a stop does and as opening or closing the connection does.
        /// </summary>
        public void StopStream()
        {
            lock (this)
            {
                _streaming = false;
                _serialOut.Clear();
            }
        }

        long DueObservations
        {
            get { return _clock.ElapsedTicks * ObservationsPerSecond / Stopwatch.Frequency; }
        }

        // ---- classic unit: packets over its serial port

        public void SerialWrite(byte[] data, uint count)
        {
            lock (this)
            {
                switch ((pmapi.PacketType)data[1])
                {
                    case pmapi.PacketType.set:
                        WriteRegister((pmapi.Operation)data[2], data, 3, 3);
                        QueuePacket(StatusPacket());
                        break;
                    case pmapi.PacketType.start:
                        _serialOut.Clear();
                        StartStream();
                        break;
                    case pmapi.PacketType.stop:
                        _streaming = false;
                        QueuePacket(StatusPacket());
                        break;
                }
            }
        }

        /// <summary>
        /// Waits up to timeout ms for count bytes; false leaves them queued.
        /// </summary>
        public bool SerialRead(byte[] buffer, uint count, uint timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                lock (this)
                {
                    QueueDuePackets();
                    if (_serialOut.Count >= count)
                    {
                        for (int i = 0; i < count; i++)
                            buffer[i] = _serialOut.Dequeue();
                        return true;
                    }
                }
                if (waited.ElapsedMilliseconds >= timeout)
                    return false;
                Thread.Sleep(1);
            }
        }

        public void Purge()
        {
            lock (this) { _serialOut.Clear(); }
        }

        void QueuePacket(byte[] packet)
        {
            packet[0] = (byte)(packet.Length - 1);
            packet[packet.Length - 1] = Protocol.CalcChecksum(packet, packet.Length - 1);
            foreach (byte b in packet)
                _serialOut.Enqueue(b);
        }

        byte[] StatusPacket()
        {
            byte[] p = new byte[pmapi.LVstatusPacketSize];
            p[1] = (byte)pmapi.PacketType.oldStatus;
            p[2] = (byte)Register(pmapi.Operation.FirmwareVersion);
            p[3] = (byte)Register(pmapi.Operation.ProtocolVersion);
            BitConverter.GetBytes(VoltageWord(false, false)).CopyTo(p, 10);
            p[20] = (byte)Register(pmapi.Operation.setVoutPacket);
            p[21] = (byte)Register(pmapi.Operation.setUsbPassthroughMode);
            p[22] = (byte)(OutputVolts == 0 ? pmapi.PowerStatus.VOUT_DISABLE : 0);
            p[24] = (byte)Register(pmapi.Operation.setPowerUpTime);
            p[25] = (byte)Register(pmapi.Operation.setMainFineResistorOffset);
            BitConverter.GetBytes(Serial).CopyTo(p, 26);
            p[28] = ObservationsPerSecond / 1000;
            BitConverter.GetBytes((ushort)Register(pmapi.Operation.SetHVRunCurrentLimit)).CopyTo(p, 29);
            BitConverter.GetBytes((ushort)Register(pmapi.Operation.SetHVPowerUpCurrentLimit)).CopyTo(p, 31);
            p[38] = (byte)Register(pmapi.Operation.setUsbFineResistorOffset);
            p[39] = (byte)Register(pmapi.Operation.setAuxFineResistorOffset);
            p[44] = (byte)Register(pmapi.Operation.HardwareRevision);
            p[47] = (byte)Register(pmapi.Operation.setMainCoarseResistorOffset);
            p[48] = (byte)Register(pmapi.Operation.setUsbCoarseResistorOffset);
            p[49] = (byte)Register(pmapi.Operation.setAuxCoarseResistorOffset);
            return p;
        }

        /// <summary>
        /// The classic unit's voltage word: 125 uV a count, the two low bits carrying the markers.
        /// </summary>
        ushort VoltageWord(bool marker0, bool marker1)
        {
            int counts = (int)Math.Round(OutputVolts / 125e-6) & 0xFFFC;
            return (ushort)(counts | (marker0 ? 1 : 0) | (marker1 ? 2 : 0));
        }

        void QueueDuePackets()
        {
            while (_streaming)
            {
                bool opening = _nextObservation < OpeningCalibrationObservations;
                int count = opening ? CalibrationPerPacket : MeasurementsPerPacket;
                if (_nextObservation + count > DueObservations)
                    return;
                byte[] p = new byte[7 + 8 * count];
                p[1] = (byte)((int)pmapi.PacketType.sample | (_sequence++ & 0x0F));
                for (int i = 0; i < count; i++)
                {
                    short[] words;
                    if (opening)
                    {
                        // Even packets hold zero, odd ones reference calibration; fine and coarse
                        // alternate within a packet.
                        bool zero = (_nextObservation / CalibrationPerPacket) % 2 == 0;
                        p[2] = (byte)(zero ? pmapi.SampleType.zeroCal : pmapi.SampleType.refCal);
                        short c = (short)(zero ? LvZeroCounts : LvRefCounts);
                        words = new short[] { c, c, c, 0 };
                    }
                    else
                    {
                        LoadStep s = StepAt(_nextObservation + i);
                        words = new short[] {
                            LvCurrentWord(s.Main, 35.946 / 30000, 3103.4 / 30000),
                            LvCurrentWord(s.Usb, 35.946 / 30000, 3103.4 / 30000),
                            LvCurrentWord(s.Aux, 1.289 / 1000, 0.05049),
                            (short)VoltageWord(s.Marker0, s.Marker1) };
                    }
                    for (int w = 0; w < 4; w++)
                        BitConverter.GetBytes(words[w]).CopyTo(p, 6 + 8 * i + 2 * w);
                }
                _nextObservation += count;
                QueuePacket(p);
            }
        }

        /// <summary>
        /// A classic current word: counts above zero on the fine range, or with bit 0 set on the
        /// coarse range once the fine one would pass 30000.
        /// </summary>
        static short LvCurrentWord(float mA, double finePerCount, double coarsePerCount)
        {
            int fine = Counts(mA, finePerCount, LvZeroCounts, short.MaxValue);
            if (fine < 30000)
                return (short)(fine & ~1);
            return (short)(Counts(mA, coarsePerCount, LvZeroCounts, short.MaxValue) | 1);
        }

        // ---- USB unit: control transfers and bulk records

        public bool Control(bool read, byte request, ushort value, byte[] data, int length)
        {
            lock (this)
            {
                switch ((pmapi.PacketType)request)
                {
                    case pmapi.PacketType.set:
                        if (read)
                            Array.Copy(BitConverter.GetBytes(Register((pmapi.Operation)value)), data, Math.Min(length, 4));
                        else
                            WriteRegister((pmapi.Operation)value, data, 0, length);
                        return true;
                    case pmapi.PacketType.start:
                        StartStream();
                        return true;
                    case pmapi.PacketType.stop:
                        _streaming = false;
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sleeps until the records of the next ms milliseconds are due, or for ms when the
        /// monitor is not streaming.
        /// </summary>
        public void WaitForRecords(int ms)
        {
            long due;
            lock (this)
            {
                if (!_streaming)
                    due = ms;
                else
                    due = (_nextObservation + ObservationsPerRecord) * 1000 / ObservationsPerSecond + ms - _clock.ElapsedMilliseconds;
            }
            if (due > 0)
                Thread.Sleep((int)Math.Min(due, ms));
        }

        /// <summary>
        /// The next record if it is due, else null.
        /// </summary>
        public byte[] NextRecord()
        {
            lock (this)
            {
                if (!_streaming || _nextObservation + ObservationsPerRecord > DueObservations)
                    return null;
                byte[] rec = new byte[RecordSize];
                rec[3] = ObservationsPerRecord;
                for (int i = 0; i < ObservationsPerRecord; i++)
                    UsbObservation(rec, 4 + 18 * i, _nextObservation++);
                return rec;
            }
        }

        /// <summary>
        /// One observation as the host reads it after swapping each byte pair: main coarse and
        /// fine, USB coarse and fine, aux coarse and fine, main and USB voltage (250 uV a count),
        /// then the status byte (0x10 zero, 0x30 reference calibration) and the gain byte.
        /// </summary>
        void UsbObservation(byte[] rec, int at, long n)
        {
            int phase = (int)(n % 100);
            int status = 0;
            int[] words;
            if (phase < 2)
            {
                status = phase == 0 ? 0x10 : 0x30;
                int c = phase == 0 ? ZeroCounts : RefCounts;
                words = new int[] { c, c, c, c, ZeroCounts, ZeroCounts };
            }
            else
            {
                LoadStep s = StepAt(n);
                words = new int[] {
                    Counts(s.Main, 0.1, ZeroCounts, ushort.MaxValue), Counts(s.Main, 0.001, ZeroCounts, ushort.MaxValue),
                    Counts(s.Usb, 0.1, ZeroCounts, ushort.MaxValue), Counts(s.Usb, 0.001, ZeroCounts, ushort.MaxValue),
                    Counts(s.Aux, 0.1, ZeroCounts, short.MaxValue), Counts(s.Aux, 0.001, ZeroCounts, short.MaxValue) };
            }
            foreach (int w in words)
            {
                rec[at++] = (byte)(w >> 8);
                rec[at++] = (byte)w;
            }
            int volts = (int)Math.Round(OutputVolts / 250e-6);
            rec[at++] = (byte)(volts >> 8);
            rec[at++] = (byte)volts;
            at += 2;
            rec[at++] = 0;
            rec[at] = (byte)status;
        }
    }
}
