using System;
using System.Text;

namespace BrimerelFisher.Xcalibur.Framework.Extensions
{
    /// <summary>
    /// Texts of exceptions for the log.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message and stack trace of the exception and of each inner exception.
        /// </summary>
        public static string ToMessageAndCompleteStacktrace(this Exception exception)
        {
            var text = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                text.AppendLine(current.GetType().FullName + ": " + current.Message);
                text.AppendLine(current.StackTrace);
            }

            return text.ToString();
        }
    }
}
