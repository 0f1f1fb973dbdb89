/*
 * Drives a Bluetooth serial-port acquisition device. connectBT discovers devices, connects to the
 * one whose address matches and returns its stream. Start stores that stream with the resolution,
 * rate, channel count and gain, then sends the first command. readData then pulls one frame per
 * call, resynchronising on a two-byte header and scaling each value to a float. Every later
 * command reuses the settings that Start stored, so ChangeGain, ChangeNotchFilter,
 * getImpedanceOffline and Stop assume Start has run. Each command is five bytes framed by 0xFE and
 * 0xFF, with the operation in byte 1 and packed settings in bytes 2 and 3.
 */
using System;
using System.IO;
using InTheHand.Net.Sockets;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;

namespace api_comm
{
    public class WELROTRAStream : IBRIStream
    {
        /// <summary>
        /// Equals 8388607; readData divides each decoded sample by it at both resolutions.
        /// </summary>
        float floatFullScale = (float)Math.Pow(2, 23) - 1;

        /// <summary>
        /// Indexed by the low nibble of the second header byte. A frame matches when the entry
        /// equals the configured channel count: 0x35 gives index 5, whose entry is 32. Indexes 11
        /// to 15 hold zero.
        /// </summary>
        private int[] ChannelSet = new int[] { 1, 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024, 0, 0, 0, 0, 0 };

        private int[] m_Header;
        private float[] m_Data;
        private int[,] m_RawData;
        private int[,] _tempRaw;

        private bool[] ChannelEnable;
        /// <summary>
        /// Set by Start and read by readData and by every command builder after it.
        /// </summary>
        private int _channel, _samplerate, _resolution, _gain;
        
        private Stream _sr = null;

        /// <summary>
        /// The first header byte minus 0xF0, so it falls within intMin..intMax only for bytes 0xF0
        /// to 0xFF.
        /// </summary>
        private int intGetCounter;
        /// <summary>
        /// Filled by processImpedance. The same array is returned on every call, so a caller's
        /// reference sees later updates, and unmatched slots keep their earlier values.
        /// </summary>
        private int[] ImpedanceByte = new int[9];
        private int intMin = 0, intMax = 15;
        /// <summary>
        /// Running totals since construction: frames that needed a resync, and bytes skipped while
        /// resyncing.
        /// </summary>
        private int intGetDataLose = 0, intLostByte = 0;

        BluetoothAddress btAddress;
        BluetoothClient btClient = null;
        BluetoothDeviceInfo[] btDeviceInfoArray;

        private string[] strBTName;
        private string[] strBTAddress;
        BluetoothEndPoint btEndPoint = null;

        /// <summary>
        /// Powers the radio up if it is off, then asks for up to 20 devices. It connects to each
        /// device whose address string equals tempaddress exactly, and with several matches the
        /// last connection wins. When none match, it returns whatever _sr already held, which may
        /// be null.
        /// </summary>
        public Stream connectBT(String tempaddress)
        {
            try
            {
                BluetoothRadio myRadio = BluetoothRadio.PrimaryRadio;
                if (myRadio != null)
                {
                    if (myRadio.Mode == RadioMode.PowerOff)
                    {
                        BluetoothRadio.PrimaryRadio.Mode = RadioMode.Connectable;
                    }
                }

                btClient = new BluetoothClient();

                btDeviceInfoArray = btClient.DiscoverDevices(20, true, false, true);
                if (btDeviceInfoArray.Length == 0)
                {
                    btClient = null;
                    btAddress = null;
                    btDeviceInfoArray = null;
                    // Nothing found, so nothing matches: the previous _sr is returned, as below.
                    return _sr;
                }


                strBTName = new String[btDeviceInfoArray.Length];
                strBTAddress = new String[btDeviceInfoArray.Length];
                for (int i = 0; i < btDeviceInfoArray.Length; ++i)
                {
                    String deviceAddress = btDeviceInfoArray[i].DeviceAddress.ToString();
                    if (deviceAddress == tempaddress)
                    {
                        _sr = _connectBT(btDeviceInfoArray[i].DeviceAddress);
                    }
                }
                return _sr;
            }
            catch (Exception ex)
            {
                // Only the message survives the rethrow, so callers see a plain Exception without
                // the original type or stack.
                btClient = null;
                throw new Exception(ex.Message);
            }
        }

