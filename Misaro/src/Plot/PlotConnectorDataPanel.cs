/*
 * A WPF control that shows a pipe connector's length, diameters and bend count on the plot, with a
 * hover tooltip and a click-to-edit dialog. The constructor makes the panel its own DataContext,
 * applies a template from the application resources and subscribes to events on
 * PlanManager.Instance. OnApplyTemplate then finds the template's named TextBlocks and wires the
 * mouse and tooltip handlers. The DisplayDiameters overloads store the values, and UpdateDisplay
 * formats them into DiameterText. Length and DiameterText write straight into the TextBlocks; the
 * other properties raise PropertyChanged for bindings. Cleanup unsubscribes from the singleton's
 * events, which otherwise keep calling this panel.
 */
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Dialogs;
using Misaro.Properties;
using Misaro.Tools;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Misaro.Plot
{
    public class PlotConnectorDataPanel : Control, INotifyPropertyChanged
    {
        /// <summary>
        /// A value of -1 marks an unknown diameter; UpdateDisplay and GetValueOrReplacement show it
        /// as "?".
        /// </summary>
        private int _diameterGas;
        private int _diameterLiquid;
        /// <summary>
        /// -1 means there is no high-pressure gas diameter. It chooses between the two-value and
        /// three-value text and between the two tooltip layouts.
        /// </summary>
        private int _diameterGasHigh = -1;
        private string _diameter;
        /// <summary>
        /// These stay null until OnApplyTemplate finds them, so every setter that writes to them
        /// checks for null first.
        /// </summary>
        private TextBlock _tBlockLength;
        private TextBlock _tBlockDiameter;
        private TextBlock _tBlockUnitMeter;
        private double _length;
        private bool _printStyleEnabled;
        private int _bends;
        /// <summary>
        /// Null means no manual override. A non-null value takes precedence over the computed
        /// _bends.
        /// </summary>
        private int? _manualBends;
        private bool _showBends;
        private bool _hideAllBends;
        private bool _isPlotEnabled = true;
        private bool _isPlotVisible = true;
        private bool _lengthIsInvalid;
        private double _scaleTo;

        /// <summary>
        /// Raised after the edit dialog closes, not by the Length setter.
        /// </summary>
        public event EventHandler<EventArgs> LengthChanged;

        public double Length
        {
            get => _length;
            set
            {
                _length = value;
                // Raises no PropertyChanged. The "0.##" format gives 2.345 -> "2.35" and 3.0 ->
                // "3".
                if (_tBlockLength != null) _tBlockLength.Text = $"{_length:0.##}";
            }
        }

        public string DiameterText
        {
            get { return _diameter; }
            private set
            {
                _diameter = value;
                if (_tBlockDiameter != null) _tBlockDiameter.Text = value;
            }
        }

        public int Bends
        {
            // The manual value wins: with _bends 4 and _manualBends 2 this returns 2. Setting
            // Bends while an override exists changes only the hidden computed count.
            get { return _manualBends ?? _bends; }
            set
            {
                _bends = value;
                OnPropertyChanged(nameof(Bends));
            }
        }

        public int? ManualBends
        {
            // Returns the effective count, so it never reads back null and cannot tell whether an
            // override exists.
            get { return _manualBends ?? _bends; }
            set
            {
                _manualBends = value;
                OnPropertyChanged(nameof(ManualBends));
                // Bends is notified as well, because its getter reads _manualBends.
                OnPropertyChanged(nameof(Bends));
            }
        }

        public bool ShowLength { get; set; }

        public bool ShowBends
        {
            // The global hide flag overrides this panel's own flag.
            get { return _showBends && !_hideAllBends; }
            set
            {
                _showBends = value;
                OnPropertyChanged(nameof(ShowBends));
            }
        }

        public bool HideAllBends
        {
            get { return _hideAllBends; }
            set
            {
                _hideAllBends = value;
                OnPropertyChanged(nameof(HideAllBends));
                // ShowBends is notified because its getter depends on _hideAllBends.
                OnPropertyChanged(nameof(ShowBends));
            }
        }

        public bool IsEditable { get; set; }

        public bool PrintStyleEnabled
        {
            get { return _printStyleEnabled; }
            set
            {
                _printStyleEnabled = value;
                OnPropertyChanged(nameof(PrintStyleEnabled));
            }
        }

        public bool IsPlotEnabled
        {
            get { return _isPlotEnabled; }
            set
            {
                _isPlotEnabled = value;
                // The value is applied to Opacity and IsEnabled at once, not through a binding.
                SetPlotEnabled();
            }
        }

        public bool IsPlotVisible
        {
            get { return _isPlotVisible; }
            set
            {
                _isPlotVisible = value;
                SetPlotVisibility();
            }
        }

        public PipeSystemType PipeSystemType { get; set; }

        public bool LengthIsInvalid
        {
            get { return _lengthIsInvalid; }
            set
            {
                _lengthIsInvalid = value;
                OnPropertyChanged(nameof(LengthIsInvalid));
            }
        }

        public double ScaleTo
        {
            get { return _scaleTo; }
            set
            {
                _scaleTo = value;
                OnPropertyChanged(nameof(ScaleTo));
            }
        }

        public PlotConnectorDataPanel()
        {
            // Template bindings resolve against this panel's own properties, so only properties
            // that raise PropertyChanged update the bound elements.
            DataContext = this;

            ShowLength = true;
            ShowBends = true;
            IsEditable = true;
            // At this point no template has been applied, so only the field is set;
            // OnApplyTemplate later copies it into the TextBlock.
            Length = 1d;

            // If the resource is missing or is not a ControlTemplate, the default template is
            // kept.
            if (Application.Current.Resources["PlotConnectorDataPanelControl"] is ControlTemplate template)
                Template = template;

            // A tooltip has to be set for ToolTipOpening to fire; the handler replaces this one
            // with a detailed one.
            ToolTip = new ToolTip
            {
                Content = Properties.Resources.Translation_Pipe
            };

            Cursor = Cursors.Hand;

            // Sets the starting scale from the current PlanManager values; the event handlers
            // recompute it after changes.
            SetScaleTo();
            AddOtherEventListeners();
        }

        private void AddOtherEventListeners()
        {
            PlanManager.Instance.PlotScaleChanged += OnPlotScaleChanged;
            PlanManager.Instance.ItemScaleScaleChanged += OnItemScaleScaleChanged;
            PlanManager.Instance.ViewOptionChanged += OnViewOptionChanged;
        }

        private void RemoveOtherEventListeners()
        {
            PlanManager.Instance.PlotScaleChanged -= OnPlotScaleChanged;
            PlanManager.Instance.ItemScaleScaleChanged -= OnItemScaleScaleChanged;
            PlanManager.Instance.ViewOptionChanged -= OnViewOptionChanged;
        }

        #region Methods

        private void UpdateDisplay()
        {
            // Water: "W 22/28". If only the liquid diameter is known it is repeated, as in "W
            // 22/22". A gas-only value shows "?".
            if (PipeSystemType == PipeSystemType.Water)
            {
                if (_diameterLiquid != -1 && _diameterGas != -1)
                    DiameterText = $"W {_diameterLiquid}/{_diameterGas}";
                else if (_diameterLiquid != -1)
                    DiameterText = $"W {_diameterLiquid}/{_diameterLiquid}";
                else
                    DisplayDiametersUnknown();
            }
            else
            {
                // Other systems need the liquid diameter: "15" if the gas diameter is unknown,
                // "15/28" with gas, "15/28/35" with a high-pressure value.
                if (_diameterLiquid != -1)
                {
                    if (_diameterGas == -1)
                    {
                        DiameterText = _diameterLiquid.ToString();
                    }
                    else
                    {
                        DiameterText = _diameterGasHigh != -1
                            ? $"{_diameterLiquid}/{_diameterGas}/{_diameterGasHigh}"
                            : $"{_diameterLiquid}/{_diameterGas}";
                    }
                }
                else
                {
                    DisplayDiametersUnknown();
                }
            }
        }

        public void DisplayDiameters(int diameterGas, int diameterLiquid)
        {
            _diameterGas = diameterGas;
            _diameterLiquid = diameterLiquid;

            // Resets the high value so an earlier three-diameter call does not carry into the
            // two-value text or tooltip.
            _diameterGasHigh = -1;

            UpdateDisplay();
        }

        public void DisplayDiameters(int diameterGasLow, int diameterGasHigh, int diameterLiquid)
        {
            _diameterGas = diameterGasLow;
            _diameterLiquid = diameterLiquid;
            _diameterGasHigh = diameterGasHigh;

            UpdateDisplay();
        }

        public void DisplayDiametersUnknown()
        {
            // Uses the same placeholder as GetValueOrReplacement.
            DiameterText = "?";
        }

        public void Cleanup()
        {
            RemoveOtherEventListeners();
            // Clearing the template removes its visual elements from the panel.
            Template = null;
        }

        private void PlotConnectorDataPanel_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            KPToolTip toolTip = new KPToolTip { Headline = Properties.Resources.Translation_Pipe };
            // The text is rebuilt on every opening so it shows the current length and diameters.
            // The tab counts differ between the two layouts so the values line up in columns.
            if (_diameterGasHigh == -1)
            {
                toolTip.Body =
                    $"{Properties.Resources.Translation_Length}:\t\t\t{Length:0.##} {Properties.Resources.Unit_Meter}\n" +
                    $"{Properties.Resources.Char_Diameter} {Properties.Resources.Translation_LiquidPipe}:\t{GetValueOrReplacement(_diameterLiquid)} {Properties.Resources.Unit_Millimeter}\n" +
                    $"{Properties.Resources.Char_Diameter} {Properties.Resources.Translation_GasPipe}:\t\t{GetValueOrReplacement(_diameterGas)} {Properties.Resources.Unit_Millimeter}\n" +
                    $"\n" +
                    $"{Properties.Resources.Translation_Note}: {Properties.Resources.Note_ClickToEdit}";
            }
            else
            {
                toolTip.Body =
                    $"{Properties.Resources.Translation_Length}:\t\t\t\t{Length:0.##} {Properties.Resources.Unit_Meter}  \n" +
                    $"{Properties.Resources.Char_Diameter} {Properties.Resources.Translation_LiquidPipe}:\t\t{GetValueOrReplacement(_diameterLiquid)} {Properties.Resources.Unit_Millimeter}  \n" +
                    $"{Properties.Resources.Char_Diameter} {Properties.Resources.Translation_GasPipe} ({Properties.Resources.Translation_LowPressure}):\t{GetValueOrReplacement(_diameterGas)} {Properties.Resources.Unit_Millimeter}  \n" +
                    $"{Properties.Resources.Char_Diameter} {Properties.Resources.Translation_GasPipe} ({Properties.Resources.Translation_HighPressure}):\t\t{GetValueOrReplacement(_diameterGasHigh)} {Properties.Resources.Unit_Millimeter}  \n" +
                    $"\n" +
                    $"{Properties.Resources.Translation_Note}: {Properties.Resources.Note_ClickToEdit}";
            }

            ToolTip = toolTip;
        }

        private string GetValueOrReplacement(int val)
        {
            // Any negative value, such as the -1 marker, becomes "?"; 0 prints as "0".
            return val >= 0 ? val.ToString() : "?";
        }

        private void SetPlotEnabled()
        {
            if (_isPlotEnabled)
            {
                Opacity = 1d;
                IsEnabled = true;
            }
            else
            {
                // A disabled element gets no mouse input, so a dimmed panel also cannot open the
                // edit dialog.
                Opacity = 0.3;
                IsEnabled = false;
            }
        }

        private void SetPlotVisibility()
        {
            // Collapsed takes no layout space, unlike Hidden.
            Visibility = _isPlotVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetScaleTo()
        {
            // With PlotScale 1.5 and ItemScale 1: min(1, 0.5) = 0.5. With PlotScale 0.5, 0.75/0.5
            // = 1.5 is clamped to 1, so the factor never goes above ItemScale.
            ScaleTo = Math.Min(1d, 0.75 / PlanManager.Instance.PlotScale) * PlanManager.Instance.ItemScale;
        }

        #endregion Methods

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null check makes raising safe when nothing has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged Members

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Each lookup stores its result in the field. A name the template lacks leaves the
            // field null. The current values are copied in because setters may have run before the
            // template existed.
            if ((_tBlockLength = Template.FindName("tplTBlockConnectorLength", this) as TextBlock) != null)
                _tBlockLength.Text = $"{_length:0.##}";

            if ((_tBlockDiameter = Template.FindName("tplTBlockConnectorDiameter", this) as TextBlock) != null)
                _tBlockDiameter.Text = _diameter;

            if ((_tBlockUnitMeter = Template.FindName("tplTBlockUnitMeter", this) as TextBlock) != null)
                _tBlockUnitMeter.Text = Properties.Resources.Unit_Meter;

            // Handlers are attached here, after the template's parts are in place.
            this.MouseLeftButtonUp += PlotConnectorDataPanel_MouseLeftButtonUp;
            this.ToolTipOpening += PlotConnectorDataPanel_ToolTipOpening;
        }

        private void PlotConnectorDataPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Non-editable panels ignore clicks entirely.
            if (!IsEditable) return;

            // The dialog opens only under the pointer tool; with any other tool a click leaves the
            // panel unchanged.
            if (PlanManager.Instance.CurrentTool is ToolPointer)
            {
                PlotConnectorDataPanelDialog pcdpDialog = new PlotConnectorDataPanelDialog(this) { Owner = WindowMain.Instance };
                // ShowDialog blocks until the dialog closes, and the dialog receives this panel.
                pcdpDialog.ShowDialog();

                UpdateLayout();
                // Raised after every dialog close, whether or not a value changed.
                LengthChanged?.Invoke(this, new EventArgs());
            }
        }

        private void OnPlotScaleChanged(object sender, EventArgs e)
        {
            // Both scale events recompute ScaleTo from the current PlotScale and ItemScale.
            SetScaleTo();
        }

        private void OnItemScaleScaleChanged(object sender, EventArgs e)
        {
            SetScaleTo();
        }

        private void OnViewOptionChanged(object sender, EventArgs e)
        {
            // When the bends view option is off, HideAllBends forces ShowBends to false on every
            // panel, whatever its own flag is.
            if (PlanManager.Instance.IsActiveViewOption(ViewOption.Bends))
                HideAllBends = false;
            else
                HideAllBends = true;
        }
    }
}
