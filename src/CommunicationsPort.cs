/*
 * Provides the transport-independent part of the controller link: framed protocol packets,
 * bootloader replies, request/response waiting and the events that report received data. A
 * subclass writes bytes through the two worker methods and feeds received chunks into
 * ExtractProtocolData or ExtractBootloaderData. The protocol parser is a byte-at-a-time state
 * machine that rebuilds a frame in aui8LocalPacketBuffer, checks its CRC and dispatches it by
 * command. Senders serialise on PortLock and then use TransmitLock, a one-slot semaphore, as a
 * signal. They clear ResponseOK, write, and block until a receive handler sets ResponseOK and
 * releases the semaphore, or until a timeout. That handshake holds only if every waiting path
 * releases the semaphore again in a finally block.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ZXYController;

namespace Bratetor.Comms
{
    /// <summary>
    /// Subclasses must implement Connect, Disconnect, SetCurrentMode, CommsThread and the two send
    /// workers.
    /// </summary>
    public abstract class CommunicationsPort
    {
        #region Constructor

        protected CommunicationsPort()
        { }

        #endregion

        #region Enumerations

        public enum CommsPortMode
        {
            Disconnected,
            Bootloader,
            Application,
        }

        public enum CommsType
        {
            USB,
            Serial,
        }

        public enum CommsPortCableStatus
        {
            Unknown,
            Detached,
            Attached
        }

        public enum CommsPortConnectionStatus
        {
            Unknown,
            Connected,
            Disconnected
        }

        /// <summary>
        /// States of the receive parser. Between frames it is back at WaitingForSTX, and its value
        /// persists across calls to ExtractProtocolData.
        /// </summary>
        protected enum COMMS_STREAM_STATE
        {
            WaitingForSTX       = 0,
            ReadingPacketLength = 1,
            WaitingForETX       = 2,
        }

        protected enum CommsState
        {
            XY,
            RAW,
            PROTOCOL,
        }

        protected enum CommPortEventData
        {
            PORT_CLOSE = 0x100,
            PORT_OPEN = 0x101,
        }

        /// <summary>
        /// SIZE_PACKET_DATA plus SIZE_MSGCODE_DATA, 4 + 1 = 5, is the fixed overhead of a frame's
        /// length field. That covers the length, type and command bytes and the two CRC bytes, so
        /// payload length is the length field minus 5.
        /// </summary>
        protected struct PacketStructure
        {
            public const byte SIZE_PACKET_DATA = 4;
            public const byte SIZE_MSGCODE_DATA = 1;
            public const byte SIZE_CRC_DATA = 2;
        }
        #endregion

        #region Constants

        /// <summary>
        /// Holds one frame being assembled. A length field is a single byte, at most 255, so a
        /// protocol frame never reaches this size.
        /// </summary>
        protected const short SIZE_LOCAL_PACKET_BUFFER = 2048;

        const byte CHAR_STX = 2;      // protocol stx
        const byte CHAR_ETX = 3;      // protocol etx

        #endregion

        #region Variables

        protected Thread commsThread;
        protected CommunicationsPort.CommsState CurrentCommsState = CommunicationsPort.CommsState.PROTOCOL;
        public CommsPortMode CurrentMode = CommsPortMode.Disconnected;
        public CommsPortConnectionStatus ConnectionStatus = CommsPortConnectionStatus.Unknown;
        public CommsPortCableStatus CableStatus = CommsPortCableStatus.Unknown;
        public CommsType CommsPortType;
        public short ProductId;
        /// <summary>
        /// Reused for each frame and cleared by FlushPacketBuffer on every STX.
        /// </summary>
        protected byte[] aui8LocalPacketBuffer = new byte[SIZE_LOCAL_PACKET_BUFFER];
        protected string BootloaderResponseString = "";
        /// <summary>
        /// Held for a whole send-and-wait exchange, so only one request is outstanding at a time.
        /// </summary>
        protected object PortLock = new object();

        protected int hConnEvent;
        protected bool TerminateCommsThreads;
        ProtocolPacketRX RxPacket;

        protected ushort ui16LocalPacketBufferStoreIndex;
        protected ushort ui16LocalPacketBufferReadIndex;
        protected byte ui8PacketLength;

        protected COMMS_STREAM_STATE StreamState;
        /// <summary>
        /// Initial and maximum count are both 1. A Release when the count is already 1 throws
        /// SemaphoreFullException, which the receive handlers catch.
        /// </summary>
        protected Semaphore TransmitLock = new Semaphore(1, 1);
        /// <summary>
        /// Cleared by a sender before it writes and set by a receive handler, so its value after
        /// the wait tells whether a reply came in.
        /// </summary>
        protected bool ResponseOK;
        protected byte BootloaderResponseCode;
        protected byte BootloaderResponseData;
        /// <summary>
        /// Milliseconds between the two most recent events raised through RunResponseTimer.
        /// </summary>
        public uint ResponseTimer;
        Stopwatch ResponseStopwatch = new Stopwatch();

        #endregion

        #region Misc Functions

        /// <summary>
        /// Cleans up windows handels and terminated the comms thread used by the background class.
        /// This function must be called by the client application as part of the exit sequence of the
        /// application.
        /// </summary>
        public void Dispose()
        {
            // Only sets the flag and closes the handle. It does not close any port.
            TerminateCommsThreads = true;

            if (hConnEvent != 0)
            {
                Win32Kernel32.CloseHandle(hConnEvent);
            }
        }
        #endregion

        #region Connection API

        /// <summary>
        /// This function can be used to discover if the comms port is connected or disconnected.
        /// </summary>
        public abstract CommsPortMode Connect();

        public abstract bool Disconnect();

        public abstract bool SetCurrentMode(CommsPortMode Mode);

        #endregion

        #region Thread Related Functions

        protected abstract void CommsThread();

        #endregion

        #region Data related Functions

        public byte GetBootloaderResponseCode() { return BootloaderResponseCode; }
        public byte GetBootloaderResponseData() { return BootloaderResponseData; }
        public string GetBootloaderResponseString() { return BootloaderResponseString; }

        /// <summary>
        /// Handles one received chunk as one bootloader reply. Subscribers get the raw bytes first,
        /// then the first byte is taken as the response code. Callers must pass a non-empty array,
        /// because data[0] is read without a check.
        /// </summary>
        protected void ExtractBootloaderData(byte[] data)
        {
            // check if a function is connected to this data, if so send the data as it arrives
            if (BootloaderPacketIsHandled())
                OnBootloaderPacketEvent(data);
            
            // Stored even for an unrecognised code, so GetBootloaderResponseCode returns the last
            // byte seen, valid or not.
            BootloaderResponseCode = data[0];

            switch (BootloaderResponseCode)
            {
                case ((byte)ResponseCode.COMMAND_OK):
                case ((byte)ResponseCode.COMMAND_ERROR):
                case ((byte)ResponseCode.COMMAND_WRITING_IN_PROGRESS):
                case ((byte)ResponseCode.COMMAND_ERROR_WRITING):
                case ((byte)ResponseCode.COMMAND_READING_IN_PROGRESS):
                case ((byte)ResponseCode.COMMAND_ERROR_READING):
                case ((byte)ResponseCode.COMMAND_SPLASH_SCREEN_SIZE):
	            case ((byte)ResponseCode.CONVERT_OK):
                case ((byte)ResponseCode.CONVERT_ERROR):
                case (0xAA):
                    {
                        // if the response is valid then return this as a valid response
                        if (BootloaderResponseCode == (byte)ResponseCode.CONVERT_ERROR)
                        {
                            // convert error messages need further extraction
                            BootloaderResponseString = "";
                            // Example: a chunk of CONVERT_ERROR, 5, 'A', 'B', 0, 'C' gives data 5
                            // and string "AB". The zero ends the text and 'C' is ignored.
                            BootloaderResponseData = data[1];
                            for (int i = 2; i < data.Length; i++)
                            {
                                if (data[i] == 0) break;
                                BootloaderResponseString += (char)(data[i]);
                            }
                        }

                        // ResponseOK is set before the release, so the woken sender sees true when
                        // it reads the flag.
                        ResponseOK = true;
                        try
                        {
                            TransmitLock.Release();
                        }
                        catch (SemaphoreFullException) { }
                        break;
                    }

                // An unrecognised code releases nothing, so a waiting sender stays blocked until
                // its timeout and then reads false.
                default:
                        // the response is invalid
                        ResponseOK = false;
                        break;
            }

        }

        /// <summary>
        /// Frame layout as parsed: STX, length L, type, command, payload of L - 5 bytes, CRC low
        /// byte, CRC high byte, ETX. Example: L = 7 means 9 bytes on the wire, 2 payload bytes at
        /// buffer[3] and buffer[4], and the CRC at buffer[5] and buffer[6].
        /// </summary>
        protected void ExtractProtocolData(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                switch (StreamState)
                {
                    case (COMMS_STREAM_STATE.WaitingForSTX):
                        // Bytes before an STX, including the tail of a dropped frame, are skipped
                        // here.
                        if (data[i] == CHAR_STX)
                        {
                            FlushPacketBuffer();
                            StreamState = COMMS_STREAM_STATE.ReadingPacketLength;
                            RxPacket = new ProtocolPacketRX();
                        }
                        break;

                    case (COMMS_STREAM_STATE.ReadingPacketLength):
                        {
                            ui8PacketLength = data[i];
                            // L below 5 cannot hold the overhead and is dropped. L = 5 is accepted
                            // with an empty payload.
                            if (ui8PacketLength < PacketStructure.SIZE_PACKET_DATA + PacketStructure.SIZE_MSGCODE_DATA)
                            {
                                // too short to hold the length, type, command and CRC bytes
                                StreamState = COMMS_STREAM_STATE.WaitingForSTX;
                                break;
                            }
                            // The length byte itself is stored at buffer[0], so it counts toward L
                            // and is covered by the CRC.
                            AddDataToLocalPacketBuffer(ui8PacketLength);
                            StreamState = COMMS_STREAM_STATE.WaitingForETX;
                            break;
                        }

                    case (COMMS_STREAM_STATE.WaitingForETX):
                        byte newData = data[i];
                        // Collects bytes until the buffer holds L bytes. The byte after that must
                        // be ETX.
                        if (ui16LocalPacketBufferStoreIndex < ui8PacketLength)
                        {
                            AddDataToLocalPacketBuffer(newData);
                            break;
                        }

                        if (newData == CHAR_ETX)
                        {
                            // we have a complete packet (apart from checking the CRC)
                            ushort CRC = GetCRC(ref aui8LocalPacketBuffer, (byte)(ui8PacketLength - PacketStructure.SIZE_CRC_DATA));

                            ushort receivedPacketCRC = 0;
                            if (ui8PacketLength > 1)
                                receivedPacketCRC = (ushort)((aui8LocalPacketBuffer[ui8PacketLength - 1] << 8) | aui8LocalPacketBuffer[ui8PacketLength - 2]);

                            // The CRC covers buffer[0] to buffer[L-3], that is L - 2 bytes, and is
                            // compared with the little-endian value in the last two stored bytes.
                            if (CRC == receivedPacketCRC)
                            {
                                RxPacket.CRCPassed = true;
                                // Type and command sit at fixed offsets 1 and 2, right after the
                                // length byte.
                                RxPacket.Type = (PacketType)aui8LocalPacketBuffer[1];
                                RxPacket.Command = (MsgRpt)aui8LocalPacketBuffer[2];
                                RxPacket.MessageDataLength = (byte)(ui8PacketLength - (PacketStructure.SIZE_PACKET_DATA + PacketStructure.SIZE_MSGCODE_DATA));
                                for (int j = 0; j < RxPacket.MessageDataLength; j++)
                                    RxPacket.AddToMessageBuffer(aui8LocalPacketBuffer[3 + j]);

                                StreamState = COMMS_STREAM_STATE.WaitingForSTX;

                                switch (RxPacket.Command)
                                {
                                    // Dropped without an event, without setting ResponseOK and
                                    // without releasing TransmitLock.
                                    case MsgRpt.TouchData:
                                    case MsgRpt.SingleTouchData:
                                        // don't care about these
                                        break;

                                    case MsgRpt.RawData:
                                    case MsgRpt.SingleRawData:
                                    case MsgRpt.ScannedData:
                                    case MsgRpt.TestData:
                                    case MsgRpt.MaxMeanStandDevData:// these commands are handled as a raw packet
                                        {
                                            // The payload is copied out of RxPacket in order
                                            // through GetByte, so the event gets a standalone
                                            // array. These commands also release nothing, so a
                                            // waiting sender is not woken by them.
                                            byte[] data16 = new byte[RxPacket.MessageDataLength];
                                            for (int k = 0; k < data16.Length; k++)
                                            {
                                                data16[k] = RxPacket.GetByte();
                                            }

                                            if (RawPacketEventIsHandled())
                                            {
                                                RawDataPacketEventArgs Args = new RawDataPacketEventArgs();
                                                Args.DataBuffer = data16;
                                                OnRawPacketEvent(Args);
                                            }

                                            break;
                                        }
                                    // Unlike the default case, this one does not release
                                    // TransmitLock, so a sender waiting on this reply returns only
                                    // after its timeout.
                                    case MsgRpt.CalibrationData:
                                        // these messages contain normal protocol responses
                                        if (ProtocolPacketEventIsHandled())
                                            OnProtocolPacketEvent(RxPacket);

                                        if (RxPacket.Command != MsgRpt.NotAcknowledge)
                                            ResponseOK = true;
                                        break;

                                    default:
                                        {
                                            if (ProtocolPacketEventIsHandled())
                                                OnProtocolPacketEvent(RxPacket);

                                            // A NotAcknowledge reply still wakes the sender below,
                                            // but ResponseOK stays false.
                                            if (RxPacket.Command != MsgRpt.NotAcknowledge)
                                                ResponseOK = true;

                                            // Wakes the sender blocked in SendProtocolPacket; when
                                            // nobody holds the semaphore (a reply to
                                            // SendProtocolPacketWithoutWaiting, or one after the
                                            // timeout) the release is ignored.
                                            try
                                            {
                                                TransmitLock.Release();
                                            }
                                            catch (SemaphoreFullException) { }
                                            break;
                                        }
                                }
                                
                            }
                            else
                            {
                                // Frames with a bad CRC are still reported to ProtocolPacket
                                // subscribers with CRCPassed false. They do not wake a sender.
                                RxPacket.CRCPassed = false;
                                if (ProtocolPacketEventIsHandled())
                                    OnProtocolPacketEvent(RxPacket);
                                StreamState = COMMS_STREAM_STATE.WaitingForSTX;
                            }
                        }
                        else
                        {
                            // last byte of the packet wasn't correct
                            StreamState = COMMS_STREAM_STATE.WaitingForSTX;
                        }
                        break;

                    default:
                        StreamState = COMMS_STREAM_STATE.WaitingForSTX;
                        break;
                }
            }
        }

        /// <summary>
        /// Zeroes the whole 2048-byte buffer on every STX, not just the part used by the previous
        /// frame.
        /// </summary>
        private void FlushPacketBuffer()
        {
            ui16LocalPacketBufferStoreIndex = 0;
            ui16LocalPacketBufferReadIndex = 0;
            for (int i = 0; i < SIZE_LOCAL_PACKET_BUFFER; i++) aui8LocalPacketBuffer[i] = 0;
        }

        private void AddDataToLocalPacketBuffer(byte data)
        {
            aui8LocalPacketBuffer[ui16LocalPacketBufferStoreIndex] = data;
            ui16LocalPacketBufferStoreIndex++;
            // Stops the index at the last slot, so extra bytes keep overwriting index 2047 instead
            // of running past the array.
            if (ui16LocalPacketBufferStoreIndex == SIZE_LOCAL_PACKET_BUFFER)
                ui16LocalPacketBufferStoreIndex = Convert.ToUInt16(SIZE_LOCAL_PACKET_BUFFER - 1);
        }

        /// <summary>
        /// Throws InvalidOperationException for a packet that is not finalized, before any lock is
        /// taken.
        /// </summary>
        public bool SendProtocolPacket(ProtocolPacketTX Packet)
        {
            bool rv = false;
            if (Packet.IsSaved)
            {
                // A repeat happens only after the worker returns false. Once rv is true, the
                // remaining passes do nothing.
                for (int i = 0; i < 6; i++)
                {
                    if (rv == false)
                    {
                        // wait until PortLock is released to proceed
                        lock (PortLock)
                        {
                            // The first WaitOne takes the semaphore; the second blocks until the
                            // reply handler releases it or 2 seconds pass, and the final Release
                            // restores the count for the next sender, also when the write throws.
                            TransmitLock.WaitOne();
                            ResponseOK = false;
                            try
                            {
                                // rv is the worker's write result, not ResponseOK. A write that
                                // gets no reply within 2000 ms still returns true.
                                rv = SendProtocolPacketWorker(Packet);
                                TransmitLock.WaitOne(2000);
                            }
                            finally { TransmitLock.Release(); }
                        }
                    }
                }
                return rv;
            }
            else throw new InvalidOperationException("The current packet has not been finalized. Call the Finalize() function to calculate the CRC and prepare the packet for transmission.");
        }

        /// <summary>
        /// Waits up to 5000 ms for a recognised reply from ExtractBootloaderData.
        /// </summary>
        public byte SendBootloaderPacket(byte[] Data)
        {
            bool rv;
            
            lock (PortLock)
            {
                TransmitLock.WaitOne();
                ResponseOK = false;
                try
                {
                    SendBootloaderPacketWorker(Data);
                    TransmitLock.WaitOne(5000);
                }
                finally { TransmitLock.Release(); }
                rv = ResponseOK;
            }

            // Returns the received response code, or 0 when no recognised reply arrived in time.
            if (rv) return BootloaderResponseCode;
            else return 0;
        }

        /// <summary>
        /// Writes without PortLock or TransmitLock, so it can interleave with an exchange already
        /// in progress. Throws UnauthorizedAccessException for a packet that is not finalized.
        /// </summary>
        internal bool SendProtocolPacketWithoutWaiting(ProtocolPacketTX Packet)
        {
            if (Packet.IsSaved)
            {
                SendProtocolPacketWorker(Packet);
                return true;
            }
            else throw new UnauthorizedAccessException("The current packet has not been finalized. Call the SAVE function to calculate the CRC and prepare the packet for transmission.");
        }

        protected abstract bool SendProtocolPacketWorker(ProtocolPacketTX Packet);



        protected abstract bool SendBootloaderPacketWorker(byte[] Buffer);

        /// <summary>
        /// Computes CRC-16 with polynomial 0x1021, initial value 0, MSB first and no final XOR,
        /// which are the CRC-16/XMODEM parameters. It returns 0 without computing when Size is not
        /// smaller than the buffer length. Example: the single byte 0x01 gives 0x0100, which
        /// reaches 0x8000 after seven shifts, and the eighth shift XORs in 0x1021.
        /// </summary>
        ushort GetCRC(ref byte[] buffer, byte Size)
        {
            // calculate the CRC of all the data in the buffer, from 0 to Size
            ushort crc = 0;
            if (Size < buffer.Length)
            {
                for (byte j = 0; j < Size; j++)
                {
                    // Each byte enters the top half of the 16-bit register before its eight shift
                    // steps.
                    crc ^= (ushort)(buffer[j] << 8);

                    for (byte i = 0; i < 8; i++)
                    {
                        if ((crc & 0x8000) != 0)
                        {
                            crc = (ushort)((crc << 1) ^ 0x1021); // biggest bit is set, shift and xor with the poly value
                        }
                        else
                        {
                            // bit isn't set, don't xor, just shift.
                            crc <<= 1;
                        }
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// The stopwatch is never running before the first call, so the first recorded interval is
        /// 0.
        /// </summary>
        void RunResponseTimer()
        {
            ResponseStopwatch.Stop();
            ResponseTimer = (uint)ResponseStopwatch.ElapsedMilliseconds;
            ResponseStopwatch.Reset();
            ResponseStopwatch.Start();
        }


        #endregion

        #region Delegates and Events

        public delegate void XYPacketEvent(object sender, XYEventArgs e);
        public event XYPacketEvent XYPacket;
        protected bool XYPacketEventIsHandled()
        {
            return XYPacket != null;
        }
        /// <summary>
        /// Events raised through Raise are marshalled to handlers whose target implements
        /// ISynchronizeInvoke. The others run on the calling thread, usually the serial receive
        /// thread.
        /// </summary>
        protected virtual void OnXYPacketEvent(XYEventArgs e)
        {
            RunResponseTimer();
            XYPacket.Raise(this, e);
        }

        public delegate void RawPacketEvent(object sender, RawDataPacketEventArgs e);
        public event RawPacketEvent RawPacket;
        protected bool RawPacketEventIsHandled()
        {
            return RawPacket != null;
        }
        protected virtual void OnRawPacketEvent(RawDataPacketEventArgs e)
        {
            RunResponseTimer();
            RawPacket.Raise(this, e);
        }

        public delegate void ProtocolPacketEvent(object sender, ProtocolPacketRX e);
        public event ProtocolPacketEvent ProtocolPacket;
        protected bool ProtocolPacketEventIsHandled()
        {
            return ProtocolPacket != null;
        }
        /// <summary>
        /// Invoked directly rather than through Raise, so every handler runs synchronously on the
        /// receive thread and blocks further parsing until it returns.
        /// </summary>
        protected virtual void OnProtocolPacketEvent(ProtocolPacketRX e)
        {
            RunResponseTimer();
            ProtocolPacket(this, e);
        }

        public delegate void BootloaderPacketEvent(object sender, byte[] Data);
        public event BootloaderPacketEvent BootloaderPacket;
        protected bool BootloaderPacketIsHandled()
        {
            return BootloaderPacket != null;
        }
        /// <summary>
        /// Also invoked directly on the receive thread, and without RunResponseTimer, so bootloader
        /// replies do not update ResponseTimer.
        /// </summary>
        protected virtual void OnBootloaderPacketEvent(byte[] Data)
        {
            BootloaderPacket(this, Data);
        }

        public delegate void PortAttachedEvent(object sender, EventArgs e);
        public event PortAttachedEvent PortAttached;
        protected bool PortAttachedEventIsHandled()
        {
            return PortAttached != null;
        }
        protected virtual void OnPortAttachedEvent()
        {
            PortAttached.Raise(this, null);
        }

        public delegate void PortDetachedEvent(object sender, EventArgs e);
        public event PortDetachedEvent PortDetached;
        protected bool PortDetachedEventIsHandled()
        {
            return PortDetached != null;
        }
        protected virtual void OnPortDetachedEvent()
        {
            PortDetached.Raise(this, null);
        }
        #endregion
    }
}
