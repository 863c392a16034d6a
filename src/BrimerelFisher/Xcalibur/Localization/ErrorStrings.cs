/*
 * Holds constant error texts about the acquisition service, each ending in a newline.
 */
namespace BrimerelFisher.Xcalibur.Localization
{
    /// <summary>
    /// Error texts.
    /// </summary>
    public static class ErrorStrings
    {
        public const string AcqServiceNotAvailable = "The acquisition service is not available.\n";
        public const string AcqServiceNotAvailableRetry = "The acquisition service is not available. Please try again later.\n";
    }
}
