/*
 * Runs a hidden window on its own background thread and registers it for notifications about the
 * HID interface class. Each WM_DEVICECHANGE message is passed to one Win32HIDDevice, which decides
 * whether the message names its device and raises its attached or removed event. The constructor
 * is private, so CreateAndStart is the only entry point; it builds the form on the new thread, so
 * that thread owns the window and its message loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Bratetor.Comms
{
    class Win32USBDeviceChangeNotifier : Form
    {
        public const uint WM_DEVICECHANGE = 0x0219; // device change event      
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        Win32HIDDevice Device;

        /// <summary>
        /// The sequential layout matches the native filter structure that
        /// RegisterDeviceNotification expects. The trailing name field only reserves space.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            private short dbcc_name;
        }

        private Win32USBDeviceChangeNotifier(Win32HIDDevice Sender, Guid HidGuid)
        {
            Device = Sender;

            Win32USBDeviceChangeNotifier.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new Win32USBDeviceChangeNotifier.DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr devBroadcastDeviceInterfaceBuffer;
            int Size = Marshal.SizeOf(devBroadcastDeviceInterface);
            devBroadcastDeviceInterface.dbcc_size = Size;
            devBroadcastDeviceInterface.dbcc_devicetype = 5; // DBT_DEVTYP_DEVICEINTERFACE
            devBroadcastDeviceInterface.dbcc_reserved = 0;
            devBroadcastDeviceInterface.dbcc_classguid = HidGuid;

            devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(Size);
            // The filter is copied into unmanaged memory for the registration call and freed as
            // soon as that call returns.
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            Win32User32.RegisterDeviceNotification(this.Handle, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
        }

        public static void CreateAndStart(Win32HIDDevice Sender, Guid HidGuid)
        {
            // Application.Run blocks, so the form gets its own thread and message loop; the thread
            // is a background thread, so it does not keep the process alive.
            Thread DeviceChangeNotifierThread = new Thread(() =>
            {
                Win32USBDeviceChangeNotifier notificationForm = new Win32USBDeviceChangeNotifier(Sender, HidGuid);
                Application.Run(notificationForm);
            });
            DeviceChangeNotifierThread.Name = "deviceChangeNotifierThread_" + Sender.VID.ToString("X") + "_" + Sender.PID + "_" + Sender.CID;
            DeviceChangeNotifierThread.IsBackground = true;
            DeviceChangeNotifierThread.Start();
        }

        protected override void SetVisibleCore(bool value)
        {
            // Forcing false keeps the form hidden when Application.Run tries to show it. The
            // window handle already exists because the constructor read this.Handle.
            value = false;

            base.SetVisibleCore(value);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                Device.OnDeviceChange(m);
            }
            base.WndProc(ref m); //means fire event handlers.
        }
    }
}
