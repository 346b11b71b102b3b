#define _SKIP_CD5_READ_
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PowerTool
{
    public class DataFileOperator
    {
        public const ulong HEADSIZE = 144;
        public const ulong MaxPointCountOfBuffer = 10000;
        bool _firstread = false;
        bool _firstwrite = false;
        int _debugcount = 0;
        public string FileName { get { return _fileName; } }
        public static string cd4_from_pt4(string pt4)
        {
            string cd4 = pt4.Replace(".PT4", ".cd4");
            cd4 = cd4.Replace(".Pt4", ".cd4");
            cd4 = cd4.Replace(".pT4", ".cd4");
            cd4 = cd4.Replace(".pt4", ".cd4");
            return cd4;
        }
        public static string cd5_from_pt5(string pt5)
        {
            string cd5 = pt5.Replace(".PT5", ".cd5");
            cd5 = cd5.Replace(".Pt5", ".cd5");
            cd5 = cd5.Replace(".pT5", ".cd5");
            cd5 = cd5.Replace(".pt5", ".cd5");
            return cd5;
        }
        public static string pt5_from_pt4(string pt4)
        {
            string pt5 = pt4.Replace(".PT4", ".pt5");
            pt5 = pt5.Replace(".Pt4", ".pt5");
            pt5 = pt5.Replace(".pT4", ".pt5");
            pt5 = pt5.Replace(".pt4", ".pt5");
            return pt5;
        }
        public bool pt4sampleSize
        {
            get { return _pt4SampleSize; }
            set { _pt4SampleSize = value; }
        }
        
        FileStream pt5Write = null;
        FileStream pt5Read = null;
        public BinaryWriter pt5Writer = null;
        public BinaryReader ptReader = null;
        SampleEngine pt5Engine = null;

        FileStream cd5Write = null;
        FileStream cd5Read = null;
        BinaryWriter cd5Writer = null;
        BinaryReader cd5Reader = null;
        CalibratedObs cd4obs = CalibratedObs.Missing(0);

        bool _pt4SampleSize = false;
        public Channel _voltageSelector = Channel.Main;
        bool bIsNTFS = true;

        public FileStream pt3Read = null;
        public BinaryReader pt3Reader = null;
        
        Device _device = Device.Instance();
        GlobalSetting _setting = GlobalSetting.GetSettings();
        
        private string _fileName = null;
        public DataFileOperator( string fileName, FileMode mode, bool ignoreRaw, bool recoverMode )
        {
            try
            {
                CloseFile();
                _fileName = fileName;
                pt5Write = File.Open(fileName, mode, FileAccess.ReadWrite, FileShare.ReadWrite);
                pt5Read = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                pt5Writer = new BinaryWriter(pt5Write);
                ptReader = new BinaryReader(pt5Read);
                // open compression related file handle
                if (mode == FileMode.Create)
                {
                    // always create new file, delete old one first
                    string cd5Name = cd5_from_pt5(fileName);
                    if (File.Exists(cd5Name)) File.Delete(cd5Name);
                }
                else if (mode == FileMode.Open)
                {
                    string pt5Name = pt5_from_pt4( fileName );
                    string cd5Name = cd5_from_pt5( pt5Name );
                    if( !File.Exists( cd5Name ) ) {
                    }
                    else 
					{
                        cd5Write = File.Open( cd5Name, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite );
                        cd5Read = File.Open( cd5Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
                        cd5Writer = new BinaryWriter( cd5Write );
                        cd5Reader = new BinaryReader( cd5Read );

                        cd5Reader.BaseStream.Position = 0;
                        cd5Writer.BaseStream.Position = 0;
                    }
                }
                if (pt5Engine != null)  pt5Engine = null;
                pt5Engine = new SampleEngine(_device.statusBuffer, 1, false, true, false, true );
				pt5Engine.Reset();
                bIsNTFS = true;
                cd4obs.sampleCount = 0;
            }
            catch (System.Exception exc)
            {
                System.Console.Beep();
                System.Console.WriteLine(exc.Message);
                throw;
            }
        }

        public static long EstimatedFileSize(long samples)
        {
            return Pt5SampleOffset() + samples * Pt5SampleSize();
        }

        public static bool SufficientDiskSpace(string fileName, long samples)
        {
            bool ret = false;
            try
            {
                if (fileName == null) return true;
                fileName = Path.GetFullPath(fileName);

                // no drive letter
                if (fileName.Length < 2) return true;

                // this is a share,  we can't determine the free space so return true;
                string root = fileName.Substring(0, 2);
                if (root == @"\\")
                    return true;
                if (!Char.IsLetter(fileName[0])) // if it isn't a drive letter
                    return true;

                if (fileName[1] != ':') // if this isn't a full path
                    return true;

                root = Directory.GetDirectoryRoot(fileName);
                DriveInfo di = new DriveInfo(root);
                ret = di.AvailableFreeSpace > EstimatedFileSize(samples);
            }
            catch
            {
                ret = true;
            }
            return ret;
        }

        private float[] missingDataArray = { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                             float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                             float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                             float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                             float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                             float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                             float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                             float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                             float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                             float.PositiveInfinity, float.PositiveInfinity };

        public void ClosePt4()
        {
            if (pt5Write != null)
            {
                pt5Write.Close();
                pt5Write.Dispose();
                pt5Write = null;
            }
            if (pt5Read != null)
            {
                pt5Read.Close();
                pt5Read.Dispose();
                pt5Read = null;
            }
            
            if (pt5Writer != null)
            {
                pt5Writer.Close();
                pt5Writer.Dispose();
                pt5Writer = null;
            }
            if (ptReader != null)
            {
                ptReader.Close();
                ptReader.Dispose();
                ptReader = null;
            }
            
        }
        public void ClosePt3()
        {
            if (pt3Read != null)
            {
                pt3Read.Close();
                pt3Read = null;
            }
            if (pt3Reader != null)
            {
                pt3Reader.Close();
                pt3Reader = null;
            }
        }
        public void CloseCd4()
        {
            if (cd5Write != null)
            {
                cd5Write.Close();
                cd5Write = null;
            }
            if (cd5Read != null)
            {
                cd5Read.Close();
                cd5Read = null;
            }
            if (cd5Writer != null)
            {
                cd5Writer.Close();
                cd5Writer = null;
            }
            if (cd5Reader != null)
            {
                cd5Reader.Close();
                cd5Reader = null;
            }
        }

        public void CloseFile()
        {
            ClosePt4();
            ClosePt3();
            CloseCd4();
        }

        //read/clear config section of pt5 file
        public void ReadConfigSectionPt5(ref PowerToolBinData data)
        {
            try
            {
                long curPos = ptReader.BaseStream.Position;
                ptReader.BaseStream.Position = 0;

                if (ptReader.PeekChar() == -1)
                {
                    return;
                }

                data.headSize = ptReader.ReadInt32();
                data.name = ptReader.ReadString();
                data.batterySize = ptReader.ReadUInt32();
                data.captureDate = ptReader.ReadInt64();
                data.serialNumber = ptReader.ReadString();
                data.calibrationStatus = (CalibrationStatus)ptReader.ReadInt32();
                data.voutSetting = (VoutSetting)ptReader.ReadInt32();
                data.voutValue = ptReader.ReadSingle();

                data.hardwareRate = ptReader.ReadInt32();
                ptReader.ReadSingle(); //softwareRate, we don't use it in new format <sep/2016> 
                data.softwareRate = data.hardwareRate;

                data.powerField = (SelectField)(Byte)ptReader.ReadInt32();
                data.currentField = (SelectField)(Byte)ptReader.ReadInt32();
                data.voutField = (SelectField)(Byte)ptReader.ReadInt32();
                data.captureSetting = ptReader.ReadString();
                data.swVersion = ptReader.ReadString().Trim();

                data.runMode = (RunMode)ptReader.ReadInt32();
                data.exitCode = ptReader.ReadInt32();
                data.totalCount = ptReader.ReadUInt64();

                PowerToolVersion ver = new PowerToolVersion(data.swVersion);

                _setting.convertVoltage = (ver <= PowerToolVersion.V_4_0_3_d); //maintain backward compatability

                ptReader.BaseStream.Position = Pt5StatusOffset();

                byte statusSz = ptReader.ReadByte();
                byte[] packet = new byte[statusSz + 1];
                packet[0] = statusSz;
                ptReader.ReadBytes(statusSz).CopyTo(packet, 1);

                ptReader.BaseStream.Position = 158;
                _setting.captureDataMask = ptReader.ReadUInt16();
                _setting.selectionData.sampleCount = ptReader.ReadUInt64();
                _setting.selectionData.missingCount = ptReader.ReadUInt64();
                _setting.selectionData.sumMainVoltage = ptReader.ReadSingle();
                _setting.selectionData.sumMainCurrent = ptReader.ReadSingle();
                _setting.selectionData.sumMainPower = ptReader.ReadSingle();
                _setting.selectionData.sumUsbVoltage = ptReader.ReadSingle();
                _setting.selectionData.sumUsbCurrent = ptReader.ReadSingle();
                _setting.selectionData.sumUsbPower = ptReader.ReadSingle();
                _setting.selectionData.sumAuxVoltage = ptReader.ReadSingle();
                _setting.selectionData.sumAuxCurrent = ptReader.ReadSingle();
                _setting.selectionData.sumAuxPower = ptReader.ReadSingle();

                ptReader.BaseStream.Position = curPos;

                // hotfix stale file format [OCT-21-2016]
                if (data.totalCount == 0)
                    data.totalCount =  _setting.selectionData.sampleCount != 0
                        ? _setting.selectionData.sampleCount // Try to fix the new format.[OCT-21-2016]
                        : (((ulong)ptReader.BaseStream.Length - Pt5SampleOffset()) / Pt5SampleSize());
            }
            catch(EndOfStreamException e) 
            { 
                Console.Beep();
                Console.WriteLine(e.GetType().Name);
            }
            catch(Exception){
            }
            finally {
            }
        }

        public void ReadConfigSectionPt4(ref PowerToolBinData data)
        {
            try
            {
                long curPos = ptReader.BaseStream.Position;
                ptReader.BaseStream.Position = 0;

                if (ptReader.PeekChar() == -1)
                {
                    return;
                }

                data.headSize = ptReader.ReadInt32();
                data.name = ptReader.ReadString();
                data.batterySize = ptReader.ReadUInt32();
                data.captureDate = ptReader.ReadInt64();
                data.serialNumber = ptReader.ReadString();
                data.calibrationStatus = (CalibrationStatus)ptReader.ReadInt32();
                data.voutSetting = (VoutSetting)ptReader.ReadInt32();
                data.voutValue = ptReader.ReadSingle();

                data.hardwareRate = ptReader.ReadInt32();
                ptReader.ReadSingle(); //softwareRate, we don't use it in new format <sep/2016> 
                data.softwareRate = data.hardwareRate;

                data.powerField = (SelectField)(Byte)ptReader.ReadInt32();
                data.currentField = (SelectField)(Byte)ptReader.ReadInt32();
                data.voutField = (SelectField)(Byte)ptReader.ReadInt32();
                data.captureSetting = ptReader.ReadString();
                data.swVersion = ptReader.ReadString().Trim();

                data.runMode = (RunMode)ptReader.ReadInt32();
                data.exitCode = ptReader.ReadInt32();
                data.totalCount = ptReader.ReadUInt64();


                PowerToolVersion ver = new PowerToolVersion(data.swVersion);

                _setting.convertVoltage = (ver <= PowerToolVersion.V_4_0_3_d); //maintain backward compatability


                ptReader.BaseStream.Position = Pt5StatusOffset();

                byte statusSz = ptReader.ReadByte();
                byte[] packet = new byte[statusSz + 1];
                packet[0] = statusSz;
                ptReader.ReadBytes(statusSz).CopyTo(packet, 1);
                _device._statusPacket = pmapi.MakeStatusPacket(packet);

                ptReader.BaseStream.Position = 158;
                _setting.captureDataMask = ptReader.ReadUInt16();
                _setting.selectionData.sampleCount = ptReader.ReadUInt64();
                _setting.selectionData.missingCount = ptReader.ReadUInt64();
                _setting.selectionData.sumMainVoltage = ptReader.ReadSingle();
                _setting.selectionData.sumMainCurrent = ptReader.ReadSingle();
                _setting.selectionData.sumMainPower = ptReader.ReadSingle();
                _setting.selectionData.sumUsbVoltage = ptReader.ReadSingle();
                _setting.selectionData.sumUsbCurrent = ptReader.ReadSingle();
                _setting.selectionData.sumUsbPower = ptReader.ReadSingle();
                _setting.selectionData.sumAuxVoltage = ptReader.ReadSingle();
                _setting.selectionData.sumAuxCurrent = ptReader.ReadSingle();
                _setting.selectionData.sumAuxPower = ptReader.ReadSingle();
                
                ptReader.BaseStream.Position = curPos;

                // hotfix stale file format [OCT-21-2016]
                if (data.totalCount == 0)
                    data.totalCount = _setting.selectionData.sampleCount != 0
                        ? _setting.selectionData.sampleCount // Try to fix the new format.[OCT-21-2016]
                        : (((ulong)ptReader.BaseStream.Length - Pt5SampleOffset()) / Pt5SampleSize());
            }
            catch(EndOfStreamException e) 
            { 
                Console.Beep();
                Console.WriteLine(e.GetType().Name);
            }
            
            finally {
            }
        }
        public ArrayList GetPt5Points(long sampleNumber, long count)
        {
            ArrayList pointArray = null;
            try
            {
                long curPos = ptReader.BaseStream.Position;
                ushort sampleSize = Pt5SampleSize();
                if (sampleSize == 0) return null;
                pointArray = new ArrayList();
                ptReader.BaseStream.Position = Pt5SampleOffset() + sampleNumber * sampleSize;
                const float prec = 125.0f / 1.0e6f;
                float mainVoltageSetting = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                float usbVoltage = _device._statusPacket.usbVoltage * 125.0f / 1.0e6f;
                if (_device._statusPacket.hardwareRevision < 2) usbVoltage /= 2;
                float auxVoltage = _device._statusPacket.auxVoltage * 125.0f / 1.0e6f;
                if (_device._statusPacket.hardwareRevision < 3) auxVoltage /= 2;

                int rawInt = 0;
                ushort rawUShort = 0;
                bool sampleMissing = false;
                float mainCurrent = 0;
                float usbCurrent = 0;
                float auxCurrent = 0;
                float rawVoltage = 0;

                bool marker0 = false;
                bool marker1 = false;
                while( pointArray.Count < count && (ptReader.BaseStream.Position + sampleSize) < ptReader.BaseStream.Length ) {
                    sampleMissing = false;
                    if( ( _setting.captureDataMask & _setting.chanMain ) != 0 ) {
                        rawInt = ptReader.ReadInt32();
                        sampleMissing = sampleMissing || rawInt == SampleEngine.missingRawCurrent;
                        if( !sampleMissing )  {
                            marker0 = ( rawInt & 1 ) != 0;
                            mainCurrent = rawInt / 1000.0f;
                        }
                    }
                    if( ( _setting.captureDataMask & _setting.chanUSB ) != 0 ) {
                        rawInt = ptReader.ReadInt32();
                        sampleMissing = sampleMissing || rawInt == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawInt & 1 ) != 0;
                            usbCurrent = rawInt / 1000.0f;
                        }
                    }
                    if( ( _setting.captureDataMask & _setting.chanAux ) != 0 ) {
                        rawInt = ptReader.ReadInt32();
                        sampleMissing = sampleMissing || rawInt == SampleEngine.missingRawCurrent;
                        if( !sampleMissing )  {
                            marker0 = ( rawInt & 1 ) != 0;
                            auxCurrent = rawInt / 1000.0f;
                        }
                    }						

                    // reset each samples, since firmware <=250829 auxVoltage and mainVoltage might be changed during measuring.
                    float mn = mainVoltageSetting;
                    float us = usbVoltage;
                    float ax = auxVoltage;

                    rawUShort = ptReader.ReadUInt16();
                    sampleMissing = sampleMissing || rawUShort == SampleEngine.missingRawVoltage;
                    if( !sampleMissing ) {
                        marker0 = ( rawUShort & 1 ) != 0;
                        marker1 = ( rawUShort & 2 ) != 0;
                        rawVoltage = (rawUShort & ~3) * prec * 4;
                            Channel voltsel = ( _device._statusPacket.leds & 0x8 ) != 0 ? Channel.Aux : Channel.Main;
                            if( voltsel == Channel.Main ) {
                                mn = rawVoltage;
                                if( _device._statusPacket.hardwareRevision < 2 ) mn /= 2;
                                if( _setting.convertVoltage && _setting.voutEnable && _setting.vout > 4.0f && rawUShort <= 32767 ) {
                                    const float stepFactor = ( 4.095875f );

                                    ulong msp = ( _setting.selectionData.sampleCount - _setting.selectionData.missingCount );
                                    float mean = ( float )( _setting.selectionData.sumMainVoltage / Math.Max( ( ulong )1, msp ) );
                                    if( Math.Abs( mean - mn ) > Math.Abs( mean - ( mn + ( stepFactor ) ) ) )
                                        mn += stepFactor;
                                }
                            } else {
                                ax = rawVoltage;
                                if( _device._statusPacket.hardwareRevision < 3 ) ax /= 2;
                            }
                    }

                    if( !sampleMissing )
                        pointArray.Add( new CalibratedObs( mainCurrent, mainCurrent, mainCurrent,	usbCurrent, usbCurrent,	usbCurrent,	auxCurrent, auxCurrent,	auxCurrent,
                                                           mn, mn, mn, 
														   us, us, us,
                                                           ax, ax, ax,
                                                           mainCurrent * mn, mainCurrent * mn, mainCurrent * mn, 
														   usbCurrent * us,  usbCurrent * us,  usbCurrent * us,
                                                           auxCurrent * ax, auxCurrent * ax, auxCurrent * ax, marker0, marker0, marker1, marker1,1, false ) );
                    else
                        pointArray.Add( CalibratedObs.Missing( 1 ) );
                }
                ptReader.BaseStream.Position = curPos;
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return pointArray;
        }
        public ArrayList GetPt4Points(long sampleNumber, long count)
        {
            ArrayList pointArray = null;
            try
            {
                long curPos = ptReader.BaseStream.Position;
                ushort sampleSize = Pt4SampleSize();
                if (sampleSize == 0) return null;
                pointArray = new ArrayList();
                ptReader.BaseStream.Position = Pt5SampleOffset() + sampleNumber * sampleSize;
                float mainVoltageSetting = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                float usbVoltage = _device._statusPacket.usbVoltage * 125.0f / 1.0e6f;
                if (_device._statusPacket.hardwareRevision < 2) usbVoltage /= 2;
                float auxVoltage = _device._statusPacket.auxVoltage * 125.0f / 1.0e6f;
                if (_device._statusPacket.hardwareRevision < 3) auxVoltage /= 2;

                short rawShort = 0;
                ushort rawUShort = 0;
                bool sampleMissing = false;
                float mainCurrent = 0;
                float usbCurrent = 0;
                float auxCurrent = 0;
                float rawVoltage = 0;
                bool marker0 = false;
                bool marker1 = false;

                while (pointArray.Count < count && (ptReader.BaseStream.Position + sampleSize) < ptReader.BaseStream.Length)
                {
                    sampleMissing = false;
                    if ((_setting.captureDataMask & _setting.chanMain) != 0)
                    {
                        rawShort = ptReader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing) {
                            marker0 = ( rawShort & 1 ) != 0;
                            mainCurrent = ( rawShort & ~1 ) / 1000.0f;
                            if ( marker0 ) mainCurrent *= 250.0f;
                        }
                    }
                    if ((_setting.captureDataMask & _setting.chanUSB) != 0)
                    {
                        rawShort = ptReader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing) {
                            marker0 = ( rawShort & 1 ) != 0;
                            usbCurrent = (rawShort & ~1) / 1000.0f;
                            if (marker0) usbCurrent *= 250.0f;
                        }
                    }
                    if ((_setting.captureDataMask & _setting.chanAux) != 0)
                    {
                        rawShort = ptReader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing) {
                            marker0 = ( rawShort & 1 ) != 0;
                            auxCurrent = (rawShort & ~1) / 1000.0f;
                            if (marker0) auxCurrent *= 250.0f;
                        }
                    }						

                    // reset each samples, since firmware <=250829 auxVoltage and mainVoltage might be changed during measuring.
                    float mn = mainVoltageSetting;
                    float us = usbVoltage;
                    float ax = auxVoltage;

                    rawUShort = ptReader.ReadUInt16();
                    sampleMissing = sampleMissing || rawUShort == SampleEngine.missingRawVoltage;
                    if (!sampleMissing) {
                        marker0 = ( rawUShort & 1 ) != 0;
                        marker1 = ( rawUShort & 2) != 0;
                        rawVoltage = (rawUShort & ~3) * 125.0f / 1.0e6f;
                            Channel voltsel = ( _device._statusPacket.leds & 0x8 ) != 0 ? Channel.Aux : Channel.Main;
                            if( voltsel == Channel.Main ) {
                                mn = rawVoltage;
                                if( _device._statusPacket.hardwareRevision < 2 ) mn /= 2;
                                if( _setting.convertVoltage && _setting.voutEnable && _setting.vout > 4.0f && rawUShort <= 32767 ) {
                                    const float stepFactor = ( 4.095875f );

                                    ulong msp = ( _setting.selectionData.sampleCount - _setting.selectionData.missingCount );
                                    float mean = ( float )( _setting.selectionData.sumMainVoltage / Math.Max( ( ulong )1, msp ));
                                    if( Math.Abs( mean - mn ) > Math.Abs( mean - ( mn + ( stepFactor ) ) ) )
                                        mn += stepFactor;
                                }
                            } else {
                                ax = rawVoltage;
                                if( _device._statusPacket.hardwareRevision < 3 ) ax /= 2;
                            }
                    }

                    if (!sampleMissing)
                        pointArray.Add(new CalibratedObs(mainCurrent, mainCurrent, mainCurrent, usbCurrent, usbCurrent, usbCurrent, auxCurrent, auxCurrent, auxCurrent,
                            mn, mn, mn, us, us, us, ax, ax, ax,
                            mainCurrent * mn, mainCurrent * mn, mainCurrent * mn, usbCurrent * us, usbCurrent * us, usbCurrent * us,
                            auxCurrent * ax, auxCurrent * ax, auxCurrent * ax, marker0, marker0, marker1, marker1,
                            1, false));
                    else
                        pointArray.Add(CalibratedObs.Missing(1));
                }
                ptReader.BaseStream.Position = curPos;
            }
            catch
            {
            }
            return pointArray;
        }
        public ArrayList GetPt5Points(double offsetSeconds, long count)
        {
            long sampleNumber = (long)(offsetSeconds * _setting.hwSampleRate);
            return GetPt5Points(sampleNumber, count);
        }
        public ArrayList GetPt4Points(double offsetSeconds, long count)
        {
            long sampleNumber = (long)(offsetSeconds * _setting.hwSampleRate);
            return GetPt4Points(sampleNumber, count);
        }
        public newDataFilePoint SimplePt5Point(Channel voltSel, long fileOffset)
        {
            newDataFilePoint point = null;
            float mainCurrent = 0, usbCurrent = 0, auxCurrent = 0;
            float mainPower = 0, usbPower = 0, auxPower = 0;
            float mainVoltageSetting = 0, usbVoltageSetting = 0, auxVoltageSetting = 0;
            float rawVoltage = 0;

            bool marker0 = false, marker1 = false, currentMarker = false;
            ushort rawUShort = 0;
            int rawInt = 0;
            bool sampleMissing = false;
            GlobalSetting _settings = GlobalSetting.GetSettings();

            if( ( _settings.captureDataMask & _settings.chanMain ) != 0 ) {
                rawInt = ptReader.ReadInt32();
                sampleMissing = sampleMissing || rawInt == SampleEngine.missingRawCurrent;
                if( !sampleMissing ) {
                    currentMarker = ( rawInt & 1 ) != 0;
                    mainCurrent = rawInt/1000.0f;
                }
            }
            if( ( _settings.captureDataMask & _settings.chanUSB ) != 0 ) {
                rawInt = ptReader.ReadInt32();
                sampleMissing = sampleMissing || rawInt == SampleEngine.missingRawCurrent;
                if( !sampleMissing ) {
                    rawInt &= ~1;
                    usbCurrent = rawInt/1000.0f;
                }
            }
            if( ( _settings.captureDataMask & _settings.chanAux ) != 0 ) {
                rawInt = ptReader.ReadInt32();
                sampleMissing = sampleMissing || rawInt == SampleEngine.missingRawCurrent;
                if( !sampleMissing ) {
                    currentMarker = ( rawInt & 1 ) != 0;
                    auxCurrent = rawInt/1000.0f;
                }
            }
            if( ( _settings.captureDataMask & ( _settings.chanMarker | _settings.fieldVoltMask ) ) != 0 ) {
                rawUShort = ptReader.ReadUInt16();
                sampleMissing = sampleMissing || rawUShort == SampleEngine.missingRawVoltage;
                if( !sampleMissing ) {
                    marker0 = ( rawUShort & 1 ) != 0;
                    marker1 = ( rawUShort & 2 ) != 0;
                    rawUShort &= 0xFFFC;
                    if( _settings.convertVoltage ) {
                        rawVoltage = rawUShort * 62.5f / 1e+06f * 4;
                        switch( voltSel ) {
                            case Channel.Main:
                            case Channel.USB:
                                if( _device._statusPacket.hardwareRevision >= 2 ) rawVoltage *= 2;
                                break;
                            case Channel.Aux:
                                if( _device._statusPacket.hardwareRevision >= 3 ) rawVoltage *= 2;
                                break;
                        }
                    } else {
                        rawVoltage = rawUShort * 8 * 62.5f / 1e+06f;
                    }
                }
            }
            if( !sampleMissing ) {
                mainVoltageSetting = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                usbVoltageSetting = _device._statusPacket.usbVoltage * 62.5f / 1.0e6f;
                if( _device._hardwareRevision >= 2 ) usbVoltageSetting *= 2;
                auxVoltageSetting = _device._statusPacket.auxVoltage * 62.5f / 1.0e6f;
                if( _device._hardwareRevision >= 3 ) auxVoltageSetting *= 2;
                switch( voltSel ) {
                    case Channel.Main:
                        mainVoltageSetting = rawVoltage;
                        if (_settings.convertVoltage && _settings.voutEnable && _settings.vout > 4.0f && rawUShort <= 32767)
                        {
                            const float stepFactor = ( 4.095875f );

                            ulong msp = ( _settings.selectionData.sampleCount - _settings.selectionData.missingCount );
                            float mean = ( float )( _settings.selectionData.sumMainVoltage / Math.Max( ( ulong )1, msp ) );
                            if( Math.Abs( mean - mainVoltageSetting ) > Math.Abs( mean - ( mainVoltageSetting + ( stepFactor ) ) ) )
                                mainVoltageSetting += stepFactor;
                        }
                        break;
                    case Channel.USB:
                        usbVoltageSetting = rawVoltage;
                        break;
                    case Channel.Aux:
                        auxVoltageSetting = rawVoltage;
                        break;
                }
                mainPower = mainCurrent * mainVoltageSetting;
                usbPower = usbCurrent * usbVoltageSetting;
                auxPower = auxCurrent * auxVoltageSetting;
                point = new newDataFilePoint(new float[] { mainPower, mainPower, mainPower, mainCurrent, mainCurrent, mainCurrent,
                                                           mainVoltageSetting, mainVoltageSetting, mainVoltageSetting,
                                                           usbPower, usbPower, usbPower, usbCurrent, usbCurrent, usbCurrent,
                                                           usbVoltageSetting, usbVoltageSetting, usbVoltageSetting, auxPower,
                                                           auxPower, auxPower, auxCurrent, auxCurrent, auxCurrent, auxVoltageSetting,
                                                           auxVoltageSetting, auxVoltageSetting, marker0 ? 1 : 0, marker1 ? 1 : 0 }, _settings.captureDataMask, true);
            } else {
                point = new newDataFilePoint(missingDataArray, _settings.captureDataMask, true);
            }
            return point;
        }
        public newDataFilePoint SimplePt4Point(Channel voltSel, long fileOffset)
        {
            newDataFilePoint point = null;
            float mainCurrent = 0, usbCurrent = 0, auxCurrent = 0;
            float mainPower = 0, usbPower = 0, auxPower = 0;
            float mainVoltageSetting = 0, usbVoltageSetting = 0, auxVoltageSetting = 0;
            float rawVoltage = 0;
            bool marker0 = false, marker1 = false, currentMarker = false;
            ushort rawUShort = 0;
            short rawShort = 0;
            bool sampleMissing = false;
            GlobalSetting _settings = GlobalSetting.GetSettings();
            if ((_settings.captureDataMask & _settings.chanMain) != 0)
            {
                rawShort = ptReader.ReadInt16();
                sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                if (!sampleMissing)
                {
                    currentMarker = ( rawShort & 1 ) != 0;
                    rawShort &= ~1;
                    mainCurrent = rawShort / 1000.0f;
                    if ( currentMarker ) mainCurrent *= 250.0f;
                }
            }
            if ((_settings.captureDataMask & _settings.chanUSB) != 0)
            {
                rawShort = ptReader.ReadInt16();
                sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                if (!sampleMissing) {
                    currentMarker = ( rawShort & 1 ) != 0;
                    rawShort &= ~1;
                    usbCurrent = rawShort / 1000.0f;
                    if ( currentMarker ) usbCurrent *= 250.0f;
                }
            }
            if ((_settings.captureDataMask & _settings.chanAux) != 0)
            {
                rawShort = ptReader.ReadInt16();
                sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                if (!sampleMissing) {
                    currentMarker = ( rawShort & 1 ) != 0;
                    rawShort &= ~1;
                    auxCurrent = rawShort / 1000.0f;
                    if ( currentMarker ) auxCurrent *= 250.0f;
                }
            }
            if ((_settings.captureDataMask & (_settings.chanMarker | _settings.fieldVoltMask)) != 0)
            {
                rawUShort = ptReader.ReadUInt16();
                sampleMissing = sampleMissing || rawUShort == SampleEngine.missingRawVoltage;
                if (!sampleMissing)
                {
                    marker0 = ( rawUShort & 1 ) != 0;
                    marker1 = ( rawUShort & 2 ) != 0;
                    rawUShort &= 0xFFFC;
                    if( _settings.convertVoltage ) {
                        rawVoltage = rawUShort * 62.5f / 1e+06f;
                        switch( voltSel ) {
                            case Channel.Main:
                            case Channel.USB:
                                if( _device._statusPacket.hardwareRevision >= 2 ) rawVoltage *= 2;
                                break;
                            case Channel.Aux:
                                if( _device._statusPacket.hardwareRevision >= 3 ) rawVoltage *= 2;
                                break;
                        }
                    } else {
                        rawVoltage = rawUShort * 2 * 62.5f / 1e+06f;
                    }
                }
            }
            if (!sampleMissing)
            {
                mainVoltageSetting = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                usbVoltageSetting = _device._statusPacket.usbVoltage * 62.5f / 1.0e6f;
                if (_device._hardwareRevision >= 2) usbVoltageSetting *= 2;
                auxVoltageSetting = _device._statusPacket.auxVoltage * 62.5f / 1.0e6f;
                if (_device._hardwareRevision >= 3) auxVoltageSetting *= 2;
                switch (voltSel)
                {
                    case Channel.Main:
                        mainVoltageSetting = rawVoltage;
                        if (_settings.convertVoltage && _settings.voutEnable && _settings.vout > 4.0f && rawUShort <= 32767)
                        {
                            const float stepFactor = ( 4.095875f );

                            ulong msp = ( _settings.selectionData.sampleCount - _settings.selectionData.missingCount );
                            float mean = ( float )( _settings.selectionData.sumMainVoltage / Math.Max( ( ulong )1, msp ) );
                            if( Math.Abs( mean - mainVoltageSetting ) > Math.Abs( mean - ( mainVoltageSetting + ( stepFactor ) ) ) )
                                mainVoltageSetting += stepFactor;
                        }
                        break;
                    case Channel.USB:
                        usbVoltageSetting = rawVoltage;
                        break;
                    case Channel.Aux:
                        auxVoltageSetting = rawVoltage;
                        break;
                }
                mainPower = mainCurrent * mainVoltageSetting;
                usbPower = usbCurrent * usbVoltageSetting;
                auxPower = auxCurrent * auxVoltageSetting;
                point = new newDataFilePoint(new float[] { mainPower, mainPower, mainPower, mainCurrent, mainCurrent, mainCurrent,
                                                           mainVoltageSetting, mainVoltageSetting, mainVoltageSetting,
                                                           usbPower, usbPower, usbPower, usbCurrent, usbCurrent, usbCurrent,
                                                           usbVoltageSetting, usbVoltageSetting, usbVoltageSetting, auxPower,
                                                           auxPower, auxPower, auxCurrent, auxCurrent, auxCurrent, auxVoltageSetting,
                                                           auxVoltageSetting, auxVoltageSetting, marker0 ? 1 : 0, marker1 ? 1 : 0 }, _settings.captureDataMask, true);
            }
            else
            {
                point = new newDataFilePoint(missingDataArray, _settings.captureDataMask, true);
            }
            return point;
        }

        public bool ReadBlock(ulong offset, newDataFileBuffer buffer, uint pointsPerPixel)
        {
            if (_pt4SampleSize) return ReadPt4Block(offset, buffer, pointsPerPixel);
			if (ptReader == null) return false;
            GlobalSetting _settings = GlobalSetting.GetSettings();

            // the same sample rate as powertool
            uint sampleRateFactor = Math.Max( 1, ( uint )( _settings.hwSampleRate / _settings.swSampleRate ) );
            ulong blkNo = Convert.ToUInt64(offset / MaxPointCountOfBuffer);
            ulong buflen = MaxPointCountOfBuffer * sampleRateFactor * Pt5SampleSize();
            long filePos = (long)(blkNo * buflen);
            byte leds = _device._statusPacket.leds;
            Channel voltsel = (leds & 8) != 0 ? Channel.Aux : Channel.Main;
            ushort sso = Pt5StatusOffset();
            ushort sampOffset = Pt5SampleOffset();
            ushort sampSize = Pt5SampleSize();
#if _SKIP_CD5_READ_
            if( ( long )pointsPerPixel >= _settings.compressedSampleRate && cd5Reader != null ) {
                uint multi = ( uint )MaxPointCountOfBuffer / ( uint )_settings.compressedSampleRate;
                buffer.Offset = blkNo * MaxPointCountOfBuffer;
                buffer.FieldCount = _settings.fieldCount;
                buffer.PointCount = 0;
                sampSize *= 3;
                blkNo = offset / ( ulong )_settings.compressedSampleRate;
                filePos = ( long )blkNo * sampSize;
                if( filePos + sampSize >= cd5Read.Length ) return false;
                if( cd5Reader.BaseStream.Position != filePos ) cd5Reader.BaseStream.Position = filePos;
                int rawLong = 0;
                uint rawUInt = 0;
                bool marker0 = false;
                for( uint i = 0; i < multi; i ++ ) {
                    if( ( cd5Reader.BaseStream.Position + sampSize ) >= cd5Reader.BaseStream.Length ) {
                        break;
                    }
                    bool sampleMissing = false;
                    float mainMin = float.PositiveInfinity, mainAvg = float.PositiveInfinity, mainMax = float.PositiveInfinity;
                    if( ( _settings.captureDataMask & _settings.chanMain ) != 0 ) {
                        rawLong = cd5Reader.ReadInt32();
                        if (!_firstread)
                        {
                            _firstread = true;
                        }
                        sampleMissing = sampleMissing || rawLong == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawLong & 1 ) != 0;
                            mainMin = rawLong / 1000.0f;
                        }
                        rawLong = cd5Reader.ReadInt32();
                        sampleMissing = sampleMissing || rawLong == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawLong & 1 ) != 0;
                            mainAvg = rawLong / 1000.0f;
                        }
                        rawLong = cd5Reader.ReadInt32();
                        sampleMissing = sampleMissing || rawLong == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawLong & 1 ) != 0;
                            mainMax = rawLong / 1000.0f;
                        }
                    }
                    float usbMin = float.PositiveInfinity, usbAvg = float.PositiveInfinity, usbMax = float.PositiveInfinity;
                    if( ( _settings.captureDataMask & _settings.chanUSB ) != 0 ) {
                        rawLong = cd5Reader.ReadInt32();
                        sampleMissing = sampleMissing || rawLong == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawLong & 1 ) != 0;
                            usbMin = rawLong / 1000.0f;
                        }
                        rawLong = cd5Reader.ReadInt32();
                        sampleMissing = sampleMissing || rawLong == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawLong & 1 ) != 0;
                            usbAvg = rawLong / 1000.0f;
                        }
                        rawLong = cd5Reader.ReadInt32();
                        sampleMissing = sampleMissing || rawLong == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawLong & 1 ) != 0;
                            usbMax = rawLong / 1000.0f;
                        }
                    }
                    float auxMin = float.PositiveInfinity, auxAvg = float.PositiveInfinity, auxMax = float.PositiveInfinity;
                    if( ( _settings.captureDataMask & _settings.chanAux ) != 0 ) {
                        rawLong = cd5Reader.ReadInt32();
                        sampleMissing = sampleMissing || rawLong == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawLong & 1 ) != 0;
                            auxMin = rawLong / 1000.0f;
                        }
                        rawLong = cd5Reader.ReadInt32();
                        sampleMissing = sampleMissing || rawLong == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawLong & 1 ) != 0;
                            auxAvg = rawLong / 1000.0f;
                        }
                        rawLong = cd5Reader.ReadInt32();
                        sampleMissing = sampleMissing || rawLong == SampleEngine.missingRawCurrent;
                        if( !sampleMissing ) {
                            marker0 = ( rawLong & 1 ) != 0;
                            auxMax = rawLong / 1000.0f;
                        }
                    }
                    float mainVoltMin = float.PositiveInfinity, mainVoltAvg = float.PositiveInfinity, mainVoltMax = float.PositiveInfinity;
                    float usbVoltMin = float.PositiveInfinity, usbVoltAvg = float.PositiveInfinity, usbVoltMax = float.PositiveInfinity;
                    float auxVoltMin = float.PositiveInfinity, auxVoltAvg = float.PositiveInfinity, auxVoltMax = float.PositiveInfinity;
                    float rawVoltMin = float.PositiveInfinity, rawVoltAvg = float.PositiveInfinity, rawVoltMax = float.PositiveInfinity;
                    bool markerMin1 = false, markerMax1 = false;
                    rawUInt = cd5Reader.ReadUInt16();
                    sampleMissing = sampleMissing || rawUInt == SampleEngine.missingRawVoltage;
                    if( !sampleMissing ) {
                        rawUInt &= 0xFFFC;
                        rawVoltMin = rawUInt * 125.0f / 1.0e6f;
                    }
                    rawUInt = cd5Reader.ReadUInt16();
                    sampleMissing = sampleMissing || rawUInt == SampleEngine.missingRawVoltage;
                    if( !sampleMissing ) {
                        markerMin1 = ( rawUInt & 1 ) != 0;
                        markerMax1 = ( rawUInt & 2 ) != 0;
                        rawUInt &= 0xFFFC;
                        rawVoltAvg = rawUInt * 125.0f / 1.0e6f;
                    }
                    rawUInt = cd5Reader.ReadUInt16();
                    sampleMissing = sampleMissing || rawUInt == SampleEngine.missingRawVoltage;
                    if( !sampleMissing ) {
                        rawUInt &= 0xFFFC;
                        rawVoltMax = rawUInt * 125.0f / 1.0e6f;
                    }
                    newDataFilePoint point = null;
                    if( !sampleMissing ) {
                        mainVoltMin = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                        mainVoltAvg = mainVoltMin; mainVoltMax = mainVoltMin;
                        usbVoltMin = _device._statusPacket.usbVoltage * 62.5f / 1.0e6f;
                        if( _device._hardwareRevision >= 2 ) usbVoltMin *= 2;
                        usbVoltAvg = usbVoltMin; usbVoltMax = usbVoltMin;
                        auxVoltMin = _device._statusPacket.auxVoltage * 62.5f / 1.0e6f;
                        if( _device._hardwareRevision >= 3 ) auxVoltMin *= 2;
                        auxVoltAvg = auxVoltMin; auxVoltMax = auxVoltMin;
                        switch( voltsel ) {
                            case Channel.Main:
                                mainVoltMin = rawVoltMin;
                                mainVoltAvg = rawVoltAvg;
                                mainVoltMax = rawVoltMax;
                                break;
                            case Channel.USB:
                                usbVoltMin = rawVoltMin;
                                usbVoltAvg = rawVoltAvg;
                                usbVoltMax = rawVoltMax;
                                break;
                            case Channel.Aux:
                                auxVoltMin = rawVoltMin;
                                auxVoltAvg = rawVoltAvg;
                                auxVoltMax = rawVoltMax;
                                break;
                        }
                        float mainPowerMin = mainMin * mainVoltMin, usbPowerMin = usbMin * usbVoltMin, auxPowerMin = auxMin * auxVoltMin;
                        float mainPowerAvg = mainAvg * mainVoltAvg, usbPowerAvg = usbAvg * usbVoltAvg, auxPowerAvg = auxAvg * auxVoltAvg;
                        float mainPowerMax = mainMax * mainVoltMax, usbPowerMax = usbMax * usbVoltMax, auxPowerMax = auxMax * auxVoltMax;
                        point = new newDataFilePoint( new float[] { mainPowerMin, mainPowerAvg, mainPowerMax, mainMin, mainAvg, mainMax,
                                                                    mainVoltMin, mainVoltAvg, mainVoltMax,
                                                                    usbPowerMin, usbPowerAvg, usbPowerMax, usbMin, usbAvg, usbMax, 
                                                                    usbVoltMin, usbVoltAvg, usbVoltMax, auxPowerMin, auxPowerAvg, auxPowerMax, auxMin, 
                                                                    auxAvg, auxMax, auxVoltMin, auxVoltAvg, auxVoltMax, 
                                                                    markerMin1 ? 1 : 0, markerMax1 ? 1 : 0 }, _settings.captureDataMask, true );
                    } else {
                        point = new newDataFilePoint( missingDataArray, _settings.captureDataMask, true );
                    }
                    point.RepeatCount = (uint)_settings.compressedSampleRate;
                    buffer.AddPoint( point );
                }
            } else 
