/*
 * Carries a progress maximum and a status text from a worker to its event listeners; both are
 * plain read-write values with no checks.
 */
using System;

namespace BelmeVan.Threading
{
    public class ProgressEventArgs : EventArgs
    {
        private double _max;

        public ProgressEventArgs(double max)
            : this(max, "")
        { }

        public ProgressEventArgs(double max, string text)
        {
            _max = max;
            _text = text;
        }

        public double Max { get { return _max; } set { _max = value; } }

        private string _text;

        public string Text { get { return _text; } set { _text = value; } }
    }
}
