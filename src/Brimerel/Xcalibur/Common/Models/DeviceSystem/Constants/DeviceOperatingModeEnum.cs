namespace Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants
{
    /// <summary>
    /// Operating mode that a device is set to.
    /// </summary>
    public enum DeviceOperatingModeEnum
    {
        On,
        StandBy,
        Off
    }
}
