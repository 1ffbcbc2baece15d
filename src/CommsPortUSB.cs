using System;
using System.Threading;
using Microsoft.Win32;

namespace Bratetor.Comms
{
    /// <summary>
     /// Implements CommunicationsPort for USB devices handling all necessary setup, polling and transfer.
     /// </summary>
    public class CommsPortUSB : CommunicationsPort
    {
        /* Class members */
        protected const short BratetorUSBVendorID = 0x14C8;
        protected const short ZXY100_PID = 0x5;
        protected const short ZXY200_PID = 0x6;

        /* interface objects used to send/receive data */
        protected Win32HIDDevice USBInterfaceProtocol = null;
        protected Win32HIDDevice USBInterfaceXY = null;
        protected Win32HIDDevice USBInterfaceRaw = null;
        protected Win32HIDDevice USBInterfaceBootloader = null;

        /* Used to restart after a mode change which causes the port to detach/(re)attach         */
        protected Semaphore BootloaderReset = new Semaphore(0, 1);
        protected Semaphore ApplicationReset = new Semaphore(0, 1);
        protected bool WaitingForBootloader = false;
        protected bool WaitingForApplication = false;
        bool WaitForProtocolData = false;
        byte nullBufferCounter = 0;

        /// <summary>
        /// Instantiates an instance of the USB comms port
        /// </summary>
        /// <param name="NewProductId">Some devices allow the USB product ID to be changed depending on the interface required.</param>
        /// <remarks>
        /// The USB devices may use different product ids depending on the interface required. If multiple
        /// devices of the same type are attached at once, the comms port must be told what product ID
        /// to use.
        /// </remarks>
        public CommsPortUSB(Int16 NewProductId)
        {
            CommsPortType = CommsType.USB;
            ProductId = NewProductId;


            // instantiate the interface objects and locate the devices
            switch (ProductId)
            {
                case ZXY100_PID:
                    // The final argument selects the HID interface on the composite device: 1
                    // carries XY, 4 protocol and 5 raw data.
                    USBInterfaceXY = new Win32HIDDevice(BratetorUSBVendorID, ProductId, 1);
                    USBInterfaceProtocol = new Win32HIDDevice(BratetorUSBVendorID, ProductId, 4);
                    USBInterfaceRaw = new Win32HIDDevice(BratetorUSBVendorID, ProductId, 5);
                    // The bootloader appears under its own product ID, which differs per device
                    // type, so it is opened by VID and PID alone rather than by interface number.
                    USBInterfaceBootloader = new Win32HIDDevice(BratetorUSBVendorID, 10);
                    break;
                case ZXY200_PID:
                    USBInterfaceXY = new Win32HIDDevice(BratetorUSBVendorID, ProductId, 1);
                    USBInterfaceProtocol = new Win32HIDDevice(BratetorUSBVendorID, ProductId, 4);
                    USBInterfaceRaw = new Win32HIDDevice(BratetorUSBVendorID, ProductId, 5);
                    USBInterfaceBootloader = new Win32HIDDevice(BratetorUSBVendorID, 11);
                    break;
            }
            USBInterfaceProtocol.DeviceAttached += USBInterfaceProtocol_DeviceAttached;
            USBInterfaceProtocol.DeviceRemoved += USBInterfaceProtocol_DeviceRemoved;

            USBInterfaceBootloader.DeviceAttached += USBInterfaceBootloader_DeviceAttached;
            USBInterfaceBootloader.DeviceRemoved += USBInterfaceBootloader_DeviceRemoved;


            commsThread = new Thread(CommsThread);
            commsThread.Name = "CommsThread";
            commsThread.Start();
        }

