using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bratetor.Comms
{
    /// <summary>
    /// USB HID device managed wrapper class.
    /// </summary>
    public class Win32HIDDevice
    {

        /// <summary>
        /// Raised on the notifier's own thread, not the thread that created this object, so
        /// handlers that touch UI must marshal back themselves.
        /// </summary>
        public delegate void DeviceAttachedHandler(Win32HIDDevice sender, EventArgs e);
        public event DeviceAttachedHandler DeviceAttached;

        public delegate void DeviceRemovedHandler(Win32HIDDevice sender, EventArgs e);
        public event DeviceRemovedHandler DeviceRemoved;

        internal Win32SetupAPI.PSP_DEVICE_INTERFACE_DETAIL_DATA DeviceInterfaceDetailData;
        internal Win32HID.HIDP_CAPS Capabilities;
        internal Win32HID.HIDD_ATTRIBUTES DeviceAttributes;
        Guid HidGuid;

        int DeviceHandle;
        IntPtr PreparsedData;

        public short VID;
        public short PID;
        public short CID;

        public bool DeviceConnected = false;
        int EventObject;
        int ReadHandle;

        /// <summary>
        /// Each instance starts its own hidden notifier window on a new thread, so every
        /// construction adds a running message loop that keeps going after the object is dropped.
        /// </summary>
        public Win32HIDDevice(short VendorID, short ProductID, short Collection)
        {
            VID = VendorID;
            PID = ProductID;
            CID = Collection;

            // Retrieve HID device interface GUID
            this.HidGuid = new Guid();
            // HidGuid must be filled before the notifier starts, because the notifier registers
            // for arrivals of this interface class by copying the GUID.
            Win32HID.HidD_GetHidGuid(ref HidGuid);
            Win32USBDeviceChangeNotifier.CreateAndStart(this, HidGuid);
        }

        /// <summary>
        /// Collection -1 means "any collection": every later match skips the "&amp;colNN" path test
        /// and matches on VID and PID alone.
        /// </summary>
        public Win32HIDDevice(short VendorID, short ProductID)
            : this(VendorID, ProductID, -1)
        {

        }

        #region Device Functions

        /// <summary>
        /// Closes the device and frees the pre-parsed data stored on the host.
        /// </summary>
        /// <returns></returns>
        private bool CloseDevice()
        {
            // Frees only the preparsed data; the device handle is closed separately by the caller.
            return Win32HID.HidD_FreePreparsedData(ref PreparsedData);
        }


        /// <summary>
        /// Writes an output report to the device.
        /// </summary>
        /// <param name="OutputData">The payload of the report.</param>
        /// <param name="ReportID">The report ID to transmit.</param>
        /// <returns>Returns true if successful or false if not.</returns>
        public bool WriteOutputReport(byte[] OutputData, byte ReportID)
        {
            bool result = false;
            int bytesTransferred = 0;

            // Prepare buffer for transmission
            byte[] buffer = new byte[Capabilities.OutputReportByteLength];
            buffer[0] = ReportID;
            // The copy length comes from the report size, not from OutputData.Length, so a short
            // payload throws rather than being zero-padded.
            Buffer.BlockCopy(OutputData, 0, buffer, 1, buffer.Length - 1);

            // Writes go through DeviceHandle, which is opened without overlapped I/O, so this call
            // blocks until the driver accepts the report.
            result = Win32Kernel32.WriteFile(this.DeviceHandle, ref buffer[0], buffer.Length, ref bytesTransferred, 0);
            // A failure throws instead of returning false, so the false return in the doc comment
            // is never reached.
            if (result == false)
            {
                // If the function failed, throw the last exception code.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            return result;
        }


        /// <summary>
        /// Reads an Input Report from the device.
        /// </summary>
        /// <returns>Returns a byte array containing the data read back, downsized by 1 byte for the ReportID or null if fails</returns>
        public byte[] ReadInputReport(byte ReportID)
        {
            if (DeviceConnected)
            {
                // The OVERLAPPED is a local and the buffer is pinned, so a read still pending on
                // timeout is cancelled and waited for before either is let go.
                Win32Kernel32.OVERLAPPED HIDOverlapped = new Win32Kernel32.OVERLAPPED();
                byte[] inputBuffer = new byte[Capabilities.InputReportByteLength];
                byte[] returnBuffer = new byte[Capabilities.InputReportByteLength - 1];
                int bytesTransferred = 0;

                //     Parameters
                //     lpOverlapped:
                //       A pointer to an OVERLAPPED data structure that supplies data to be used during
                //      asynchronous (overlapped) file writing. For more information, see Synchronous
                //      and Asynchronous I/O.
                //
                //      If hFile was opened with FILE_FLAG_OVERLAPPED, the lpOverlapped parameter
                //      must not be NULL. It must point to a valid OVERLAPPED structure.
                //
                //      If hFile was opened with FILE_FLAG_OVERLAPPED and lpOverlapped is not NULL,
                //      the write operation starts at the offset that is specified in the OVERLAPPED
                //      structure and ReadFile may return ERROR_IO_PENDING, allowing the calling
                //      process to continue while the write operation completes. The event handle
                //      specified in the OVERLAPPED structure will be set to the signaled state upon
                //      completion of the write operation.
                //
                //      If hFile was opened with FILE_FLAG_OVERLAPPED and lpOverlapped is NULL then
                //      function will return when the write operation has been completed.
                //
                //      If hFile was opened without specifying FILE_FLAG_OVERLAPPED, the application
                //      can still specify an OVERLAPPED structure to make the call but the write operation
                //      will be performed synchronously. In this scenario the OVERLAPPED structure
                //      will specify the file offset for the start of the write operation.
                //
                //      The pointed to lpOverlapped structure must remain valid until the write has
                //      completed, so using a local non-static structure for asynch I/O is not recommended.
                //      It is not safe to re-use or free the OVERLAPPED structure or event handle
                //      until the write operation has been completed. Use the GetOverlappedResult
                //      function to determine when the write operation is complete.
                HIDOverlapped.Offset = 0;
                HIDOverlapped.OffsetHigh = 0;
                // The manual-reset event is shared by every read; it is never reset here, so after
                // the first completion a later wait can return at once.
                HIDOverlapped.hEvent = this.EventObject;

                inputBuffer[0] = ReportID;
                //An application should always use HidP_GetCaps to determine the actual InputReportByteLength value before allocating
                //the Input report buffer. Use whichever is smaller, the size of the buffer or the value returned by HidP_GetCaps.
                //ReadFile may return ERROR_INVALID_USER_BUFFER or ERROR_NOT_ENOUGH_MEMORY if the system is short on resources.
                GCHandle PinnedBuffer = GCHandle.Alloc(inputBuffer, GCHandleType.Pinned);
                bool ReadPending = !Win32Kernel32.ReadFile(ReadHandle, ref inputBuffer[0], Capabilities.InputReportByteLength, ref bytesTransferred, ref HIDOverlapped)
                    && Marshal.GetLastWin32Error() == Win32Kernel32.ERROR_IO_PENDING;

                // Waits at most 25 ms, which bounds how long a caller polling in a loop is
                // blocked.
                int returnCode = Win32Kernel32.WaitForSingleObject(this.EventObject, 25);

                switch (returnCode)
                {
                    case Win32Kernel32.WAIT_OBJECT_0:
                        PinnedBuffer.Free();
                        if (inputBuffer[0] == ReportID)
                        {
                            /* Strip Report ID off start of buffer again and return it */
                            bool bNonZero = false;
                            // Copies bytes 1..N-1, so a 65-byte report gives a 64-byte payload
                            // with the report ID dropped.
                            for (int i = 0; i < Capabilities.InputReportByteLength - 1; i++)
                            {
                                returnBuffer[i] = inputBuffer[i + 1];

                                if (returnBuffer[i] != 0)
                                {
                                    bNonZero = true;
                                }
                            }

                            if (bNonZero == true)
                            {
                                return returnBuffer;
                            }
                            else
                            {
                                /* Abort read if data returned is all zeroes - the device may have been unplugged. */
                                return null;
                            }
                        }
                        else
                        {
                            return null;
                        }

                    case Win32Kernel32.WAIT_TIMEOUT:
                        //The time-out interval elapsed, and the object's state is nonsignaled.
                        Win32Kernel32.CancelIo(ReadHandle);
                        break;

                    default:
                        Win32Kernel32.CancelIo(ReadHandle);
                        break;
                }

                if (ReadPending)
                    Win32Kernel32.GetOverlappedResult(ReadHandle, ref HIDOverlapped, ref bytesTransferred, true);
                PinnedBuffer.Free();
            }

            return null;
        }


        /// <summary>
        /// Writes a feature report to the device.
        /// </summary>
        /// <param name="ReportData">The payload of the report.</param>
        /// <param name="ReportID">The report ID to transmit.</param>
        /// <returns>Returns true if successful or false if not.</returns>
        public bool WriteFeatureReport(byte[] ReportData, byte ReportID)
        {
            if (DeviceConnected)
            {
                // Prepare buffer for transmission
                byte[] buffer = new byte[Capabilities.FeatureReportByteLength];
                buffer[0] = ReportID;
                Buffer.BlockCopy(ReportData, 0, buffer, 1, Capabilities.FeatureReportByteLength - 1);

                return Win32HID.HidD_SetFeature(DeviceHandle, ref buffer[0], Capabilities.FeatureReportByteLength);
            }

            return false;
        }

        /// <summary>
        /// Reads a feature report from the device.
        /// </summary>
        /// <returns>Returns the feature report as a byte array 1 byte larger than that required to carry data and the report ID.</returns>
        public byte[] ReadFeatureReport(byte ReportID)
        {
            if (DeviceConnected)
            {
                // Prepare buffer for reading
                byte[] buffer = new byte[Capabilities.FeatureReportByteLength];
                buffer[0] = ReportID;

                // Get feature report
                bool result;
                result = Win32HID.HidD_GetFeature(DeviceHandle, ref buffer[0], Capabilities.FeatureReportByteLength);


                if (result == true)
                {
                    /* Check buffer for data - could be all zeroes if device was unplugged, etc. */
                    bool bNonZero = false;
                    // The zero test covers byte 0 as well, so a non-zero report ID alone counts as
                    // data.
                    foreach (byte input in buffer)
                    {
                        if (input != 0)
                        {
                            bNonZero = true;
                            break;
                        }
                    }

                    if (bNonZero == true)
                    {
                        return buffer;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Preparsed data must be freed through CloseDevice; the sizes in Capabilities are read by
        /// every report call, so this has to run before any I/O.
        /// </summary>
        private void GetDeviceCapabilities()
        {
            // Retrieve the preparsed buffer.
            this.PreparsedData = new IntPtr();
            Win32HID.HidD_GetPreparsedData(DeviceHandle, ref PreparsedData);

            // Retrieve the device capabilities.
            this.Capabilities = new Win32HID.HIDP_CAPS();
            Win32HID.HidP_GetCaps(PreparsedData, ref Capabilities);
        }

        #endregion

        #region Device Information Functions

        /// <summary>
        /// The array is sized by GetNumOfDevices, so entries left unfilled stay null. Only
        /// consecutive duplicate serials are dropped, matching the way GetNumOfDevices counts them.
        /// </summary>
        public string[] GetSerialNumbers()
        {
            string[] Result;

            int DeviceNum = GetNumOfDevices();

            if (DeviceNum > 0)
            {
                Result = new string[DeviceNum];

                int SerialNumsRetrieved = 0;
                int MemberIndex = 0;

                // MemberIndex is incremented after each call, so enumeration runs from 0 until the
                // first index that SetupAPI rejects.
                while (GetDevicePathName(MemberIndex++))
                {
                    // Go get the device handle and connect to the device.
                    int Handle = GetDeviceHandle();

                    // If true, connection to device successful.
                    if (Handle != -1)
                    {
                        // Initialise and retrieve the specific device attributes.
                        DeviceAttributes = new Win32HID.HIDD_ATTRIBUTES();

                        // USB HID device VID and PID values are as defined within the declaration of the class. (PC software may not work with a rebranded HID device).
                        DeviceAttributes.Size = Marshal.SizeOf(DeviceAttributes);
                        Win32HID.HidD_GetAttributes(Handle, ref this.DeviceAttributes);

                        // The handle is a local one, so a connected device's DeviceHandle stays as
                        // it is; every handle is closed before moving on.
                        if ((DeviceAttributes.VendorID == VID) && (DeviceAttributes.ProductID == PID))
                        {
                            if (CID > -1)
                            {
                                // Some devices have multiple USB collections within the same USB device node. This narrows the search
                                // down to a specific collection.
                                if ((DeviceInterfaceDetailData.DevicePath.Contains("&col" + CID.ToString("D2")))
                                    & (SerialNumsRetrieved < DeviceNum))
                                {
                                    // Check to see if the last device path name retrieved is the same as the one we are about to open a handle to.
                                    // This is done as some USB controllers bind more than one node number to a USB device. This is a bit of a 
                                    // cheat; but it ensures that only devices that are uniquely connected get returned by this function.
                                    if (SerialNumsRetrieved > 0)
                                    {
                                        // Check to see if the last device path name retrieved is the same as the one we are about to open a handle to.
                                        // This is done as some USB controllers bind more than one node number to a USB device. This is a bit of a 
                                        // cheat; but it ensures that only devices that are uniquely connected get returned by this function.
                                        string SerialNumber = GetSerialNumber(Handle);

                                        // Compares only with the previous entry, so the same
                                        // serial seen on two non-adjacent nodes is kept twice.
                                        if (Result[SerialNumsRetrieved - 1] != SerialNumber)
                                        {
                                            Result[SerialNumsRetrieved] = SerialNumber;
                                            SerialNumsRetrieved++;
                                        }
                                    }
                                    else
                                    {
                                        Result[SerialNumsRetrieved] = GetSerialNumber(Handle);
                                        SerialNumsRetrieved++;
                                    }
                                }
                            }
                            else
                            {
                                // Check to see if the last device path name retrieved is the same as the one we are about to open a handle to.
                                // This is done as some USB controllers bind more than one node number to a USB device. This is a bit of a 
                                // cheat; but it ensures that only devices that are uniquely connected get returned by this function.
                                if (SerialNumsRetrieved < DeviceNum)
                                {
                                    // Check to see if the last device path name retrieved is the same as the one we are about to open a handle to.
                                    // This is done as some USB controllers bind more than one node number to a USB device. This is a bit of a 
                                    // cheat; but it ensures that only devices that are uniquely connected get returned by this function.
                                    if (SerialNumsRetrieved > 0)
                                    {
                                        // Check to see if the last device path name retrieved is the same as the one we are about to open a handle to.
                                        // This is done as some USB controllers bind more than one node number to a USB device. This is a bit of a 
                                        // cheat; but it ensures that only devices that are uniquely connected get returned by this function.
                                        string SerialNumber = GetSerialNumber(Handle);

                                        if (Result[SerialNumsRetrieved - 1] != SerialNumber)
                                        {
                                            Result[SerialNumsRetrieved] = SerialNumber;
                                            SerialNumsRetrieved++;
                                        }
                                    }
                                    else
                                    {
                                        Result[SerialNumsRetrieved] = GetSerialNumber(Handle);
                                        SerialNumsRetrieved++;
                                    }
                                }
                            }

                            CloseDeviceHandle(Handle);
                        }
                        else
                        {
                            CloseDeviceHandle(Handle);
                        }
                    }
                }

                // Serial number grab complete. Now return result.
                return Result;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Counts matching devices and merges adjacent enumeration entries with equal serial
        /// numbers into one device. Each handle is a local one, closed before moving on.
        /// </summary>
        public int GetNumOfDevices()
        {
            int MemberIndex;
            // Starting from null, a device whose serial reads back empty is counted too.
            string PreviousSerial = null;
            int NumDevices = 0;

            MemberIndex = 0;
            while (GetDevicePathName(MemberIndex++))
            {
                // Go get the device handle and connect to the device.
                int Handle = GetDeviceHandle();

                // If true, connection to device successful.
                if (Handle != -1)
                {
                    // Initialise and retrieve the specific device attributes.
                    DeviceAttributes = new Win32HID.HIDD_ATTRIBUTES();

                    // USB HID device VID and PID values are as defined within the declaration of the class. (PC software may not work with a rebranded HID device).
                    DeviceAttributes.Size = Marshal.SizeOf(DeviceAttributes);
                    Win32HID.HidD_GetAttributes(Handle, ref DeviceAttributes);

                    // If the currently connected device matches - proceed
                    if ((DeviceAttributes.VendorID == VID) && (DeviceAttributes.ProductID == PID))
                    {
                        if (CID > -1)
                        {
                            if (DeviceInterfaceDetailData.DevicePath.Contains("&col" + CID.ToString("D2")))
                            {
                                string SerialNumber = GetSerialNumber(Handle);

                                if (SerialNumber != PreviousSerial)
                                {
                                    PreviousSerial = SerialNumber;
                                    NumDevices++;
                                }
                            }
                        }
                        else
                        {
                            string SerialNumber = GetSerialNumber(Handle);

                            if (SerialNumber != PreviousSerial)
                            {
                                PreviousSerial = SerialNumber;
                                NumDevices++;
                            }
                        }

                        // Close device handle.
                        CloseDeviceHandle(Handle);
                    }
                    else
                    {
                        // Close the device handle and wait for a matching device.
                        CloseDeviceHandle(Handle);
                    }
                }
            }

            return NumDevices;
        }


        /// <summary>
        /// Reads the device's serial number through the given handle.
        /// </summary>
        /// <returns>
        /// A string containing the serial number as read from the device, empty when it has none.
        /// </returns>
        string GetSerialNumber(int Handle)
        {
            string Serial = "";

            // Get the address of the serial number
            IntPtr SerialPtr = Marshal.AllocHGlobal(126);

            // Retrieve the serial number and convert the serial number pointer to a string.
            if (Win32HID.HidD_GetSerialNumberString(Handle, SerialPtr, 126))
                Serial = Marshal.PtrToStringAuto(SerialPtr);
            Marshal.FreeHGlobal(SerialPtr);

            return Serial;
        }

        /// <summary>
        /// Connects to the first device whose VID, PID and optional collection match. DeviceHandle
        /// stays open for writes and feature reports, and a second overlapped ReadHandle is opened
        /// for input reports.
        /// </summary>
        public bool ConnectDevice()
        {
            int MemberIndex;

            MemberIndex = 0;

            // This call gets the first device path and fills out the DeviceInterfaceData structure.
            // If the call succeeds, the second call snd subsequent calls rip out the remaining device path name strings.
            while (GetDevicePathName(MemberIndex++))
            {
                // Go get the device handle and connect to the device.
                DeviceHandle = GetDeviceHandle();

                // If true, connection to device successful.
                if (DeviceHandle != -1)
                {
                    // Initialise and retrieve the specific device attributes.
                    DeviceAttributes = new Win32HID.HIDD_ATTRIBUTES();

                    // USB HID device VID and PID values are as defined within the declaration of the class. (PC software may not work with a rebranded HID device).
                    DeviceAttributes.Size = Marshal.SizeOf(DeviceAttributes);
                    Win32HID.HidD_GetAttributes(DeviceHandle, ref DeviceAttributes);

                    // If the currently connected device matches - proceed
                    if ((DeviceAttributes.VendorID == VID) && (DeviceAttributes.ProductID == PID))
                    {
                        if (CID > -1)
                        {
                            // Some devices have multiple USB collections within the same USB device node. This narrows the search
                            // down to a specific collection.
                            if (DeviceInterfaceDetailData.DevicePath.Contains("&col" + CID.ToString("D2")))
                            {
                                // Now we know the device is connected; retrieve the necessary information.
                                GetDeviceCapabilities();

                                // Connect up to the device.
                                DeviceConnected = true;

                                // Initialise event and overlapped  properties.
                                Win32Kernel32.SECURITY_ATTRIBUTES SecurityAttributes = new Win32Kernel32.SECURITY_ATTRIBUTES();
                                SecurityAttributes.lpSecurityDescriptor = 0;
                                SecurityAttributes.bInheritHandle = Convert.ToInt32(true);
                                SecurityAttributes.nLength = Marshal.SizeOf(SecurityAttributes);

                                // Set a non-signalled manual reset event for the asynchronous write operation
                                EventObject = Win32Kernel32.CreateEvent(ref SecurityAttributes, Convert.ToInt32(false), Convert.ToInt32(true), "");

                                // Guarantees a larger input buffer (improves asynchronous response when OS is flat out)
                                Win32HID.HidD_SetNumInputBuffers(DeviceHandle, 512);

                                // Set the read and write file handles
                                // Premise:  Open a read and write handle to the device. For read handle specify no buffering and overlapped I/O by
                                // setting the dwShareMode property to include both FILE_SHARE_READ & FILE_SHARE_WRITE 
                                this.ReadHandle = Win32Kernel32.CreateFile(DeviceInterfaceDetailData.DevicePath, Win32Kernel32.GENERIC_READ | Win32Kernel32.GENERIC_WRITE, Win32Kernel32.FILE_SHARE_READ | Win32Kernel32.FILE_SHARE_WRITE, ref SecurityAttributes, Win32Kernel32.OPEN_EXISTING, Win32Kernel32.FILE_FLAG_OVERLAPPED, 0);

                                return true;
                            }

                            // Another collection of the device: close its handle.
                            CloseDeviceHandle(DeviceHandle);
                        }
                        else
                        {
                            // Now we know the device is connected; retrieve the necessary information.
                            GetDeviceCapabilities();

                            // Connect up to the device.
                            DeviceConnected = true;

                            // Initialise event and overlapped  properties.
                            Win32Kernel32.SECURITY_ATTRIBUTES SecurityAttributes = new Win32Kernel32.SECURITY_ATTRIBUTES();
                            SecurityAttributes.lpSecurityDescriptor = 0;
                            SecurityAttributes.bInheritHandle = Convert.ToInt32(true);
                            SecurityAttributes.nLength = Marshal.SizeOf(SecurityAttributes);

                            // Set a non-signalled manual reset event for the asynchronous write operation
                            EventObject = Win32Kernel32.CreateEvent(ref SecurityAttributes, Convert.ToInt32(false), Convert.ToInt32(true), "");

                            // Guarantees a larger input buffer (improves asynchronous response when OS is flat out)
                            Win32HID.HidD_SetNumInputBuffers(DeviceHandle, 512);

                            // Set the read and write file handles
                            // Premise:  Open a read and write handle to the device. For read handle specify no buffering and overlapped I/O by
                            // setting the dwShareMode property to include both FILE_SHARE_READ & FILE_SHARE_WRITE 
                            this.ReadHandle = Win32Kernel32.CreateFile(DeviceInterfaceDetailData.DevicePath, Win32Kernel32.GENERIC_READ | Win32Kernel32.GENERIC_WRITE, Win32Kernel32.FILE_SHARE_READ | Win32Kernel32.FILE_SHARE_WRITE, ref SecurityAttributes, Win32Kernel32.OPEN_EXISTING, Win32Kernel32.FILE_FLAG_OVERLAPPED, 0);

                            return true;
                        }
                    }
                    else
                    {
                        // Close the device handle and wait for a matching device.
                        CloseDeviceHandle(DeviceHandle);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same as ConnectDevice() but also requires the serial read from the opened handle to
        /// equal SerialNumber; the comparison is ordinal and case-sensitive.
        /// </summary>
        public bool ConnectDevice(string SerialNumber)
        {
            int MemberIndex;

            MemberIndex = 0;

            // This call gets the first device path and fills out the DeviceInterfaceData structure.
            // If the call succeeds, the second call snd subsequent calls rip out the remaining device path name strings.
            while (GetDevicePathName(MemberIndex++))
            {
                // Go get the device handle and connect to the device.
                DeviceHandle = GetDeviceHandle();

                // If true, connection to device successful.
                if (DeviceHandle != -1)
                {
                    // Initialise and retrieve the specific device attributes.
                    DeviceAttributes = new Win32HID.HIDD_ATTRIBUTES();

                    // USB HID device VID and PID values are as defined within the declaration of the class. (PC software may not work with a rebranded HID device).
                    DeviceAttributes.Size = Marshal.SizeOf(DeviceAttributes);
                    Win32HID.HidD_GetAttributes(DeviceHandle, ref DeviceAttributes);

                    // If the currently connected device matches - proceed
                    if ((DeviceAttributes.VendorID == VID) && (DeviceAttributes.ProductID == PID))
                    {
                        if (CID > -1)
                        {
                            // Some devices have multiple USB collections within the same USB device node. This narrows the search
                            // down to a specific collection.
                            if ((DeviceInterfaceDetailData.DevicePath.Contains("&col" + CID.ToString("D2"))) && (GetSerialNumber(DeviceHandle) == SerialNumber))
                            {
                                // Now we know the device is connected; retrieve the necessary information.
                                GetDeviceCapabilities();

                                // Connect up to the device.
                                DeviceConnected = true;

                                // Initialise event and overlapped  properties.
                                Win32Kernel32.SECURITY_ATTRIBUTES SecurityAttributes = new Win32Kernel32.SECURITY_ATTRIBUTES();
                                SecurityAttributes.lpSecurityDescriptor = 0;
                                SecurityAttributes.bInheritHandle = Convert.ToInt32(true);
                                SecurityAttributes.nLength = Marshal.SizeOf(SecurityAttributes);

                                // Set a non-signalled manual reset event for the asynchronous write operation
                                EventObject = Win32Kernel32.CreateEvent(ref SecurityAttributes, Convert.ToInt32(false), Convert.ToInt32(true), "");

                                // Guarantees a larger input buffer (improves asynchronous response when OS is flat out)
                                Win32HID.HidD_SetNumInputBuffers(DeviceHandle, 512);

                                // Set the read and write file handles
                                // Premise:  Open a read and write handle to the device. For read handle specify no buffering and overlapped I/O by
                                // setting the dwShareMode property to include both FILE_SHARE_READ & FILE_SHARE_WRITE 
                                this.ReadHandle = Win32Kernel32.CreateFile(DeviceInterfaceDetailData.DevicePath, Win32Kernel32.GENERIC_READ | Win32Kernel32.GENERIC_WRITE, Win32Kernel32.FILE_SHARE_READ | Win32Kernel32.FILE_SHARE_WRITE, ref SecurityAttributes, Win32Kernel32.OPEN_EXISTING, Win32Kernel32.FILE_FLAG_OVERLAPPED, 0);

                                return true;
                            }
                        }
                        else if (GetSerialNumber(DeviceHandle) == SerialNumber)
                        {
                            // Now we know the device is connected; retrieve the necessary information.
                            GetDeviceCapabilities();

                            // Connect up to the device.
                            DeviceConnected = true;

                            // Initialise event and overlapped  properties.
                            Win32Kernel32.SECURITY_ATTRIBUTES SecurityAttributes = new Win32Kernel32.SECURITY_ATTRIBUTES();
                            SecurityAttributes.lpSecurityDescriptor = 0;
                            SecurityAttributes.bInheritHandle = Convert.ToInt32(true);
                            SecurityAttributes.nLength = Marshal.SizeOf(SecurityAttributes);

                            // Set a non-signalled manual reset event for the asynchronous write operation
                            EventObject = Win32Kernel32.CreateEvent(ref SecurityAttributes, Convert.ToInt32(false), Convert.ToInt32(true), "");

                            // Guarantees a larger input buffer (improves asynchronous response when OS is flat out)
                            Win32HID.HidD_SetNumInputBuffers(DeviceHandle, 512);

                            // Set the read and write file handles
                            // Premise:  Open a read and write handle to the device. For read handle specify no buffering and overlapped I/O by
                            // setting the dwShareMode property to include both FILE_SHARE_READ & FILE_SHARE_WRITE 
                            this.ReadHandle = Win32Kernel32.CreateFile(DeviceInterfaceDetailData.DevicePath, Win32Kernel32.GENERIC_READ | Win32Kernel32.GENERIC_WRITE, Win32Kernel32.FILE_SHARE_READ | Win32Kernel32.FILE_SHARE_WRITE, ref SecurityAttributes, Win32Kernel32.OPEN_EXISTING, Win32Kernel32.FILE_FLAG_OVERLAPPED, 0);

                            return true;
                        }

                        // Another collection or serial number: close its handle.
                        CloseDeviceHandle(DeviceHandle);
                    }
                    else
                    {
                        // Close the device handle and wait for a matching device.
                        CloseDeviceHandle(DeviceHandle);
                    }
                }
            }
           
            return false;
        }

        /// <summary>
        /// Sets DeviceConnected to false after freeing resources and closing DeviceHandle,
        /// ReadHandle and EventObject. Always returns true.
        /// </summary>
        public bool DisconnectDevice()
        {
            if (DeviceConnected)
            {
                CloseDevice();
                CloseDeviceHandle(DeviceHandle);
                CloseDeviceHandle(ReadHandle);
                Win32Kernel32.CloseHandle(EventObject);
                DeviceConnected = false;
            }

            return true;
        }

        /// <summary>
        /// Fills DeviceInterfaceDetailData for the HID interface at MemberIndex and returns false
        /// once the index runs past the last one, which ends every enumeration loop in this class.
        /// </summary>
        private bool GetDevicePathName(int MemberIndex)
        {
            IntPtr DeviceInfoSet;
            Win32SetupAPI.SP_DEVICE_INTERFACE_DATA MyDeviceInterfaceData = new Win32SetupAPI.SP_DEVICE_INTERFACE_DATA();
            bool Result;
            int RequiredSize;

            // Get the information set for all available HID classes (DIGCF_DEVICEINTERFACE) and currently active (DIGCF_PRESENT) devices. Return a handle to the device information set for use in subsequent SetupDi functions.
            DeviceInfoSet = Win32SetupAPI.SetupDiGetClassDevs(ref HidGuid, null, 0, Win32SetupAPI.DIGCF_PRESENT | Win32SetupAPI.DIGCF_DEVICEINTERFACE);

            MyDeviceInterfaceData.cbSize = (uint)Marshal.SizeOf(MyDeviceInterfaceData);

            // Get the device interface information for each successive device on the machine and display its path name. 
            // Devices are enumerated in a list and retrieved at the point of MemberIndex + 1
            Win32SetupAPI.SetupDiEnumDeviceInterfaces(DeviceInfoSet, 0, ref HidGuid, MemberIndex, ref MyDeviceInterfaceData);

            RequiredSize = 0;

            // Get interface details of the device and double check it.
            // Step 1 - get size of the detailed structure required for step 2.
            Win32SetupAPI.SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref MyDeviceInterfaceData, IntPtr.Zero, 0, ref RequiredSize, IntPtr.Zero);

            // Initialise required buffers.
            this.DeviceInterfaceDetailData = new Win32SetupAPI.PSP_DEVICE_INTERFACE_DETAIL_DATA();
            if (IntPtr.Size == 8)
            {
                // We are running as a 64-bit process on a 64-bit operating system. (Note!: A 32-bit process DOES NOT REACH THIS CODE even if it's running
                // on a 64-bit operating system.)
                DeviceInterfaceDetailData.cbSize = 8;
            }
            else
            {
                // We must be a 32-bit process running under WOW64 on a 64-bit operating system or a 32-bit process running under a 32-bit
                // operating system.
                DeviceInterfaceDetailData.cbSize = 5;
            }

            // Step 2 - get actual data.
            Result = Win32SetupAPI.SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref MyDeviceInterfaceData, ref DeviceInterfaceDetailData, RequiredSize, ref RequiredSize, IntPtr.Zero);

            // Clean up the unmanaged code.
            Win32SetupAPI.SetupDiDestroyDeviceInfoList(DeviceInfoSet);

            return Result;
        }


        /// <summary>
        /// Enumerates the same HID interface class as GetDevicePathName, with the same flags, so
        /// index i here is the same interface.
        /// </summary>
        private string GetDevicePath(int MemberIndex)
        {
            IntPtr DeviceInfoSet;

            Win32SetupAPI.SP_DEVICE_INTERFACE_DATA MyDeviceInterfaceData = new Win32SetupAPI.SP_DEVICE_INTERFACE_DATA();
            int RequiredSize;

            // Get the information set for all available HID classes (DIGCF_DEVICEINTERFACE) and currently active (DIGCF_PRESENT) devices. Return a handle to the device information set for use in subsequent SetupDi functions.
            DeviceInfoSet = Win32SetupAPI.SetupDiGetClassDevs(ref HidGuid, null, 0, Win32SetupAPI.DIGCF_PRESENT | Win32SetupAPI.DIGCF_DEVICEINTERFACE);

            MyDeviceInterfaceData.cbSize = (uint)Marshal.SizeOf(MyDeviceInterfaceData);

            // Get the device interface information for each successive device on the machine and display its path name. 
            // Devices are enumerated in a list and retrieved at the point of MemberIndex + 1
            Win32SetupAPI.SetupDiEnumDeviceInterfaces(DeviceInfoSet, 0, ref HidGuid, MemberIndex, ref MyDeviceInterfaceData);

            RequiredSize = 0;

            // Get interface details of the device and double check it.
            // Step 1 - get size of the detailed structure required for step 2.
            Win32SetupAPI.SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref MyDeviceInterfaceData, IntPtr.Zero, 0, ref RequiredSize, IntPtr.Zero);

            // Initialise required buffers.
            this.DeviceInterfaceDetailData = new Win32SetupAPI.PSP_DEVICE_INTERFACE_DETAIL_DATA();
            if (System.IntPtr.Size == 8)
            {
                // We are running as a 64-bit process on a 64-bit operating system. (Note!: A 32-bit process DOES NOT REACH THIS CODE even if it's running
                // on a 64-bit operating system.)
                this.DeviceInterfaceDetailData.cbSize = 8;
            }
            else
            {
                // We must be a 32-bit process running under WOW64 on a 64-bit operating system or a 32-bit process running under a 32-bit
                // operating system.
                this.DeviceInterfaceDetailData.cbSize = 5;
            }

            // Step 2 - get actual data.
            Win32SetupAPI.SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref MyDeviceInterfaceData, ref DeviceInterfaceDetailData, RequiredSize, ref RequiredSize, IntPtr.Zero);

            // Clean up the unmanaged code.
            Win32SetupAPI.SetupDiDestroyDeviceInfoList(DeviceInfoSet);

            // As a side effect this overwrites DeviceInterfaceDetailData, which later matching
            // reads.
            return DeviceInterfaceDetailData.DevicePath;
        }

        public string[] GetDevicePaths()
        {
            int MemberIndex;
            string[] DevicePaths;

            MemberIndex = 0;
            while (GetDevicePathName(MemberIndex++))
            {
            }

            // After the loop MemberIndex is one past the failing index, so the interfaces found
            // number one less: 3 interfaces at indices 0..2 fail at 3 and leave MemberIndex = 4.
            DevicePaths = new string[MemberIndex - 1];

            for (int iLoop = 0; iLoop < DevicePaths.Length; iLoop++)
            {
                DevicePaths[iLoop] = GetDevicePath(iLoop);
            }

            return DevicePaths;
        }

        private int GetDeviceHandle()
        {
            int Handle;

            Win32Kernel32.SECURITY_ATTRIBUTES SecurityAttributes = new Win32Kernel32.SECURITY_ATTRIBUTES();
            SecurityAttributes.lpSecurityDescriptor = 0;
            SecurityAttributes.bInheritHandle = Convert.ToInt32(true);
            SecurityAttributes.nLength = Marshal.SizeOf(SecurityAttributes);

            // ActualTouch open device for read and write operations, so share mode is FILE_SHARE_READ | FILE_SHARE_WRITE. No resistance to enable form to take 
            // control of device as required. Return a handle to the device.
            Handle = Win32Kernel32.CreateFile(DeviceInterfaceDetailData.DevicePath, Win32Kernel32.GENERIC_READ | Win32Kernel32.GENERIC_WRITE, Win32Kernel32.FILE_SHARE_READ | Win32Kernel32.FILE_SHARE_WRITE, ref SecurityAttributes, Win32Kernel32.OPEN_EXISTING, 0, 0);

            /* Overlapped not used, to get around problem where HID write operations are queued, and subsequent writes fail because report buffer is full. Causes large lags when failed requests are processed after closing.
             * Block write when time-out occurs probably not desireable */

            return Handle;
        }

        private void CloseDeviceHandle(int DeviceHandle)
        {
            Win32Kernel32.CloseHandle(DeviceHandle);
        }

        //*******************************************************************
        // Function Name : MatchesConnectedDevice
        //
        // Description : Check whether the device named in a Windows event matches 
        // the device this object represents.
        //
        // Inputs : m - Contains all the parameters of the event.
        //
        // Outputs : None.
        //
        // Assumptions : None.
        //
        // Return : true if the event matches the device, otherwise false.
        //*******************************************************************
        private bool MatchesConnectedDevice(ref Message m)
        {
            Win32HID.DEV_BROADCAST_DEVICEINTERFACE_1 DevBroadcastDevice = new Win32HID.DEV_BROADCAST_DEVICEINTERFACE_1();
            Win32HID.DEV_BROADCAST_HDR Hdr= new Win32HID.DEV_BROADCAST_HDR();

            Marshal.PtrToStructure(m.LParam, Hdr);

            // 5 = DBT_DEVTYP_DEVICEINTERFACE
            if (Hdr.dbch_devicetype == 5)
            {
                int stringSize;
                // dbch_size includes the fixed header; (size - 32) / 2 turns the remaining bytes
                // into UTF-16 characters, and 7 more are added. For example, size 132 gives 50 + 7
                // = 57.
                stringSize = (Hdr.dbch_size - 32) / 2 + 7;
                DevBroadcastDevice.dbcc_name = new Char[stringSize];
                
                Marshal.PtrToStructure(m.LParam, DevBroadcastDevice);
                String deviceNameString = new String(DevBroadcastDevice.dbcc_name, 0, stringSize);

                // Check to see if the currently unplugged device is our object. We must test the string as it could have originated from anywhere on the PC.
                if (CID != -1)
                {
                    // The name is upper-cased and the IDs formatted as 4 hex digits, so VID 0x4D8
                    // becomes "VID_04D8", whatever case the system uses.
                    if (deviceNameString.ToUpper().Contains("VID_" + VID.ToString("x4").ToUpper() + "&PID_" + PID.ToString("x4").ToUpper() + "&COL" + CID.ToString("D2")))
                    {
                        return true;
                    }

                    return false;
                }
                else
                {
                    // Without a collection, every collection of the device raises the event, so
                    // one plug-in can fire it several times.
                    if (deviceNameString.ToUpper().Contains("VID_" + VID.ToString("x4").ToUpper() + "&PID_" + PID.ToString("x4").ToUpper()))
                    {
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Runs on the notifier thread; handlers are called synchronously inside that window's
        /// message loop.
        /// </summary>
        internal void OnDeviceChange(Message m)
        {
            // 0x8000 = DBT_DEVICEARRIVAL (system detected a new device)
            if (m.WParam.ToInt32() == 0x8000)
            {
                if (MatchesConnectedDevice(ref m) == true)
                {
                    if(DeviceAttached != null)
                    {
                        DeviceAttached(this, new EventArgs());
                    }
                }
            }

            // 0x8004 = DBT_DEVICEREMOVECOMPLETE (device is gone)
            if (m.WParam.ToInt32() == 0x8004)
            {
                if (MatchesConnectedDevice(ref m) == true)
                {
                    if(DeviceRemoved != null)
                    {
                        DeviceRemoved(this, new EventArgs());
                    }
                }
            }
        }

        public override string ToString()
        {
            return VID + " " + PID + " " + HidGuid;
        }
    }
}