        private Stream _connectBT(BluetoothAddress address)
        {
            try
            {
                // The discovery client is released before the connecting client takes its place.
                btClient.Dispose();
                btClient = new BluetoothClient();

                // Pairing is requested before connecting to the serial-port service. The returned
                // stream belongs to the new btClient.
                BluetoothSecurity.PairRequest(address, "0000");
                btEndPoint = new BluetoothEndPoint(address, BluetoothService.SerialPort);
                btClient.Connect(btEndPoint);
                return btClient.GetStream();
            }
            catch (Exception ex)
            {
                btClient = null;
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Must run before readData or any other command, because it records the stream and the
        /// settings they reuse. A null stream is stored, but nothing is sent.
        /// </summary>
        public void Start(Stream sr, int Resolution, int SampleRate, int Channel, int Gain)
        {
            _sr = sr;
            try
            {
                if (_sr != null)
                {
                    _channel = Channel;
                    _samplerate = SampleRate;
                    _resolution = Resolution;
                    _gain = Gain;

                    // The opcode comes from getTStCommand(0), which is 0x07. Example: 24 bits, 512
                    // Hz, 8 channels and gain 6 give FE 07 09 03 FF.
                    byte[] upCommand = new byte[5] { 0xFE, getTStCommand(0), GetResolutionRateCommand(Resolution, SampleRate), GetGainChannelCommand(Channel, Gain), 0xFF };
                    _sr.Write(upCommand, 0, 5);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Reads exactly one frame: a two-byte header (resynchronised if needed), then the value
        /// bytes, then a trailer whose length depends on the channel count. DataLost receives the
        /// cumulative resync count, not a figure for this frame alone.
        /// </summary>
        public float[] readData(out int DataLost)
        {
            try
            {
                DataLost = ReadHeaderAndCheckCounter();

                // A 64-channel frame carries 65 values, so only in that case does the array hold
                // one entry more than _channel.
                int valueCount = (_channel == 64) ? (_channel + 1) : _channel;
                m_Data = new float[valueCount];
                // Three bytes per value at 24 bits, two at 16.
                m_RawData = new int[valueCount, _resolution / 8];
                _tempRaw = new int[valueCount, _resolution / 8];
                int tempInt;

                for (int i = 0; i < valueCount; ++i)
                {
                    for (int j = 0; j < _resolution / 8; ++j)
                    {
                        m_RawData[i, j] = _sr.ReadByte();
                        // ReadByte gives -1 once the link has closed, which is no data byte.
                        if (m_RawData[i, j] < 0)
                            throw new EndOfStreamException();
                        _tempRaw[i, j] = m_RawData[i, j];
                    }

                    // Values are big-endian and signed, and subtracting 256 turns the first byte
                    // into two's complement. Example at 24 bits, bytes FF FF FE: -1*65536 +
                    // 255*256 + 254 = -2.
                    if (m_RawData[i, 0] >= 128)
                    {
                        _tempRaw[i, 0] = m_RawData[i, 0] - 256;
                    }

                    // At 16 bits the two bytes fill the upper positions, as if a zero low byte
                    // followed, so the same 24-bit full scale applies.
                    if (_resolution == 24)
                        tempInt = _tempRaw[i, 0] * 65536 + _tempRaw[i, 1] * 256 + _tempRaw[i, 2];
                    else
                        tempInt = _tempRaw[i, 0] * 65536 + _tempRaw[i, 1] * 256;
                    // Computes 2.4 * raw / 8388607, then divides by 1365 below; a raw value of -2
                    // gives about -4.19e-10.
                    m_Data[i] = 2.4f * tempInt / floatFullScale;
                    m_Data[i] = m_Data[i] / 1365;

                }
                // Consumes the trailer so that the next call starts at a header.
                setLeadOnOff(_sr, _channel);
                return m_Data;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Resends opcode 0x02 with the stored resolution and rate, plus the new gain packed with
        /// the stored channel count. The new gain also feeds later commands.
        /// </summary>
        public void ChangeGain(int Gain)
        {
            try
            {
                if (_sr != null)
                {
                    _gain = Gain;
                    byte[] upCommand = new byte[5] { 0xFE, 0x02, 0x00, 0x00, 0xFF };
                    upCommand[2] = GetResolutionRateCommand(_resolution, _samplerate);
                    upCommand[3] = GetGainChannelCommand(_channel, _gain);

                    _sr.Write(upCommand, 0, 5);
                    _sr.Flush();

                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Enabling sends opcode 0x05 with the 50/60 choice in byte 2. Disabling sends 0x04 with
        /// the resolution and rate byte in its place. Byte 3 always packs the stored gain and
        /// channel count, and nothing is sent without a stream.
        /// </summary>
        public void ChangeNotchFilter(Boolean NotchFilter, Boolean Notch60)
        {
            try
            {
                if (_sr != null)
                {
                    byte[] upCommand;
                    if (NotchFilter)
                    {
                        if (Notch60) // Change Notch Filter to 60 Hz
                        {
                            upCommand = new byte[] { 0xFE, 0x05, 0x00, 0x00, 0xFF };
                            upCommand[3] = GetGainChannelCommand(_channel, _gain);
                            _sr.Write(upCommand, 0, 5);
                            _sr.Flush();
                        }
                        else // Change Notch Filter to 50 Hz
                        {
                            upCommand = new byte[] { 0xFE, 0x05, 0x01, 0x00, 0xFF };
                            upCommand[3] = GetGainChannelCommand(_channel, _gain);
                            _sr.Write(upCommand, 0, 5);
                            _sr.Flush();
                        }
                    }
                    else // Change Notch Filter to None
                    {
                        upCommand = new byte[] { 0xFE, 0x04, 0x00, 0x00, 0xFF };
                        upCommand[2] = GetResolutionRateCommand(_resolution, _samplerate);
                        upCommand[3] = GetGainChannelCommand(_channel, _gain);
                        _sr.Write(upCommand, 0, 5);
                        _sr.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends opcode 0x01 and parses the reply from the same stream that readData uses, so their
        /// bytes would mix if both ran at once. Without a stream, it returns the previous values.
        /// </summary>
        public int[] getImpedanceOffline()
        {
            try
            {
                if (_sr != null)
                {
                    byte[] upCommand = new byte[] { 0xFE, 0x01, 0x00, 0x00, 0xFF };
                    _sr.Write(upCommand, 0, 5);
                    processImpedance();
                }
                return this.ImpedanceByte;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Expects FE 20, then nine slots, each an index byte plus two big-endian value bytes. A
        /// slot is stored only when its index equals the next expected one, and only then are its
        /// value bytes read. Example: 03 01 2C stores 300 at index 3. One trailing byte is read in
        /// every case.
        /// </summary>
        private void processImpedance()
        {
            int j = 0;
            if ((_sr.ReadByte() == 0xFE) && (_sr.ReadByte() == 0x20))
            {
                for (int i = 2; i < 29; i += 3)
                {
                    if (_sr.ReadByte() == j)
                    {
                        this.ImpedanceByte[j] = _sr.ReadByte() * 256 + _sr.ReadByte();
                        j++;
                    }
                }
            }
            _sr.ReadByte();
        }

        /// <summary>
        /// Sends opcode 0x00 with the stored settings, then releases the stream, so further reads
        /// need a new stream passed to Start.
        /// </summary>
        public void Stop()
        {
            try
            {
                byte[] upCommand = new byte[5] { 0xFE, 0x00, GetResolutionRateCommand(_resolution, _samplerate), GetGainChannelCommand(_channel, _gain), 0xFF };
                _sr.Write(upCommand, 0, 5);
                _sr.Flush();

                _sr.Dispose();
                _sr.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns the running resync count, not the count for this header alone.
        /// </summary>
        private int ReadHeaderAndCheckCounter()
        {
            try
            {
                m_Header = new int[2];

                for (int i = 0; i < 2; ++i)
                {
                    m_Header[i] = _sr.ReadByte();
                }
                intGetCounter = m_Header[0] - 0xF0; //caculate the received counter number

                // The frame is treated as aligned only when the counter is in range and the
                // channel nibble matches. Otherwise the code moves one byte at a time until both
                // do, and counts one lost frame for the whole resync.
                if (((intMin > intGetCounter) || (intMax < intGetCounter)) || (ChannelSet[m_Header[1] % 16] != _channel))//判斷byte是否有跑掉
                {
                    while (((intMin > intGetCounter) || (intMax < intGetCounter)) || ChannelSet[(m_Header[1] % 16)] != _channel)
                    {
                        // Slides the two-byte window forward by one byte. Example: header 12 F3
                        // followed by 23 gives window F3 23, counter 3 and nibble 3, whose entry
                        // is 8, so an 8-channel stream resumes after one skipped byte.
                        m_Header[0] = m_Header[1];
                        m_Header[1] = _sr.ReadByte();
                        if (m_Header[1] < 0)
                            throw new EndOfStreamException();
                        intGetCounter = m_Header[0] - 0xF0; //caculate the received counter number
                        intLostByte += 1;
                    }
                    intGetDataLose += 1;

                }

                return intGetDataLose;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private void setLeadOnOff(Stream sr, int Channel)
        {
            try
            {
                this.ChannelEnable = new bool[Channel];

                // Skips Channel/8 bytes above 16 channels and 2 bytes otherwise: 64 channels skip
                // 8, 32 skip 4 and 8 skip 2. The bytes are discarded.
                for (int i = 0; i < ((Channel > 16) ? (Channel / 8) : 2); ++i)
                {
                    sr.ReadByte();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Maps 0 to 6 onto 0x07 to 0x0D and any other value onto 0x00. Start always passes 0.
        /// </summary>
        private byte getTStCommand(int TotalTime)
        {
            byte TST = 0x00;
            if (TotalTime == 0)
                TST = 0x07;
            else if (TotalTime == 1)
                TST = 0x08;
            else if (TotalTime == 2)
                TST = 0x09;
            else if (TotalTime == 3)
                TST = 0x0A;
            else if (TotalTime == 4)
                TST = 0x0B;
            else if (TotalTime == 5)
                TST = 0x0C;
            else if (TotalTime == 6)
                TST = 0x0D;

            return TST;
        }

        /// <summary>
        /// The high nibble is 0 for 24 bits and 1 for any other resolution. The low nibble is log2
        /// of the rate, truncated, so 1000 Hz gives 9, the same as 512 Hz. Example: 16 bits at 1024
        /// Hz gives 0x1A.
        /// </summary>
        private Byte GetResolutionRateCommand(int Resolution, int SampleRate)
        {
            int Temp_Resolution;
            if (Resolution == 24)
            {
                Temp_Resolution = 0x00;
            }
            else //== 16
            {
                Temp_Resolution = 0x01;
            }

            int Temp_SampleRate = (int)Math.Log(SampleRate, 2);

            return (Byte)((Temp_Resolution << 4) + Temp_SampleRate);
        }

        /// <summary>
        /// The high nibble codes the gain: 6 becomes 0, 8 becomes 5, 12 becomes 6, and any other
        /// value is passed through. The low nibble is the truncated log2 of the channel count.
        /// Example: 64 channels with gain 8 give (5&lt;&lt;4)+6 = 0x56.
        /// </summary>
        private byte GetGainChannelCommand(int Channel, int Gain)
        {
            int Temp_Gain;
            if (Gain == 6)
                Temp_Gain = 0x00;
            else if (Gain == 8)
                Temp_Gain = 0x05;
            else if (Gain == 12)
                Temp_Gain = 0x06;
            else
                Temp_Gain = Gain;

            int Temp_Channel = (int)Math.Log(Channel, 2);

            return (Byte)((Temp_Gain << 4) + Temp_Channel);
        }
    }
}
