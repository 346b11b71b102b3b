/*
 * Supplies the helpers for a device that reports main, USB and aux current and voltage in byte
 * packets. It holds a safe handle whose release tears down either a WinUSB interface or an
 * ordinary handle, a four-part version type with parsing and ordering, and scaling and resistor
 * constants. It also holds static packet checks with fixed-offset field readers, and a
 * min/average/max aggregate that merges with +. Packets are checked by length, type byte and a
 * trailing additive checksum. The readers then index fixed offsets with no length check of their
 * own, so a packet must be long enough for every offset read.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;


namespace PowerTool // Utils for PowerTools-specific functions
{ 
    
    /// <summary>
    /// Owns a native handle and releases it on dispose or finalization; deriving from
    /// SafeHandleZeroOrMinusOneIsInvalid makes the values 0 and -1 count as invalid, so
    /// ReleaseHandle is not run for them.
    /// </summary>
    public class SomeSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// base(true) marks the handle as owned, so ReleaseHandle runs when the object is disposed
        /// or finalized; SetHandle stores the raw value as given.
        /// </summary>
        public SomeSafeHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        /// <summary>
        /// Chooses the teardown by how many characters the handle's value has in decimal, not by
        /// its kind: more than six takes the WinUSB path, otherwise the ordinary path. For example
        /// 4660 prints as "4660", four characters, and goes to CloseHandle, while 12345678 has
        /// eight and goes to WinUsb_Free; a negative value's minus sign counts as a character. It
        /// returns true on every path, so no release failure is ever reported.
        /// </summary>
        [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        protected override bool ReleaseHandle()
        {
            if ((handle.ToString().Length) > 6)
            {
                // Pipes 1 and 129 are both aborted and then flushed before WinUsb_Free releases
                // the handle; the results of these calls are ignored.
                Win32.WinUsb_AbortPipe(handle, 1);
                Win32.WinUsb_AbortPipe(handle, 129);
                Win32.WinUsb_FlushPipe(handle, 1);
                Win32.WinUsb_FlushPipe(handle, 129);
                Win32.WinUsb_Free(handle);
            }
            else
            {
                // Pending I/O is cancelled before the handle is closed; an SEHException from
                // CloseHandle is written to the console and swallowed, so release still completes.
                Win32.CancelIo(handle);
                try
                {
                    Win32.CloseHandle(handle);
                }
                catch (SEHException ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }

            return true;

        }

        /// <summary>
        /// Returns the raw value without adding a reference, so the IntPtr is only meaningful while
        /// this object is alive and not yet disposed.
        /// </summary>
        public IntPtr gethandle()
        {
            return handle;
        }

    }


    public static class Utils
    {
        /// <summary>
        /// now - then for a counter that may have wrapped past ulong.MaxValue since then.
        /// </summary>
        public static ulong WrapDiff(ulong now, ulong then)
        {
            // Unsigned subtraction wraps modulo 2^64 even in a checked build: with then =
            // ulong.MaxValue - 2 and now = 5 the result is 8, three steps to reach zero plus five
            // more.
            return unchecked(now - then);
        }
    }

    /// <summary>
    /// Four unsigned parts ordered major, minor, build, revision; a third part ending in a letter
    /// has that letter's character code stored as the revision.
    /// </summary>
    public class PowerToolVersion 
    {
        public static PowerToolVersion V_4_0_3_d = new PowerToolVersion("4.0.3d");
        /// <summary>
        /// Copied by the parameterless constructor; being a shared mutable instance, any change
        /// through its setters changes the default for later instances.
        /// </summary>
        public static PowerToolVersion Current = new PowerToolVersion("5.0.0.5");

        public uint Major
        {
            get { return _major; }
            set { _major = value; }
        }
        public uint Minor
        {
            get { return _minor; }
            set { _minor = value; }
        }
        public uint Build
        {
            get { return _build; }
            set { _build = value; }
        }
        public uint Revision
        {
            get { return _revision; }
            set { _revision = value; }
        }

        /// <summary>
        /// These initial values never survive construction, since every constructor ends in Parse,
        /// Set or Copy; Parse zeroes first, so a failed parse gives zeros rather than 5.
        /// </summary>
        uint _major = 5;
        uint _minor = 0;
        uint _build = 0;
        uint _revision = 0;

        public PowerToolVersion(string vers)
        {
            Parse(vers);
        }
        public PowerToolVersion(uint major, uint minor, uint build, uint revision)
        {
            Set(major, minor, build, revision);
        }
        /// <summary>
        /// The revision is the character's UTF-16 code, so 'a' gives 97, not 1.
        /// </summary>
        public PowerToolVersion(uint major, uint minor, uint build, char revisionchar)
        {
            Set(major, minor, build, CharToInt(revisionchar));
        }
        public PowerToolVersion(uint major, uint minor, uint build)
        {
            Set(major, minor, build, 0);
        }
        public PowerToolVersion(uint major, uint minor)
        {
            Set(major, minor, 0, 0);
        }
        public PowerToolVersion(PowerToolVersion ver)
        {
            Copy(ver);
        }
        public PowerToolVersion()
        {
            Copy(Current);
        }

        public override string ToString()
        { 
            return _major.ToString() + '.' + _minor.ToString() + '.' + _build.ToString() + '.' + _revision.ToString();
        }

        /// <summary>
        /// Hashes the printed form, so versions that are equal under == produce the same hash and
        /// behave as equal dictionary keys.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        /// <summary>
        /// A null or non-version argument gives false before == is reached, so Equals never reads
        /// fields of null.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PowerToolVersion && (this == (PowerToolVersion)obj);
        }

        /// <summary>
        /// Convert.ToUInt32(char) yields the character's code value, e.g. 'd' gives 100; the catch
        /// leaves 0 if the conversion throws.
        /// </summary>
        public uint CharToInt(char chr)
        {
            uint retVal = 0;
            try
            {
                retVal = Convert.ToUInt32(chr);
            }
            catch { }
            return retVal;
         }
        public void Parse(string vers) //Convert from string
        {
            Zero();
            if (vers == null) return;
            vers = vers.Trim();
            if (vers == "") return;

            try
            {
                string[] vals = vers.Split('.');
                if (vals != null)
                {
                    if (vals.Length >= 1) _major = uint.Parse(vals[0]);
                    if (vals.Length >= 2) _minor = uint.Parse(vals[1]);
                    if (vals.Length >= 3)
                    {
                        string rev = vals[2];
                        // The suffix is taken only when another character precedes the letter; a
                        // lone "d" reaches uint.Parse, throws, and leaves build and revision at 0.
                        // Upper case is lowered first, so "3D" and "3d" both give revision 100.
                        if ((rev.Length > 1) && Char.IsLetter(rev[rev.Length - 1]))
                        {
                            char lastChar = (rev.Substring(rev.Length - 1, 1)).ToLower()[0];
                            _revision = CharToInt(lastChar);
                            vals[2] = rev.Substring(0, rev.Length - 1);
                        }
                        _build = uint.Parse(vals[2]);
                    }
                    if (vals.Length >= 4) _revision = uint.Parse(vals[3]);
                }
            }
            catch { }
         }

        
        /// <summary>
        /// Lets a version be passed wherever a string is expected, in the four-part ToString form;
        /// ver must be non-null.
        /// </summary>
        public static implicit operator string (PowerToolVersion ver) => ver.ToString(); //Convert  to string


                
        /// <summary>
        /// Reads all four parts of both operands directly, so both must be non-null; Equals and !=
        /// are built on it.
        /// </summary>
        public static bool operator == (PowerToolVersion ver1, PowerToolVersion ver2)
        {
            return (ver1._major == ver2._major && ver1._minor == ver2._minor && ver1._build == ver2._build && ver1._revision == ver2._revision);
        }
        public static bool operator != (PowerToolVersion ver1, PowerToolVersion ver2)
        {
            return !(ver1 == ver2);
        }
        public static bool operator > (PowerToolVersion ver1, PowerToolVersion ver2)
        {
            bool retVal = false;
            if (ver1._major != ver2._major)
            {
               retVal =  (ver1._major > ver2._major); 
            }
            else if (ver1._minor != ver2._minor)
            {
                retVal =  (ver1._minor > ver2._minor); 
            }
            else if (ver1._build != ver2._build)
            {
                retVal = (ver1._build > ver2._build); 
            }
            else if (ver1._revision != ver2._revision)
            {
                retVal = (ver1._revision > ver2._revision); 
            }

            return retVal;
        }
        /// <summary>
        /// &lt;= and &gt;= are negations of &gt; and &lt;, and &lt; is != without &gt;, so for
        /// equal versions &lt;= and &gt;= are true while &lt; and &gt; are false.
        /// </summary>
        public static bool operator <= (PowerToolVersion ver1, PowerToolVersion ver2)
        {
            return !(ver1 > ver2);
        }
        public static bool operator < (PowerToolVersion ver1, PowerToolVersion ver2)
        {
            return (ver1 != ver2 && !(ver1 > ver2));
        }
        public static bool operator >= (PowerToolVersion ver1, PowerToolVersion ver2)
        {
            return !(ver1 < ver2);
        }

        /// <summary>
        /// Copies all four parts into this instance; Clone reaches it through the copy constructor
        /// and so returns an independent object.
        /// </summary>
        public void Copy(PowerToolVersion from)
        {
            _major = from._major; _minor = from._minor; _build = from._build; _revision = from._revision;
        }
        public PowerToolVersion Clone()
        {
            return new PowerToolVersion(this);
        }
        public void Zero()
        {
            Set(0, 0, 0, 0);
        }
        public void Set(uint major, uint minor, uint build, uint revision)
        {
            _major = major; _minor = minor; _build = build; _revision = revision;
        }
    }

    /// <summary>
    /// Compile-time constants: other assemblies embed these values when they are built, so a change
    /// here reaches them only after they are rebuilt.
    /// </summary>
    public class Parameters
    {
        public const float COARSE_CURRENT_SCALING_FACTOR = 3103.4F;
        public const float COARSE_AUX_SCALING_FACTOR = 0.05049F;
        public const float FINE_CURRENT_SCALING_FACTOR = 35946F;
        public const float FINE_AUX_SCALING_FACTOR = 1.289F;
        public const float FLOAT_TO_INT_SCALING_FACTOR = 1048576F; // 1 << 20;
        public const float DEFAULT_MAIN_FINE_LOAD_RESISTOR = 119.3F;
        public const float DEFAULT_MAIN_COARSE_LOAD_RESISTOR = 40.5F;
        public const float DEFAULT_AUX1_FINE_LOAD_RESISTOR = 1003F; //From calibration crate 100k ohm series
        public const float DEFAULT_AUX1_COARSE_LOAD_RESISOTR = 10.1F;
        public const float DEFAULT_AUX2_FINE_LOAD_RESISTOR = 1000F; //From calibration crate 200k ohm series
        public const float DEFAULT_AUX2_COARSE_LOAD_RESISTOR = 20.1F;
        public const float DEFAULT_MAIN_FINE_OFFSET_RESISTOR = 0.05F;
        public const float DEFAULT_MAIN_COARSE_OFFSET_RESISTOR = 0.05F;
        public const float DEFAULT_AUX1_FINE_OFFSET_RESISTOR = 0.05F;
        public const float DEFAULT_AUX1_COARSE_OFFSET_RESISTOR = 0.05F;
        public const float DEFAULT_AUX2_FINE_OFFSET_RESISTOR = 0.1F;
        public const float DEFAULT_AUX2_COARSE_OFFSET_RESISTOR = 0.1F;
        public const int DEFAULT_TIMEOUT = 1000;
    }
    
    /// <summary>
    /// Stateless helpers; byte 0 of a packet holds its total length minus one and byte 1 its type.
    /// </summary>
    internal sealed class Protocol
    {
        /// <summary>
        /// Sums the first size bytes modulo 256, since byte addition wraps: 0x80 + 0x90 gives 0x10.
        /// A null buffer gives 0; size must not exceed buf.Length.
        /// </summary>
        public static byte CalcChecksum(byte[] buf, int size)
        {
            byte retVal = 0;
            if (buf != null)
            {
                for (int cnt = 0; cnt < size; cnt++)
                    retVal += buf[cnt];
            }
            return retVal;
        }
        /// <summary>
        /// Accepts a packet only if its length lies between stopPacketSize and 128, byte 0 equals
        /// its length minus one, and the minimum length for its type is met; unknown types give
        /// false.
        /// </summary>
        public static bool ValidPacketLength(byte[] packet)
        {
            bool retVal = false;
            if (packet == null) return false;

            if ((packet.Length < pmapi.stopPacketSize) || (packet.Length > 128)) return false;

            if (packet.Length != packet[0] + 1) return false;

            pmapi.PacketType type = (pmapi.PacketType)((int)packet[1]);
            // Any type byte whose high nibble matches sample's, or is 0x20, is folded into sample
            // before the switch, so its low nibble does not change which length rule applies.
            if (((type & (pmapi.PacketType)0xF0) == pmapi.PacketType.sample) || ((type & (pmapi.PacketType)0xF0) == (pmapi.PacketType)(0x20)))  //"0x20" for Main Calibrated Sample
                type = pmapi.PacketType.sample;

            switch (type)
            {
                case pmapi.PacketType.set:
                    retVal = (packet.Length >= pmapi.setPacketSize);
                    break;
                case pmapi.PacketType.start:
                    retVal = (packet.Length >= pmapi.startPacketSize);
                    break;
                case pmapi.PacketType.stop:
                    retVal = (packet.Length >= pmapi.stopPacketSize);
                    break;
                case pmapi.PacketType.Handshake:
                    retVal = (packet.Length >= pmapi.handshakePacketSize);
                    break;
                case pmapi.PacketType.firmwareInfo:
                    retVal = (packet.Length >= pmapi.firmwareInformationPacketSize);
                    break;
                case pmapi.PacketType.nonVolatileSettings:
                    retVal = (packet.Length >= pmapi.nonVolatileSettingsPacketSize);
                    break;
                case pmapi.PacketType.values:
                    retVal = (packet.Length >= pmapi.valuesPacketSize);
                    break;
                case pmapi.PacketType.measurementStatus:
                    retVal = (packet.Length >= pmapi.measurementStatusPacketSize);
                    break;
                case pmapi.PacketType.sample:
                    // The length byte must be 6 plus a multiple of 8: 22 gives (22 - 6) % 8 = 0
                    // and passes, 23 fails. A length byte of 5 gives -1 % 8 = -1 in C# and also
                    // fails.
                    retVal = (packet.Length >= 6 && (packet[0] - 6) % 8 == 0);
                    break;
                case (pmapi.PacketType)0x02: // same as sample - just backward compatiblity
                    retVal = (packet.Length >= pmapi.startPacketSize);
                    break;
                case (pmapi.PacketType)0x03: // same as sample - just backward compatiblity
                    retVal = (packet.Length >= pmapi.stopPacketSize);
                    break;
                case pmapi.PacketType.oldStatus:
                    retVal = (packet.Length >= pmapi.LVstatusPacketSize);
                    break;
                case (pmapi.PacketType)0x20:
                    retVal = (packet.Length >= 6 && (packet[0] - 6) % 8 == 0);
                    break;
                default:
                    break;
            }
            return retVal;
        }
        /// <summary>
        /// True only when the last byte equals the wrapped sum of all bytes before it, e.g. {0x03,
        /// 0x10, 0x20, 0x33} passes because 3 + 16 + 32 = 51 = 0x33. A one-byte packet passes only
        /// if that byte is 0; null or empty fails.
        /// </summary>
        public static bool VerifyChecksum(byte[] packet)
        {
            bool retVal = false;
            if (packet != null && packet.Length > 0)
            {
                byte cs1 = CalcChecksum(packet, (packet.Length - 1));
                byte cs2 = packet[packet.Length - 1];
                retVal = (cs1 == cs2);
            }
            return retVal;

        }
        /// <summary>
        /// Classifies by the type byte and the low two bits of byte 2: type 16 or 17 is Status, and
        /// a type whose high nibble is 0x20 or 0x30 maps low bits 0, 1, 2 to Current, CalibZero and
        /// CalibRef. Low bits 3, any other type, fewer than three bytes or any exception give
        /// Unrecognized.
        /// </summary>
        public static PacketType GetPacketType(byte[] packet)
        {
            try
            {
                if ((packet != null) && (packet.Length >= 3))
                {
                    if ((17 == packet[1]) || (16 == packet[1])) return PacketType.Status;
                    if ((0x30 == (packet[1] & 0xf0)) || (0x20 == (packet[1] & 0xf0)))
                    {
                        if (1 == (packet[2] & 0x3)) return PacketType.CalibZero;
                        if (2 == (packet[2] & 0x3)) return PacketType.CalibRef;
                        if (0 == (packet[2] & 0x3)) return PacketType.Current;
                    }
                }
                else return PacketType.Unrecognized;
            }
            catch { }

            return PacketType.Unrecognized;
        }

        /// <summary>
        /// Reads byte 20 with no length check, so the packet must have at least 21 bytes.
        /// </summary>
        public static byte PickupMainVoltage(byte[] packet)
        {
            return packet[20];
        }

        /// <summary>
        /// Chooses offsets by the host's byte order, not the packet's: a little-endian host takes
        /// the low byte from the first position, a big-endian host from the second.
        /// </summary>
        public static void GetEndianOffsets(ref int loByte, ref int hiByte)
        {
            if (BitConverter.IsLittleEndian)
            {
                loByte = 0;
                hiByte = 1;
            }
            else
            {
                loByte = 1;
                hiByte = 0;
            }
        }

        /// <summary>
        /// Decodes two 8-byte blocks from byte 4 through byte 19; each holds main, USB and aux as
        /// signed 16-bit values and then voltage as unsigned 16-bit. Block 0 gets its Coarse flags
        /// false, block 1 true. On a little-endian host bytes 0x34 0x12 give 0x1234 = 4660, and
        /// 0xFF 0xFF give -1 in a signed field but 65535 as voltage.
        /// </summary>
        public static Measurement[] PickupMeasurement(byte[] packet)
        {
            Measurement[] meas = new Measurement[2];
            
            // byte order is different on the different hardware
            int loByte = 0;
            int hiByte = 1;
            GetEndianOffsets(ref loByte, ref hiByte);

            int offset = 4;
            int i;
            for (i = 0; i < 2; i++)
            {
                meas[i].MainCoarse = (i == 1);
                // The shifted sum is an int up to 65535; the cast to short wraps values from
                // 0x8000 upward to negatives.
                meas[i].MainValue = ((short)((packet[offset + hiByte] << 8) + packet[offset + loByte]));
                offset += 2;
                meas[i].UsbCoarse = (i == 1);
                meas[i].UsbValue = ((short)((packet[offset + hiByte] << 8) + packet[offset + loByte]));
                offset += 2;
                meas[i].AuxCoarse = (i == 1);
                meas[i].AuxValue = ((short)((packet[offset + hiByte] << 8) + packet[offset + loByte]));
                offset += 2;
                meas[i].Voltage = (((ushort)((packet[offset + hiByte] << 8) + packet[offset + loByte])));
                offset += 2;
            }

            return meas;
        }

        /// <summary>
        /// Returns the unsigned 16-bit value in bytes 26 and 27 as decimal text: on a little-endian
        /// host bytes 0x39 0x30 give 0x3039, printed "12345".
        /// </summary>
        public static string PickupSerialNumber(byte[] packet)
        {
            int offset = 26;
            // byte order is different on the different hardware
            int loByte = 0;
            int hiByte = 1;
            GetEndianOffsets(ref loByte, ref hiByte);
            
            return (Convert.ToUInt16(((packet[offset + hiByte] << 8) | (packet[offset + loByte]))).ToString());
        }
        public static byte PickupPMStatus(byte[] packet)
        {
            return packet[22];
        }

        /// <summary>
        /// Byte 28 counts thousands, so 5 gives 5000 and the largest possible result is 255000.
        /// </summary>
        public static int PickupSampleRate(byte[] packet)
        {
            return ((int)packet[28] * 1000);
        }

        /// <summary>
        /// Get the fine resistor offset value from a non volatile settings packet - slightly different offset.
        /// </summary>
        /// <param name="packet">A non volatile settings packet from the PowerMonitor(sub.)</param>
        public static sbyte PickupMainFineResistorOffset(byte[] packet)
        {
            // Each offset reader reinterprets one byte as signed, so 0xFF gives -1 and 0x80 gives
            // -128; the fine offsets sit at bytes 25, 38 and 39, the coarse ones at 47, 48 and 49.
            return (sbyte)packet[25];
        }
        public static sbyte PickupMainCoarseResistorOffset(byte[] packet)
        {
            return (sbyte)packet[47];
        }

        public static sbyte PickupUsbFineResistorOffset(byte[] packet)
        {
            return (sbyte)packet[38];
        }
        public static sbyte PickupUsbCoarseResistorOffset(byte[] packet)
        {
            return (sbyte)packet[48];
        }
        public static sbyte PickupAuxFineResistorOffset(byte[] packet)
        {
            return (sbyte)packet[39];
        }
        public static sbyte PickupAuxCoarseResistorOffset(byte[] packet)
        {
            return (sbyte)packet[49];
        }

        /// <summary>
        /// BitConverter reads in host byte order, the same result GetEndianOffsets gives the other
        /// 16-bit readers; USB voltage uses bytes 40-41 and aux voltage 42-43.
        /// </summary>
        public static ushort PickupUsbVoltage(byte[] packet)
        {
            return (BitConverter.ToUInt16(packet, 40));
        }
        public static ushort PickupAuxVoltage(byte[] packet)
        {
            return (BitConverter.ToUInt16(packet, 42));
        }

        public static byte PickupProtocolVersion(byte[] packet)
        {
            return packet[3];
        }
        /// <summary>
        /// GetInfoField reads the same byte 2, so both return the same value for a given packet.
        /// </summary>
        public static byte PickupFirmwareVersion(byte[] packet)
        {
            return packet[2];
        }
        public static byte PickupHardwareRevision(byte[] packet)
        {
            // A zero in byte 44 is reported as 4, so callers never receive 0; any other value is
            // returned unchanged.
            if (packet[44] == 0) return (4);  // first format to have hadware & software version
            return packet[44];
        }
        public static byte PickupHardwareModel(byte[] packet)
        {
            // 0x11 is 17, one of the two type bytes GetPacketType reports as Status; only such
            // packets are read at byte 59, which needs at least 60 bytes.
            if (packet[1] == 0x11) // C# Power Monitor
            {
                return (packet[59]);
            }
            else
            {
                return 3; // LV power monitor
            }
        }

        public static byte GetInfoField(byte[] buf)
        {
            return (buf[2]);
        }

        /// <summary>
        /// Always returns NotificationStatus.Null. The mask ~0xf0 keeps the low four bits of each
        /// value, so a type byte 0x35 and sn 0x05 compare equal.
        /// </summary>
        public static NotificationStatus CheckSamplePacket(byte[] packet, byte sn)
        {
            if ((packet[1] & ~0xf0) != (sn & ~0xf0))
            {

            }

            if (((packet.Length - 6) % 8) != 0)
            {

            }

            return (NotificationStatus.Null);
        }
    }
    /// <summary>
    /// Holds min, average and max of current, voltage and power for the main, USB and aux channels,
    /// four marker flags, a sample count and a missing flag; + builds a new object and leaves both
    /// operands unchanged.
    /// </summary>
    public class CalibratedObs
    {

        /// <summary>
        /// Sets all 27 float fields to floatVal, both or-markers to orFlagVal, both and-markers to
        /// andFlagVal, and the count; countVal is 16-bit, so at most 65535 here although the field
        /// is 64-bit.
        /// </summary>
        public void SetAll(float floatVal, bool orFlagVal, bool andFlagVal, ushort countVal, bool isMissing)
        {
            minMainCurrent = floatVal;
            avgMainCurrent = floatVal;
            maxMainCurrent = floatVal;

            minUsbCurrent = floatVal;
            avgUsbCurrent = floatVal;
            maxUsbCurrent = floatVal;

            minAuxCurrent = floatVal;
            avgAuxCurrent = floatVal;
            maxAuxCurrent = floatVal;

            minMainVoltage = floatVal;
            avgMainVoltage = floatVal;
            maxMainVoltage = floatVal;

            minUsbVoltage = floatVal;
            avgUsbVoltage = floatVal;
            maxUsbVoltage = floatVal;

            minAuxVoltage = floatVal;
            avgAuxVoltage = floatVal;
            maxAuxVoltage = floatVal;

            minMainPower = floatVal;
            avgMainPower = floatVal;
            maxMainPower = floatVal;

            minUsbPower = floatVal;
            avgUsbPower = floatVal;
            maxUsbPower = floatVal;

            minAuxPower = floatVal;
            avgAuxPower = floatVal;
            maxAuxPower = floatVal;

            orMarker0 = orFlagVal;
            andMarker0 = andFlagVal;
            orMarker1 = orFlagVal;
            andMarker1 = andFlagVal;

            sampleCount = countVal;

            this.isMissing = isMissing;
        }

        /// <summary>
        /// Missing(0) acts as the identity for +: added to a present value it returns a copy with
        /// the same count, and added to a missing one it returns a missing result with that one's
        /// count.
        /// </summary>
        public static CalibratedObs Missing(UInt16 count) { CalibratedObs newObs = new CalibratedObs(); newObs.SetMissing(count); return (newObs);}
        /// <summary>
        /// A zero value counts as present, so merging it with present data takes 0 into every min
        /// and max, e.g. a min of 2 becomes 0, while averages are unchanged because its count is 0.
        /// </summary>
        public void SetZero() { SetAll(0, false, true, 0, false); }
        public static CalibratedObs Zero() { CalibratedObs newObs = new CalibratedObs(); newObs.SetZero(); return (newObs);}
        /// <summary>
        /// Infinity fills every float; or-markers false and and-markers true are the neutral values
        /// for the || and &amp;&amp; that + applies.
        /// </summary>
        public void SetMissing(ushort count) { SetAll(Single.PositiveInfinity, false, true, count, true); }

        public float minMainCurrent = 0;
        public float avgMainCurrent = 0;
        public float maxMainCurrent = 0;

        public float minUsbCurrent = 0;
        public float avgUsbCurrent = 0;
        public float maxUsbCurrent = 0;

        public float minAuxCurrent = 0;
        public float avgAuxCurrent = 0;
        public float maxAuxCurrent = 0;

        public float minMainVoltage = 0;
        public float avgMainVoltage = 0;
        public float maxMainVoltage = 0;

        public float minUsbVoltage = 0;
        public float avgUsbVoltage = 0;
        public float maxUsbVoltage = 0;

        public float minAuxVoltage = 0;
        public float avgAuxVoltage = 0;
        public float maxAuxVoltage = 0;

        public float minMainPower = 0;
        public float avgMainPower = 0;
        public float maxMainPower = 0;

        public float minUsbPower = 0;
        public float avgUsbPower = 0;
        public float maxUsbPower = 0;

        public float minAuxPower = 0;
        public float avgAuxPower = 0;
        public float maxAuxPower = 0;

        public bool orMarker0 = false;
        public bool andMarker0 = false;
        public bool orMarker1 = false;
        public bool andMarker1 = false;

        /// <summary>
        /// 64-bit, while SetAll, Missing and the field-wise constructor take only 16- or 32-bit
        /// counts; repeated + can grow it past those limits.
        /// </summary>
        public UInt64 sampleCount = 0;

        // unusual member for missing data
        public bool isMissing = false;

        public CalibratedObs() { }

        public CalibratedObs(float minMainCurrent, float avgMainCurrent, float maxMainCurrent,
                                    float minUsbCurrent, float avgUsbCurrent, float maxUsbCurrent,
                                    float minAuxCurrent, float avgAuxCurrent, float maxAuxCurrent,
                                    float minMainVoltage, float avgMainVoltage, float maxMainVoltage,
                                    float minUsbVoltage, float avgUsbVoltage, float maxUsbVoltage,
                                    float minAuxVoltage, float avgAuxVoltage, float maxAuxVoltage,
                                    float minMainPower, float avgMainPower, float maxMainPower,
                                    float minUsbPower, float avgUsbPower, float maxUsbPower,
                                    float minAuxPower, float avgAuxPower, float maxAuxPower,
                                    bool orMarker0, bool andMarker0, bool orMarker1, bool andMarker1,
                                    UInt32 sampleCount, bool isMissing)
        {
            this.minMainCurrent = minMainCurrent;
            this.avgMainCurrent = avgMainCurrent;
            this.maxMainCurrent = maxMainCurrent;

            this.minUsbCurrent = minUsbCurrent;
            this.avgUsbCurrent = avgUsbCurrent;
            this.maxUsbCurrent = maxUsbCurrent;

            this.minAuxCurrent = minAuxCurrent;
            this.avgAuxCurrent = avgAuxCurrent;
            this.maxAuxCurrent = maxAuxCurrent;

            this.minMainVoltage = minMainVoltage;
            this.avgMainVoltage = avgMainVoltage;
            this.maxMainVoltage = maxMainVoltage;

            this.minUsbVoltage = minUsbVoltage;
            this.avgUsbVoltage = avgUsbVoltage;
            this.maxUsbVoltage = maxUsbVoltage;

            this.minAuxVoltage = minAuxVoltage;
            this.avgAuxVoltage = avgAuxVoltage;
            this.maxAuxVoltage = maxAuxVoltage;

            this.minMainPower = minMainPower;
            this.avgMainPower = avgMainPower;
            this.maxMainPower = maxMainPower;

            this.minUsbPower = minUsbPower;
            this.avgUsbPower = avgUsbPower;
            this.maxUsbPower = maxUsbPower;

            this.minAuxPower = minAuxPower;
            this.avgAuxPower = avgAuxPower;
            this.maxAuxPower = maxAuxPower;

            this.orMarker0 = orMarker0;
            this.andMarker0 = andMarker0;
            this.orMarker1 = orMarker1;
            this.andMarker1 = andMarker1;

            this.sampleCount = sampleCount;

            this.isMissing = isMissing;
        }

        /// <summary>
        /// Field-by-field copy; obs must be non-null. + relies on it so a result never shares an
        /// object with an operand.
        /// </summary>
        public CalibratedObs(CalibratedObs obs)
        {
            this.minMainCurrent = obs.minMainCurrent;
            this.avgMainCurrent = obs.avgMainCurrent;
            this.maxMainCurrent = obs.maxMainCurrent;

            this.minUsbCurrent = obs.minUsbCurrent;
            this.avgUsbCurrent = obs.avgUsbCurrent;
            this.maxUsbCurrent = obs.maxUsbCurrent;

            this.minAuxCurrent = obs.minAuxCurrent;
            this.avgAuxCurrent = obs.avgAuxCurrent;
            this.maxAuxCurrent = obs.maxAuxCurrent;

            this.minMainVoltage = obs.minMainVoltage;
            this.avgMainVoltage = obs.avgMainVoltage;
            this.maxMainVoltage = obs.maxMainVoltage;

            this.minUsbVoltage = obs.minUsbVoltage;
            this.avgUsbVoltage = obs.avgUsbVoltage;
            this.maxUsbVoltage = obs.maxUsbVoltage;

            this.minAuxVoltage = obs.minAuxVoltage;
            this.avgAuxVoltage = obs.avgAuxVoltage;
            this.maxAuxVoltage = obs.maxAuxVoltage;

            this.minMainPower = obs.minMainPower;
            this.avgMainPower = obs.avgMainPower;
            this.maxMainPower = obs.maxMainPower;

            this.minUsbPower = obs.minUsbPower;
            this.avgUsbPower = obs.avgUsbPower;
            this.maxUsbPower = obs.maxUsbPower;

            this.minAuxPower = obs.minAuxPower;
            this.avgAuxPower = obs.avgAuxPower;
            this.maxAuxPower = obs.maxAuxPower;

            this.orMarker0 = obs.orMarker0;
            this.orMarker1 = obs.orMarker1;

            this.andMarker0 = obs.andMarker0;
            this.andMarker1 = obs.andMarker1;

            this.sampleCount = obs.sampleCount;

            this.isMissing = obs.isMissing;
        }

        /// <summary>
        /// If both sides are missing, the result is missing with the counts summed. If exactly one
        /// is missing, the result copies the present one and adds the missing count without
        /// touching its min, max or averages. Otherwise mins and maxes combine, averages are
        /// weighted by count, or-markers are ORed, and-markers ANDed and counts added.
        /// </summary>
        public static CalibratedObs operator + (CalibratedObs obs1, CalibratedObs obs2)
        {
            // Starts as missing with count 0; only the both-missing branch keeps it, the others
            // replace it or overwrite every field.
            CalibratedObs result = Missing(0);

            // if both are missing, the result is Missing
            if ((obs1.isMissing) && (obs2.isMissing))
            {
                result.sampleCount = obs1.sampleCount + obs2.sampleCount;
            }
            // if one of them is missing, we take the other with final adjusted sampleCount
            else if ((obs1.isMissing) && (!obs2.isMissing))
            {   // obs1 missing, obs2 not
                // result is a copy of obs2, so obs2 itself keeps its count.
                result = new CalibratedObs(obs2);
                result.sampleCount += obs1.sampleCount;
            }
            else if ((!obs1.isMissing) && (obs2.isMissing))
            {   // obs2 missing, obs1 not
                result = new CalibratedObs(obs1);
                result.sampleCount += obs2.sampleCount;
            }
            // else both are not missing
            else
            {
                result.minMainCurrent = Math.Min(obs1.minMainCurrent, obs2.minMainCurrent);
                // Holds a weighted sum until the division below: averages 2.0 over 3 samples and
                // 4.0 over 1 give 6 + 4 = 10, then 10 / 4 = 2.5.
                result.avgMainCurrent = ((obs1.avgMainCurrent * ((float)obs1.sampleCount)) + (obs2.avgMainCurrent * ((float)obs2.sampleCount)));
                result.maxMainCurrent = Math.Max(obs1.maxMainCurrent, obs2.maxMainCurrent);

                result.minUsbCurrent = Math.Min(obs1.minUsbCurrent, obs2.minUsbCurrent);
                result.avgUsbCurrent = ((obs1.avgUsbCurrent * obs1.sampleCount) + (obs2.avgUsbCurrent * obs2.sampleCount));
                result.maxUsbCurrent = Math.Max(obs1.maxUsbCurrent, obs2.maxUsbCurrent);

                result.minAuxCurrent = Math.Min(obs1.minAuxCurrent, obs2.minAuxCurrent);
                result.avgAuxCurrent = ((obs1.avgAuxCurrent * ((float)obs1.sampleCount)) + (obs2.avgAuxCurrent * ((float)obs2.sampleCount)));
                result.maxAuxCurrent = Math.Max(obs1.maxAuxCurrent, obs2.maxAuxCurrent);

                result.minMainVoltage = Math.Min(obs1.minMainVoltage, obs2.minMainVoltage);
                result.avgMainVoltage = ((obs1.avgMainVoltage * ((float)obs1.sampleCount)) + (obs2.avgMainVoltage * ((float)obs2.sampleCount)));
                result.maxMainVoltage = Math.Max(obs1.maxMainVoltage, obs2.maxMainVoltage);

                result.minUsbVoltage = Math.Min(obs1.minUsbVoltage, obs2.minUsbVoltage);
                result.avgUsbVoltage = ((obs1.avgUsbVoltage * ((float)obs1.sampleCount)) + (obs2.avgUsbVoltage * ((float)obs2.sampleCount)));
                result.maxUsbVoltage = Math.Max(obs1.maxUsbVoltage, obs2.maxUsbVoltage);

                result.minAuxVoltage = Math.Min(obs1.minAuxVoltage, obs2.minAuxVoltage);
                result.avgAuxVoltage = ((obs1.avgAuxVoltage * ((float)obs1.sampleCount)) + (obs2.avgAuxVoltage * ((float)obs2.sampleCount)));
                result.maxAuxVoltage = Math.Max(obs1.maxAuxVoltage, obs2.maxAuxVoltage);

                result.minMainPower = Math.Min(obs1.minMainPower, obs2.minMainPower);
                result.avgMainPower = ((obs1.avgMainPower * ((float)obs1.sampleCount)) + (obs2.avgMainPower * ((float)obs2.sampleCount)));
                result.maxMainPower = Math.Max(obs1.maxMainPower, obs2.maxMainPower);

                result.minUsbPower = Math.Min(obs1.minUsbPower, obs2.minUsbPower);
                result.avgUsbPower = ((obs1.avgUsbPower * ((float)obs1.sampleCount)) + (obs2.avgUsbPower * ((float)obs2.sampleCount)));
                result.maxUsbPower = Math.Max(obs1.maxUsbPower, obs2.maxUsbPower);

                result.minAuxPower = Math.Min(obs1.minAuxPower, obs2.minAuxPower);
                result.avgAuxPower = ((obs1.avgAuxPower * ((float)obs1.sampleCount)) + (obs2.avgAuxPower * ((float)obs2.sampleCount)));
                result.maxAuxPower = Math.Max(obs1.maxAuxPower, obs2.maxAuxPower);

                result.orMarker0 = obs1.orMarker0 || obs2.orMarker0;
                result.orMarker1 = obs1.orMarker1 || obs2.orMarker1;
                result.andMarker0 = obs1.andMarker0 && obs2.andMarker0;
                result.andMarker1 = obs1.andMarker1 && obs2.andMarker1;

                result.sampleCount = obs1.sampleCount + obs2.sampleCount;

                // With a total of 1, one side has count 0 and the sum already equals the other
                // side's average, so no division is needed; with a total of 0 every product is 0
                // and finite averages end at 0.
                if (result.sampleCount > 1)
                {
                    result.avgMainCurrent /= ((float)result.sampleCount);
                    result.avgMainVoltage /= ((float)result.sampleCount);
                    result.avgMainPower /= ((float)result.sampleCount);

                    result.avgUsbCurrent /= ((float)result.sampleCount);
                    result.avgUsbVoltage /= ((float)result.sampleCount);
                    result.avgUsbPower /= ((float)result.sampleCount);

                    result.avgAuxCurrent /= ((float)result.sampleCount);
                    result.avgAuxVoltage /= ((float)result.sampleCount);
                    result.avgAuxPower /= ((float)result.sampleCount);
                }

                // Clears the flag inherited from the Missing(0) starting value; left set, the next
                // + would treat this merged result as missing.
                result.isMissing = false;

            }

            return result;
        }

    }
}
