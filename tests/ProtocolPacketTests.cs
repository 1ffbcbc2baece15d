using System;
using Bratetor.Comms;
using Xunit;

namespace Bratetor.Comms.Tests
{
    public class ProtocolPacketTests
    {
        // CRC-16, polynomial 0x1021, initial value 0, MSB first.
        static ushort Crc(byte[] data, int start, int count)
        {
            ushort crc = 0;
            for (int i = start; i < start + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int b = 0; b < 8; b++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        [Fact]
        public void CommandWithDataIsFramedWithItsCrc()
        {
            ProtocolPacketTX packet = new ProtocolPacketTX(MsgCmd.ECHO);
            packet.AddByte(0x11);
            packet.AddShort(0x3322);
            packet.FinalizePacket();

            byte[] body = { 8, 0x66, (byte)MsgCmd.ECHO, 0x11, 0x22, 0x33 };
            ushort crc = Crc(body, 0, body.Length);
            byte[] expected = { 2, 8, 0x66, 72, 0x11, 0x22, 0x33, (byte)crc, (byte)(crc >> 8), 3 };

            Assert.Equal(expected.Length, packet.frameLength);
            Assert.Equal(expected, new ArraySegment<byte>(packet.RawPacketBuffer, 0, packet.frameLength));
            Assert.Throws<UnauthorizedAccessException>(() => packet.AddByte(1));
        }
    }
}
