/*
 * Edits a UnitAddress through a text box. Setting the Address property fills the box, its length
 * limit and a range label. Each later text change is checked with the address's own
 * IsAllowedAddress, shown on the validation icon and, when allowed, written back with SetAddress.
 * Keystrokes are filtered first, so text that does not parse as an unsigned integer is blocked,
 * while out-of-range numbers are let through and marked invalid. The _isFirstChange flag keeps the
 * text set by the property callback from being written back or raising AddressInputChanged.
 */
using Misaro.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using System.Globalization;

namespace Misaro.Controls
{
    public partial class AddressValidationBox : UserControl
    {
        /// <summary>
        /// Changing the bound object runs OnAddressChanged; a null new value leaves the box's text,
        /// limit and label as they were.
        /// </summary>
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register("Address", typeof(UnitAddress), typeof(AddressValidationBox),
                            new PropertyMetadata(null, new PropertyChangedCallback(OnAddressChanged)));

        /// <summary>
        /// Raised on each text change except the one flagged by _isFirstChange, whether or not the
        /// new text is valid.
        /// </summary>
        public event EventHandler AddressInputChanged;

        static void OnAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AddressValidationBox viewControl = d as AddressValidationBox;

            if (!(e.NewValue is UnitAddress unitAddress) || viewControl == null)
                return;

            viewControl._isFirstChange = true; // don't write into property on setting the Text-Property

            string addressText = unitAddress.Address.ToString(CultureInfo.InvariantCulture);
            viewControl.tbAddress.Text = addressText;
            // MaxLength is the digit count of the maximum, so MaxAddress 255 allows 3 characters.
            viewControl.tbAddress.MaxLength = unitAddress.MaxAddress.ToString(CultureInfo.InvariantCulture).Length;
            viewControl.tbRange.Text = $"({unitAddress.MinAddress} .. {unitAddress.MaxAddress})";
        }

        bool _isFirstChange = true;

        public UnitAddress Address
        {
            get => (UnitAddress)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public bool IsValidInput => IsValidAddress(tbAddress.Text);

        /// <summary>
        /// Yields 0 when the text is not an unsigned integer, so a result of 0 alone does not tell
        /// a typed zero from bad input.
        /// </summary>
        public uint InputAddress => uint.TryParse(tbAddress.Text, out uint address) ? address : 0;

        public AddressValidationBox()
        {
            InitializeComponent();
        }

        public bool ApplyAddress()
        {
            // Returns false without writing when the text is not allowed; otherwise returns the
            // result of SetAddress.
            return IsValidAddress(tbAddress.Text) && Address.SetAddress(tbAddress.Text);
        }

        bool IsValidAddress(string input)
        {
            return Address != null && Address.IsAllowedAddress(input);
        }

        private void tbAddress_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (Address == null)
                return;

            string potentialAddress = tbAddress.Text;
            int index = tbAddress.SelectionStart;
            try
            {
                // Builds the text as it would be after the keystroke by replacing the selection
                // with the typed text, so "12" with the caret at the end and "3" typed gives
                // "123".
                potentialAddress = potentialAddress.Remove(index, tbAddress.SelectionLength);
                potentialAddress = potentialAddress.Insert(index, e.Text);
            }
            catch (Exception)
            {
                e.Handled = true; // invalid insert position or length
                return;
            }

            // allow all numbers not matching the address-range
            if (!IsValidAddress(potentialAddress))
            { 
                 if (!uint.TryParse(potentialAddress, out uint address)) // but disallow all invalid characters
                {
                    e.Handled = true;
                    return;
                }

                vpAddress.DisplayIcon = BelmeVan.Controls.ValidationPanelIcon.Invalid;
            }

            if (IsValidAddress(tbAddress.Text)) // mark as valid if the current text is valid
                vpAddress.DisplayIcon = BelmeVan.Controls.ValidationPanelIcon.Ok;
        }

        private void tbAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = tbAddress.Text;
            bool isValid = IsValidAddress(text);

            vpAddress.DisplayIcon = isValid ? BelmeVan.Controls.ValidationPanelIcon.Ok : BelmeVan.Controls.ValidationPanelIcon.Invalid;

            if (!_isFirstChange)
            {
                if (isValid)
                    Address.SetAddress(text);

                AddressInputChanged?.Invoke(this, EventArgs.Empty);
            }

            _isFirstChange = false;
        }
    }
}
