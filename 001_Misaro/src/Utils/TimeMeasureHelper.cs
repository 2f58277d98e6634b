using System.Collections.Generic;
using System.Diagnostics;

namespace Misaro.Utils
{
    /// <summary>
    /// Named stopwatches for finding slow spots while debugging. The debug buttons of the main
    /// window print and reset them.
    /// </summary>
    public static class TimeMeasureHelper
    {
        private static readonly Dictionary<string, Stopwatch> _watches = new Dictionary<string, Stopwatch>();
        private static readonly Dictionary<string, int> _counts = new Dictionary<string, int>();

        /// <summary>
        /// Starts (or resumes) the stopwatch of that name; the times of all runs add up.
        /// </summary>
        public static void Start(string name)
        {
            if (!_watches.TryGetValue(name, out Stopwatch watch))
            {
                watch = new Stopwatch();
                _watches[name] = watch;
                _counts[name] = 0;
            }
            watch.Start();
        }

        public static void Stop(string name)
        {
            if (_watches.TryGetValue(name, out Stopwatch watch) && watch.IsRunning)
            {
                watch.Stop();
                _counts[name]++;
            }
        }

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
