using System;
using System.Windows.Threading;

namespace Misaro.Utils
{
    /// <summary>
    /// Runs an action once after a delay on the UI thread, unless it is cancelled first. Starting
    /// again restarts the delay.
    /// </summary>
    public class DelayedExecution
    {
        private readonly Action _action;
        private readonly DispatcherTimer _timer;

        public DelayedExecution(Action action)
        {
            _action = action;
            _timer = new DispatcherTimer();
            _timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Runs the action after the delay in milliseconds.
        /// </summary>
        public void Start(int milliseconds)
        {
            _timer.Stop();
            _timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
            _timer.Start();
        }

        /// <summary>
        /// Stops the waiting. With <paramref name="executeNow"/> a pending action runs at once
        /// instead of being dropped.
        /// </summary>
        public void Cancel(bool executeNow)
        {
            bool pending = _timer.IsEnabled;
            _timer.Stop();
            if (executeNow && pending)
            {
                _action();
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
            _action();
        }
    }
}
