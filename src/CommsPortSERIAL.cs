/*
 * Drives a touch controller over a serial line at a fixed 115200 baud, 8 data bits, no parity, one
 * stop bit, on top of the shared protocol and bootloader handling in CommunicationsPort. Connect
 * opens the port and probes the controller, first in bootloader mode and then in application mode,
 * through SetCurrentMode. Incoming bytes arrive on the SerialPort event thread in sp_DataReceived.
 * CurrentMode decides whether they go to the protocol frame parser or to the bootloader response
 * parser, so the mode must be set before a command whose reply should be read in that mode. Writes
 * go through the two worker overrides, which the base class calls while holding PortLock and
 * TransmitLock.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using ZXYController;

namespace Bratetor.Comms
{
    /// <summary>
    /// Serial transport; the base class supplies framing, CRC checking, reply waiting and events.
    /// </summary>
    public class CommsPortSerial : CommunicationsPort
    {
        #region Constructor/Destructor
        /// <summary>
        /// Opens nothing: the port is only configured here and is opened later by Connect. The
        /// connection timer is created disabled.
        /// </summary>
        public CommsPortSerial(string PortName)
        {
            CommsPortType = CommsType.Serial;
            sp = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One);
            // The handler runs on a SerialPort worker thread, not on the thread that created this
            // object.
            sp.DataReceived += new SerialDataReceivedEventHandler(sp_DataReceived);
            commsThread = new Thread(new ThreadStart(CommsThread));
            commsThread.Name = "CommsThread";
            Trace.WriteLine("CommsThread Starts");
            commsThread.Start();

            // Fires every 1000 ms while enabled and sends a ping each time. Every path in this
            // class sets Enabled to false.
            ConnectionTimer = new System.Timers.Timer(1000);
            ConnectionTimer.Enabled = false;
            ConnectionTimer.Elapsed += new ElapsedEventHandler(ConnectionTimer_Elapsed);
        }
        #endregion

        #region Variables
        protected const int BaudRate = 115200;
        protected SerialPort sp;
        protected System.Timers.Timer ConnectionTimer;
        /// <summary>
        /// Counts consecutive failed pings. It is reset to 0 by the first successful ping.
        /// </summary>
        int FalsePings = 0;
        #endregion

        #region Connection API

        /// <summary>
        /// Puts the controller into the requested mode (bootloader or application) if it is not already in that mode
        /// </summary>
        public override bool SetCurrentMode(CommsPortMode Mode)
        {
            // A request for the mode already in effect returns true with no traffic. A request for
            // Disconnected matches no case and also returns true.
            if (CurrentMode != Mode)
            {
                switch (Mode)
                {
                    case CommsPortMode.Bootloader:
                        {
                            // Stops the periodic ping while the mode changes.
                            ConnectionTimer.Enabled = false;
                            if (CurrentMode == CommsPortMode.Application)
                            {
                                // A controller running its application is first told to enter the
                                // bootloader. This uses the normal framed protocol, which still
                                // holds PortLock and TransmitLock.
                                ProtocolPacketTX packet = new ProtocolPacketTX(MsgCmd.START_BOOTLOADER_FROM_APPLICATION);
                                packet.FinalizePacket();
                                SendProtocolPacket(packet);
                            }
                            // Switching before the byte is written makes sp_DataReceived hand the
                            // reply to ExtractBootloaderData rather than to the frame parser.
                            CurrentMode = CommsPortMode.Bootloader;
                            byte[] Data = new byte[1];
                            Data[0] = 0x04;
				
                            bool rv = false;
                            lock (PortLock)
                            {
                                ResponseOK = false;
                                // Takes the single semaphore slot. The second WaitOne then blocks
                                // until ExtractBootloaderData releases it for a recognised reply,
                                // or until 1000 ms pass.
                                TransmitLock.WaitOne();
                                try
                                {
                                    sp.Write(Data, 0, 1);
                                    TransmitLock.WaitOne(1000);
                                }
                                finally { TransmitLock.Release(); }
                                // ResponseOK was cleared before the write, so only a recognised
                                // bootloader reply that arrives during this exchange makes it
                                // true.
                                rv = ResponseOK;
                            }
                            if (rv == true)
                                return true;
                            // No valid reply means the controller is treated as absent rather than
                            // as left in bootloader mode.
                            CurrentMode = CommsPortMode.Disconnected;
                            return false;
                        }

                    case CommsPortMode.Application:
                        {
                            // The bootloader-to-application byte is sent only when leaving the
                            // bootloader. From Disconnected, as during Connect, control goes
                            // straight to the ping below.
                            if (CurrentMode == CommsPortMode.Bootloader)
                            {
                                byte[] Data = new byte[1];
                                Data[0] = 0x02;
					
                                bool rv;
                                lock (PortLock)
                                {
                                    ResponseOK = false;
                                    TransmitLock.WaitOne();
                                    try
                                    {
                                        sp.Write(Data, 0, 1);
                                        TransmitLock.WaitOne(1000);
                                        // Waits a further second after the reply or the timeout
                                        // before any protocol traffic is sent.
                                        Thread.Sleep(1000);
                                    }
                                    finally { TransmitLock.Release(); }
                                    CurrentMode = CommsPortMode.Application;
                                    rv = ResponseOK;
                                }
                            }
                            // save the old mode just incase the bootloader response comes back
                            CommsPortMode oldmode = CurrentMode;
                            // Set before the ping so the reply bytes are parsed as protocol
                            // frames.
                            CurrentMode = CommsPortMode.Application;
                            ProtocolPacketTX packet = new ProtocolPacketTX(MsgCmd.PING);
                            packet.FinalizePacket();
                            // SendProtocolPacket returns the worker's result. The serial worker
                            // returns true or throws, so false is not the only way this step can
                            // fail.
                            bool status = SendProtocolPacket(packet);
                            if (status == true)
                                return true;
                            // On failure the previous mode is restored, for example Disconnected
                            // when probing from Connect.
                            CurrentMode = oldmode;
                            return false;
                        }
                }
            }
            return true;
        }
        #endregion

        #region Misc Functions
        /// <summary>
        /// Uses the result of a ping to track whether the cable is present.
        /// </summary>
        void ConnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ProtocolPacketTX packet = new ProtocolPacketTX(MsgCmd.PING);
            packet.FinalizePacket();
            bool status = SendProtocolPacket(packet);

            if (status == false)
            {
                FalsePings++;
                // Equality rather than "at least" makes PortDetached fire once, on the fourth
                // consecutive failure. Failures 5, 6 and later raise nothing until a success
                // resets the count.
                if (FalsePings == 4)
                {
                    ConnectionStatus = CommsPortConnectionStatus.Connected;
                    CableStatus = CommsPortCableStatus.Detached;
                    if (PortDetachedEventIsHandled())
                        OnPortDetachedEvent();
                }
            }
            else
            {
                // PortAttached is raised only on the first good ping after a detach. Later good
                // pings just keep the counter at 0.
                if (CableStatus == CommsPortCableStatus.Detached)
                {
                    ConnectionStatus = CommsPortConnectionStatus.Connected;
                    CableStatus = CommsPortCableStatus.Attached;
                    if (PortAttachedEventIsHandled())
                        OnPortAttachedEvent();
                }
                FalsePings = 0;
            }
        }
        #endregion

        #region Thread Related Functions
        protected override void CommsThread()
        {

        }
        #endregion

        #region Serial Port Functions
        /// <summary>
        /// Ignores data once the port is closed, and in Disconnected mode the default case drops
        /// it, so no parser state changes then.
        /// </summary>
        void sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (sp.IsOpen)
            {
                switch (CurrentMode)
                {
                    case (CommsPortMode.Application):
                        {
                            // Takes everything buffered so far. The frame parser keeps its state
                            // between calls, so a frame split over several events is still
                            // assembled.
                            byte[] data = new byte[sp.BytesToRead];
                            if (data.Length > 0)
                            {
                                sp.Read(data, 0, data.Length);
                                ExtractProtocolData(data);
                            }
                            break;
                        }
                    case (CommsPortMode.Bootloader):
                        {
                            // Gives the rest of a bootloader reply 5 ms to arrive.
                            // ExtractBootloaderData reads the code and data at fixed offsets from
                            // a single array, so a reply split over two events would be parsed as
                            // two replies.
                            Thread.Sleep(5);
                            byte[] data = new byte[sp.BytesToRead];
                            if (data.Length > 0)
                            {
                                sp.Read(data, 0, data.Length);
                                ExtractBootloaderData(data);
                            }
                            break;
                        }

                    default:
                        {
                            break;
                        }
                }
            }
        }
        #endregion

        #region Overridden Connection Functions
        // Attempt to connect to the port in bootloader mode, if it is not successful try application mode.
        public override CommsPortMode Connect()
        {
            // Any exception from opening the port or from a send during the probe ends in
            // Disconnected instead of reaching the caller.
            try
            {
                // The port stays open after a failed probe. Only Disconnect closes it.
                if (sp.IsOpen == false) sp.Open();

                // establish which mode the controller is in.

                if (SetCurrentMode(CommsPortMode.Bootloader))
                {
                    // in bootloader mode

                    ConnectionStatus = CommsPortConnectionStatus.Connected;
                    CableStatus = CommsPortCableStatus.Attached;
                    // Trace from a fresh object: CurrentMode starts as Disconnected, so the
                    // bootloader probe writes its one byte without the application command and
                    // waits up to 1000 ms. If that fails, the application probe is only a ping.
                    CurrentMode = CommsPortMode.Bootloader;
                    return CommsPortMode.Bootloader;
                }
                else if (SetCurrentMode(CommsPortMode.Application) == true)
                {
                    CurrentMode = CommsPortMode.Application;
                    ConnectionStatus = CommsPortConnectionStatus.Connected;
                    CableStatus = CommsPortCableStatus.Attached;
                }
                else CurrentMode = CommsPortMode.Disconnected;

                // Returns Application or Disconnected here, since the bootloader case returned
                // above.
                return CurrentMode;

                
            }
            catch (ArgumentException)
            {
                // Both handlers give the same result; the specific one only separates argument
                // errors from other failures.
                return CommsPortMode.Disconnected;
            }
            catch (Exception)
            {
                return CommsPortMode.Disconnected;
            }
        }

        /// <summary>
        /// Always returns true.
        /// </summary>
        public override bool Disconnect()
        {
            ConnectionTimer.Enabled = false;

            // Senders hold PortLock for their whole exchange, so taking it here waits for any
            // exchange in progress before the port is closed.
            lock (PortLock)
            {
                ConnectionStatus = CommsPortConnectionStatus.Disconnected;
                CableStatus = CommsPortCableStatus.Unknown;

                // Set before closing so any late DataReceived call falls into the default case and
                // is ignored.
                CurrentMode = CommsPortMode.Disconnected;
        
                Thread.Sleep(50);
                sp.Close();
            }
            return true;
        }

        #endregion

        #region Overridden Send Functions
        /// <summary>
        /// Writes exactly frameLength bytes of the finalized frame. Throwing on a closed port makes
        /// the exception pass out through SendProtocolPacket, whose finally block still releases
        /// TransmitLock.
        /// </summary>
        protected override bool SendProtocolPacketWorker(ProtocolPacketTX Packet)
        {
            if (sp.IsOpen == true)
            {
                sp.Write(Packet.RawPacketBuffer, 0, Packet.frameLength);
            }
            else throw new Exception("The serial port is closed. Unable to issue a command.");

            return true;
        }

        /// <summary>
        /// Writes the whole array as given, with no framing or CRC added.
        /// </summary>
        protected override bool SendBootloaderPacketWorker(byte[] data)
        {
            if (sp.IsOpen == true)
            {
                sp.Write(data, 0, data.Length);
            }
            else throw new Exception("The serial port is closed. Unable to issue a command.");

            return true;
        }
        #endregion
    }
}
