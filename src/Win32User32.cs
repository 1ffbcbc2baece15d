using System;
using System.Runtime.InteropServices;

namespace Bratetor.Comms
{
    /// <summary>
    /// user32.dll declaration used by Win32USBDeviceChangeNotifier.
    /// </summary>
    internal static class Win32User32
    {
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);
    }
}
