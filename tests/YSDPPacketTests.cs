/*
 * Tests that YSDPPacket.FromData parses packets made by ToData, both plain requests and hand-built
 * responses carrying length-prefixed maker, model and host names. Response builds each response
 * from a request, so its header and layout come from ToData. The refusal test then corrupts copies
 * of it one field at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace VXL1_16P_FirmwareUpdater.Tests
{
    public class YSDPPacketTests
    {
        /// <summary>
        /// A request from ToData turned into a response with an info block, less its last cut
        /// bytes, with the length field set to match.
        /// </summary>
        private static byte[] Response(int cut)
        {
            List<byte> packet = new List<byte>(new YSDPPacket(IPAddress.Parse("198.51.100.11")).ToData());
            // Byte 6 is overwritten with 0x80, after which the tests expect IsResponse to be true.
            packet[6] = 0x80;
            List<byte> info = new List<byte>();
            foreach (string text in new string[] { "Ralleria", "VXL1-16P", "host" })
            {
                // Each name is written as a one-byte length followed by its ASCII bytes, so the
                // block is 9 + 9 + 5 = 23 bytes.
                info.Add((byte)text.Length);
                info.AddRange(Encoding.ASCII.GetBytes(text));
            }
            // The last byte gets the full size of 23 even when bytes are cut, so a cut block
            // declares more than it holds.
            packet[packet.Count - 1] = (byte)info.Count;
            packet.AddRange(info.Take(info.Count - cut));
            // Bytes 4 and 5 hold the number of bytes after the first six, high byte first.
            packet[4] = (byte)((packet.Count - 6) / 256);
            packet[5] = (byte)((packet.Count - 6) % 256);
            return packet.ToArray();
        }

        [Fact]
        public void FromData_ReadsRequestAndResponse()
        {
            YSDPPacket request = new YSDPPacket();
            Assert.True(request.FromData(new YSDPPacket(IPAddress.Parse("198.51.100.1")).ToData()));
            Assert.False(request.IsResponse());
            Assert.Equal("198.51.100.1", request.GetIPAddress());
            Assert.Equal("_ypa-scp", request.GetServiceName());

            YSDPPacket response = new YSDPPacket();
            Assert.True(response.FromData(Response(0)));
            Assert.True(response.IsResponse());
            Assert.Equal("198.51.100.11", response.GetIPAddress());
            Assert.Equal("Ralleria", response.GetMakerName());
            Assert.Equal("VXL1-16P", response.GetModelName());
            Assert.Equal("host", response.GetHostName());
        }

        [Fact]
        public void FromData_RefusesBadHeaderLengthAndCutInfoBlock()
        {
            byte[] badHeader = Response(0);
            badHeader[0] = (byte)'X';
            Assert.False(new YSDPPacket().FromData(badHeader));

            byte[] badLength = Response(0);
            // Declares one byte more than the packet actually holds.
            badLength[5]++;
            Assert.False(new YSDPPacket().FromData(badLength));

            Assert.False(new YSDPPacket().FromData(Response(2)));
        }
    }
}
