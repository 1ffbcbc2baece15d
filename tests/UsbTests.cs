/*
 * Exercises CommsPortUSB and Win32HIDDevice against a simulated HID layer that is configured
 * through process environment variables and inspected through the zxy_ exports of hid.dll. Tests
 * connect, exchange protocol and bootloader packets, and read streamed XY and raw reports, all
 * through events. They also enumerate controllers by serial number and switch between application
 * and bootloader modes. Windows' side of device arrival and removal is played by building
 * WM_DEVICECHANGE messages and handing them straight to OnDeviceChange. Environment variables stay
 * set for later tests in the same process, so each test first sets the mode it relies on.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Bratetor.Comms.CommunicationsPort;

namespace Bratetor.Comms.Tests
{
    /// <summary>
    /// Runs CommsPortUSB and Win32HIDDevice on the USB stand-in (stubs/win32hid.c), whose settings
    /// are environment variables read when devices are enumerated.
    /// </summary>
    public class UsbTests
    {
        const string ProtocolPath = @"\\?\HID#VID_14C8&PID_0005&Col04#7&1d2c3b4a&0&0003#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        const string BootloaderPath = @"\\?\HID#VID_14C8&PID_000A#7&2e3d4c5b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        /// <summary>
        /// Event codes carried in WM_DEVICECHANGE's wParam; the test expects only arrival and
        /// complete removal to change state.
        /// </summary>
        const int DBT_DEVICEARRIVAL = 0x8000, DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>A CommsPortUSB whose interfaces and state a test can reach.</summary>
        class UsbPort : CommsPortUSB
        {
            /// <summary>
            /// Product id 5 matches the PID_0005 controller that the simulated layer reports; 6
            /// matches nothing.
            /// </summary>
            public UsbPort(short productId) : base(productId) { }
            public Win32HIDDevice Protocol => USBInterfaceProtocol;
            public Win32HIDDevice Bootloader => USBInterfaceBootloader;
            /// <summary>
            /// True while either wait flag is set, which tests poll to learn that SetCurrentMode
            /// has reached its wait for the re-enumerated device.
            /// </summary>
            public bool WaitingForDevice => WaitingForBootloader || WaitingForApplication;
            public Thread Comms => commsThread;
        }

        /// <summary>
        /// Mono's Windows Forms measures fonts, unsafely across threads, in each Form's
        /// constructor, and every Win32HIDDevice makes its notifier form on a thread of its own;
        /// one form made here first sets up the fonts before those threads race.
        /// </summary>
        static UsbTests()
        {
            new Form().Dispose();
        }

        /// <summary>The stand-in's open handles, its pending reads and the window that registered last.</summary>
        [DllImport("hid.dll")] static extern int zxy_open_handles();
        [DllImport("hid.dll")] static extern int zxy_pending_reads();
        [DllImport("hid.dll")] static extern IntPtr zxy_registered_window();

        static void StartController(string mode)
        {
            Environment.SetEnvironmentVariable("ZXY_USB_MODE", mode);
        }

        /// <summary>
        /// Plays Windows' part: WM_DEVICECHANGE with a DEV_BROADCAST_DEVICEINTERFACE, whose name has
        /// 1-byte characters as for a notification registered with CharSet.Auto under Mono.
        /// </summary>
        static void DeliverDeviceChange(Win32HIDDevice device, int change, string path)
        {
            // One byte per character plus a NUL terminator, so the name's length is the path's
            // length plus one.
            byte[] name = Encoding.ASCII.GetBytes(path + "\0");
            // 1024 bytes leaves room past the 28-byte header for any path used here.
            IntPtr broadcast = Marshal.AllocHGlobal(1024);
            // AllocHGlobal does not zero memory, so the block is cleared explicitly; the reserved
            // field at offset 8 and every byte after the name therefore read as zero.
            Marshal.Copy(new byte[1024], 0, broadcast, 1024);
            // For a 100-character path the name is 101 bytes, so dbcc_size is 129.
            Marshal.WriteInt32(broadcast, 0, 28 + name.Length);   // dbcc_size
            Marshal.WriteInt32(broadcast, 4, 5);                  // DBT_DEVTYP_DEVICEINTERFACE
            // dbcc_classguid sits at offset 12; ToByteArray gives the in-memory GUID layout that
            // Windows uses.
            Marshal.Copy(new Guid("4d1e55b2-f16f-11cf-88cb-001111000030").ToByteArray(), 0, broadcast + 12, 16);
            Marshal.Copy(name, 0, broadcast + 28, name.Length);
            // The handler runs synchronously on the caller's thread, so event counters updated by
            // it can be checked straight after this returns.
            device.OnDeviceChange(Message.Create(IntPtr.Zero, 0x0219, (IntPtr)change, broadcast));
            // The handler has returned by now, so the buffer only needs to live through the call.
            Marshal.FreeHGlobal(broadcast);
        }

        static void WaitUntil(Func<bool> condition)
        {
            // Polls for at most 200 × 50 ms, about 10 seconds.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            // Checks the condition once more, so one that turns true during the last sleep still
            // passes.
            Assert.True(condition());
        }

        /// <summary>Runs a mode change on a thread of its own; the result waits for it.</summary>
        static Func<bool> ChangeMode(UsbPort port, CommsPortMode mode)
        {
            bool changed = false;
            // SetCurrentMode blocks until the new device appears, so it cannot run on the test
            // thread that must deliver that arrival. It runs as a background thread so that a hung
            // change does not keep the process alive.
            Thread thread = new Thread(() => changed = port.SetCurrentMode(mode)) { IsBackground = true };
            thread.Start();
            // Join also makes the thread's write to changed visible here; a change still running
            // after 10 seconds counts as failed.
            return () => thread.Join(10000) && changed;
        }

        [Fact]
        public void ConnectsExchangesStreamsAndShutsDown()
        {
            StartController("application");
            // Report bytes are given as hex pairs: "10 20 30" arrives as 0x10, 0x20, 0x30.
            Environment.SetEnvironmentVariable("ZXY_USB_XY", "10 20 30");
            Environment.SetEnvironmentVariable("ZXY_USB_RAW", "40 50 60");
            UsbPort port = new UsbPort(5);
            var replies = new BlockingCollection<ProtocolPacketRX>();
            var xy = new BlockingCollection<byte[]>();
            var raw = new BlockingCollection<byte[]>();
            // Events fire on the comms thread, so handlers hand their data to blocking collections
            // that the test takes from with timeouts.
            port.ProtocolPacket += (s, e) => replies.Add(e);
            port.XYPacket += (s, e) => xy.Add(e.DataBuffer);
            port.RawPacket += (s, e) => raw.Add(e.DataBuffer);

            Assert.Equal(CommsPortMode.Application, port.Connect());
            ProtocolPacketTX echo = new ProtocolPacketTX(MsgCmd.ECHO);
            echo.AddByte(0xA5);
            echo.AddByte(0x5A);
            // FinalizePacket completes the packet before it is sent.
            echo.FinalizePacket();
            Assert.True(port.SendProtocolPacket(echo));

            Assert.True(replies.TryTake(out ProtocolPacketRX reply, 5000));
            Assert.Equal(MsgRpt.Echo, reply.Command);
            Assert.Equal(PacketType.SlaveResponse, reply.Type);
            Assert.True(reply.CRCPassed);
            // GetByte reads sequentially, and the array initializer evaluates left to right, so
            // the echoed 0xA5 comes first.
            Assert.Equal(new byte[] { 0xA5, 0x5A }, new[] { reply.GetByte(), reply.GetByte() });
            ProtocolPacketTX ping = new ProtocolPacketTX(MsgCmd.PING);
            ping.FinalizePacket();
            // Even without waiting, the reply still arrives through the ProtocolPacket event.
            Assert.True(port.SendProtocolPacketWithoutWaiting(ping));
            Assert.True(replies.TryTake(out reply, 5000));
            Assert.Equal(MsgRpt.Acknowledge, reply.Command);
            // The acknowledge's first payload byte is the command it acknowledges.
            Assert.Equal((byte)MsgCmd.PING, reply.GetByte());

            Assert.True(xy.TryTake(out byte[] xyReport, 5000));
            // Only the first four bytes are compared; the byte after the configured data is
            // expected to be zero.
            Assert.Equal(new byte[] { 0x10, 0x20, 0x30, 0 }, new ArraySegment<byte>(xyReport, 0, 4));
            Assert.True(raw.TryTake(out byte[] rawReport, 5000));
            Assert.Equal(new byte[] { 0x40, 0x50, 0x60, 0 }, new ArraySegment<byte>(rawReport, 0, 4));

            port.Dispose();
            // Dispose must end the comms thread within 5 seconds.
            Assert.True(port.Comms.Join(5000));
            // every read that timed out was waited for before its buffers were let go
            Assert.Equal(0, zxy_pending_reads());
            Assert.True(port.Disconnect());
        }

        [Fact]
        public void ConnectsToTheBootloaderAndTalksToIt()
        {
            StartController("bootloader");
            UsbPort port = new UsbPort(5);
            var packets = new BlockingCollection<byte[]>();
            port.BootloaderPacket += (s, reply) => packets.Add(reply);

            Assert.Equal(CommsPortMode.Bootloader, port.Connect());
            // The response code is returned directly and is also raised through BootloaderPacket
            // as the first byte of the reply.
            Assert.Equal((byte)ResponseCode.COMMAND_OK, port.SendBootloaderPacket(new byte[] { 0x10, 0x01 }));
            Assert.True(packets.TryTake(out byte[] data, 5000));
            Assert.Equal((byte)ResponseCode.COMMAND_OK, data[0]);
            port.Dispose();
        }

        [Fact]
        public void AControllerOfAnotherModelIsNotConnected()
        {
            StartController("application");
            UsbPort port = new UsbPort(6);
            Assert.Equal(CommsPortMode.Disconnected, port.Connect());
            port.Dispose();
        }

        [Fact]
        public void FindsTheControllerBySerialNumber()
        {
            StartController("application");
            Environment.SetEnvironmentVariable("ZXY_USB_SERIAL", "ZXY-4711");
            try
            {
                // Baseline handle count, so later checks show that failed and closed connections
                // release every handle they opened.
                int open = zxy_open_handles();
                Win32HIDDevice device = new Win32HIDDevice(0x14C8, 5, 4);
                Assert.Equal(1, device.GetNumOfDevices());
                Assert.Equal(new[] { "ZXY-4711" }, device.GetSerialNumbers());
                string[] paths = device.GetDevicePaths();
                // The test expects one controller but three collection paths, reported in
                // lowercase.
                Assert.Equal(3, paths.Length);
                Assert.All(paths, path => Assert.StartsWith(@"\\?\hid#vid_14c8&pid_0005&col0", path));
                // A wrong serial fails both with and without the third constructor argument.
                Assert.False(device.ConnectDevice("ZXY-0001"));
                Assert.False(new Win32HIDDevice(0x14C8, 5).ConnectDevice("ZXY-0001"));
                Assert.Equal(open, zxy_open_handles());

                Assert.True(device.ConnectDevice("ZXY-4711"));
                // listing the devices leaves the connection as it was
                Assert.Equal(1, device.GetNumOfDevices());
                ProtocolPacketTX ping = new ProtocolPacketTX(MsgCmd.PING);
                ping.FinalizePacket();
                Assert.True(device.WriteFeatureReport(ping.RawPacketBuffer, 5));
                Assert.NotNull(device.ReadFeatureReport(5));
                Assert.True(device.DisconnectDevice());
                // Connecting with no serial argument still succeeds once the earlier connection is
                // closed.
                Assert.True(device.ConnectDevice());
                Assert.True(device.DisconnectDevice());
                Assert.Equal(open, zxy_open_handles());

                // a controller without a serial number string has an empty one
                Environment.SetEnvironmentVariable("ZXY_USB_SERIAL", "none");
                Assert.Equal(new[] { "" }, device.GetSerialNumbers());
                Assert.True(device.ConnectDevice(""));
                Assert.True(device.DisconnectDevice());
            }
            finally
            {
                // Cleared so that later tests enumerate the default serial.
                Environment.SetEnvironmentVariable("ZXY_USB_SERIAL", null);
            }
        }

        [Fact]
        public void HearsItsOwnDeviceArriveAndLeave()
        {
            StartController("application");
            // Recorded before construction, so the wait below sees the new device's notifier
            // register rather than an earlier one.
            IntPtr lastWindow = zxy_registered_window();
            Win32HIDDevice device = new Win32HIDDevice(0x14C8, 5, 4);
            // the notifier window's thread lets the process exit
            WaitUntil(() => zxy_registered_window() != lastWindow);
            // The notifier is a Control created in this process, so its handle resolves back to
            // it.
            Control notifier = Control.FromHandle(zxy_registered_window());
            // Invoke runs the check on the notifier's own thread.
            Assert.True((bool)notifier.Invoke(new Func<bool>(() => Thread.CurrentThread.IsBackground)));
            int attached = 0, removed = 0;
            device.DeviceAttached += (s, e) => attached++;
            device.DeviceRemoved += (s, e) => removed++;

            // Of these four arrivals, only the exact vendor, product and collection match is
            // expected to count.
            DeliverDeviceChange(device, DBT_DEVICEARRIVAL, ProtocolPath);
            DeliverDeviceChange(device, DBT_DEVICEARRIVAL, ProtocolPath.Replace("VID_14C8", "VID_14C9"));
            DeliverDeviceChange(device, DBT_DEVICEARRIVAL, ProtocolPath.Replace("PID_0005", "PID_0006"));
            DeliverDeviceChange(device, DBT_DEVICEARRIVAL, ProtocolPath.Replace("Col04", "Col01"));
            Assert.Equal(1, attached);
            DeliverDeviceChange(device, DBT_DEVICEREMOVECOMPLETE, ProtocolPath);
            // Removal of another collection is ignored, so removed stays at one.
            DeliverDeviceChange(device, DBT_DEVICEREMOVECOMPLETE, ProtocolPath.Replace("Col04", "Col05"));
            Assert.Equal(1, removed);

            UsbPort port = new UsbPort(5);
            int detached = 0, reattached = 0;
            port.PortDetached += (s, e) => detached++;
            port.PortAttached += (s, e) => reattached++;
            Assert.Equal(CommsPortMode.Application, port.Connect());
            // Removing the connected protocol device drops the port to Disconnected and raises
            // PortDetached; the arrival below restores Application and raises PortAttached.
            DeliverDeviceChange(port.Protocol, DBT_DEVICEREMOVECOMPLETE, ProtocolPath);
            Assert.Equal(CommsPortMode.Disconnected, port.CurrentMode);
            Assert.Equal(1, detached);
            DeliverDeviceChange(port.Protocol, DBT_DEVICEARRIVAL, ProtocolPath);
            Assert.Equal(CommsPortMode.Application, port.CurrentMode);
            Assert.Equal(1, reattached);
            port.Dispose();
        }

        [Fact]
        public void SwitchesToTheBootloaderAndBack()
        {
            StartController("application");
            // The bootloader's registry key is created only once the port is waiting, and it is
            // deleted in the finally block.
            const string bootloaderKey = @"SYSTEM\CurrentControlSet\Enum\USB\Vid_14c8&Pid_000a";
            UsbPort port = new UsbPort(5);
            try
            {
                Assert.Equal(CommsPortMode.Application, port.Connect());

                Func<bool> toBootloader = ChangeMode(port, CommsPortMode.Bootloader);
                // Windows' part: the re-enumerated bootloader arrives, and its registry key appears.
                WaitUntil(() => port.WaitingForDevice && port.Bootloader.GetNumOfDevices() == 1);
                Registry.LocalMachine.CreateSubKey(bootloaderKey).Close();
                DeliverDeviceChange(port.Bootloader, DBT_DEVICEARRIVAL, BootloaderPath);
                Assert.True(toBootloader());
                Assert.Equal(CommsPortMode.Bootloader, port.CurrentMode);

                Func<bool> toApplication = ChangeMode(port, CommsPortMode.Application);
                WaitUntil(() => port.WaitingForDevice && port.Protocol.GetNumOfDevices() == 1);
                DeliverDeviceChange(port.Protocol, DBT_DEVICEARRIVAL, ProtocolPath);
                Assert.True(toApplication());
                Assert.Equal(CommsPortMode.Application, port.CurrentMode);
            }
            finally
            {
                // With false, a missing key does not throw, and the key does not carry over to
                // other tests.
                Registry.LocalMachine.DeleteSubKeyTree(bootloaderKey, false);
                port.Dispose();
            }
        }
    }
}
