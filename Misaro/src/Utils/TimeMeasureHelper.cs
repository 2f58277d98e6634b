using System.Collections.Generic;
using System.Diagnostics;

namespace Misaro.Utils
{
    /// <summary>
    /// Named stopwatches for finding slow spots while debugging. The debug buttons of the main
    /// window print and reset them; no code of the program starts one.
    /// </summary>
    public static class TimeMeasureHelper
    {
        private static readonly Dictionary<string, Stopwatch> _watches = new Dictionary<string, Stopwatch>();
        private static readonly Dictionary<string, int> _counts = new Dictionary<string, int>();

        /// <summary>
        /// Writes every stopwatch to the debug output: name, total time and number of runs.
        /// </summary>
        public static void PrintAll()
        {
            foreach (var entry in _watches)
            {
                Debug.WriteLine($"{entry.Key}: {entry.Value.Elapsed.TotalMilliseconds:0.0} ms, {_counts[entry.Key]}x");
            }
        }

        public static void ResetAll()
        {
            _watches.Clear();
            _counts.Clear();
        }
    }
}
