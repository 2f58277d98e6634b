/*
 * Edits one outdoor-unit plot element: the model within its series, an optional custom capacity
 * multiplier, the vaporization temperature, the accessories and the addresses. Changes reach the
 * element only when Apply is pressed. The constructor fills the fixed temperature list and binds
 * the window to itself. It then sets UnitData, which rebuilds addresses and accessories, before
 * InitUnit restores the slider and fills the model list. Every slider or check-box change refills
 * the model combo box, and picking a model swaps UnitData and so rebuilds the dependent lists.
 * Addresses created for a model that was not applied are disposed on refill and on close.
 */
using BelmeVan.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BelmeVan.Collections;
using Misaro.Plot;
using Misaro.Data;
using Misaro.Properties;
using Misaro.Core;


namespace Misaro.Dialogs
{
    /// <summary>
    /// Interaction logic for OutdoorUnitDialog.xaml
    /// </summary>
    public partial class OutdoorUnitDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The plot element being edited. It receives changes only in UpdatePlotElement and is set
        /// to null on close.
        /// </summary>
        private PlotElementOutdoorUnit _peOU;
        /// <summary>
        /// The model chosen in the dialog, which can differ from the element's UnitProperties until
        /// Apply.
        /// </summary>
        private OutdoorUnitData _unitData;
        /// <summary>
        /// Stays false while InitUnit restores a saved multiplier, so ticking the check box there
        /// asks nothing. It is set true afterwards so that a tick by the user asks for
        /// confirmation.
        /// </summary>
        private bool _showCapacityMultiplierWarning;
        /// <summary>
        /// Set while the model combo box is refilled, so SelectionChanged and CanExecute ignore the
        /// selections made during the refill.
        /// </summary>
        private bool _isPopulating = false;
        private ObservableCollection<UnitAccessoryItem> _accessoryItems;
        private ObservableCollection<UnitAddress> _addresses;
        private SelectableCollection<int> _vaporizationTemperatures;
        private ICommand _editBaseUnitsCommand;



        #region "Constructors"

        public OutdoorUnitDialog(PlotElementOutdoorUnit peOU)
        {
            this.InitializeComponent();

            this.Addresses = new ObservableCollection<UnitAddress>();

            // The temperature choices are a fixed list, and InitUnit selects the element's stored
            // value from it.
            var vaporizationTemperatures = new SelectableCollection<int>();
            vaporizationTemperatures.Add(0);
            vaporizationTemperatures.Add(6);
            vaporizationTemperatures.Add(9);
            vaporizationTemperatures.Add(11);
            vaporizationTemperatures.Add(14);
            this.VaporizationTemperatures = vaporizationTemperatures;
            // The command is enabled by CanExecute, so base units can be edited only for the model
            // already applied to the element.
            this.EditBaseUnitsCommand = new RelayCommand((param) =>
            {
                EditBaseUnits();
            }, CanExecute);

            // OutdoorUnit must be set before UnitData, because the populate methods called by the
            // UnitData setter return early while _peOU is null.
            this.OutdoorUnit = peOU;

            this.DataContext = this;

            this.UnitData = peOU.UnitProperties;

            InitUnit();

            this.Loaded += OnLoaded;
        }

        #endregion //Constructors


        #region "Properties"

        public PlotElementOutdoorUnit OutdoorUnit
        {
            get { return _peOU; }
            set { _peOU = value; }
        }

        public ObservableCollection<UnitAccessoryItem> AccessoryItems
        {
            get
            {
                return _accessoryItems;
            }
            set
            {
                _accessoryItems = value;
                OnPropertyChanged("AccessoryItems");
            }
        }


        /// <summary>
        /// Allows editing only when no refill is running and the selected item's model is the same
        /// object as the element's UnitProperties, so an unapplied model choice disables the
        /// command.
        /// </summary>
        private bool CanExecute(object o)
        {
            if (_isPopulating)
            {
                return false;
            }
            // Items are added as ComboBoxItem objects, so SelectedValue is the item itself, and
            // this test rejects a null selection.
            if ((!((comboBoxModel.SelectedValue as ComboBoxItem) is ComboBoxItem)))
            {
                return false;
            }
            var outdoorUnit = _peOU;
            if (outdoorUnit == null)
            {
                return false;
            }

            return (((comboBoxModel.SelectedValue as ComboBoxItem).DataContext as OutdoorUnitData) == outdoorUnit.UnitProperties);

        }

