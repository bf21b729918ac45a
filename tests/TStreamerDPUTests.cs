/*
 * Checks the byte layout that the two PDU classes build with CreatePDUBuff, with no network
 * involved.
 */
using System.Linq;
using Xunit;

namespace mcast.Tests
{
    public class TStreamerDPUTests
    {
        [Fact]
        public void PayloadPDUIsHeaderThenChunk()
        {
            byte[] header = { 1, 16, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E };
            byte[] full = Enumerable.Range(0, 1360).Select(i => (byte)i).ToArray();
            byte[] last = { 9, 8, 7 };
            // Each argument has distinct bytes, showing the header holds 1 and 16, then the third,
            // second, first, fourth and fifth arguments big-endian.
            Assert.Equal(header.Concat(full), new TStreamerDPU_Payload(full, 0x0506, 0x0304, 0x0102, 0x0708090A, 0x0B0C0D0E).CreatePDUBuff());
            Assert.Equal(header.Concat(last), new TStreamerDPU_Payload(last, 0x0506, 0x0304, 0x0102, 0x0708090A, 0x0B0C0D0E).CreatePDUBuff());
        }

        [Fact]
        public void DescriptionPDUIsHeaderThenText()
        {
            Assert.Equal(new byte[] { 2, 4, 0x01, 0x02, 1, 3, (byte)'a', (byte)'b', (byte)'c' },
                new TStreamerDPU_Desc(0x0102, "abc").CreatePDUBuff());
        }
    }
}
