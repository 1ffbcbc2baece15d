/*
 * Defines the argument types carried by the comms events. Most are plain public fields, and those
 * holding a data object create an empty instance so handlers never receive a null payload.
 */
using System;
using ZXYController;

namespace Bratetor.Comms
{
    public class RawDataPacketEventArgs : EventArgs
    {
        public byte[] DataBuffer;
    }

    public class RawDataEventArgs : EventArgs
    {
        public RawData WireData = new RawData();
    }

    public class RawDataBufferEventArgs : EventArgs
    {
        public RawDataBuffer DataBuffer = new RawDataBuffer();
    }

    public class MaxMeanStandardDevDataEventArgs : EventArgs
    {
        public MaxMeanStandardDevData WireData = new MaxMeanStandardDevData();
    }

    public class RawData_16BitToggleDataEventArgs : EventArgs
    {
        public RawData_16BitToggle WireData = new RawData_16BitToggle();
    }

    public class FrequencyAutoScanDataEventArgs : EventArgs
    {
        public FrequencyAutoScanData WireData = new FrequencyAutoScanData();
    }

    public class BootloaderProgressEventArgs : EventArgs
    {
        public string Message;
        public int PercentComplete;
        public CommunicationsPort.CommsPortMode ControllerMode;
    }

    public class TestDataEventArgs : EventArgs
    {
        public ushort TouchTimeMS;
        public TouchPoint TouchData = new TouchPoint();
        public RawData WireData = new RawData();
    }

    public class XYEventArgs : EventArgs
    {
        /// <summary>
        /// Preallocated at 64 bytes.
        /// </summary>
        public byte[] DataBuffer = new byte[64];
    }

    public class AcknowledgeEventArgs : EventArgs
    {
        public bool ACK;
        public MsgCmd msgCommand;

        /// <summary>
        /// Copies both values in. The instance has no further behaviour.
        /// </summary>
        public AcknowledgeEventArgs(bool newAckEvent, MsgCmd newMsgCommand)
        {
            ACK = newAckEvent;
            msgCommand = newMsgCommand;
        }
    }

    public class CRCFailureEventArgs : EventArgs
    {
        /// <summary>
        /// Set by whichever code raises the event; nothing here assigns it.
        /// </summary>
        public bool crcPassed;
    }
}
