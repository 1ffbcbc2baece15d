using System;
using System.Linq;
using System.Text;

namespace Bratetor.Comms
{
    public class ProtocolPacketTX
    {
        /* Packet layout = SOF | Frame Length | Packet Type | Command | Optional Data | CRC | EOF */

        protected const int SIZE_PACKET_BUFFER = 64;
        public byte frameLength = 0;
        public PacketType Type;
        public MsgCmd Command;
        protected ushort ui16PacketBufferStoreIndex = 0;
        public bool IsSaved = false;
        /// <summary>
        /// Bytes: [0]=2 start, [1]=length, [2]=0x66, [3]=command, data, CRC low, CRC high, 3 end.
        /// </summary>
        public Byte[] RawPacketBuffer = new byte[SIZE_PACKET_BUFFER];

        public enum PacketType
        {
            MasterRequest = 0x66,
            SlaveBroadcast = 0x68,
            SlaveResponse = 0x6A,
        }

        public ProtocolPacketTX(MsgCmd command)
        {
            Command = command;            // Set command type
            AddPayloadDataToPacket(2);    // Set container to know to start
            // Length starts at 2 and AddByte raises it to 3 after its own increment; every later
            // AddByte adds 1, so it ends up equal to the number of bytes from index 1 up to the
            // last data byte.
            AddByte(2);                   //  Set length. Counter incremented by one for proprietary use of CRC. Don't decrement.
            AddByte((byte)PacketType.MasterRequest); // Message sent from host to Bratetor device.
            AddByte((byte)command);       // Set command
        }

        public void FinalizePacket()
        {
            // Calculate the packet's CRC. -1 needs to be applied to the length as it has been increased by 3 to place the bit sequence at a
            // special location in the Bratetor ASIC.

            Byte[] CRC_Bytes = BitConverter.GetBytes(CalculateCRC(ref RawPacketBuffer, Convert.ToByte(RawPacketBuffer[1] - 1)));

            AddPayloadDataToPacket(CRC_Bytes[0]);
            AddPayloadDataToPacket(CRC_Bytes[1]);
            // After this, further Add calls throw because IsSaved is set.
            AddPayloadDataToPacket(3);
            IsSaved = true;
        }

        internal void FinalizePacketWithBadCRC()
        {
            // Calculate the packet's CRC. -1 needs to be applied to the length as it has been increased by 3 to place the bit sequence at a
            // special location in the Bratetor ASIC.

            ushort crc = CalculateCRC(ref RawPacketBuffer, Convert.ToByte(RawPacketBuffer[1] - 1));
            // The CRC is deliberately off by one, so the receiving device must reject the packet;
            // the result wraps at 0xFFFF.
            ushort crc2 = (ushort)(crc + 1);

            Byte[] CRC_Bytes = BitConverter.GetBytes(crc2);

            AddPayloadDataToPacket(CRC_Bytes[0]);
            AddPayloadDataToPacket(CRC_Bytes[1]);
            AddPayloadDataToPacket(3);
            IsSaved = true;
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and initial value 0, taken MSB first over
        /// buffer[1..Size-1]. Returns 0 when Size is not below the buffer length.
        /// </summary>
        private ushort CalculateCRC(ref byte[] buffer, byte Size)
        {
            ushort wCRC = 0; //Crc cleared to zeros
            if (Size >= buffer.Length)
            {
                //Size is greater than array
                return 0;
            }

            for (byte i = 1; i < Size; i++)   //we assume 2 CRC bytes at end of frame
            {
                wCRC ^= (ushort)(buffer[i] << 8);    //Place byte on upper half of CRC
                for (byte j = 0; j < 8; j++)
                {
                    if ((wCRC & 0x8000) > 0)
                        wCRC = (ushort)((wCRC << 1) ^ 0x1021);
                    else
                        wCRC <<= 1;
                }
            }
            return wCRC;
        }

        private void vFlushPacketBuffer()
        {
            ui16PacketBufferStoreIndex = 0;

            for (int i = 0; i < SIZE_PACKET_BUFFER; i++)
            {
                RawPacketBuffer[i] = 0;
            }
        }

        private void AddPayloadDataToPacket(byte ui8Data)
        {
            if (!IsSaved)
            {
                RawPacketBuffer[ui16PacketBufferStoreIndex] = ui8Data;
                ui16PacketBufferStoreIndex++;

                // Writes past 64 bytes keep overwriting the last slot instead of failing, so an
                // oversized packet loses its tail silently.
                if (ui16PacketBufferStoreIndex == SIZE_PACKET_BUFFER)
                {
                    ui16PacketBufferStoreIndex = Convert.ToUInt16(SIZE_PACKET_BUFFER - 1);
                }
            }
            else
            {
                throw new UnauthorizedAccessException("The packet has already been finalized. Create a new packet and start again.");
            }
        }

        public void AddByte(byte Data)
        {
            AddPayloadDataToPacket(Data);
            RawPacketBuffer[1]++;
            frameLength = RawPacketBuffer[1];
            // frameLength adds the start and end bytes around the counted length.
            frameLength += 2;
        }

        public void AddShort(UInt16 Data)
        {
            AddByte((byte)Data);
            AddByte((byte)(Data >> 8));
        }

        public void AddLong(UInt32 Data)
        {
            AddByte((byte)Data);
            AddByte((byte)(Data >> 8));
            AddByte((byte)(Data >> 16));
            AddByte((byte)(Data >> 24));
        }

        public void AddFloat(float fData)
        {
            byte[] temp = BitConverter.GetBytes(fData);

            for (int i = 0; i < temp.Length; i++)
            {
                AddByte(temp[i]);
            }
        }
    }
}
