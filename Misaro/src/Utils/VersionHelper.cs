using System.Reflection;

namespace Misaro.Utils
{
    /// <summary>
    /// The program version as shown in the info dialog, on printouts and in error reports.
    /// </summary>
    public static class VersionHelper
    {
        /// <summary>
        /// All four parts of the assembly version, e.g. "2.4.1.0".
        /// </summary>
        public static string GetVersionLongString()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
