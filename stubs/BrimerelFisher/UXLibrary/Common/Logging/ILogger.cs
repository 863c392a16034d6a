// Stand-in for the host application's logger interface; the host hands in its implementation.
using System;

namespace BrimerelFisher.UXLibrary.Common.Logging
{
    /// <summary>
    /// Logger that the host application exports to the plug-in.
    /// </summary>
    public interface ILogger
    {
        void LogInformation(string message);

        void LogWarning(string message);

        void LogError(string message);

        void LogError(Exception exception);
    }
}
