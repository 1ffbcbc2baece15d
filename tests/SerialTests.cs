using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using Xunit;
using static Bratetor.Comms.CommunicationsPort;

namespace Bratetor.Comms.Tests
{
    /// <summary>
    /// Runs CommsPortSerial against the serial stand-in (stubs/zxy-serial.c) on a pseudo-terminal;
    /// needs stubs/build/libmodemioctl.so preloaded, as Mono's SerialPort.Open sets DTR and RTS.
    /// </summary>
    public class SerialTests : IDisposable
    {
        /// <summary>A CommsPortSerial whose SerialPort a test can reach.</summary>
        class SerialPortUnderTest : CommsPortSerial
        {
            public SerialPortUnderTest(string portName) : base(portName) { }
            public SerialPort Port => sp;
        }

        readonly string folder = Path.Combine(Path.GetTempPath(), "zxy-serial-" + Guid.NewGuid().ToString("N"));
        readonly BlockingCollection<string> controllerOutput = new BlockingCollection<string>();
        Process controller;
        Thread pump;
        volatile bool stopPump;

        string PortName => Path.Combine(folder, "ttyZXY");

        void StartController(params string[] options)
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "build", "zxy-serial")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            Directory.CreateDirectory(folder);
            var start = new ProcessStartInfo(Path.Combine(stubs, "stubs", "build", "zxy-serial"), PortName + " " + string.Join(" ", options))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            controller = Process.Start(start);
            controller.OutputDataReceived += (s, e) => { if (e.Data != null) controllerOutput.Add(e.Data); };
            controller.BeginOutputReadLine();
            string line;
            do Assert.True(controllerOutput.TryTake(out line, 5000));
            while (!line.StartsWith("listening"));
        }

        void ExpectController(string line)
        {
            string got;
            do Assert.True(controllerOutput.TryTake(out got, 5000), "the controller did not print " + line);
            while (got != line);
        }

        /// <summary>
        /// Mono's SerialPort never raises DataReceived; this raises it as .NET Framework's event
        /// thread does, whenever bytes wait while the port is open.
        /// </summary>
        SerialPortUnderTest OpenPort()
        {
            var port = new SerialPortUnderTest(PortName);
            MethodInfo onDataReceived = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            object chars = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            pump = new Thread(() =>
            {
                while (!stopPump)
                {
                    try
                    {
                        if (port.Port.IsOpen && port.Port.BytesToRead > 0)
                            onDataReceived.Invoke(port.Port, new[] { chars });
                    }
                    catch (Exception) { }   // the port closed meanwhile
                    Thread.Sleep(2);
                }
            });
            pump.IsBackground = true;
            pump.Start();
            return port;
        }

        public void Dispose()
        {
            stopPump = true;
            pump?.Join();
            if (controller != null && !controller.HasExited)
                controller.Kill();
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void ConnectsInApplicationModeAndExchanges()
        {
            StartController();
            SerialPortUnderTest port = OpenPort();
            var replies = new BlockingCollection<ProtocolPacketRX>();
            port.ProtocolPacket += (s, e) => replies.Add(e);

            Assert.Equal(CommsPortMode.Application, port.Connect());
            ProtocolPacketTX echo = new ProtocolPacketTX(MsgCmd.ECHO);
            echo.AddByte(0x12);
            echo.AddByte(0x34);
            echo.FinalizePacket();
            Assert.True(port.SendProtocolPacket(echo));

            ProtocolPacketRX reply;
            do Assert.True(replies.TryTake(out reply, 5000));
            while (reply.Command != MsgRpt.Echo);
            Assert.Equal(new byte[] { 0x12, 0x34 }, new[] { reply.GetByte(), reply.GetByte() });
            Assert.True(port.Disconnect());
            port.Dispose();
        }

        [Fact]
        public void ConnectsInBootloaderModeAndTalksToIt()
        {
            StartController("--bootloader");
            SerialPortUnderTest port = OpenPort();

            Assert.Equal(CommsPortMode.Bootloader, port.Connect());
            Assert.Equal((byte)ResponseCode.COMMAND_OK, port.SendBootloaderPacket(new byte[] { 0x10, 0x01 }));
            port.Disconnect();
            port.Dispose();
        }

        [Fact]
        public void SwitchesToTheBootloaderAndBack()
        {
            StartController();
            SerialPortUnderTest port = OpenPort();
            Assert.Equal(CommsPortMode.Application, port.Connect());

            Assert.True(port.SetCurrentMode(CommsPortMode.Bootloader));
            ExpectController("mode bootloader");
            Assert.True(port.SetCurrentMode(CommsPortMode.Application));
            ExpectController("mode application");
            Assert.Equal(CommsPortMode.Application, port.CurrentMode);
            port.Disconnect();
            port.Dispose();
        }

        [Fact]
        public void AControllerUnpluggedWhileLeavingTheBootloaderCanBeConnectedAgain()
        {
            StartController("--bootloader");
            SerialPortUnderTest port = OpenPort();
            Assert.Equal(CommsPortMode.Bootloader, port.Connect());
            controller.Kill();
            controller.WaitForExit();

            // Mono's port times out writing to a line whose other end is gone
            Assert.Throws<TimeoutException>(() => port.SetCurrentMode(CommsPortMode.Application));
            port.Disconnect();
            StartController("--bootloader");
            CommsPortMode mode = CommsPortMode.Disconnected;
            Thread connect = new Thread(() => mode = port.Connect()) { IsBackground = true };
            connect.Start();
            Assert.True(connect.Join(10000), "Connect is still waiting for the transmit semaphore");
            Assert.Equal(CommsPortMode.Bootloader, mode);
            port.Disconnect();
            port.Dispose();
        }

        [Fact]
        public void APortThatDoesNotExistIsNotConnected()
        {
            CommsPortSerial port = new CommsPortSerial(PortName);
            Assert.Equal(CommsPortMode.Disconnected, port.Connect());
            port.Dispose();
        }
    }
}
