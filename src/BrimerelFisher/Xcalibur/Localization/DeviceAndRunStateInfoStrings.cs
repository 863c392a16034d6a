namespace BrimerelFisher.Xcalibur.Localization
{
    /// <summary>
    /// Texts about devices and the run state.
    /// </summary>
    public static class DeviceAndRunStateInfoStrings
    {
        public const string StartupMethod = "Startup method";
        public const string ShutdownMethod = "Shutdown method";
    }
}