        /// <summary>
        /// Setting the model rebuilds the address and accessory lists for it but leaves the plot
        /// element untouched.
        /// </summary>
        private OutdoorUnitData UnitData
        {
            get { return _unitData; }
            set
            {
                _unitData = value;
                PopulateAddresses();
                PopulateAccessories();
            }
        }



        public ObservableCollection<UnitAddress> Addresses
        {
            get { return _addresses; }
            set
            {
                _addresses = value;
                OnPropertyChanged("Addresses");
            }
        }

        public SelectableCollection<int> VaporizationTemperatures
        {
            get { return _vaporizationTemperatures; }
            set
            {
                _vaporizationTemperatures = value;
                OnPropertyChanged("VaporizationTemperatures");
            }
        }

        public ICommand EditBaseUnitsCommand
        {
            get { return _editBaseUnitsCommand; }
            set
            {
                _editBaseUnitsCommand = value;
                OnPropertyChanged("EditBaseUnitsCommand");
            }
        }

        #endregion //Properties

        #region "Methods"

        private void InitUnit()
        {
            this.Title = $"{Properties.Resources.Translation_Properties} {Properties.Resources.Translation_OutdoorUnit}";
            textBlockSeries.Text = $"{UnitData.Series} - {Properties.Resources.Translation_Series}";

            // ValueChanged is held back while the range and Value are restored (raising Minimum
            // already moves Value), so the model list is refilled only once the check box is set
            // as well.
            sliderCapacityMultiplier.ValueChanged -= sliderCapacityMultiplier_ValueChanged;
            // The ValueChanged handler is detached just above, so setting the range and value here
            // does not refill the model list early.
            sliderCapacityMultiplier.Maximum = UnitData.CustomCapacityMultiplierMax;
            sliderCapacityMultiplier.Minimum = UnitData.CustomCapacityMultiplierMin;

            if (_peOU.HasCustomCapacityMultiplier)
            {
                sliderCapacityMultiplier.Value = _peOU.CustomCapacityMultiplier;
                // Ticking the box runs its Checked handler, which skips the warning here because
                // _showCapacityMultiplierWarning is still false, and refills the models once.
                cbCapacityMultiplier.IsChecked = true;
            }
            else
            {
                sliderCapacityMultiplier.Value = UnitData.CustomCapacityMultiplierMin;
                cbCapacityMultiplier.IsChecked = false;
            }
            sliderCapacityMultiplier.ValueChanged += sliderCapacityMultiplier_ValueChanged;
            // The label is set by hand because the ValueChanged handler that normally updates it
            // was detached while the value was restored.
            tbSliderValue.Content = sliderCapacityMultiplier.Value.ToString("0.00");

            // Enabled only now, so that only ticks made by the user ask for confirmation.
            _showCapacityMultiplierWarning = true;

            FillCBModels();

            //Set vaporization temperature
            VaporizationTemperatures.SelectedItem = _peOU.VaporizationTemperature;
        }