#endif
            {
                if ((long)(blkNo * buflen) + Pt5SampleOffset() >= pt5Write.Length || (long)(blkNo * buflen) < 0) {
                    return false;
                }
                if (buflen > Int32.MaxValue) throw new InvalidDataException("size overflow.");
                ptReader.BaseStream.Position = sampOffset + filePos;
                int readLength = (int)Math.Min((long)buflen, pt5Write.Length - sampOffset - filePos);
                int loop = (int)(readLength / sampSize / sampleRateFactor);
                buffer.Offset = blkNo * MaxPointCountOfBuffer;
                buffer.FieldCount = _settings.fieldCount;
                buffer.PointCount = 0;
                int rawInt = 0;
                uint rawUInt = 0;
                bool marker0 = false;
                long curPos = ptReader.BaseStream.Position;
                newDataFilePoint point = null;
                for (int i = 0; i < loop; ++i, curPos += sampSize)
                {
                    if (sampleRateFactor == 1)
                    { // same as hw, so don't do multiple samples
                        point = SimplePt5Point( voltsel, curPos );
                    } else {
                        float mainCurrentMin = float.MaxValue, mainCurrentAvg = 0, mainCurrentMax = float.MinValue;
                        float usbCurrentMin = float.MaxValue, usbCurrentAvg = 0, usbCurrentMax = float.MinValue;
                        float auxCurrentMin = float.MaxValue, auxCurrentAvg = 0, auxCurrentMax = float.MinValue;
                        float rawVoltageMin = float.MaxValue, rawVoltageAvg = 0, rawVoltageMax = float.MinValue;
                        bool marker0Min = false, marker0Max = false;
                        bool sampleMissing = false;
                        for (int sl = 0; sl < sampleRateFactor; ++sl)
                        {
                            if ((_settings.captureDataMask & _settings.chanMain) != 0)
                            {
                                rawInt = ptReader.ReadInt32();
                                sampleMissing = sampleMissing || rawInt == SampleEngine.missingRawCurrent;
                                if (!sampleMissing)
                                {
                                    marker0 = ( rawInt & 1 ) != 0;
                                    rawInt &= ~1;
                                    float val = rawInt / 1000.0f;
                                    mainCurrentAvg += val;
                                    mainCurrentMin = Math.Min(mainCurrentMin, val);
                                    mainCurrentMax = Math.Max(mainCurrentMax, val);
                                }
                            }
                            if ((_settings.captureDataMask & _settings.chanUSB) != 0)
                            {
                                rawInt = ptReader.ReadInt32();
                                sampleMissing = sampleMissing || rawInt == SampleEngine.missingRawCurrent;
                                if (!sampleMissing)
                                {
                                    marker0 = (rawInt & 1) != 0;
                                    rawInt = rawInt & ~1;
                                    float val = rawInt / 1000.0f;
                                    usbCurrentAvg += val;
                                    usbCurrentMin = Math.Min(usbCurrentMin, val);
                                    usbCurrentMax = Math.Max(usbCurrentMax, val);
                                }
                            }
                            if ((_settings.captureDataMask & _settings.chanAux) != 0)
                            {
                                rawInt = ptReader.ReadInt32();
                                sampleMissing = sampleMissing || rawInt == SampleEngine.missingRawCurrent;
                                if (!sampleMissing)
                                {
                                    marker0 = (rawInt & 1) != 0;
                                    rawInt = rawInt & ~1;
                                    float val = rawInt / 1000.0f;
                                    auxCurrentAvg += val;
                                    auxCurrentMin = Math.Min(auxCurrentMin, val);
                                    auxCurrentMax = Math.Max(auxCurrentMax, val);
                                }
                            }
                            if ((_settings.captureDataMask & (_settings.chanMarker | _settings.fieldVoltMask)) != 0)
                            {
                                rawUInt = ptReader.ReadUInt16();
                                sampleMissing = sampleMissing || rawUInt == SampleEngine.missingRawVoltage;
                                if (!sampleMissing)
                                {
                                    marker0Min = marker0Min || (rawUInt & 1) != 0;
                                    marker0Max = marker0Max || (rawUInt & 2) != 0;
                                    rawUInt = rawUInt & 0xFFFC;
                                    float val = rawUInt * 62.5f / 1.0e6f * 4;
                                    switch (_voltageSelector)
                                    {
                                        case Channel.Main:
                                        case Channel.USB:
                                            if (_device._statusPacket.hardwareRevision >= 2) val *= 2;
                                            break;
                                        case Channel.Aux:
                                            if (_device._statusPacket.hardwareRevision >= 3) val *= 2;
                                            break;
                                    }
                                    rawVoltageAvg += val;
                                    rawVoltageMin = Math.Min(rawVoltageMin, val);
                                    rawVoltageMax = Math.Max(rawVoltageMax, val);
                                }
                            }
                        }
                        if (!sampleMissing)
                        {
                            if (sampleRateFactor > 1)
                            {
                                mainCurrentAvg /= (float)sampleRateFactor;
                                usbCurrentAvg /= (float)sampleRateFactor;
                                auxCurrentAvg /= (float)sampleRateFactor;
                                rawVoltageAvg /= (float)sampleRateFactor;
                            }
                            float mainVoltageMin = (2.0f + _device._statusPacket.mainVoltageSetting * 0.01f);
                            float mainVoltageAvg = mainVoltageMin; float mainVoltageMax = mainVoltageMin;
                            float usbVoltageMin = (_device._statusPacket.usbVoltage * 62.5f / 1.0e6f);
                            if (_device._hardwareRevision >= 2) usbVoltageMin *= 2;
                            float usbVoltageAvg = usbVoltageMin; float usbVoltageMax = usbVoltageMin;
                            float auxVoltageMin = (_device._statusPacket.auxVoltage * 62.5f / 1.0e6f);
                            if (_device._hardwareRevision >= 3) auxVoltageMin *= 2;
                            float auxVoltageAvg = auxVoltageMin; float auxVoltageMax = auxVoltageMin;
                            switch (voltsel)
                            {
                                case Channel.Main:
                                    mainVoltageMin = rawVoltageMin;
                                    mainVoltageAvg = rawVoltageAvg;
                                    mainVoltageMax = rawVoltageMax;
                                    break;
                                case Channel.USB:
                                    usbVoltageMin = rawVoltageMin;
                                    usbVoltageAvg = rawVoltageAvg;
                                    usbVoltageMax = rawVoltageMax;
                                    break;
                                case Channel.Aux:
                                    auxVoltageMin = rawVoltageMin;
                                    auxVoltageAvg = rawVoltageAvg;
                                    auxVoltageMax = rawVoltageMax;
                                    break;
                            }
                            float mainMin = mainCurrentMin * mainVoltageMin;
                            float mainAvg = mainCurrentAvg * mainVoltageAvg;
                            float mainMax = mainCurrentMax * mainVoltageMax;
                            float usbMin = usbCurrentMin * usbVoltageMin;
                            float usbAvg = usbCurrentAvg * usbVoltageAvg;
                            float usbMax = usbCurrentMax * usbVoltageMax;
                            float auxMin = auxCurrentMin * auxVoltageMin;
                            float auxAvg = auxCurrentAvg * auxVoltageAvg;
                            float auxMax = auxCurrentMax * auxVoltageMax;

                            point = new newDataFilePoint( new float[] { mainMin, mainAvg, mainMax, mainCurrentMin, mainCurrentAvg, mainCurrentMax, 
                                                                        mainVoltageMin, mainVoltageAvg, mainVoltageMax, usbMin, usbAvg, usbMax, 
                                                                        usbCurrentMin, usbCurrentAvg, usbCurrentMax, usbVoltageMin, usbVoltageAvg,
                                                                        usbVoltageMax, auxMin, auxAvg, auxMax, auxCurrentMin, auxCurrentAvg, auxCurrentMax, auxVoltageMin,
                                                                        auxVoltageAvg, auxVoltageMax, marker0Min ? 1 : 0, marker0Max ? 1 : 0 }, _settings.captureDataMask, true );
                        } else {
                            point = new newDataFilePoint( missingDataArray, _settings.captureDataMask, true );
                        }
                    }
                    buffer.AddPoint(point);
                }
            }
            return true;
        }

        public bool ReadPt4Block(ulong offset, newDataFileBuffer buffer, uint pointsPerPixel)
        {
			if (ptReader == null) return false;
            GlobalSetting _settings = GlobalSetting.GetSettings();

            // the same sample rate as powertool
            uint sampleRateFactor = Math.Max(1, (uint)(_settings.hwSampleRate / _settings.swSampleRate));
            ulong blkNo = Convert.ToUInt64(offset / MaxPointCountOfBuffer);
            ulong buflen = MaxPointCountOfBuffer * sampleRateFactor * Pt4SampleSize();
            long filePos = (long)(blkNo * buflen);
            byte leds = _device._statusPacket.leds;
            Channel voltsel = (leds & 8) != 0 ? Channel.Aux : Channel.Main;
            ushort sso = Pt5StatusOffset();
            ushort sampOffset = Pt5SampleOffset();
            ushort sampSize = Pt4SampleSize();
            if ((long)pointsPerPixel >= _settings.compressedSampleRate && cd5Reader != null) {
                uint multi = (uint)MaxPointCountOfBuffer / (uint)_settings.compressedSampleRate;
                buffer.Offset = blkNo * MaxPointCountOfBuffer;
                buffer.FieldCount = _settings.fieldCount;
                buffer.PointCount = 0;
                sampSize *= 3;
                blkNo = offset / (ulong)_settings.compressedSampleRate;
                filePos = (long)blkNo * sampSize;
                if (filePos + sampSize >= cd5Read.Length) return false;
                if (cd5Reader.BaseStream.Position != filePos) cd5Reader.BaseStream.Position = filePos;
                short rawShort = 0;
                uint rawUInt = 0;
                bool marker0 = false;
                for (uint i = 0; i < multi; i++)
                {
                    if ((cd5Reader.BaseStream.Position + sampSize) >= cd5Reader.BaseStream.Length)
                    {
                        break;
                    }
                    bool sampleMissing = false;
                    float mainMin = float.PositiveInfinity, mainAvg = float.PositiveInfinity, mainMax = float.PositiveInfinity;
                    if ((_settings.captureDataMask & _settings.chanMain) != 0)
                    {
                        rawShort = cd5Reader.ReadInt16();
                        if (!_firstread)
                        {
                            _firstread = true;
                        }
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing)
                        {
                            marker0 = (rawShort & 1) != 0;
                            rawShort &= ~1;
                            mainMin = rawShort / 1000.0f;
                            if (marker0) mainMin *= 250;
                        }
                        rawShort = cd5Reader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing)
                        {
                            marker0 = (rawShort & 1) != 0;
                            rawShort &= ~1;
                            mainAvg = rawShort / 1000.0f;
                            if (marker0) mainAvg *= 250;
                        }
                        rawShort = cd5Reader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing)
                        {
                            marker0 = (rawShort & 1) != 0;
                            rawShort &= ~1;
                            mainMax = rawShort / 1000.0f;
                            if (marker0) mainMax *= 250;
                        }
                    }
                    float usbMin = float.PositiveInfinity, usbAvg = float.PositiveInfinity, usbMax = float.PositiveInfinity;
                    if ((_settings.captureDataMask & _settings.chanUSB) != 0)
                    {
                        rawShort = cd5Reader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing)
                        {
                            marker0 = (rawShort & 1) != 0;
                            rawShort &= ~1;
                            usbMin = rawShort / 1000.0f;
                            if (marker0) usbMin *= 250;
                        }
                        rawShort = cd5Reader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing)
                        {
                            marker0 = (rawShort & 1) != 0;
                            rawShort &= ~1;
                            usbAvg = rawShort / 1000.0f;
                            if (marker0) usbAvg *= 250;
                        }
                        rawShort = cd5Reader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing)
                        {
                            marker0 = (rawShort & 1) != 0;
                            rawShort &= ~1;
                            usbMax = rawShort / 1000.0f;
                            if (marker0) usbMax *= 250;
                        }
                    }
                    float auxMin = float.PositiveInfinity, auxAvg = float.PositiveInfinity, auxMax = float.PositiveInfinity;
                    if ((_settings.captureDataMask & _settings.chanAux) != 0)
                    {
                        rawShort = cd5Reader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing)
                        {
                            marker0 = (rawShort & 1) != 0;
                            rawShort = (short)(rawShort & (~1));
                            auxMin = rawShort / 1000.0f;
                            if (marker0) auxMin *= 250;
                        }
                        rawShort = cd5Reader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing)
                        {
                            marker0 = (rawShort & 1) != 0;
                            rawShort &= ~1;
                            auxAvg = rawShort / 1000.0f;
                            if (marker0) auxAvg *= 250;
                        }
                        rawShort = cd5Reader.ReadInt16();
                        sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                        if (!sampleMissing)
                        {
                            marker0 = (rawShort & 1) != 0;
                            rawShort &= ~1;
                            auxMax = rawShort / 1000.0f;
                            if (marker0) auxMax *= 250;
                        }
                    }
                    float mainVoltMin = float.PositiveInfinity, mainVoltAvg = float.PositiveInfinity, mainVoltMax = float.PositiveInfinity;
                    float usbVoltMin = float.PositiveInfinity, usbVoltAvg = float.PositiveInfinity, usbVoltMax = float.PositiveInfinity;
                    float auxVoltMin = float.PositiveInfinity, auxVoltAvg = float.PositiveInfinity, auxVoltMax = float.PositiveInfinity;
                    float rawVoltMin = float.PositiveInfinity, rawVoltAvg = float.PositiveInfinity, rawVoltMax = float.PositiveInfinity;
                    bool markerMin1 = false, markerMax1 = false;
                    rawUInt = cd5Reader.ReadUInt16();
                    sampleMissing = sampleMissing || rawUInt == SampleEngine.missingRawVoltage;
                    if (!sampleMissing)
                    {
                        rawUInt &= 0xFFFC;
                        rawVoltMin = rawUInt * 125.0f / 1.0e6f;
                    }
                    rawUInt = cd5Reader.ReadUInt16();
                    sampleMissing = sampleMissing || rawUInt == SampleEngine.missingRawVoltage;
                    if (!sampleMissing)
                    {
                        markerMin1 = ( rawUInt & 1 ) != 0;
                        markerMax1 = ( rawUInt & 2 ) != 0;
                        rawUInt &= 0xFFFC;
                        rawVoltAvg = rawUInt * 125.0f / 1.0e6f;
                    }
                    rawUInt = cd5Reader.ReadUInt16();
                    sampleMissing = sampleMissing || rawUInt == SampleEngine.missingRawVoltage;
                    if (!sampleMissing)
                    {
                        rawUInt &= 0xFFFC;
                        rawVoltMax = rawUInt * 125.0f / 1.0e6f;
                    }
                    newDataFilePoint point = null;
                    if (!sampleMissing)
                    {
                        mainVoltMin = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                        mainVoltAvg = mainVoltMin; mainVoltMax = mainVoltMin;
                        usbVoltMin = _device._statusPacket.usbVoltage * 62.5f / 1.0e6f;
                        if (_device._hardwareRevision >= 2) usbVoltMin *= 2;
                        usbVoltAvg = usbVoltMin; usbVoltMax = usbVoltMin;
                        auxVoltMin = _device._statusPacket.auxVoltage * 62.5f / 1.0e6f;
                        if (_device._hardwareRevision >= 3) auxVoltMin *= 2;
                        auxVoltAvg = auxVoltMin; auxVoltMax = auxVoltMin;
                        switch (voltsel)
                        {
                            case Channel.Main:
                                mainVoltMin = rawVoltMin;
                                mainVoltAvg = rawVoltAvg;
                                mainVoltMax = rawVoltMax;
                                break;
                            case Channel.USB:
                                usbVoltMin = rawVoltMin;
                                usbVoltAvg = rawVoltAvg;
                                usbVoltMax = rawVoltMax;
                                break;
                            case Channel.Aux:
                                auxVoltMin = rawVoltMin;
                                auxVoltAvg = rawVoltAvg;
                                auxVoltMax = rawVoltMax;
                                break;
                        }
                        float mainPowerMin = mainMin * mainVoltMin, usbPowerMin = usbMin * usbVoltMin, auxPowerMin = auxMin * auxVoltMin;
                        float mainPowerAvg = mainAvg * mainVoltAvg, usbPowerAvg = usbAvg * usbVoltAvg, auxPowerAvg = auxAvg * auxVoltAvg;
                        float mainPowerMax = mainMax * mainVoltMax, usbPowerMax = usbMax * usbVoltMax, auxPowerMax = auxMax * auxVoltMax;
                        point = new newDataFilePoint(new float[] { mainPowerMin, mainPowerAvg, mainPowerMax, mainMin, mainAvg, mainMax,
                                                                    mainVoltMin, mainVoltAvg, mainVoltMax,
                                                                    usbPowerMin, usbPowerAvg, usbPowerMax, usbMin, usbAvg, usbMax, 
                                                                    usbVoltMin, usbVoltAvg, usbVoltMax, auxPowerMin, auxPowerAvg, auxPowerMax, auxMin, 
                                                                    auxAvg, auxMax, auxVoltMin, auxVoltAvg, auxVoltMax, 
                                                                    markerMin1 ? 1 : 0, markerMax1 ? 1 : 0 }, _settings.captureDataMask, true);
                    }
                    else
                    {
                        point = new newDataFilePoint(missingDataArray, _settings.captureDataMask, true);
                    }
                    point.RepeatCount = (uint)_settings.compressedSampleRate;
                    buffer.AddPoint(point);
                }
            }
            else
            {
                if ((long)(blkNo * buflen) + Pt5SampleOffset() >= pt5Write.Length || (long)(blkNo * buflen) < 0)
                {
                    return false;
                }
                if (buflen > Int32.MaxValue) throw new InvalidDataException("size overflow.");
                ptReader.BaseStream.Position = sampOffset + filePos;
                int readLength = (int)Math.Min((long)buflen, pt5Write.Length - sampOffset - filePos);
                int loop = (int)(readLength / sampSize / sampleRateFactor);
                buffer.Offset = blkNo * MaxPointCountOfBuffer;
                buffer.FieldCount = _settings.fieldCount;
                buffer.PointCount = 0;
                short rawShort = 0;
                uint rawUInt = 0;
                bool marker0 = false;
                long curPos = ptReader.BaseStream.Position;
                newDataFilePoint point = null;
                for (int i = 0; i < loop; ++i, curPos += sampSize)
                {
                    if (sampleRateFactor == 1)
                    { // same as hw, so don't do multiple samples
                        point = SimplePt4Point(voltsel, curPos);
                    } else
                    {
                        float mainCurrentMin = float.MaxValue, mainCurrentAvg = 0, mainCurrentMax = float.MinValue;
                        float usbCurrentMin = float.MaxValue, usbCurrentAvg = 0, usbCurrentMax = float.MinValue;
                        float auxCurrentMin = float.MaxValue, auxCurrentAvg = 0, auxCurrentMax = float.MinValue;
                        float rawVoltageMin = float.MaxValue, rawVoltageAvg = 0, rawVoltageMax = float.MinValue;
                        bool marker0Min = false, marker0Max = false;
                        bool sampleMissing = false;
                        for (int sl = 0; sl < sampleRateFactor; ++sl)
                        {
                            if ((_settings.captureDataMask & _settings.chanMain) != 0)
                            {
                                rawShort = ptReader.ReadInt16();
                                sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                                if (!sampleMissing)
                                {
                                    marker0 = (rawShort & 1) != 0;
                                    rawShort &= ~1;
                                    float val = rawShort / 1000.0f;
                                    if (marker0) val *= 250;
                                    mainCurrentAvg += val;
                                    mainCurrentMin = Math.Min(mainCurrentMin, val);
                                    mainCurrentMax = Math.Max(mainCurrentMax, val);
                                }
                            }
                            if ((_settings.captureDataMask & _settings.chanUSB) != 0)
                            {
                                rawShort = ptReader.ReadInt16();
                                sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                                if (!sampleMissing)
                                {
                                    marker0 = (rawShort & 1) != 0;
                                    rawShort = (short)(rawShort & ~1);
                                    float val = rawShort / 1000.0f;
                                    if (marker0) val *= 250;
                                    usbCurrentAvg += val;
                                    usbCurrentMin = Math.Min(usbCurrentMin, val);
                                    usbCurrentMax = Math.Max(usbCurrentMax, val);
                                }
                            }
                            if ((_settings.captureDataMask & _settings.chanAux) != 0)
                            {
                                rawShort = ptReader.ReadInt16();
                                sampleMissing = sampleMissing || rawShort == SampleEngine.PT4missingRawCurrent;
                                if (!sampleMissing)
                                {
                                    marker0 = (rawShort & 1) != 0;
                                    rawShort &= (short)(~1);
                                    float val = rawShort / 1000.0f;
                                    if (marker0) val *= 250;
                                    auxCurrentAvg += val;
                                    auxCurrentMin = Math.Min(auxCurrentMin, val);
                                    auxCurrentMax = Math.Max(auxCurrentMax, val);
                                }
                            }
                            if ((_settings.captureDataMask & (_settings.chanMarker | _settings.fieldVoltMask)) != 0)
                            {
                                rawUInt = ptReader.ReadUInt16();
                                sampleMissing = sampleMissing || rawUInt == SampleEngine.missingRawVoltage;
                                if (!sampleMissing)
                                {
                                    marker0Min = marker0Min || ( rawUInt & 1 ) != 0;
                                    marker0Max = marker0Max || ( rawUInt & 2 ) != 0;
                                    rawUInt &= 0xFFFC;
                                    float val = rawUInt * 62.5f / 1.0e6f;
                                    switch (_voltageSelector)
                                    {
                                        case Channel.Main:
                                        case Channel.USB:
                                            if (_device._statusPacket.hardwareRevision >= 2) val *= 2;
                                            break;
                                        case Channel.Aux:
                                            if (_device._statusPacket.hardwareRevision >= 3) val *= 2;
                                            break;
                                    }
                                    rawVoltageAvg += val;
                                    rawVoltageMin = Math.Min(rawVoltageMin, val);
                                    rawVoltageMax = Math.Max(rawVoltageMax, val);
                                }
                            }
                        }
                        if (!sampleMissing)
                        {
                            if (sampleRateFactor > 1)
                            {
                                mainCurrentAvg /= (float)sampleRateFactor;
                                usbCurrentAvg /= (float)sampleRateFactor;
                                auxCurrentAvg /= (float)sampleRateFactor;
                                rawVoltageAvg /= (float)sampleRateFactor;
                            }
                            float mainVoltageMin = (2.0f + _device._statusPacket.mainVoltageSetting * 0.01f);
                            float mainVoltageAvg = mainVoltageMin; float mainVoltageMax = mainVoltageMin;
                            float usbVoltageMin = (_device._statusPacket.usbVoltage * 62.5f / 1.0e6f);
                            if (_device._hardwareRevision >= 2) usbVoltageMin *= 2;
                            float usbVoltageAvg = usbVoltageMin; float usbVoltageMax = usbVoltageMin;
                            float auxVoltageMin = (_device._statusPacket.auxVoltage * 62.5f / 1.0e6f);
                            if (_device._hardwareRevision >= 3) auxVoltageMin *= 2;
                            float auxVoltageAvg = auxVoltageMin; float auxVoltageMax = auxVoltageMin;
                            switch (voltsel)
                            {
                                case Channel.Main:
                                    mainVoltageMin = rawVoltageMin;
                                    mainVoltageAvg = rawVoltageAvg;
                                    mainVoltageMax = rawVoltageMax;
                                    break;
                                case Channel.USB:
                                    usbVoltageMin = rawVoltageMin;
                                    usbVoltageAvg = rawVoltageAvg;
                                    usbVoltageMax = rawVoltageMax;
                                    break;
                                case Channel.Aux:
                                    auxVoltageMin = rawVoltageMin;
                                    auxVoltageAvg = rawVoltageAvg;
                                    auxVoltageMax = rawVoltageMax;
                                    break;
                            }
                            float mainMin = mainCurrentMin * mainVoltageMin;
                            float mainAvg = mainCurrentAvg * mainVoltageAvg;
                            float mainMax = mainCurrentMax * mainVoltageMax;
                            float usbMin = usbCurrentMin * usbVoltageMin;
                            float usbAvg = usbCurrentAvg * usbVoltageAvg;
                            float usbMax = usbCurrentMax * usbVoltageMax;
                            float auxMin = auxCurrentMin * auxVoltageMin;
                            float auxAvg = auxCurrentAvg * auxVoltageAvg;
                            float auxMax = auxCurrentMax * auxVoltageMax;

                            point = new newDataFilePoint(new float[] { mainMin, mainAvg, mainMax, mainCurrentMin, mainCurrentAvg, mainCurrentMax, mainVoltageMin, mainVoltageAvg, mainVoltageMax, 
                                                                       usbMin, usbAvg, usbMax, usbCurrentMin, usbCurrentAvg, usbCurrentMax, usbVoltageMin, usbVoltageAvg, usbVoltageMax,
                                                                       auxMin, auxAvg, auxMax, auxCurrentMin, auxCurrentAvg, auxCurrentMax, auxVoltageMin, auxVoltageAvg, auxVoltageMax,
                                                                       marker0Min ? 1 : 0, marker0Max ? 1 : 0}, _settings.captureDataMask, true);
                        }
                        else
                        {
                            point = new newDataFilePoint(missingDataArray, _settings.captureDataMask, true);
                        }
                    }
                    buffer.AddPoint(point);
                }
            }
            return true;
        }
        public void ReadSamplesBuffer(ulong offset, newDataFileBuffer buffer, uint pointFactor)
        {
            try
            {
                if( _pt4SampleSize ) ReadPt4Block( offset, buffer, pointFactor );
                else ReadBlock( offset, buffer, pointFactor );
            }
            catch(Exception e)
            {
                Console.WriteLine(e.GetType().Name + e.Message);
            }
			finally {
			}
        }
        // pt3 file read

        //if there is data packet read from file
        //otherwise return 0;
        public int ReadPt3Packet(byte[] buf)
        {
            int pktSz = 0;
            if (pt3Reader == null)
                return 0;
            if (pt3Reader.PeekChar() != -1)
            {
                buf[0] = pt3Reader.ReadByte();
                long curPos = pt3Reader.BaseStream.Position, maxLen = pt3Reader.BaseStream.Length;
                if (maxLen - curPos >= buf[0])
                {
                    pt3Reader.ReadBytes(buf[0]).CopyTo(buf, 1);
                    pktSz = buf[0] + 1;
                }
                else pt3Reader.BaseStream.Position = curPos - 1;
            }
            return pktSz;
        }
        public int ReadPt3Packet(byte[] buf, long pos)
        {
            if (pt3Reader == null)
                return 0;
            long curPos = pt3Reader.BaseStream.Position;
            pt3Reader.BaseStream.Position = pos;
            int pktSz = 0;
            if (pt3Reader.PeekChar() != -1)
            {
                buf[0] = pt3Reader.ReadByte();
                long pktPos = pt3Reader.BaseStream.Position;
                long maxLen = pt3Reader.BaseStream.Length;
                if (maxLen - pktPos >= buf[0])
                {
                    pt3Reader.ReadBytes(buf[0]).CopyTo(buf, 1);
                    pktSz = buf[0] + 1;
                }
                else pt3Reader.BaseStream.Position = pktPos;
            }
            pt3Reader.BaseStream.Position = curPos;
            return pktSz;
        }


        //read the pt3Reader at the position for 1 byte
        //
        // Parameters:
        //     pos
        //
        // Return Value:
        //     the byte at position (true) or -1(false)
        //     all others are error
        public int ReadPt3Byte(long pos, ref byte val)
        {
            int ret = -1;
            if (pt3Reader == null)
                return ret;
            long curPos = pt3Reader.BaseStream.Position;
            pt3Reader.BaseStream.Position = pos;
            if (pos < pt3Reader.BaseStream.Length)
                ret = pt3Read.ReadByte();
            if (ret != -1)
                val = (byte)ret;
            pt3Reader.BaseStream.Position = curPos;
            return ret;
        }
        void WriteCd4Point(CalibratedObs obs)
        {
			if (cd5Writer == null) return;
			GlobalSetting _setting = GlobalSetting.GetSettings();
            if ((_setting.captureDataMask & _setting.chanMain) != 0)
            {
                if (obs.isMissing)
                {
                    cd5Writer.Write(SampleEngine.missingRawCurrent);
                    cd5Writer.Write(SampleEngine.missingRawCurrent);
                    cd5Writer.Write(SampleEngine.missingRawCurrent);
                }
                else
                {
                    cd5Writer.Write(CalFromCurrent(obs.minMainCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.avgMainCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.maxMainCurrent));
                }
            }
            if ((_setting.captureDataMask & _setting.chanUSB) != 0)
            {
                if (obs.isMissing)
                {
                    cd5Writer.Write(SampleEngine.missingRawCurrent);
                    cd5Writer.Write(SampleEngine.missingRawCurrent);
                    cd5Writer.Write(SampleEngine.missingRawCurrent);
                }
                else
                {
                    cd5Writer.Write(CalFromCurrent(obs.minUsbCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.avgUsbCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.maxUsbCurrent));
                }
            }
            if ((_setting.captureDataMask & _setting.chanAux) != 0)
            {
                if (obs.isMissing)
                {
                    cd5Writer.Write(SampleEngine.missingRawCurrent);
                    cd5Writer.Write(SampleEngine.missingRawCurrent);
                    cd5Writer.Write(SampleEngine.missingRawCurrent);
                }
                else
                {
                    cd5Writer.Write(CalFromCurrent(obs.minAuxCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.avgAuxCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.maxAuxCurrent));
                }
            }
            if (obs.isMissing)
            {
                cd5Writer.Write(SampleEngine.missingRawVoltage);
                cd5Writer.Write(SampleEngine.missingRawVoltage);
                cd5Writer.Write(SampleEngine.missingRawVoltage);
            }
            else
            {
                Channel voltsel = (_device._statusPacket.leds & 0x8) != 0 ? Channel.Aux : Channel.Main;
                float minVolt = voltsel == Channel.Aux ? cd4obs.minAuxVoltage : cd4obs.minMainVoltage;
                float avgVolt = voltsel == Channel.Aux ? cd4obs.avgAuxVoltage : cd4obs.avgMainVoltage;
                float maxVolt = voltsel == Channel.Aux ? cd4obs.maxAuxVoltage : cd4obs.maxMainVoltage;
                cd5Writer.Write(cd4RawFromVolt(minVolt, cd4obs.orMarker0, cd4obs.orMarker1));
                cd5Writer.Write(cd4RawFromVolt(avgVolt, cd4obs.orMarker0, cd4obs.orMarker1));
                cd5Writer.Write(cd4RawFromVolt(maxVolt, cd4obs.orMarker0, cd4obs.orMarker1));
            }
            cd5Writer.Flush();
        }

        public static ushort Pt5StatusOffset()
        {
            return 272; //fixed by spec.
        }
        public static ushort Pt4StatusOffset()
        {
            return 272; //fixed by spec.
        }
        public static ushort Pt4StatusSize()
        {
            return (ushort)pmapi.LVstatusPacketSize;
        }
        public static ushort Pt5SampleOffset()
        {
            return 1024; //fixed by spec.
        }
        public static ushort Pt4SampleOffset()
        {
            return 1024; //fixed by spec.
        }
        public static ushort Pt5SampleSize()
        {
            GlobalSetting _setting = GlobalSetting.GetSettings();
            ushort val = 0;
            if ((_setting.captureDataMask & _setting.chanMain) != 0) val = (ushort)(val + 4);
            if ((_setting.captureDataMask & _setting.chanUSB) != 0) val = (ushort)(val + 4);
            if ((_setting.captureDataMask & _setting.chanAux) != 0) val = (ushort)(val + 4);
            val = (ushort)(val + 2);
            return val;
        }
        public static ushort Pt4SampleSize()
        {
            GlobalSetting _setting = GlobalSetting.GetSettings();
            ushort val = 0;
            if ((_setting.captureDataMask & _setting.chanMain) != 0) val = (ushort)(val + 2);
            if ((_setting.captureDataMask & _setting.chanUSB) != 0) val = (ushort)(val + 2);
            if ((_setting.captureDataMask & _setting.chanAux) != 0) val = (ushort)(val + 2);
            val = (ushort)(val + 2);
            return val;
        }
        void PadBinaryFile( BinaryWriter wr, long length )
        {
            while( ( length - wr.BaseStream.Position ) >= 8 ) wr.Write( (long)0 );
            while( ( length - wr.BaseStream.Position ) >= 4 ) wr.Write( (int)0 );
            while( ( length - wr.BaseStream.Position ) >= 2 ) wr.Write( (short)0 );
            while( ( length - wr.BaseStream.Position ) > 0 ) wr.Write( (byte)0 );
        }

        public void WriteConfigSectionPt4(BinaryWriter wr, ref PowerToolBinData data)
        {
            if (wr != null)
            {
                long curPos = wr.BaseStream.Position;
                wr.BaseStream.Position = 0;

                wr.Write(data.headSize);
                wr.Write(data.name);
                wr.Write(data.batterySize);
                wr.Write(data.captureDate);
                wr.Write(data.serialNumber);
                wr.Write((int)data.calibrationStatus);
                wr.Write((int)data.voutSetting);
                wr.Write(data.voutValue);

                wr.Write(data.hardwareRate);
                wr.Write(data.softwareRate = data.hardwareRate); //[SEP/2016]We don't need  software rate separately

                wr.Write((Int32)(Byte)data.powerField);
                wr.Write((Int32)(Byte)data.currentField);
                wr.Write((Int32)(Byte)data.voutField);
                wr.Write(data.captureSetting);
                wr.Write(data.swVersion);

                wr.Write((int)data.runMode);
                wr.Write(data.exitCode);
                wr.Write(data.totalCount);

                ushort statusOffset = Pt4StatusOffset();
                wr.Write(statusOffset);

                ushort statusSize = Pt4StatusSize();
                wr.Write(statusSize);

                ushort sampleOffset = Pt4SampleOffset();
                wr.Write( sampleOffset );

                ushort sampleSize = Pt4SampleSize();
                wr.Write(sampleSize);

                ushort mainVoltageSetting;
                ushort bits = 3;
                if ((_device._statusPacket.pmStatus & 0x1) != 0)
                {
                    mainVoltageSetting = (ushort)((2.0f + _device._statusPacket.mainVoltageSetting * 0.01f) * 1e6f / 125.0f);
                }
                else
                {
                    mainVoltageSetting = (ushort)(_device._statusPacket.fineObs.mainVoltage & ~bits);
                }
                wr.Write(mainVoltageSetting);
                wr.Write(_device._statusPacket.usbVoltage);
                wr.Write(_device._statusPacket.auxVoltage);

                wr.Write(_setting.captureDataMask);
                wr.Write(_setting.selectionData.sampleCount);
                wr.Write(_setting.selectionData.missingCount);
                wr.Write((float)_setting.selectionData.sumMainVoltage);
                wr.Write((float)_setting.selectionData.sumMainCurrent);
                wr.Write((float)_setting.selectionData.sumMainPower);

                wr.Write((float)_setting.selectionData.sumUsbVoltage);
                wr.Write((float)_setting.selectionData.sumUsbCurrent);
                wr.Write((float)_setting.selectionData.sumUsbPower);

                wr.Write((float)_setting.selectionData.sumAuxVoltage);
                wr.Write((float)_setting.selectionData.sumAuxCurrent);
                wr.Write((float)_setting.selectionData.sumAuxPower);

                PadBinaryFile( wr, statusOffset );
                writeField(_device._statusPacket, wr);
                PadBinaryFile( wr, sampleOffset );
                wr.Flush();
                wr.BaseStream.Position = curPos;
            }
        }        
        //PT5 file part
        public void WriteConfigSectionPt5(BinaryWriter wr, ref PowerToolBinData data)
        {
            if (wr != null)
            {
                long curPos = wr.BaseStream.Position;
                wr.BaseStream.Position = 0;

                wr.Write(data.headSize);
                wr.Write(data.name);
                wr.Write(data.batterySize);
                wr.Write(data.captureDate);
                wr.Write(data.serialNumber);
                wr.Write((int)data.calibrationStatus);
                wr.Write((int)data.voutSetting);
                wr.Write(data.voutValue);

                wr.Write(data.hardwareRate);
                wr.Write(data.softwareRate = data.hardwareRate); //[SEP/2016]We don't need  software rate separately

                wr.Write((Int32)(Byte)data.powerField);
                wr.Write((Int32)(Byte)data.currentField);
                wr.Write((Int32)(Byte)data.voutField);
                wr.Write(data.captureSetting);
                wr.Write(data.swVersion);

                wr.Write((Int32)data.runMode);
                wr.Write(data.exitCode);
                wr.Write(data.totalCount);

                ushort statusOffset = Pt5StatusOffset();
                wr.Write(statusOffset);

                ushort statusSize = Pt4StatusSize();
                wr.Write(statusSize);

                ushort sampleOffset = Pt5SampleOffset();
                wr.Write( sampleOffset );

                ushort sampleSize = Pt5SampleSize();
                wr.Write(sampleSize);

                ushort mainVoltageSetting;
                ushort bits = 3;
                if ((_device._statusPacket.pmStatus & 0x1) != 0)
                {
                    mainVoltageSetting = (ushort)((2.0f + _device._statusPacket.mainVoltageSetting * 0.01f) * 1e6f / 125.0f);
                }
                else
                {
                    mainVoltageSetting = (ushort)(_device._statusPacket.fineObs.mainVoltage & ~bits);
                }
                wr.Write(mainVoltageSetting);
                wr.Write(_device._statusPacket.usbVoltage);
                wr.Write(_device._statusPacket.auxVoltage);

                wr.Write(_setting.captureDataMask);
                wr.Write(_setting.selectionData.sampleCount);
                wr.Write(_setting.selectionData.missingCount);
                wr.Write((float)_setting.selectionData.sumMainVoltage);
                wr.Write((float)_setting.selectionData.sumMainCurrent);
                wr.Write((float)_setting.selectionData.sumMainPower);

                wr.Write((float)_setting.selectionData.sumUsbVoltage);
                wr.Write((float)_setting.selectionData.sumUsbCurrent);
                wr.Write((float)_setting.selectionData.sumUsbPower);

                wr.Write((float)_setting.selectionData.sumAuxVoltage);
                wr.Write((float)_setting.selectionData.sumAuxCurrent);
                wr.Write((float)_setting.selectionData.sumAuxPower);

                PadBinaryFile( wr, statusOffset );
                writeField(_device._statusPacket, wr);
                PadBinaryFile( wr, sampleOffset );

                wr.Flush();
                wr.BaseStream.Position = curPos;
            }
        }

        public void writeField(object dataStructure, BinaryWriter wr)
        {
            foreach (var info in dataStructure.GetType().GetFields())
            {
                string valueasstring = info.GetValue(dataStructure).ToString();

                switch (info.FieldType.ToString())
                {
                    case "System.Byte":
                    case "PowerTool.UsbPassthroughMode":
                    case "PowerTool.pmapi+PacketType":
                        wr.Write((Byte)info.GetValue(dataStructure));
                        break;
                    case "System.SByte":
                        wr.Write((SByte)info.GetValue(dataStructure));
                        break;
                    case "System.UInt16":
                        wr.Write((UInt16)info.GetValue(dataStructure));
                        break;
                    case "System.Single":
                        wr.Write((Byte)Single.Parse(valueasstring));
                        break;
                    case "System.UInt32":
                        wr.Write((UInt32)info.GetValue(dataStructure));
                        break;
                    case "System.Int16":
                        wr.Write((Int16)info.GetValue(dataStructure));
                        break;
                    case "System.Int32":
                        wr.Write((Int32)info.GetValue(dataStructure));
                        break;
                    case "PowerTool.pmapi+Observation":
                        pmapi.Observation obj = (pmapi.Observation)info.GetValue(dataStructure);
                        writeField(obj, wr);
                        break;
                }
            }
        }

        public void WriteConfigSectionPt5( ref PowerToolBinData data )
        {
            WriteConfigSectionPt5( pt5Writer, ref data );
        }

        public int CalFromCurrent(float current)
        {
            int val = 0;
            val = (int)(current * 1000);
            if (current == float.PositiveInfinity)
            {
                val = SampleEngine.missingRawCurrent;
            }
            return val;
        }
        void UpdatePt5SampleCount(ulong addSamples)
        {
            if (ptReader != null && pt5Writer != null && addSamples != 0)
            {
                long prPos = ptReader.BaseStream.Position;
                long pwPos = pt5Writer.BaseStream.Position;
                ptReader.BaseStream.Position = 136;
                ulong cntSamples = ptReader.ReadUInt64();
                cntSamples += addSamples;
                pt5Writer.BaseStream.Position = 136;
                pt5Writer.Write(cntSamples);
                pt5Writer.Flush();
                ptReader.BaseStream.Position = prPos;
                pt5Writer.BaseStream.Position = pwPos;
            }
        }
        public void WritePt4MissingData( uint sampleCount )
        {
            try
            {
                uint total = sampleCount;
                if (pt5Writer != null)
                {
                    long prPos = pt5Writer.BaseStream.Position;
                    pt5Writer.BaseStream.Seek(0, SeekOrigin.End);
                    for (uint i = 0; i < total; ++i)
                    {
                        if ((_setting.captureDataMask & _setting.chanMain) != 0) pt5Writer.Write(SampleEngine.missingRawCurrent);
                        if ((_setting.captureDataMask & _setting.chanUSB) != 0) pt5Writer.Write(SampleEngine.missingRawCurrent);
                        if ((_setting.captureDataMask & _setting.chanAux) != 0) pt5Writer.Write(SampleEngine.missingRawCurrent);
                        pt5Writer.Write(SampleEngine.missingRawVoltage);
                    }
                    pt5Writer.BaseStream.Position = prPos;
                }
            } catch { }
        }
        ushort cd4RawFromVolt(float voltage, bool orMarker0, bool orMarker1)
        {
            ushort val = SampleEngine.missingRawVoltage;
            if (voltage != float.PositiveInfinity)
            {
                val = (ushort)(1.0e6 * Math.Max(0, voltage) / 125.0);
                val &= 0xFFFC;
                if (orMarker0) val |= 1;
                if (orMarker1) val |= 2;
            }
            return val;
        }

        public static ManualResetEvent _writingCD5 = new ManualResetEvent(false);
 
        public ulong WritePt5Packet(byte[] buf, bool updateStats, bool flush)
        {
            ulong addSamples = 0;
            ulong nextCount = 1;
            try {
                if( pt5Writer != null ) {
                    long posw = pt5Writer.BaseStream.Position;
                    pt5Writer.BaseStream.Seek( 0, SeekOrigin.End );
                    if( _device._HVPMProtcol ) {
                        byte[] pkt = _device.SwizzleUSB( buf );
                        pt5Engine.processUSBPacket( pkt );
                    }
                    else pt5Engine.ProcessPacket( buf );

                    if( pt5Engine.CalObsCount > 0 ) {
                        ArrayList list = pt5Engine.GetCalObsList();
                        if( list != null && list.Count > 0 ) {
                            foreach( CalibratedObs item in list ) {
                                bool missing = Math.Abs( item.avgMainCurrent ) >= 1e20;
                                int count = 1;
                                // if its sync-mode and the packet has more than one samples it spans more than one 
                                // all samples will have the same value so we need to duplicate it as well.
                                for( int i = 0; i < count; i ++ ) {
                                    if( _setting.usbPassthroughMode == UsbPassthroughMode.Sync && count > 1 )
                                        item.orMarker1 = item.andMarker1 = ( i == ( count - 1 ) ); // just the lowest sample
                                    if( updateStats ) {
                                        if( missing ) {
                                            if( !_device.checkFirmwareRevision ) {
                                                _setting.selectionData.missingCount ++;
                                            }
                                        } else {
                                            _setting.selectionData.sumMainCurrent += item.avgMainCurrent;
                                            _setting.selectionData.sumMainPower += ( item.avgMainPower );
                                            _setting.selectionData.sumMainVoltage += ( item.avgMainVoltage );
                                            _setting.selectionData.sumUsbCurrent += item.avgUsbCurrent;
                                            _setting.selectionData.sumUsbPower += ( item.avgUsbPower );
                                            _setting.selectionData.sumUsbVoltage += ( item.avgUsbVoltage );
                                            _setting.selectionData.sumAuxCurrent += item.avgAuxCurrent;
                                            _setting.selectionData.sumAuxPower += ( item.avgAuxPower );
                                            _setting.selectionData.sumAuxVoltage += ( item.avgAuxVoltage );
                                        }
                                        _setting.selectionData.sampleCount += nextCount;
                                    }
                                    if( ( _setting.captureDataMask & _setting.chanMain ) != 0 ) {
                                        if( !missing ) {
                                            pt5Writer.Write( CalFromCurrent( item.avgMainCurrent ) );
                                            if( !_firstwrite )
                                            {
                                                _firstwrite = true;
                                            }
                                        } else {
                                            pt5Writer.Write( SampleEngine.missingRawCurrent );
                                        }
                                    }
                                    if( ( _setting.captureDataMask & _setting.chanUSB ) != 0 ) {
                                        if( !missing ) {
                                            pt5Writer.Write( CalFromCurrent( item.avgUsbCurrent ) );
                                        } else {
                                            pt5Writer.Write( SampleEngine.missingRawCurrent );
                                        }
                                    }
                                    if( ( _setting.captureDataMask & _setting.chanAux ) != 0 ) {
                                        if( !missing ) {
                                            pt5Writer.Write( CalFromCurrent( item.avgAuxCurrent ) );
                                        } else {
                                            pt5Writer.Write( SampleEngine.missingRawCurrent );
                                        }
                                    }
                                    if( _setting.usbPassthroughMode == UsbPassthroughMode.Sync && count > 1 )
                                        item.andMarker1 = item.orMarker1 = ( i >= ( count - 1 ) ); // just the highest sample
                                    float value = ( _device._statusPacket.leds & 0x8 ) != 0 ? item.avgAuxVoltage : item.avgMainVoltage;
                                    if( missing ) {
                                        pt5Writer.Write( SampleEngine.missingRawVoltage );
                                    } else {
                                        ushort intVal = (ushort) (1.0e6 * Math.Max( 0, value ) / 62.5 / 8);
                                        switch( _voltageSelector ) {
                                            case Channel.Main:
                                            case Channel.USB:
                                                if( _device._statusPacket.hardwareRevision < 2 ) intVal *= 2;
                                                break;
                                            case Channel.Aux:
                                                if( _device._statusPacket.hardwareRevision < 3 ) intVal *= 2;
                                                break;
                                        }
                                        intVal &= 0xFFFC;
                                        if( item.orMarker0 ) intVal |= 1;
                                        if( item.orMarker1 ) intVal |= 2;    
                                        pt5Writer.Write( intVal );

                                    }
                                }
                            }
                            addSamples += ( ulong )list.Count;
                        }
                    }
                    pt5Writer.Flush();
                    if( cd5Writer != null ) cd5Writer.Flush();
                    if( flush && cd5Writer != null && cd4obs.sampleCount != 0 ) {
                        WriteCd4Point( cd4obs );
                        cd4obs.SetMissing( 0 );
                    }
                    pt5Writer.BaseStream.Position = posw;
                }
            }
            catch( Exception e )
            {
                // background thread don't throw exceptions.  
                String str = e.Message;
            }
            return addSamples;
        }
        public void WritePackets( bool flush, bool updateStats )
        {
            ulong addSamples = 0;
            List<byte[]> list = new List<byte[]>();
            byte[] packetBuf = new byte[pmapi.maxPacketSize];
            _device.GetPacketsFromQueue( 0, ref list );
            if( list.Count > 0 ) {
                for( int i = 0; i < list.Count; i++ ) {
                    byte[] item = list[i];
                    addSamples += WritePt5Packet( item, updateStats, ( flush && i == list.Count - 1 ) );

                }
                UpdatePt5SampleCount( addSamples );
            }
        }
        public int ModifyConfigTotalCount(ulong lastPos, ulong countOfLastPos)
        {
            if (pt5Writer != null)
            {
                try
                {
                    long prPos = pt5Writer.BaseStream.Position;

                    pt5Writer.BaseStream.Position = 136;
                    pt5Writer.Write(lastPos + countOfLastPos);

                    pt5Writer.Flush();
                    pt5Writer.BaseStream.Position = prPos;
                } catch( IOException )
                {
                    //if file is not on ntfs disk the pt5 file is not pre-allocated
                    //file size information is not pre-saved in metadata
                    //so we cannot set file end of none-ntfs disk.
                    //return error to host     

                    if( bIsNTFS ) return -1;
                    else return -2;
                }
            }
            return 0;
        }
        /// <summary>
        /// Just used on capturing. to fix the swSampleRate
        /// The main reason for this is new sample rate mode, 
        /// based on the sampleRateMode, in cmdLine, swSampleRate is not initialized.
        /// </summary>
        /// <param name="sampleRate"></param>
        public void ModifyConfigSWSampleRate( float sampleRate )
        {
            if( pt5Writer != null )
            {
                long prPos = pt5Writer.BaseStream.Position;

                pt5Writer.BaseStream.Position = 72;
                pt5Writer.Write( sampleRate );

                pt5Writer.Flush();
                pt5Writer.BaseStream.Position = prPos;                
            }
        }

        public long getFileSize()
        {
            return pt5Read.Length;
        }
        public static void CopyFileTo(string sourceFile, string targetFile)
        {
            File.Copy(sourceFile, targetFile, true);
        }

        public static void DeleteFile(string sourceFile)
        {
            if (File.Exists(sourceFile))
            {
                try
                {
                    File.Delete(sourceFile);
                }
                catch (IOException e)
                {
                    Console.WriteLine("Can't delete temp data file.  Reason:");
                    Console.WriteLine(e.Message);
                }
            }
        }

        public static string[] SearchDataFile(string path, string pattern)
        {
            return Directory.GetFiles(path, pattern, SearchOption.TopDirectoryOnly);
        }

        public PowerToolVersion GetFileVersion()
        {
            long curPos = ptReader.BaseStream.Position;
            ptReader.BaseStream.Position = 118; // offset of SW version in pt5
            PowerToolVersion ptv = new PowerToolVersion( ptReader.ReadString().Trim() );
            ptReader.BaseStream.Position = curPos;
            return ptv;
        }

        public static void FillBinStruct(ref PowerToolBinData binData)
        {
            try
            {
                GlobalSetting _setting = GlobalSetting.GetSettings();
                binData.headSize = (int)DataFileOperator.HEADSIZE;
                binData.name = GlobalString.GS_FormTitle.PadRight(19, ' ');
                binData.batterySize = _setting.batterySize;
                if (_setting.captureDate != 0)
                {
                    binData.captureDate = _setting.captureDate;
                }
                else
                {
                    binData.captureDate = DateTime.Now.ToBinary();
                }

                if (_setting.serialNumber != null)
                {
                    binData.serialNumber = _setting.serialNumber.PadRight(19, ' ');
                }
                else
                {
                    binData.serialNumber = "";
                    binData.serialNumber = binData.serialNumber.PadRight(19, ' ');
                }
                binData.calibrationStatus = CalibrationStatus.OK;

                binData.voutSetting = _setting.voutSetting;
                binData.voutValue = _setting.vout;
                binData.hardwareRate = _setting.hwSampleRate;
                binData.softwareRate = _setting.hwSampleRate; // They were the same before, now are the same and we have only one sampling rate

                binData.powerField = _setting.powerField;
                binData.currentField = _setting.currentField;
                binData.voutField = _setting.voltageField;
                binData.captureSetting = _setting.triggerSettingCode.PadRight(29, ' ');
                binData.swVersion = PowerToolVersion.Current.ToString().PadRight( 9, ' ' );

                binData.runMode = _setting.runMode;
                binData.exitCode = (int)_setting.exitCode;
                binData.totalCount = 0;
            } catch { }
        }

        public static void ReadConfig(ref PowerToolBinData binData)
        {
            GlobalSetting _setting = GlobalSetting.GetSettings();

            _setting.batterySize = binData.batterySize;
            _setting.captureDate = binData.captureDate;
            _setting.serialNumber = binData.serialNumber.Trim();
            _setting.calStatus = binData.calibrationStatus;
            _setting.voutSetting = binData.voutSetting;
            _setting.vout = binData.voutValue;

            _setting.hwSampleRate = binData.hardwareRate;
            _setting.swSampleRate = _setting.hwSampleRate;

            _setting.powerField = binData.powerField;
            _setting.currentField = binData.currentField;
            _setting.voltageField = binData.voutField;
            _setting.triggerSettingCode = binData.captureSetting.Trim();
            _setting.triggerSettingStruct = TriggerCodeAnalyzer.CodeToTriggerSetting( _setting.triggerSettingCode );
            _setting.runMode = binData.runMode ;
            _setting.exitCode = (ExitCode)binData.exitCode;
            CmdLineParser.ParseCaptureMask( _setting, ref _setting.fieldCount );
        }

        public Int16 ConvertToPt4Sample(int raw)
        {
            if (raw > Int16.MaxValue) {
                raw = (int)(raw / 250f); // 1 / 250 = 0.004
                raw |= 1;
            }
            Int16 ret = (Int16)raw;
            return ret;
        }

        public struct Sample
        {
            public long sampleIndex;
            public double timeStamp;
            public bool mainPresent;
            public double mainCurrent;
            public double mainVoltage;
            public bool usbPresent;
            public double usbCurrent;
            public double usbVoltage;		
            public bool auxPresent;	
            public double auxCurrent;
            public double auxVoltage;
            public bool markerPresent;
            public bool marker0;
            public bool marker1;
            public bool missing;
        }
        public struct PT4Sample
        {
            public Int16 mainCurrent;
            public Int16 USBCurrent;
            public Int16 AuxCurrent;
            public UInt16 Voltage;
        }
        public void GetSample(long sampleIndex, bool restore, ref Sample sample, ref PT4Sample pt4sample)
        {
            sample.sampleIndex = sampleIndex;
            sample.timeStamp = 1.0 * sampleIndex / 5000;
            sample.mainPresent = (_setting.captureDataMask & _setting.chanMain) != 0;
            sample.usbPresent = (_setting.captureDataMask & _setting.chanUSB) != 0;
            sample.auxPresent = (_setting.captureDataMask & _setting.chanAux) != 0;
            sample.markerPresent = true;
            sample.missing = false;
            long count = Pt5SampleSize();
            if (count == 0) return;
            long filePos = ptReader.BaseStream.Position;
            pmapi.StatusPacket sp = GetStatusPacket(true);
            long fpLocTmp = Pt5SampleOffset() + count * sampleIndex;
            if (filePos != fpLocTmp) ptReader.BaseStream.Position = fpLocTmp;

            sample.mainVoltage = 2.0 + sp.mainVoltageSetting * 0.01;
            sample.usbVoltage = sp.usbVoltage * 125.0 / 1.0e6;
            if (sp.hardwareRevision < 2) sample.usbVoltage /= 2;
            sample.auxVoltage = sp.auxVoltage * 125.0 / 1.0e6;
            if (sp.hardwareRevision < 3)
            {
                sample.auxVoltage /= 2;
            }
            if (sample.mainPresent)
            {
                int tmp = ptReader.ReadInt32();
                if (!_firstread)
                {
                    _firstread = true;
                }
                sample.missing = sample.missing || tmp == SampleEngine.missingRawCurrent;
                if (!sample.missing)
                {
                    bool marker0 = ( tmp & 1 ) != 0;
                    pt4sample.mainCurrent = ConvertToPt4Sample(tmp);
                    sample.mainCurrent = (tmp & ~1) / 1000f;
                }
            }
            if (sample.usbPresent)
            {
                int tmp = ptReader.ReadInt32();
                sample.missing = sample.missing || tmp == SampleEngine.missingRawCurrent;
                if (!sample.missing)
                {
                    bool marker0 = ( tmp & 1 ) != 0;
                    pt4sample.USBCurrent = ConvertToPt4Sample(tmp);
                    sample.usbCurrent = tmp / 1000f;
                }
            }
            if (sample.auxPresent)
            {
                int tmp = ptReader.ReadInt32();
                sample.missing = sample.missing || tmp == SampleEngine.missingRawCurrent;
                if (!sample.missing)
                {
                    bool marker0 = ( tmp & 1 ) != 0;
                    pt4sample.AuxCurrent = ConvertToPt4Sample(tmp);
                    sample.auxCurrent = tmp / 1000f;
                }
            }
            UInt16 tmpUShort = ptReader.ReadUInt16();
            pt4sample.Voltage = tmpUShort;
            sample.missing = sample.missing || tmpUShort == SampleEngine.missingRawVoltage;
            if (!sample.missing)
            {
                Channel voltsel = (sp.leds & 0x8) != 0 ? Channel.Aux : Channel.Main;
                sample.marker0 = ( tmpUShort & 1 ) != 0;
                sample.marker1 = ( tmpUShort & 2 ) != 0;
                tmpUShort &= 0xFFFC;
                double voltage = tmpUShort * 125.0 / 1.0e6;
                if (voltsel == Channel.Aux)
                {
                    sample.auxVoltage = voltage;
                    if (sp.hardwareRevision < 3)
                    {
                        sample.auxVoltage /= 2;
                    }
                }
                else
                {
                    sample.mainVoltage = voltage;
                    if (sp.hardwareRevision < 2)
                    {
                        sample.mainVoltage /= 2;
                    }
                }
            }
            if (restore) ptReader.BaseStream.Position = filePos;

        }
        public void GetPt4Sample(long sampleIndex, bool restore, ref Sample sample, ref PT4Sample pt4sample)
        {
            sample.sampleIndex = sampleIndex;
            sample.timeStamp = 1.0 * sampleIndex / 5000;
            sample.mainPresent = (_setting.captureDataMask & _setting.chanMain) != 0;
            sample.usbPresent = (_setting.captureDataMask & _setting.chanUSB) != 0;
            sample.auxPresent = (_setting.captureDataMask & _setting.chanAux) != 0;
            sample.markerPresent = true;
            sample.missing = false;
            long count = Pt4SampleSize();
            if (count == 0) return;
            long filePos = ptReader.BaseStream.Position;
            pmapi.StatusPacket sp = GetStatusPacket(true);
            long fpLocTmp = Pt5SampleOffset() + count * sampleIndex;
            if (filePos != fpLocTmp) ptReader.BaseStream.Position = fpLocTmp;

            sample.mainVoltage = 2.0 + sp.mainVoltageSetting * 0.01;
            sample.usbVoltage = sp.usbVoltage * 125.0 / 1.0e6;
            if (sp.hardwareRevision < 2) sample.usbVoltage /= 2;
            sample.auxVoltage = sp.auxVoltage * 125.0 / 1.0e6;
            if (sp.hardwareRevision < 3)
            {
                sample.auxVoltage /= 2;
            }
            if (sample.mainPresent)
            {
                Int16 tmp = ptReader.ReadInt16();
                if (!_firstread)
                {
                    _firstread = true;
                }
                sample.missing = sample.missing || tmp == SampleEngine.PT4missingRawCurrent;
                if (!sample.missing)
                {
                    bool marker0 = ( tmp & 1 ) != 0;
                    pt4sample.mainCurrent = tmp;
                    sample.mainCurrent = (tmp & ~1) / 1000f;
                    if (marker0)
                    {
                        sample.mainCurrent *= 250.0;
                    }
                }
            }
            if (sample.usbPresent)
            {
                Int16 tmp = ptReader.ReadInt16();
                sample.missing = sample.missing || tmp == SampleEngine.PT4missingRawCurrent;
                if (!sample.missing)
                {
                    bool marker2 = ( tmp & 1 ) != 0;
                    pt4sample.USBCurrent = tmp;
                    sample.usbCurrent = ( tmp & ~1 ) / 1000f;
                    if (marker2)
                    {
                        sample.usbCurrent *= 250.0;
                    }
                }
            }
            if (sample.auxPresent)
            {
                Int16 tmp = ptReader.ReadInt16();
                sample.missing = sample.missing || tmp == SampleEngine.PT4missingRawCurrent;
                if (!sample.missing)
                {
                    bool marker0 = ( tmp & 1 ) != 0;
                    pt4sample.AuxCurrent = tmp;
                    sample.auxCurrent = ( tmp & ~1 ) / 1000f;
                    if (marker0)
                    {
                        sample.auxCurrent *= 250.0;
                    }
                }
            }
            UInt16 tmpUShort = ptReader.ReadUInt16();
            pt4sample.Voltage = tmpUShort;
            sample.missing = sample.missing || tmpUShort == SampleEngine.missingRawVoltage;
            if (!sample.missing)
            {
                Channel voltsel = (sp.leds & 0x8) != 0 ? Channel.Aux : Channel.Main;
                sample.marker0 = ( tmpUShort & 1 ) != 0;
                sample.marker1 = ( tmpUShort & 2 ) != 0;
                tmpUShort &= 0xFFFC;
                double voltage = tmpUShort * 125.0 / 1.0e6;
                if (voltsel == Channel.Aux)
                {
                    sample.auxVoltage = voltage;
                    if (sp.hardwareRevision < 3)
                    {
                        sample.auxVoltage /= 2;
                    }
                }
                else
                {
                    sample.mainVoltage = voltage;
                    if (sp.hardwareRevision < 2)
                    {
                        sample.mainVoltage /= 2;
                    }
                }
            }
            if (restore) ptReader.BaseStream.Position = filePos;
        }
        public pmapi.StatusPacket GetStatusPacket(bool restore)
        {
            long filePos = ptReader.BaseStream.Position;
            ptReader.BaseStream.Position = 144;
            ushort offset = ptReader.ReadUInt16();
            ushort count = ptReader.ReadUInt16();
            byte[] packet = new byte[count];
            ptReader.BaseStream.Position = offset;
            ptReader.Read(packet, 0, count);
            pmapi.StatusPacket sp = pmapi.MakeStatusPacket(packet);
            if (restore) ptReader.BaseStream.Position = filePos;
            return sp;
        }
    }
}
