namespace Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants
{
    /// <summary>
    /// Kind of a device.
    /// </summary>
    public enum DeviceTypes
    {
        MassSpectrometer,
        Autosampler
    }
}
