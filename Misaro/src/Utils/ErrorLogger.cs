using System;
using System.IO;
using Misaro.IO;

namespace Misaro.Utils
{
    /// <summary>
    /// Writes errors that are not shown to the user into Error.log in the program's temp folder.
    /// </summary>
    public static class ErrorLogger
    {
        /// <summary>
        /// Appends one line with date and time to the log file.
        /// </summary>
        public static void WriteError(string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(EnvironmentPaths.TempFolder, "Error.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch
            {
                // It is called from error handlers, so a log that cannot be written must not
                // raise a second error there.
            }
        }
    }
}
