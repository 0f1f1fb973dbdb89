/*
 * Checks WELROTRAStream on in-memory streams, with no link or device: the bytes its commands
 * write, and how readData decodes 24-bit, 16-bit and 64-channel frames. It also checks how
 * readData skips stray bytes while totalling lost data, and how getImpedanceOffline parses the
 * reply. Frame and Counts let the expected values be written as plain integer counts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using api_comm;
using Xunit;

namespace tests
{
    public class WELROTRAStreamTests
    {
        /// <summary>
        /// A stream started on the given bytes: Start writes its command over five leading bytes,
        /// and the reads go on from there.
        /// </summary>
        static WELROTRAStream Started(int resolution, int channels, IEnumerable<byte> input)
        {
            WELROTRAStream stream = new WELROTRAStream();
            // A MemoryStream reads and writes at one shared position, so Start's command
            // overwrites the five zeros and the reads begin at the first input byte.
            stream.Start(new MemoryStream(new byte[5].Concat(input).ToArray()), resolution, 1024, channels, 6);
            return stream;
        }

        /// <summary>
        /// One frame: header, each 24-bit value as its top width bytes, big-endian, then the trailer.
        /// </summary>
        static IEnumerable<byte> Frame(int counter, int channelCode, int width, int trailer, int[] values)
        {
            yield return (byte)(0xF0 + counter);
            yield return (byte)channelCode;
            foreach (int value in values)
                for (int b = 2; b > 2 - width; b--)
                    yield return (byte)(value >> (8 * b));
            for (int i = 0; i < trailer; i++)
                yield return 0;
        }

        /// <summary>
        /// Turns decoded values back into 24-bit counts.
        /// </summary>
        static int[] Counts(float[] data)
        {
            // Inverts the decode's scale, under which 8388607 counts become 2.4 / 1365; the
            // rounding absorbs float error.
            return data.Select(v => (int)System.Math.Round(v * 1365 / 2.4 * 8388607)).ToArray();
        }

        [Fact]
        public void CommandsCarryTheConfiguration()
        {
            MemoryStream sr = new MemoryStream();
            WELROTRAStream stream = new WELROTRAStream();
            stream.Start(sr, 24, 1000, 8, 6);
            stream.ChangeNotchFilter(true, true);
            stream.ChangeNotchFilter(true, false);
            stream.ChangeNotchFilter(false, false);
            stream.ChangeGain(8);
            stream.Stop();
            // Each command is 0xFE, a code, two setting bytes and 0xFF. The notch calls send 05
            // 00, 05 01 and 04, and after ChangeGain(8) the last setting byte stays 0x53 through
            // Stop.
            Assert.Equal(new byte[] {
                0xFE, 0x07, 0x09, 0x03, 0xFF,
                0xFE, 0x05, 0x00, 0x03, 0xFF,
                0xFE, 0x05, 0x01, 0x03, 0xFF,
                0xFE, 0x04, 0x09, 0x03, 0xFF,
                0xFE, 0x02, 0x09, 0x53, 0xFF,
                0xFE, 0x00, 0x09, 0x53, 0xFF }, sr.ToArray());
        }

        [Fact]
        public void ReadDataDecodesFrames()
        {
            int lost;
            // -2 is 0xFFFFFE and 74565 is 0x012345, which checks both sign extension and byte
            // order.
            int[] values = { -2, 74565, 0, 1, 0, 0, 0, -1 };
            WELROTRAStream stream = Started(24, 8, Frame(0, 3, 3, 2, values));
            Assert.Equal(values, Counts(stream.readData(out lost)));

            // These are multiples of 256, since only the top two bytes travel: 66048 is 0x010200.
            int[] values16 = { -512, 66048, 0, 256, 0, 0, 0, -256 };
            stream = Started(16, 8, Frame(0, 3, 2, 2, values16));
            Assert.Equal(values16, Counts(stream.readData(out lost)));

            // 64 channels: 65 values and 8 trailer bytes, then the next frame.
            int[] first = Enumerable.Range(1, 65).ToArray();
            int[] second = Enumerable.Range(-65, 65).ToArray();
            stream = Started(24, 64, Frame(0, 6, 3, 8, first).Concat(Frame(1, 6, 3, 8, second)));
            Assert.Equal(first, Counts(stream.readData(out lost)));
            Assert.Equal(second, Counts(stream.readData(out lost)));
            Assert.Equal(0, lost);
        }

        [Fact]
        public void ReadDataResyncsOverStrayBytesAndKeepsTheLostTotal()
        {
            int lost;
            int[] values = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // Two stray bytes before frame 0 raise lost to 1, and one stray byte before frame 1
            // raises it to 2. So lost counts each resync rather than each byte, and the clean
            // third frame leaves the total unchanged.
            WELROTRAStream stream = Started(24, 8, new byte[] { 0, 0 }.Concat(Frame(0, 3, 3, 2, values))
                .Concat(new byte[] { 0 }).Concat(Frame(1, 3, 3, 2, values)).Concat(Frame(2, 3, 3, 2, values)));
            Assert.Equal(values, Counts(stream.readData(out lost)));
            Assert.Equal(1, lost);
            Assert.Equal(values, Counts(stream.readData(out lost)));
            Assert.Equal(2, lost);
            Assert.Equal(values, Counts(stream.readData(out lost)));
            Assert.Equal(2, lost);
        }

        [Fact]
        public void GetImpedanceOfflineReadsNineValues()
        {
            int[] impedance = { 0, 255, 256, 1000, 4095, 65535, 7, 300, 12 };
            List<byte> reply = new List<byte> { 0xFE, 0x20 };
            for (int i = 0; i < 9; i++)
                reply.AddRange(new byte[] { (byte)i, (byte)(impedance[i] >> 8), (byte)impedance[i] });
            reply.Add(0xFF);
            // Five more bytes for the impedance command.
            WELROTRAStream stream = Started(24, 8, new byte[5].Concat(reply));
            Assert.Equal(impedance, stream.getImpedanceOffline());
        }
    }
}
