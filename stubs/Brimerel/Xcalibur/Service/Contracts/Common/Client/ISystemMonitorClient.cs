// Stand-in for the acquisition web service's system monitor client interface.
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Models;

namespace Brimerel.Xcalibur.Service.Contracts.Common.Client
{
    public interface ISystemMonitorClient
    {
        Task<SystemInformationModel> GetSystemInformation();

        Task<DeviceDetailStatus[]> GetAllDevicesStatus();

        void SetAllDevicesOperatingMode(DeviceOperatingModeEnum operatingMode);

        void SetDeviceOperatingMode(string deviceName, DeviceOperatingModeEnum operatingMode);
    }
}
