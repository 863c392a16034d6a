/*
 * Holds shared literals for acquisition code: connection flags, two service names, the texts of
 * two service statuses, and a tray executable file name.
 */
namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition
{
    internal static class AcquisitionConstants
    {
        /// <summary>
        /// Connection state is an integer flag, so 1 means connected and 0 disconnected.
        /// </summary>
        public const int ServiceConnected = 1;
        public const int ServiceDisconnected = 0;
        public const string AcquisitionServiceName = @"BrimerelFisher.Foundation.AcquisitionService";
        public const string MonitorServiceName = @"Brimerel.Foundation.Acquisition.Service.Monitor";
        public const string AcqSvcOperationStatusIdle = @"Idle";
        public const string AcqSvcOperationStatusStopped = @"Stopped";
        public const string AcqSupportTrayExecutable = @"BrimerelFisher.Foundation.AcqSupportTray.exe";
    }
}
