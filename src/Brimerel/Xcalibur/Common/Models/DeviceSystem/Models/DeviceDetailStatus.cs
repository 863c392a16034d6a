/*
 * Holds the name, kind and current state of one device as settable properties with no checks.
 */
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;

namespace Brimerel.Xcalibur.Common.Models.DeviceSystem.Models
{
    /// <summary>
    /// Status of one device.
    /// </summary>
    public class DeviceDetailStatus
    {
        public string Name { get; set; }

        public DeviceTypes DeviceType { get; set; }

        public DeviceStatusEnum DeviceStatus { get; set; }
    }
}
