namespace ZXYController
{
    // Payload types carried by the event argument classes in Events.cs; nothing in this library
    // reads a member of them.

    public class RawData { }

    public class RawDataBuffer { }

    public class MaxMeanStandardDevData { }

    public class RawData_16BitToggle { }

    public class FrequencyAutoScanData { }

    public class TouchPoint { }
}
