// Stand-in for the acquisition web service's system monitor client, over the in-process acquisition server.
using System.Linq;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Models;
using BrimerelFisher.Foundation.Acquisition;

namespace Brimerel.Xcalibur.Service.Contracts.Common.Client
{
    /// <summary>
    /// The instruments and devices of the acquisition server.
    /// </summary>
    internal class SystemMonitorClient : ISystemMonitorClient
    {
        public Task<SystemInformationModel> GetSystemInformation()
        {
            lock (AcquisitionServer.Instruments)
            {
                return Task.FromResult(new SystemInformationModel
                {
                    Instruments = AcquisitionServer.Instruments.Select(name => new InstrumentModel { Name = name }).ToList()
                });
            }
        }

        public Task<DeviceDetailStatus[]> GetAllDevicesStatus()
        {
            lock (AcquisitionServer.Devices)
            {
                return Task.FromResult(AcquisitionServer.Devices.Select(device => new DeviceDetailStatus
                {
                    Name = device.Name,
                    DeviceType = device.DeviceType,
                    DeviceStatus = device.DeviceStatus
                }).ToArray());
            }
        }

        public void SetAllDevicesOperatingMode(DeviceOperatingModeEnum operatingMode)
        {
            lock (AcquisitionServer.Devices)
            {
                AcquisitionServer.Devices.ForEach(device => device.DeviceStatus = ToStatus(operatingMode));
            }
        }

        public void SetDeviceOperatingMode(string deviceName, DeviceOperatingModeEnum operatingMode)
        {
            lock (AcquisitionServer.Devices)
            {
                AcquisitionServer.Devices.Where(device => device.Name == deviceName).ToList()
                    .ForEach(device => device.DeviceStatus = ToStatus(operatingMode));
            }
        }

        private static DeviceStatusEnum ToStatus(DeviceOperatingModeEnum operatingMode)
        {
            switch (operatingMode)
            {
                case DeviceOperatingModeEnum.StandBy:
                    return DeviceStatusEnum.StandBy;
                case DeviceOperatingModeEnum.Off:
                    return DeviceStatusEnum.Off;
                default:
                    return DeviceStatusEnum.Ready;
            }
        }
    }
}
