using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace Bratetor.Comms.Tests
{
    /// <summary>
    /// The receive side of CommunicationsPort, fed bytes as a port's comms thread feeds them.
    /// </summary>
    public class CommunicationsPortTests
    {
        class FeedPort : CommunicationsPort
        {
            public readonly List<ProtocolPacketRX> Packets = new List<ProtocolPacketRX>();
            public readonly List<byte[]> RawPackets = new List<byte[]>();
            public bool WriteFails;

            public FeedPort()
            {
                ProtocolPacket += (s, e) => Packets.Add(e);
                RawPacket += (s, e) => RawPackets.Add(e.DataBuffer);
            }

            public override CommsPortMode Connect() { return CurrentMode; }
            public override bool Disconnect() { return true; }
            public override bool SetCurrentMode(CommsPortMode Mode) { return true; }
            protected override void CommsThread() { }
            protected override bool SendProtocolPacketWorker(ProtocolPacketTX Packet) { return Write(); }
            protected override bool SendBootloaderPacketWorker(byte[] Buffer) { return Write(); }
            bool Write() { if (WriteFails) throw new IOException("the device is gone"); return true; }

            public void Receive(params byte[] data) { ExtractProtocolData(data); }
            public void ReceiveBootloader(params byte[] data) { ExtractBootloaderData(data); }
            public bool ReplyOK { get { return ResponseOK; } }
            /// <summary>Takes the transmit semaphore, as a sender does before it waits for a reply.</summary>
            public void StartWaiting() { TransmitLock.WaitOne(); }
            public bool SenderWoken { get { return TransmitLock.WaitOne(0); } }
        }

        static byte[] Frame(ProtocolPacketTX packet)
        {
            return packet.RawPacketBuffer.Take(packet.frameLength).ToArray();
        }

        static ProtocolPacketTX Packet(MsgRpt command, params byte[] data)
        {
            ProtocolPacketTX packet = new ProtocolPacketTX((MsgCmd)command);
            foreach (byte b in data)
                packet.AddByte(b);
            return packet;
        }

        static byte[] Frame(MsgRpt command, params byte[] data)
        {
            ProtocolPacketTX packet = Packet(command, data);
            packet.FinalizePacket();
            return Frame(packet);
        }

        static byte[] Payload(ProtocolPacketRX packet)
        {
            return Enumerable.Range(0, packet.MessageDataLength).Select(i => packet.GetByte()).ToArray();
        }

        [Fact]
        public void AReplySplitOverTwoReadsIsOnePacketAndWakesTheSender()
        {
            FeedPort port = new FeedPort();
            byte[] frame = Frame(MsgRpt.Echo, 1, 2, 3);
            port.StartWaiting();

            port.Receive(frame.Take(4).ToArray());
            Assert.Empty(port.Packets);
            port.Receive(frame.Skip(4).ToArray());

            ProtocolPacketRX packet = Assert.Single(port.Packets);
            Assert.Equal(MsgRpt.Echo, packet.Command);
            Assert.True(packet.CRCPassed);
            Assert.Equal(new byte[] { 1, 2, 3 }, Payload(packet));
            Assert.True(port.ReplyOK);
            Assert.True(port.SenderWoken);
        }

        [Fact]
        public void ABadCrcIsReportedButWakesNobody()
        {
            FeedPort port = new FeedPort();
            ProtocolPacketTX bad = Packet(MsgRpt.Acknowledge, 9);
            bad.FinalizePacketWithBadCRC();
            port.StartWaiting();

            port.Receive(Frame(bad));

            Assert.False(Assert.Single(port.Packets).CRCPassed);
            Assert.False(port.SenderWoken);
        }

        [Fact]
        public void ShortAndUnterminatedFramesAreDroppedAndTheNextFrameParses()
        {
            FeedPort port = new FeedPort();
            byte[] unterminated = Frame(MsgRpt.Echo, 7);
            unterminated[unterminated.Length - 1] = 0x07;
            port.StartWaiting();

            port.Receive(new byte[] { 2, 4, 0x6A, 6 });
            port.Receive(unterminated);
            port.Receive(Frame(MsgRpt.Acknowledge, 5));

            ProtocolPacketRX packet = Assert.Single(port.Packets);
            Assert.Equal(MsgRpt.Acknowledge, packet.Command);
            Assert.Equal(new byte[] { 5 }, Payload(packet));
        }

        [Fact]
        public void RawDataGoesToRawPacketAloneAndTouchDataNowhere()
        {
            FeedPort port = new FeedPort();

            port.Receive(Frame(MsgRpt.RawData, 9, 8, 7));
            port.Receive(Frame(MsgRpt.TouchData, 1, 1, 1, 1));

            Assert.Equal(new byte[] { 9, 8, 7 }, Assert.Single(port.RawPackets));
            Assert.Empty(port.Packets);
        }

        [Fact]
        public void ReplyValuesReadBackLittleEndianAsTheyWereWritten()
        {
            FeedPort port = new FeedPort();
            ProtocolPacketTX packet = Packet(MsgRpt.SystemReport);
            packet.AddShort(0xBEEF);
            packet.AddLong(0xDEADBEEF);
            packet.AddFloat(-1.25f);
            packet.FinalizePacket();
            Assert.Equal(new byte[] { 0xEF, 0xBE, 0xEF, 0xBE, 0xAD, 0xDE }, packet.RawPacketBuffer.Skip(4).Take(6));
            port.StartWaiting();

            port.Receive(Frame(packet));

            ProtocolPacketRX reply = Assert.Single(port.Packets);
            Assert.Equal(0xBEEF, reply.GetShort());
            Assert.Equal(0xDEADBEEFu, reply.GetLong());
            Assert.Equal(-1.25f, reply.GetFloat());
        }

        [Fact]
        public void ConvertErrorCarriesItsDataAndTextAndUnknownCodesAreNotOK()
        {
            FeedPort port = new FeedPort();
            var packets = new List<byte[]>();
            port.BootloaderPacket += (s, data) => packets.Add(data);

            port.ReceiveBootloader((byte)ResponseCode.CONVERT_ERROR, 0x33, (byte)'a', (byte)'b', 0, (byte)'c');
            Assert.True(port.ReplyOK);
            Assert.Equal((byte)ResponseCode.CONVERT_ERROR, port.GetBootloaderResponseCode());
            Assert.Equal(0x33, port.GetBootloaderResponseData());
            Assert.Equal("ab", port.GetBootloaderResponseString());
            Assert.Single(packets);

            port.ReceiveBootloader(0x55);
            Assert.False(port.ReplyOK);
        }

        [Fact]
        public void OnlyFinalizedPacketsAreSentAndABadCrcIsOneAboveTheGoodOne()
        {
            FeedPort port = new FeedPort();
            Assert.Throws<InvalidOperationException>(() => port.SendProtocolPacket(new ProtocolPacketTX(MsgCmd.PING)));

            ProtocolPacketTX good = Packet((MsgRpt)MsgCmd.SET_THRESHOLD, 40);
            ProtocolPacketTX bad = Packet((MsgRpt)MsgCmd.SET_THRESHOLD, 40);
            good.FinalizePacket();
            bad.FinalizePacketWithBadCRC();
            Func<ProtocolPacketTX, int> crc = p => BitConverter.ToUInt16(p.RawPacketBuffer, p.frameLength - 3);
            Assert.Equal(crc(good) + 1, crc(bad));
        }

        [Fact]
        public void AWriteThatFailsLeavesTheTransmitSemaphoreFree()
        {
            ProtocolPacketTX ping = new ProtocolPacketTX(MsgCmd.PING);
            ping.FinalizePacket();
            FeedPort protocol = new FeedPort { WriteFails = true };
            FeedPort bootloader = new FeedPort { WriteFails = true };

            Assert.Throws<IOException>(() => protocol.SendProtocolPacket(ping));
            Assert.Throws<IOException>(() => bootloader.SendBootloaderPacket(new byte[] { 0x04 }));

            Assert.True(protocol.SenderWoken);
            Assert.True(bootloader.SenderWoken);
        }
    }

    public class EventExtensionsTests
    {
        /// <summary>A handler target that marshals calls, as a form does.</summary>
        class Synchronizer : ISynchronizeInvoke
        {
            public readonly List<Delegate> Queued = new List<Delegate>();
            public bool Called;
            public void Handler(object sender, EventArgs e) { Called = true; }
            public bool InvokeRequired { get { return true; } }
            public IAsyncResult BeginInvoke(Delegate method, object[] args) { Queued.Add(method); return null; }
            public object EndInvoke(IAsyncResult result) { return null; }
            public object Invoke(Delegate method, object[] args) { throw new NotSupportedException(); }
        }

        [Fact]
        public void ASynchronizingTargetIsCalledThroughBeginInvoke()
        {
            Synchronizer target = new Synchronizer();
            EventHandler handler = target.Handler;

            handler.Raise(this, EventArgs.Empty);

            Assert.Equal(new Delegate[] { handler }, target.Queued);
            Assert.False(target.Called);
        }

        [Fact]
        public void AHandlersExceptionComesBackAsTheInnerException()
        {
            InvalidOperationException thrown = new InvalidOperationException("handler failed");
            EventHandler handler = (s, e) => { throw thrown; };

            Exception raised = Assert.Throws<Exception>(() => handler.Raise(this, EventArgs.Empty));

            Assert.Same(thrown, raised.InnerException);
        }
    }
}
