/*
 * Lets the user pick a signed decimal number from two drop-down lists, one for the whole part and
 * one for hundredths, plus a sign toggle, a unit label and two images. Every dependency property
 * routes to OnPropertyChanged, which dispatches by property name: range changes refill the lists,
 * NumericValue is split into toggle state and two selections by SetNumericValue, and UnitText and
 * the image paths update their elements. User edits flow the other way: the toggle and selection
 * handlers call ParseNumericValue, which rebuilds NumericValue from the controls, then raise
 * ValueChanged. The combos' Loaded handlers fill the lists and push the current value in, and
 * AddCmbListenersOnce attaches the selection handlers only after both combos have loaded.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.Windows.Markup;

namespace BelmeVan.Controls
{
    /// <summary>
    /// Interaktionslogik für NumericDropdown.xaml
    /// </summary>
    public partial class NumericDropdown : UserControl
    {
        #region dependency properties
        /// <summary>
        /// Only paths starting with "/" are loaded, as application pack resources; any other value
        /// leaves the image unchanged (see SetImage).
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(string), typeof(NumericDropdown),
                new FrameworkPropertyMetadata("", new PropertyChangedCallback(OnPropertyChanged)));

        public static readonly DependencyProperty ImageSourceActiveProperty =
            DependencyProperty.Register("ImageSourceActive", typeof(string), typeof(NumericDropdown),
                new FrameworkPropertyMetadata("", new PropertyChangedCallback(OnPropertyChanged)));

        /// <summary>
        /// Both directions go through this property: SetNumericValue copies it into the toggle and
        /// combos, and ParseNumericValue writes the recombined selection back.
        /// </summary>
        public static readonly DependencyProperty NumericValueProperty =
            DependencyProperty.Register("NumericValue", typeof(double), typeof(NumericDropdown),
                new FrameworkPropertyMetadata(0d, new PropertyChangedCallback(OnPropertyChanged)));

        public static readonly DependencyProperty UnitTextProperty =
            DependencyProperty.Register("UnitText", typeof(string), typeof(NumericDropdown),
                new FrameworkPropertyMetadata("", new PropertyChangedCallback(OnPropertyChanged)));

        /// <summary>
        /// With the defaults Min 0, Max 10 and Steps 1, the whole-part list holds 0 through 10,
        /// eleven entries.
        /// </summary>
        public static readonly DependencyProperty PreDecimalMinProperty =
            DependencyProperty.Register("PreDecimalMin", typeof(UInt32), typeof(NumericDropdown),
                new FrameworkPropertyMetadata((UInt32)0, new PropertyChangedCallback(OnPropertyChanged)));

        public static readonly DependencyProperty PreDecimalMaxProperty =
            DependencyProperty.Register("PreDecimalMax", typeof(UInt32), typeof(NumericDropdown),
                new FrameworkPropertyMetadata((UInt32)10, new PropertyChangedCallback(OnPropertyChanged)));

        public static readonly DependencyProperty PreDecimalStepsProperty =
            DependencyProperty.Register("PreDecimalSteps", typeof(UInt32), typeof(NumericDropdown),
                new FrameworkPropertyMetadata((UInt32)1, new PropertyChangedCallback(OnPropertyChanged)));

        /// <summary>
        /// The decimal list counts hundredths: the defaults Min 0, Max 100 and Steps 10 give 0, 10,
        /// …, 100.
        /// </summary>
        public static readonly DependencyProperty DecimalMinProperty =
            DependencyProperty.Register("DecimalMin", typeof(UInt32), typeof(NumericDropdown),
                new FrameworkPropertyMetadata((UInt32)0, new PropertyChangedCallback(OnPropertyChanged)));

        public static readonly DependencyProperty DecimalMaxProperty =
            DependencyProperty.Register("DecimalMax", typeof(UInt32), typeof(NumericDropdown),
                new FrameworkPropertyMetadata((UInt32)100, new PropertyChangedCallback(OnPropertyChanged)));

        public static readonly DependencyProperty DecimalStepsProperty =
            DependencyProperty.Register("DecimalSteps", typeof(UInt32), typeof(NumericDropdown),
                new FrameworkPropertyMetadata((UInt32)10, new PropertyChangedCallback(OnPropertyChanged)));


        public string ImageSource
        {
            get
            {
                return (string)GetValue(ImageSourceProperty);
            }
            set
            {
                SetValue(ImageSourceProperty, value);
            }
        }

        public string ImageSourceActive
        {
            get
            {
                return (string)GetValue(ImageSourceActiveProperty);
            }
            set
            {
                SetValue(ImageSourceActiveProperty, value);
            }
        }

        public string UnitText
        {
            get
            {
                return (string)GetValue(UnitTextProperty);
            }
            set
            {
                SetValue(UnitTextProperty, value);
            }
        }

        public double NumericValue
        {
            get
            {
                return (double)GetValue(NumericValueProperty);
            }
            set
            {
                SetValue(NumericValueProperty, value);
            }
        }


        public UInt32 PreDecimalMin
        {
            get { return (UInt32)GetValue(PreDecimalMinProperty); }
            set { SetValue(PreDecimalMinProperty, value); }
        }

        public UInt32 PreDecimalMax
        {
            get { return (UInt32)GetValue(PreDecimalMaxProperty); }
            set { SetValue(PreDecimalMaxProperty, value); }
        }

        public UInt32 PreDecimalSteps
        {
            get { return (UInt32)GetValue(PreDecimalStepsProperty); }
            set { SetValue(PreDecimalStepsProperty, value); }
        }

        public UInt32 DecimalMin
        {
            get { return (UInt32)GetValue(DecimalMinProperty); }
            set { SetValue(DecimalMinProperty, value); }
        }

        public UInt32 DecimalMax
        {
            get { return (UInt32)GetValue(DecimalMaxProperty); }
            set { SetValue(DecimalMaxProperty, value); }
        }

        public UInt32 DecimalSteps
        {
            get { return (UInt32)GetValue(DecimalStepsProperty); }
            set { SetValue(DecimalStepsProperty, value); }
        }
        #endregion

        /// <summary>
        /// Set by the Image elements' Loaded handlers; until then they are null and SetImage skips
        /// them, so a path set earlier is applied when the image loads.
        /// </summary>
        private Image _imgOut;
        private Image _imgActive;
        /// <summary>
        /// Each flag turns true once its combo's Loaded handler has run; AddCmbListenersOnce acts
        /// only when both are true.
        /// </summary>
        private bool _cmb1LoadedOncy = false;
        private bool _cmb2LoadedOncy = false;
        /// <summary>
        /// True while SetNumericValue moves the toggle and the combos, so their handlers neither
        /// reparse nor raise ValueChanged for a value that was set from code.
        /// </summary>
        private bool _isSettingValue = false;

        /// <summary>
        /// Event, welcher bei einer Änderung des Wertes informiert.
        /// </summary>
        public event EventHandler<EventArgs> ValueChanged = delegate { };

        /// <summary>
        /// The separator label follows the current culture, e.g. "," or ".", so the two lists read
        /// like a number written in that culture.
        /// </summary>
        public NumericDropdown()
        {
            InitializeComponent();
            lblSeparator.Content = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
        }

        /// <summary>
        /// Shared change callback for every dependency property of the control; it matches
        /// e.Property.Name as a string, so renaming a registered property means changing its string
        /// here as well.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as NumericDropdown;

            if (control != null)
            {
                if (e.Property.Name == "ImageSource")
                {
                    control.SetImage(control._imgOut, control.ImageSource);
                }
                else if (e.Property.Name == "ImageSourceActive")
                {
                    control.SetImage(control._imgActive, control.ImageSourceActive);
                }
                else if (e.Property.Name == "NumericValue")
                {
                    // WPF raises no callback when NumericValue is set to a value equal to the
                    // current one, so this runs only on real changes.
                    control.SetNumericValue();
                }
                else if (e.Property.Name == "PreDecimalMin" || e.Property.Name == "PreDecimalMax" ||
                         e.Property.Name == "PreDecimalSteps")
                {
                    control.SetPreDecimalRange();
                }
                else if (e.Property.Name == "DecimalMin" || e.Property.Name == "DecimalMax" ||
                         e.Property.Name == "DecimalSteps")
                {
                    control.SetDecimalRange();
                }
                else if (e.Property.Name == "UnitText")
                {
                    control.SetUnitLabel();
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole-part list from PreDecimalMin to PreDecimalMax inclusive, stepping by
        /// PreDecimalSteps; e.g. Min 2, Max 8, Steps 3 gives 2, 5, 8. Items are boxed UInt32
        /// values, which SetNumericValue selects and ParseNumericValue unboxes.
        /// </summary>
        private void SetPreDecimalRange()
        {
            if (cmbValue1 != null)
            {
                // Clearing first lets a change to any one of the three range properties regenerate
                // the full list.
                cmbValue1.Items.Clear();
                for (uint i = PreDecimalMin; i <= PreDecimalMax; i += PreDecimalSteps)
                {
                    cmbValue1.Items.Add(i);
                }
            }
        }

        /// <summary>
        /// Same as SetPreDecimalRange for the hundredths list; e.g. Min 0, Max 50, Steps 25 gives
        /// 0, 25, 50.
        /// </summary>
        private void SetDecimalRange()
        {
            if (cmbValue2 != null)
            {
                cmbValue2.Items.Clear();
                for (uint i = DecimalMin; i <= DecimalMax; i += DecimalSteps)
                {
                    cmbValue2.Items.Add(i);
                }
            }
        }

        private void SetUnitLabel()
        {
            lblUnit.Content = UnitText;
        }

        /// <summary>
        /// Splits NumericValue into sign, whole part and hundredths. For -3.47 the toggle is
        /// checked, the whole part is 3, and (3.47 - 3) * 100 is rounded to 47, absorbing
        /// floating-point error such as 46.999…; 3 and 47 are then selected in the two lists.
        /// </summary>
        private void SetNumericValue()
        {
            // Changing IsChecked and the selections raises Checked, Unchecked and SelectionChanged,
            // whose handlers return at once while _isSettingValue is set.
            _isSettingValue = true;
            double value = NumericValue;
            // Math.Sign returns 0 for zero, so 0 leaves the toggle unchecked.
            toggleButtonSign.IsChecked = Math.Sign(value) == -1;
            double dAbsC = Math.Abs(value);
            // Convert.ToUInt32 throws OverflowException when the magnitude exceeds
            // UInt32.MaxValue.
            UInt32 iAbsIntPart = Convert.ToUInt32(Math.Truncate(dAbsC));
            // Digits beyond the second decimal place are rounded away, e.g. 1.234 gives 23.
            UInt32 iAbsDecPart = Convert.ToUInt32(Math.Round((dAbsC - iAbsIntPart) * 100));

            if (cmbValue1 != null)
            {
                // The value is passed as UInt32, the same type as the list items, so it can match
                // an entry.
                cmbValue1.SelectedValue = iAbsIntPart;
            }
            if (cmbValue2 != null)
            {
                cmbValue2.SelectedValue = iAbsDecPart;
            }
            _isSettingValue = false;
        }

        private void SetImage(Image img, string imgSource)
        {
            if (imgSource != null && imgSource != string.Empty && img != null)
            {
                Uri imgSourceUri = null;
                if (imgSource.StartsWith("/"))
                {
                    imgSourceUri = new Uri(string.Format("pack://application:,,,{0}", imgSource), UriKind.Absolute);
                }
                else
                {
                    return;
                }

                BitmapImage bmi = new BitmapImage();
                // A load failure is swallowed before Source is assigned, so a bad path keeps the
                // previous image instead of throwing out of a property callback.
                try
                {
                    bmi.BeginInit();
                    bmi.UriSource = imgSourceUri;
                    bmi.EndInit();

                    img.Source = bmi;
                    img.UpdateLayout();
                }
                catch { }

            }
        }

        /// <summary>
        /// Captures the Image when it loads and applies whatever ImageSource already holds, since
        /// earlier callbacks had no image to set.
        /// </summary>
        private void imgOut_Loaded(object sender, RoutedEventArgs e)
        {
            _imgOut = sender as Image;
            SetImage(_imgOut, ImageSource);
        }

        private void imgActive_Loaded(object sender, RoutedEventArgs e)
        {
            _imgActive = sender as Image;
            SetImage(_imgActive, ImageSourceActive);
        }

        /// <summary>
        /// A user toggle of the sign recombines the value with the new sign and notifies listeners;
        /// Unchecked does the same for the positive case.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_isSettingValue) return;
            ParseNumericValue();
            ValueChanged(this, EventArgs.Empty);
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isSettingValue) return;
            ParseNumericValue();
            ValueChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called after each combo's first Loaded and acts only once both have loaded. Removing
        /// before adding keeps a repeated call from subscribing the selection handlers twice, and
        /// detaching the Loaded handlers stops a later reload, such as re-entering the visual tree,
        /// from refilling the lists and re-parsing.
        /// </summary>
        private void AddCmbListenersOnce()
        {
            if (_cmb1LoadedOncy && _cmb2LoadedOncy)
            {
                cmbValue1.SelectionChanged -= cmbValue1_SelectionChanged;
                cmbValue2.SelectionChanged -= cmbValue2_SelectionChanged;
                cmbValue1.SelectionChanged += cmbValue1_SelectionChanged;
                cmbValue2.SelectionChanged += cmbValue2_SelectionChanged;

                cmbValue1.Loaded -= cmbValue1_Loaded;
                cmbValue2.Loaded -= cmbValue2_Loaded;
            }
        }

        /// <summary>
        /// Fills the hundredths list, pushes NumericValue into the combos, then reads them back
        /// through ParseNumericValue, which does nothing until both combos have a selection.
        /// </summary>
        private void cmbValue1_Loaded(object sender, RoutedEventArgs e)
        {
            SetDecimalRange();
            SetNumericValue();
            ParseNumericValue();
            _cmb1LoadedOncy = true;
            AddCmbListenersOnce();
        }

        /// <summary>
        /// Counterpart of cmbValue1_Loaded that fills the whole-part list; whichever combo loads
        /// second finds both lists filled.
        /// </summary>
        private void cmbValue2_Loaded(object sender, RoutedEventArgs e)
        {
            SetPreDecimalRange();
            SetNumericValue();
            ParseNumericValue();
            _cmb2LoadedOncy = true;
            AddCmbListenersOnce();
        }

        /// <summary>
        /// Rebuilds NumericValue as whole part plus hundredths / 100, e.g. 3 and 50 give 3.5,
        /// negated when the toggle is checked. Setting NumericValue runs SetNumericValue through
        /// the callback, which reselects the same entries under _isSettingValue, so the handlers
        /// don't loop.
        /// </summary>
        private void ParseNumericValue()
        {
            if (cmbValue1 != null && cmbValue1.SelectedValue != null &&
                cmbValue2 != null && cmbValue2.SelectedValue != null)
            {
                // The UInt32 casts rely on the items being the boxed uint values added by the
                // range methods.
                double value = (UInt32)cmbValue1.SelectedValue + ((UInt32)cmbValue2.SelectedValue) / 100d;

                if (toggleButtonSign.IsChecked == true)
                {
                    // The sign is applied before NumericValue is set, so the property-changed
                    // callback runs once per parse.
                    value *= -1;
                }

                NumericValue = value;
            }
        }

        /// <summary>
        /// User picks in either list re-parse and raise ValueChanged; selections made by
        /// SetNumericValue return early.
        /// </summary>
        private void cmbValue1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSettingValue) return;
            ParseNumericValue();
            ValueChanged(this, EventArgs.Empty);
        }

        private void cmbValue2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSettingValue) return;
            ParseNumericValue();
            ValueChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reapplies UnitText to the label when it loads, in addition to the UnitText callback.
        /// </summary>
        private void lblUnit_Loaded(object sender, RoutedEventArgs e)
        {
            SetUnitLabel();
        }
    }
}
