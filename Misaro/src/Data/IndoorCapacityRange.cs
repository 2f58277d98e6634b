/*
 * Holds a minimum and maximum indoor capacity and a selected value that is kept inside them. The
 * selected value starts at the minimum, and the setter silently rejects values outside the range.
 * Every property change raises PropertyChanged with the property name for data binding.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Misaro.Data
{
    public class IndoorCapacityRange : INotifyPropertyChanged
    {
        private double _minValue;
        private double _maxValue;

        private double _value;

        public double MinValue
        {
            get => _minValue;
            private set
            {
                _minValue = value;
                OnPropertyChanged();
            }
        }

        public double MaxValue
        {
            get => _maxValue;
            private set
            {
                _maxValue = value;
                OnPropertyChanged();
            }
        }

        public double SelectedValue
        {
            get => _value;
            set
            {
                // Out-of-range values are ignored with no change notification; for example with a
                // range of 2.2 to 5.6, setting 7 keeps the old value.
                if (!IsInRange(value)) return;

                _value = value;
                OnPropertyChanged();
            } 
        }

        /// <summary>
        /// Shows the limits in kW, for example (2.2 - 5.6 kW).
        /// </summary>
        public object FormattedRange => $"({MinValue} - {MaxValue} kW)";

        private bool IsInRange(double value) => value >= MinValue && value <= MaxValue; 

        public IndoorCapacityRange(double minValue, double maxValue)
        {
            // Limits must be set before SelectedValue, because the range check reads them; if the
            // minimum exceeds the maximum, the selection stays 0.
            MinValue = minValue;
            MaxValue = maxValue;

            SelectedValue = minValue;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
