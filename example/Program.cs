using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Bratetor.Comms.Example
{
    /// <summary>
    /// Drives the library as a configuration program would: connects over USB or serial, prints
    /// what the controller sends, pings it and echoes the given bytes (or, in bootloader mode,
    /// sends them as one bootloader packet), then shuts down.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "usb" && args[0] != "serial") || (args[0] == "serial" && args.Length < 2))
            {
                Console.Error.WriteLine("usage: Bratetor.Comms.Example usb [productId [data bytes in hex...]]");
                Console.Error.WriteLine("       Bratetor.Comms.Example serial <portName> [data bytes in hex...]");
                return 2;
            }
            byte[] data = args.Skip(2).Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray();

            CommunicationsPort port;
            if (args[0] == "usb")
            {
                // Mono's Windows Forms sets up its fonts here, before the port makes its notifier
                // windows on threads of their own (Mono measures fonts unsafely across threads).
                new Form().Dispose();
                port = new CommsPortUSB(args.Length > 1 ? short.Parse(args[1]) : (short)5);
            }
            else
                port = new CommsPortSerial(args[1]);

            port.ProtocolPacket += (sender, packet) =>
            {
                byte[] payload = new byte[packet.MessageDataLength];
                for (int i = 0; i < payload.Length; i++)
                    payload[i] = packet.GetByte();
                Console.WriteLine("protocol packet: {0}, CRC {1}, payload [{2}]", packet.Command, packet.CRCPassed ? "passed" : "failed", Hex(payload));
            };
            port.XYPacket += (sender, e) => Console.WriteLine("XY report: [{0}]", Hex(e.DataBuffer));
            port.RawPacket += (sender, e) => Console.WriteLine("raw data: [{0}]", Hex(e.DataBuffer));
            port.BootloaderPacket += (sender, reply) => Console.WriteLine("bootloader packet: [{0}]", Hex(reply));

            CommunicationsPort.CommsPortMode mode = port.Connect();
            Console.WriteLine("mode: {0}", mode);

            if (mode == CommunicationsPort.CommsPortMode.Application)
            {
                ProtocolPacketTX ping = new ProtocolPacketTX(MsgCmd.PING);
                ping.FinalizePacket();
                Console.WriteLine("PING sent: {0}", port.SendProtocolPacket(ping));

                ProtocolPacketTX echo = new ProtocolPacketTX(MsgCmd.ECHO);
                foreach (byte b in data)
                    echo.AddByte(b);
                echo.FinalizePacket();
                Console.WriteLine("ECHO sent: {0}", port.SendProtocolPacket(echo));

                // time for late replies and for XY and raw reports
                Thread.Sleep(1000);
            }
            else if (mode == CommunicationsPort.CommsPortMode.Bootloader)
            {
                byte code = port.SendBootloaderPacket(data.Length > 0 ? data : new byte[] { 0x04 });
                Console.WriteLine("bootloader response: {0}", code == 0 ? "none" : ((ResponseCode)code).ToString());
            }

            port.Disconnect();
            port.Dispose();
            // Returning from Main, Mono aborts the USB port's notifier threads and prints the abort
            // of any still making its window; Environment.Exit ends the process without that.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>The bytes in hex, trailing zero padding left off.</summary>
        static string Hex(byte[] bytes)
        {
            int length = bytes.Length;
            while (length > 0 && bytes[length - 1] == 0)
                length--;
            return string.Join(" ", bytes.Take(length).Select(b => b.ToString("X2")));
        }
    }
}
