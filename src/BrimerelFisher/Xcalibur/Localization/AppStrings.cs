namespace BrimerelFisher.Xcalibur.Localization
{
    /// <summary>
    /// Texts about the application.
    /// </summary>
    public static class AppStrings
    {
        public const string ApplicationName = "Instrument Control";
    }
}
