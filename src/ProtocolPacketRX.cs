/*
 * Collects the bytes of a received packet in a 512-byte buffer and reads them back as bytes,
 * little-endian 16- and 32-bit integers and floats. The store index and the read index advance
 * separately, so values come out in the order they were added.
 */
using System;

namespace Bratetor.Comms
{
    public class ProtocolPacketRX
    {
        public MsgRpt Command;
        public ushort MessageDataLength = 0;
        protected ushort ui16MessageBufferStoreIndex = 0;
        protected ushort ui16MessageBufferReadIndex = 0;

        public bool CRCPassed = false;
        public PacketType Type;
        protected const int SIZE_MESSAGE_BUFFER = 512;
        protected byte[] MessageDataBuffer = new byte[SIZE_MESSAGE_BUFFER];


        public void AddToMessageBuffer(byte ui8Data)
        {
            MessageDataBuffer[ui16MessageBufferStoreIndex] = ui8Data;
            ui16MessageBufferStoreIndex++;

            // Once the buffer is full, the store index stays at 511, so each further byte
            // overwrites the last slot instead of running past the end.
            if (ui16MessageBufferStoreIndex == SIZE_MESSAGE_BUFFER)
            {
                ui16MessageBufferStoreIndex = Convert.ToUInt16(SIZE_MESSAGE_BUFFER - 1);
            }
        }

        public byte GetByte()
        {
            byte res = MessageDataBuffer[ui16MessageBufferReadIndex];
            ui16MessageBufferReadIndex++;

            return res;
        }

        public UInt16 GetShort()
        {
            UInt16 res;

            res = GetByte();
            // The low byte comes first: bytes 0x34 then 0x12 give 0x1234.
            res += (UInt16)(GetByte() << 8);

            return res;
        }

        public UInt32 GetLong()
        {
            UInt32 res;

            res = GetByte();
            res += (UInt32)(GetByte() << 8);
            res += (UInt32)(GetByte() << 16);
            res += (UInt32)(GetByte() << 24);

            return res;
        }

        public Single GetFloat()
        {
            Byte[] Data = new byte[4];

            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = GetByte();
            }

            // BitConverter.ToSingle reads the four bytes in the host's byte order.
            return BitConverter.ToSingle(Data, 0);
        }
    }
}
