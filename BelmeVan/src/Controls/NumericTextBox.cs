/*
 * A TextBox that accepts typed or pasted text only when the whole resulting content parses as a
 * double in the current culture, with an option to reject a leading sign. Typing is filtered in
 * OnPreviewTextInput and pasting through the Paste command's CanExecute, both by building the text
 * as it would look after the edit and testing it with IsTextAllowed. Value reads the text as a
 * number and writes it with Digits decimal places, and pressing Return raises ValueInputFinished.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Globalization;

namespace BelmeVan.Controls
{
    public class NumericTextBox : TextBox
    {
        //Is unsigned
        public static readonly DependencyProperty IsUnsignedProperty =
            DependencyProperty.Register("IsUnsigned", typeof(bool), typeof(NumericTextBox), new PropertyMetadata(false));

        public bool IsUnsigned
        {
            get { return (bool)this.GetValue(IsUnsignedProperty); }
            set { this.SetValue(IsUnsignedProperty, value); }
        }

        // number of digits after decimal point for Value property formatting

        public static readonly DependencyProperty DigitsProperty =
            DependencyProperty.Register("DigitsProperty", typeof(int), typeof(NumericTextBox), new UIPropertyMetadata(2));

        public int Digits
        {
            get { return (int)this.GetValue(DigitsProperty); }
            set { this.SetValue(DigitsProperty, value); }
        }

        /// <summary>
        /// Reads the text with the current culture; text that doesn't parse yields 0.
        /// </summary>
        public double Value
        {
            get
            {
                double result;
                if (Double.TryParse(this.Text, out result))
                { return result; }
                return 0;
            }
            set
            {
                // Cloning gives a writable copy, so setting the digit count leaves the culture's
                // own format untouched.
                NumberFormatInfo format = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.Clone() as NumberFormatInfo;
                format.NumberDecimalDigits = this.Digits;
                // "F" without a precision uses NumberDecimalDigits, so with Digits 2 the value
                // 3.14159 becomes 3.14 with the culture's separator.
                this.Text = value.ToString("F", format);
            }
        }

        /// <summary>
        /// Initialised with an empty delegate so it can be raised without a null check.
        /// </summary>
        public event EventHandler<EventArgs> ValueInputFinished = delegate { };

        public NumericTextBox()
        {
            CommandBinding cbPaste = new CommandBinding(ApplicationCommands.Paste);
            cbPaste.CanExecute += cb_CanExecute;
            this.CommandBindings.Add(cbPaste);
            this.KeyDown += NumericTextBox_KeyDown;
        }

        private void NumericTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                this.ValueInputFinished(this, EventArgs.Empty);
            }
        }

        private bool IsTextAllowed(string text)
        {
            Double value;

            if(IsUnsigned == true)
            {
                // Equals NumberStyles.Float without AllowLeadingSign, so "-5" is refused while
                // "5e-3" still parses.
                return Double.TryParse(text, NumberStyles.AllowTrailingWhite |
                        NumberStyles.AllowLeadingWhite |
                        NumberStyles.AllowDecimalPoint |
                        NumberStyles.AllowExponent, System.Globalization.CultureInfo.CurrentCulture.NumberFormat, out value);
            }
            else
            {
                return Double.TryParse(text, NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture.NumberFormat, out value);
            }
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // The candidate text is the current text with the selection replaced by the typed
            // characters; if it doesn't parse, the input is marked handled and dropped. With "12"
            // and the caret at the end, typing "a" gives "12a" and is refused, and a lone "-" is
            // refused as a first keystroke. The length check keeps Remove from throwing when the
            // selection runs past the text.
            e.Handled = (this.Text.Length >= this.SelectionStart + this.SelectionLength &&
                !IsTextAllowed(this.Text.Remove(this.SelectionStart, this.SelectionLength).Insert(this.SelectionStart, e.Text)));
            base.OnPreviewTextInput(e);
        }

        private void cb_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Pasted text is checked as it would look after it replaces the selection at the
            // caret.
            bool canExecute = Clipboard.ContainsText() && IsTextAllowed(this.Text.Remove(this.SelectionStart, this.SelectionLength).Insert(this.SelectionStart, Clipboard.GetText()));
            e.CanExecute = canExecute;
            e.Handled = !canExecute;
        }
    }
}
