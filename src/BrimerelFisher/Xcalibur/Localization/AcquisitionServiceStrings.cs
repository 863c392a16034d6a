/*
 * Holds fixed English status texts about the acquisition service and its drivers. They are
 * compile-time constants, so the C# compiler copies each text into every assembly that uses it,
 * and a changed text reaches a caller only when that caller is rebuilt.
 */
namespace BrimerelFisher.Xcalibur.Localization
{
    /// <summary>
    /// Status texts about the acquisition service.
    /// </summary>
    public static class AcquisitionServiceStrings
    {
        public const string AcqSvcResumed = "The acquisition service has resumed.";
        public const string AcqSvcStopped = "The acquisition service has stopped.";
        public const string AcqSvcWaitingForConnection = "Waiting for the acquisition service...";
        public const string AcqSvcConnecting = "Connecting to the acquisition service...";
        public const string AcqSvcServiceBusy = "The acquisition service is busy. Retrying";
        public const string AcqSvcUnloadingDrivers = "Unloading the device drivers...";
        public const string AcqSvcReloadingDrivers = "Reloading the device drivers...";
        public const string AcqSvcShuttingDown = "The acquisition service is shutting down...";
        public const string AcqSvcStartingUp = "The acquisition service is starting up...";
        public const string AcqSvcSuccessfulStop = "The acquisition service has stopped successfully.";
        public const string SupportTrayStartIn10Sec = "The program may still start within the next 10 seconds.";
    }
}
