// Stand-in for the instrument platform's configuration store. The installed devices are read from the
// registry; the acquisition service's operation status is kept in memory, and a request moves it as the
// service would: "Stop" to "Stopped", "Start" to "Idle".
using Microsoft.Win32;

namespace BrimerelFisher.Foundation.Configuration
{
    /// <summary>
    /// Configuration of the instrument platform.
    /// </summary>
    public static class ConfigInfo
    {
        private const string DevicesKey = @"Software\Wow6432Node\Daltelix\Xcalibur\Devices";

        private static string _requestOperationToAcquisitionService;

        /// <summary>
        /// Operation status of the acquisition service, such as "Idle", "Acquiring" or "Stopped".
        /// </summary>
        public static string RegAcqSvcOperationStatus { get; set; } = "Idle";

        /// <summary>
        /// The last operation requested of the acquisition service.
        /// </summary>
        public static string RequestOperationToAcquisitionService
        {
            get => _requestOperationToAcquisitionService;
            set
            {
                _requestOperationToAcquisitionService = value;
                if (value == "Stop")
                {
                    RegAcqSvcOperationStatus = "Stopped";
                }
                else if (value == "Start")
                {
                    RegAcqSvcOperationStatus = "Idle";
                }
            }
        }

        /// <summary>
        /// Names of the installed devices; empty when none is installed.
        /// </summary>
        public static string[] GetAllDeviceNames()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(DevicesKey))
            {
                return key?.GetSubKeyNames() ?? new string[0];
            }
        }
    }
}