        /// <summary>
        /// Used to change comms port mode e.g. from Application to Bootloader mode
        /// </summary>
        /// <param name="SpecifiedMode"></param>
        /// <returns>True if the mode change was successful</returns>
        /// <remarks>
        /// When performing firmware upgrades, the device must be in the correct mode for the
        /// data transfer to be possible. The touch systems are normally in Application mode 
        /// which must first be changed to Bootloader mode before firmware upgrade is possible.
        /// Use the CurrentMode property to query the current mode the device is in.
        /// </remarks>
        public override bool SetCurrentMode(Bratetor.Comms.CommunicationsPort.CommsPortMode SpecifiedMode)
        {
            // If we're currently in the desired mode, just return true
            if (CurrentMode == SpecifiedMode)
                return true;

            bool retValue = false;
            switch (SpecifiedMode)
            {
                case CommunicationsPort.CommsPortMode.Bootloader:
                    // If we're in Application mode, send the 'jump to bootloader' command
                    if (CurrentMode == CommunicationsPort.CommsPortMode.Application)
                    {
                        // prepare to restart when the device comes back (wait for detach/attach)
                        WaitingForBootloader = true;

                        ProtocolPacketTX PacketTX = new ProtocolPacketTX(MsgCmd.START_BOOTLOADER_FROM_APPLICATION);
                        PacketTX.FinalizePacket();

                        SendProtocolPacket(PacketTX);

                        // Blocks until the bootloader device attaches; the attach handler clears
                        // WaitingForBootloader and releases this semaphore, so the flag must be
                        // set before the command is sent or the release can be missed.
                        BootloaderReset.WaitOne();

                        // wait for the device to be seen on the system (we identify if it has attached by checking the PID/VID exist in the registry.
                        RegistryKey BootloaderKey;
                        while ((BootloaderKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\Vid_14c8&Pid_000a") ??
                               Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\Vid_14c8&Pid_000b")) == null)
                        {
                            Thread.Sleep(500);
                        }
                        BootloaderKey.Close();
                    }

                    // Connect to the bootloader device so we can read and write the appropriate reports.
                    if (USBInterfaceBootloader.ConnectDevice())
                    {
                        CurrentMode = CommunicationsPort.CommsPortMode.Bootloader;
                        retValue = true;
                    }
                    break;

                case CommunicationsPort.CommsPortMode.Application:
                    // If we're in Bootloader mode, send the 'reset' command (0x02)
                    if (CurrentMode == CommunicationsPort.CommsPortMode.Bootloader)
                    {
                        // prepare to restart when the device comes back (wait for detach/attach)
                        byte[] tempData = new byte[64];
                        tempData[0] = 0x02;
                        lock (PortLock)
                        {
                            // The flag is set under PortLock together with the write so the attach
                            // handler, which checks it, sees it set before the device can detach
                            // and reappear.
                            WaitingForApplication = true;
                            USBInterfaceBootloader.WriteFeatureReport(tempData, 0);
                        }
                        // Released by whichever attach handler fires first once
                        // WaitingForApplication is set; the semaphore's maximum count of 1 means a
                        // second Release would throw, which is why the protocol attach handler
                        // wraps its Release in a catch.
                        ApplicationReset.WaitOne();
                    }

                    // Check if the application device is available to connect to
                    if (USBInterfaceProtocol != null)
                    {
                        retValue = USBInterfaceProtocol.ConnectDevice();
                        if (retValue)
                        {
                            // Connect the XY and raw data interfaces (if they're enabled)
                            if (USBInterfaceXY != null)
                                USBInterfaceXY.ConnectDevice();
                            if (USBInterfaceRaw != null)
                                USBInterfaceRaw.ConnectDevice();

                            CurrentMode = CommunicationsPort.CommsPortMode.Application;
                        }
                        else
                        {
                            // Check if the Bootloader device is available instead (note: this is exlusive so we're not checking if it's for a different device here)
                            retValue = USBInterfaceBootloader.ConnectDevice();
                            if (retValue)
                                CurrentMode = CommunicationsPort.CommsPortMode.Bootloader;

                            // Even when the bootloader connects here, the call still reports
                            // failure because Application mode was not reached; CurrentMode now
                            // reads Bootloader so a caller can query it.
                            retValue = false;
                        }
                    }
                    break;
            }   

            return retValue;
        }

        protected override void CommsThread()
        {

            byte[] packetbuffer = null;
            while (!TerminateCommsThreads)
            {
                switch (CurrentMode)
                {
                    case CommsPortMode.Application:
                        // Highest priority data gets chance to communicate
                        if (WaitForProtocolData)
                            CurrentCommsState = CommsState.PROTOCOL;

                        // If there's no more (input) data, we should rotate to any other data types (otherwise those types might be starved)
                        // If there have been no non-null buffers, reset in round-robin fashion
                        if (nullBufferCounter >= 3)
                        {
                            nullBufferCounter = 0;

                            switch (CurrentCommsState)
                            {
                                case CommsState.PROTOCOL:
                                    {
                                        if (USBInterfaceXY != null)
                                            CurrentCommsState = CommsState.XY;
                                        else if (USBInterfaceRaw != null)
                                            CurrentCommsState = CommsState.RAW;
                                        else
                                            CurrentCommsState = CommsState.PROTOCOL;

                                        break;
                                    }

                                case CommsState.XY:
                                    {
                                        if (USBInterfaceRaw != null)
                                            CurrentCommsState = CommsState.RAW;
                                        else
                                            CurrentCommsState = CommsState.PROTOCOL;

                                        break;
                                    }

                                case CommsState.RAW:
                                    {
                                        CurrentCommsState = CommsState.PROTOCOL;
                                        break;
                                    }
                                default:
                                    CurrentCommsState = CommsState.PROTOCOL;
                                    break;
                            }
                        }


                        switch (CurrentCommsState)
                        {
                            case CommsState.XY:
                                // The argument is the input report ID to read: 1 for XY and 6 for
                                // raw data; a null return means nothing was available.
                                packetbuffer = USBInterfaceXY.ReadInputReport(1);
                                
                                if (packetbuffer != null)
                                {
                                    if (XYPacketEventIsHandled())
                                    {
                                        XYEventArgs XYEventArgs = new XYEventArgs();
                                        XYEventArgs.DataBuffer = packetbuffer;
                                        OnXYPacketEvent(XYEventArgs);
                                    }
                                    nullBufferCounter = 0;
                                }
                                else
                                    nullBufferCounter++;

                                break;

                            case CommsState.RAW:

                                packetbuffer = USBInterfaceRaw.ReadInputReport(6);
                                if (packetbuffer != null)
                                {
                                    if (RawPacketEventIsHandled())
                                    {
                                        RawDataPacketEventArgs RawDataPacketEventArgs = new RawDataPacketEventArgs();
                                        RawDataPacketEventArgs.DataBuffer = packetbuffer;
                                        OnRawPacketEvent(RawDataPacketEventArgs);
                                    }
                                    nullBufferCounter = 0;
                                }
                                else
                                    nullBufferCounter++;

                                break;

                            case CommsState.PROTOCOL:
                            default:
                                // NOTE: We can avoid polling for the data if we know a host command has been sent.
                                // The device might take a long time to respond with the data causing this objects
                                // polling rate to be inefficient. 
                                packetbuffer = USBInterfaceProtocol.ReadFeatureReport(5);
                                if (packetbuffer != null)
                                {
                                    ExtractProtocolData(packetbuffer);
                                    WaitForProtocolData = false;
                                    nullBufferCounter = 0;
                                }
                                else
                                    nullBufferCounter++;

                                break;
                        }
                        break;

                    case CommsPortMode.Bootloader:

                        // NOTE: We can avoid polling for the data if we know a host command has been sent.
                        // The device might take a long time to respond with the data causing this objects
                        // polling rate to be inefficient. 
                            
                        packetbuffer = USBInterfaceBootloader.ReadFeatureReport(0);

                        // The bootloader reply carries the report ID in byte 0; shifting left one
                        // place drops it, so a 64-byte buffer yields 63 data bytes and the final
                        // byte keeps its old value.
                        if (packetbuffer != null)
                        {
                            // Shift the data back 1 byte. It was neccessary to include the report ID on the write ops, 
                            // but we don't want this included in the received buffer
                            for (int i = 0; i < packetbuffer.Length - 1; i++)
                                packetbuffer[i] = packetbuffer[i + 1];

                            ExtractBootloaderData(packetbuffer);
                            nullBufferCounter = 0;
                        }
                        else
                        {
                            nullBufferCounter++;
                            // With no bootloader data, the thread yields briefly after three empty
                            // reads instead of spinning; the counter keeps rising, so every later
                            // empty read also sleeps until data arrives.
                            if (nullBufferCounter >= 3)
                                Thread.Sleep(1);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Tries Application mode first, then falls back to Bootloader, so a device left in
        /// firmware-update mode is still connected.
        /// </summary>
        public override CommunicationsPort.CommsPortMode Connect()
        {
            if (SetCurrentMode(Bratetor.Comms.CommunicationsPort.CommsPortMode.Application))
            {
                ConnectionStatus = CommunicationsPort.CommsPortConnectionStatus.Connected;
                CableStatus = CommunicationsPort.CommsPortCableStatus.Attached;
                return CommunicationsPort.CommsPortMode.Application;
            }
            else if (SetCurrentMode(Bratetor.Comms.CommunicationsPort.CommsPortMode.Bootloader))
            {
                ConnectionStatus = CommunicationsPort.CommsPortConnectionStatus.Connected;
                CableStatus = CommunicationsPort.CommsPortCableStatus.Attached;
                return CommunicationsPort.CommsPortMode.Bootloader;
            }
            else
            {
                ConnectionStatus = CommunicationsPort.CommsPortConnectionStatus.Disconnected;
                CableStatus = CommunicationsPort.CommsPortCableStatus.Unknown;
                return CommunicationsPort.CommsPortMode.Disconnected;
            }
        }


        public override bool Disconnect()
        {
            // Only the final disconnect result is kept, so success reflects the raw interface when
            // it exists.
            bool success = USBInterfaceProtocol.DisconnectDevice();
            if (USBInterfaceXY != null)
                 success = USBInterfaceXY.DisconnectDevice();
            if (USBInterfaceRaw != null)
                 success = USBInterfaceRaw.DisconnectDevice();

            if (success)
                ConnectionStatus = CommunicationsPort.CommsPortConnectionStatus.Disconnected;

            return success;
        }

        protected override Boolean SendBootloaderPacketWorker(Byte[] data)
        {
            // Bootloader feature reports are always 64 bytes; shorter data is zero-padded, and
            // data longer than 64 bytes would overflow the buffer.
            byte[] buffer = new byte[64];
            for (int i = 0; i < data.Length; i++)
                buffer[i] = data[i];

            return USBInterfaceBootloader.WriteFeatureReport(buffer, 0);
        }

        protected override Boolean SendProtocolPacketWorker(ProtocolPacketTX Packet)
        {
            // Set before the write so the comms thread switches to polling the protocol interface
            // for the reply.
            WaitForProtocolData = true;
            return USBInterfaceProtocol.WriteFeatureReport(Packet.RawPacketBuffer, 5);
        }

        #region Handlers for USB device events
        /// <summary>
        /// Removal and attach events fired while a mode change is in progress are expected, as the
        /// device re-enumerates, and must not be reported to listeners.
        /// </summary>
        void USBInterfaceBootloader_DeviceRemoved(object sender, System.EventArgs e)
        {

            // ignore these events whilst we're performing programming of the device.
            if (WaitingForApplication == false && WaitingForBootloader == false)
            {
                CurrentMode = CommunicationsPort.CommsPortMode.Disconnected;
                CableStatus = CommunicationsPort.CommsPortCableStatus.Detached;
                if (PortDetachedEventIsHandled())
                    OnPortDetachedEvent();
            }
        }

        //when the device is inserted try and reconnect.
        void USBInterfaceBootloader_DeviceAttached(object sender, System.EventArgs e)
        {
            // ignore these events whilst we're performing programming of the device.
            if (WaitingForBootloader == true)
            {
                WaitingForBootloader = false;
                BootloaderReset.Release();
            }
            else if (WaitingForApplication == false && WaitingForBootloader == false)
            {
                Connect();
                if (PortAttachedEventIsHandled())
                    OnPortAttachedEvent();
            }

            // This runs apart from the checks above so that an application reset can also be
            // released by a bootloader attach.
            if (WaitingForApplication == true)
            {
                WaitingForApplication = false;
                ApplicationReset.Release();
            }
        }

        protected void USBInterfaceProtocol_DeviceAttached(object sender, System.EventArgs e)
        {
            // ignore these events whilst we're performing programming of the device.
            if (WaitingForApplication == false && WaitingForBootloader == false)
            {
                Connect();
                if (PortAttachedEventIsHandled())
                    OnPortAttachedEvent();
            }

            // The catch swallows the SemaphoreFullException that arises when the bootloader
            // handler has already released ApplicationReset.
            try
            {

                if (WaitingForApplication == true)
                {
                    WaitingForApplication = false;
                    ApplicationReset.Release();
                }
            }
            catch (Exception)
            {
            }
        }

        protected void USBInterfaceProtocol_DeviceRemoved(object sender, System.EventArgs e)
        {

            // The interfaces are disconnected on every removal, including during a mode change,
            // because the device handles are no longer valid.
            Disconnect();

            // ignore these events whilst we're performing programming of the device.
            if (WaitingForApplication == false && WaitingForBootloader == false)
            {
                CurrentMode = CommunicationsPort.CommsPortMode.Disconnected;
                CableStatus = CommunicationsPort.CommsPortCableStatus.Detached;
                if (PortDetachedEventIsHandled())
                    OnPortDetachedEvent();
            }
        }
        #endregion
    }
}