        private void FillCBModels()
        {
            if (_peOU == null)
            {
                return;
            }

            _isPopulating = true;
            comboBoxModel.Items.Clear();

            // NaN stands for "no custom multiplier", the same value UpdatePlotElement stores on
            // the element when the box is unticked.
            double capMultInt = cbCapacityMultiplier.IsChecked == true ? sliderCapacityMultiplier.Value : Double.NaN;

            List<OutdoorUnitData> applicableUnitList;

            // Only with a connected outgoing port are the branch load and the multiplier passed to
            // the provider, so the multiplier affects the list only in that case.
            if (_peOU.PortOut.HasConnection)
            {
                applicableUnitList = UnitDataProvider.GetOutdoorUnitModelsForSeriesAndTotalIndoorUnitsCapacity(UnitData.Series, _peOU.GetBranchLoad(), true, capMultInt, true, _peOU?.UnitProperties?.Efficiency);
            }
            else
            {
                applicableUnitList = UnitDataProvider.GetOutdoorUnitModelsForSeries(UnitData.Series, true, _peOU.UnitProperties?.Efficiency);
            }

            List<OutdoorUnitData> filledSuitableUnits;
            // R2 models are narrowed further by the BC controllers of the current cycle. When the
            // cycle has no BCs, the series list is used as it is.
            if ((UnitData is OutdoorUnitDataR2))
            {
                List<PlotElementBC> bcs = CoolingCycle.CurrentCycle.BCs;

                if (bcs.Count == 0)
                {
                    filledSuitableUnits = applicableUnitList;
                }
                else
                {
                    var r2BCs = bcs.ConvertAll(e =>
                    {
                        return e.BCProperties;
                    });
                    filledSuitableUnits = UnitDataProvider.GetOutdoorUnitsR2SuitableForBCs(applicableUnitList, r2BCs);
                }

            }
            else
            {
                filledSuitableUnits = applicableUnitList;
            }

            // With no candidates, a single disabled placeholder item is shown. Its DataContext is
            // null, so SelectionChanged ignores it and CanExecute returns false.
            if (filledSuitableUnits.Count == 0)
            {
                var itemNone = new ComboBoxItem() { Content = Properties.Resources.Translation_noSuitableModels };
                comboBoxModel.Items.Add(itemNone);
                comboBoxModel.SelectedIndex = 0;
                comboBoxModel.IsEnabled = false;
                return;
            }

            comboBoxModel.IsEnabled = true;

            int indexToSelect = -1;

            foreach (var unitData in filledSuitableUnits)
            {

                // Models that cannot be placed on the current floor are left out. If the current
                // model is among them, indexToSelect stays at -1.
                if (PlanValidator.CanPlaceOutdoorUnitInFloor(CoolingCycle.CurrentCycle, PlanManager.Instance.CurrentFloor, unitData, false))
                {
                    var item = new ComboBoxItem { DataContext = unitData, Content = unitData.FullName };
                    var index = comboBoxModel.Items.Add(item);

                    // Matching by product code finds the current model even when the provider
                    // returns a different object for it.
                    if (unitData.ProductCode == UnitData.ProductCode)
                    {
                        indexToSelect = index;
                    }
                }
            }

            // Cleared before the selection below, so that this selection does raise
            // SelectionChanged and sets UnitData.
            _isPopulating = false;

            if (indexToSelect >= 0 && indexToSelect < comboBoxModel.Items.Count)
            {
                comboBoxModel.SelectedIndex = indexToSelect;
            }


            // When the current model was filtered out, the first candidate is selected instead,
            // which changes UnitData and rebuilds addresses and accessories.
            if (comboBoxModel.SelectedValue == null && comboBoxModel.Items.Count != 0)
            {
                comboBoxModel.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Loads the image from a relative or absolute URI. An IOException is traced at debug level
        /// and leaves the previous image in place.
        /// </summary>
        private void SetImage(string imageSource)
        {
            if (imageUnit != null && imageSource != null)
            {
                BitmapImage bitmapImage = new BitmapImage();

                try
                {
                    bitmapImage.BeginInit();
                    bitmapImage.UriSource = new Uri(imageSource, UriKind.RelativeOrAbsolute);
                    bitmapImage.EndInit();

                    imageUnit.Source = bitmapImage;
                    imageUnit.UpdateLayout();
                }
                catch (System.IO.IOException ex)
                {
                    Misaro.Tracing.Tracer.AddMessage(ex.Message, Tracing.TracingCategories.Debug);
                }
            }
        }

        private void ShowBigImage()
        {
            var imageViewer = new ImageViewerDialog();

            // Shows the current model's high-resolution image, titled with its full name, in a
            // modal viewer.
            imageViewer.LoadImage(UnitData.ImageSourceHi, UnitData.FullName);

            imageViewer.ShowDialog();
        }

        /// <summary>
        /// Rebuilds the accessory items for the current model. After a model change, an accessory
        /// stays ticked if an equal one was ticked in the previous list. On the first fill, ticks
        /// come from the element's saved accessories.
        /// </summary>
        private void PopulateAccessories()
        {
            if (_peOU == null || _unitData?.UnitAccessories == null)
            {
                return;
            }

            // The static IsSetChanged event is detached here and reattached at the end. This keeps
            // a single subscription across refills, and the port check runs once on the finished
            // list.
            UnitAccessoryItem.IsSetChanged -= OnUnitAccessoryItemChanged;
            var oldAccessoryItems = AccessoryItems;
            AccessoryItems = new ObservableCollection<UnitAccessoryItem>();

            if (_unitData.UnitAccessories.Any())
            {
                if (oldAccessoryItems != null)
                {
                    foreach (var accessory in _unitData.UnitAccessories)
                    {
                        AccessoryItems.Add(new UnitAccessoryItem(accessory)
                        {
                            IsSet = oldAccessoryItems.Any(a => a.IsSet && a.Accessory == accessory)
                        });
                    }
                }
                else
                {
                    foreach (var accessory in _unitData.UnitAccessories)
                    {
                        AccessoryItems.Add(new UnitAccessoryItem(accessory)
                        {
                            IsSet = _peOU.UnitAccessories.Contains(accessory)
                        });
                    }
                }
            }

            UnitAccessoryItem.DisableAccessoriesWithOccupiedPorts(AccessoryItems);
            UnitAccessoryItem.IsSetChanged += OnUnitAccessoryItemChanged;
        }


        /// <summary>
        /// Disposes addresses the dialog created that are not in the element's own list. It then
        /// empties the shown list and turns off swapping mode on the element's address.
        /// </summary>
        private void CleanupAdresses()
        {
            if (_peOU == null)
            {
                return;
            }
            // remove temp addresses
            foreach (var address in Addresses.Where(address => !_peOU.Addresses.Contains(address)))
            {
                address.Dispose();
            }
            Addresses.Clear();
            _peOU.Address.SwappingMode = false;
        }

        private void PopulateAddresses()
        {
            if ((_unitData == null) || (_peOU == null))
            {
                return;
            }

            CleanupAdresses();
            // This is a reference comparison. The applied model shows the element's own addresses,
            // and any other model gets freshly created defaults in the cycle's control system.
            if (_unitData == _peOU.UnitProperties)
            {
                // show original addresses
                foreach (var address in _peOU.Addresses)
                {
                    Addresses.Add(address);
                }
            }
            else
            {
                // show temporary new addresses
                _peOU.Address.SwappingMode = true;
                // One address per base unit for a combined model, for example three for three base
                // units, or one for a single unit.
                var count = _unitData.HasBaseUnits ? _unitData.BaseUnits.Count : 1;
                for (var i = 1; i <= count; i++)
                {
                    Addresses.Add(PlotElementOutdoorUnit.GetNewDefaultAddress(_peOU.Cycle.ControlSystem.UId));
                }
            }
        }

        private void EditBaseUnits()
        {
            // The base-units dialog works on the element directly and is modal, owned by this
            // window.
            var dlg = new OutdoorBaseUnitsDialog(_peOU);
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        private void UpdateAdressValidationPanel()
        {

        }

        #endregion //Methods

        #region "Events"

        /// <summary>
        /// Writes the dialog state to the element. Model and addresses are written only if the
        /// model changed. The multiplier, layout, vaporization temperature and accessories are
        /// always written, and the plan is flagged changed.
        /// </summary>
        private void UpdatePlotElement()
        {
            if (_peOU.UnitProperties != UnitData)
            {
                _peOU.UnitProperties = UnitData;
                // The addresses built for the new model are offered to the element. Those that end
                // up in _peOU.Addresses are spared by CleanupAdresses on close, and the others are
                // disposed there.
                _peOU.TrySetAddresses(Addresses);
            }

            // An unticked box stores NaN, so the element drops any custom multiplier.
            _peOU.CustomCapacityMultiplier = cbCapacityMultiplier.IsChecked == true ? sliderCapacityMultiplier.Value : Double.NaN;

            _peOU.UpdateLayout();
            _peOU.VaporizationTemperature = VaporizationTemperatures.SelectedItem;

            // ---- handle accessories:----
            _peOU.UnitAccessories.Clear();
            // The element's accessory list is replaced with the ticked items, not merged into.
            foreach (var accessory in AccessoryItems.Where(a => a.IsSet).Select(a => a.Accessory))
            {
                _peOU.UnitAccessories.Add(accessory);
            }

            // The plan is marked changed on every Apply, whether or not any value differs.
            PlanManager.Instance.IsChangedPlan = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateAdressValidationPanel();
        }

        private void buttonShowBigImage_Click(object sender, RoutedEventArgs e)
        {
            ShowBigImage();
        }

        /// <summary>
        /// Ignored during a refill. Otherwise the chosen model becomes UnitData, which rebuilds
        /// addresses and accessories, and the image and base-unit note follow it.
        /// </summary>
        private void comboBoxModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isPopulating)
            {
                return;
            }
            if ((!((comboBoxModel.SelectedValue as ComboBoxItem) is ComboBoxItem)))
            {
                return;
            }

            var selectedUnit = (comboBoxModel.SelectedValue as ComboBoxItem).DataContext as OutdoorUnitData;
            if (selectedUnit != null)
            {
                UnitData = selectedUnit;
                SetImage(UnitData.ImageSourceHi);

                if (UnitData.HasBaseUnits)
                {
                    // For a combined model, the note lists the full names of its base units,
                    // separated by commas.
                    textBlockExtraNote.Text = $"{Properties.Resources.Note_CombinedUnitOfFollowingBaseUnits}:\n{string.Join(", ", UnitData.BaseUnits.Select(baseOuData => baseOuData.FullName))}";
                    textBlockExtraNote.Visibility = Visibility.Visible;
                }
                else
                {
                    textBlockExtraNote.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {

            // Apply writes to the element but leaves the dialog open, so further edits can be
            // applied again.
            UpdatePlotElement();
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }


        private void nud_ValueChanged(object sender, RoutedPropertyChangedEventArgs<decimal> e)
        {
            UpdateAdressValidationPanel();
        }

        private void cbCapacityMultiplier_Checked(object sender, RoutedEventArgs e)
        {
            if (_showCapacityMultiplierWarning)
            {
                var result = MsgBox.ShowQuestion(Properties.Resources.Warning_CustomCapacityMultiplier, Properties.Resources.Translation_Note, false);

                // Unticking the box fires Unchecked, which disables the slider and refills the
                // models without the multiplier.
                if (result != MsgBoxResult.Yes)
                {
                    cbCapacityMultiplier.IsChecked = false;
                    return;
                }
            }

            ToggleCapacityMultiplierSlider(true);
        }

        private void cbCapacityMultiplier_Unchecked(object sender, RoutedEventArgs e)
        {
            ToggleCapacityMultiplierSlider(false);
        }

        private void sliderCapacityMultiplier_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            tbSliderValue.Content = sliderCapacityMultiplier.Value.ToString("0.00");
            // Each value change refills the model list, because the multiplier is part of the
            // query for a connected outgoing port.
            FillCBModels();
        }

        private void OnUnitAccessoryItemChanged(object sender, EventArgs e)
        {
            // Ticking or unticking one accessory can free or occupy ports, so the whole list is
            // rechecked.
            UnitAccessoryItem.DisableAccessoriesWithOccupiedPorts(AccessoryItems);
        }

        private void ToggleCapacityMultiplierSlider(bool enable)
        {
            if (enable)
            {
                sliderCapacityMultiplier.IsEnabled = true;
                tbSliderValue.IsEnabled = true;
            }
            else
            {
                sliderCapacityMultiplier.IsEnabled = false;
                tbSliderValue.IsEnabled = false;
            }
            // The refill is needed because the multiplier passed to the provider switches between
            // the slider value and NaN.
            FillCBModels();
        }
        #endregion //Events

        #region "Misc"

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            this.Loaded -= OnLoaded;
            // Runs on every close, applied or not, so unapplied temporary addresses are disposed
            // and the element's address leaves swapping mode.
            CleanupAdresses();
            _peOU = null;
            _unitData = null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The property setters pass their names explicitly, and CallerMemberName supplies the name
        /// only when it is omitted.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
