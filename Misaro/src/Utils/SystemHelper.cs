using System;
using System.Diagnostics;
using System.Linq;

namespace Misaro.Utils
{
    /// <summary>
    /// Looks for other running processes: further instances of this program, or a program by
    /// (part of) its name.
    /// </summary>
    public static class SystemHelper
    {
        /// <summary>
        /// True when another process with the name of this program runs.
        /// </summary>
        public static bool IsOtherInstanceRunning()
        {
            using (Process current = Process.GetCurrentProcess())
            {
                return Process.GetProcessesByName(current.ProcessName).Any(p => p.Id != current.Id);
            }
        }

        /// <summary>
        /// True when another process runs whose name contains <paramref name="name"/>, in any
        /// case.
        /// </summary>
        public static bool IsOtherInstanceWithLikeNameRunning(string name)
        {
            using (Process current = Process.GetCurrentProcess())
            {
                return Process.GetProcesses().Any(p => p.Id != current.Id && p.ProcessName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }
    }
}
