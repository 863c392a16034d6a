namespace Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants
{
    /// <summary>
    /// State of a device.
    /// </summary>
    public enum DeviceStatusEnum
    {
        Ready,
        NotReady,
        Error,
        Initializing,
        OffLine,
        Paused,
        Warmup,
        StandBy,
        Off
    }
}
