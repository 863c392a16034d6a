using Microsoft.Win32;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition
{
    internal partial class AcquisitionManager
    {
        /// <summary>
        /// Counts the devices of the current instrument configuration: the sub-keys of the current
        /// configuration key, or 0 when the key is missing.
        /// </summary>
        private int GetCurrentConfigDevices()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RegTopLevelCurrentConfigDevicesKey))
            {
                return key?.SubKeyCount ?? 0;
            }
        }
    }
}
