/*
 * Groups ElementSharedDataWrapper devices of one product category into a sorted, grouped
 * collection view and tracks two flags for the group. IsVisible is recomputed from PlanValidator
 * whenever one of the hooked global plan, floor, cycle or overlay events fires outside plan
 * loading. IsEnabled follows the devices. Assigning Devices subscribes to each device's
 * IsVisibleChanged and builds the view. Every visibility change then re-notifies all devices and
 * sets IsEnabled when at least one of them is visible.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Misaro.Data;
using Misaro.Annotations;
using Misaro.Core;
using System.Windows.Data;

namespace Misaro
{
    public class ProductGroup : INotifyPropertyChanged
    {
        private ICollectionView _devicesView;
        private ObservableCollection<ElementSharedDataWrapper> _devices;
        private bool _isVisible;
        private bool _isEnabled;

        public ProductGroup()
        {
            IsVisible = true;
            IsEnabled = true;
            // Assigning through the property runs InitView, so the view exists from construction.
            Devices = new ObservableCollection<ElementSharedDataWrapper>();

            Floor.PlotElementAdded += State_Changed;
            Floor.PlotElementRemoved += State_Changed;
            CoolingCycle.CurrentCycleChanged += State_Changed;
            CoolingCycle.CurrentCycleSeriesChanged += State_Changed;
            CoolingCycle.CurrentCycleRefrigerantChanged += State_Changed;
            PlanManager.Instance.CurrentFloorChanged += State_Changed;
            WindowMain.CurrentOverlayChanged += State_Changed;
            PlanLoader.LoadPlanCompleted += State_Changed;

        }

        public string Name { get; set; }

        public ICollectionView DevicesView
        {
            get { return _devicesView; }
            set { _devicesView = value; }
        }

        private void InitView()
        {
            foreach (var device in Devices)
            {
                // Removing before adding keeps a device from getting the handler twice if it
                // appears in more than one assigned collection. Only devices present at assignment
                // are hooked; items added to the collection later are not.
                device.IsVisibleChanged -= Device_IsVisibleChanged;
                device.IsVisibleChanged += Device_IsVisibleChanged;
            }
            DevicesView = CollectionViewSource.GetDefaultView(Devices);
            DevicesView.GroupDescriptions.Add(new PropertyGroupDescription("DeviceType"));
            DevicesView.SortDescriptions.Add(new SortDescription("DeviceType", ListSortDirection.Ascending));
            // MenuIndex is a string, so within a device type the order is textual: "10" sorts
            // before "9".
            DevicesView.SortDescriptions.Add(new SortDescription("MenuIndex", ListSortDirection.Ascending));
        }

        private void Device_IsVisibleChanged(object sender, EventArgs e)
        {
            bool any = false;
            foreach (var device in Devices)
            {
                // Every device re-raises PropertyChanged for IsVisible, not only the one that
                // changed.
                device.TriggerIsVisiblePropertyChanged();
                if (device.IsVisible)
                    any = true;
            }

            // For example, with three devices of which one is visible IsEnabled is true; with none
            // visible, or an empty collection, it is false.
            IsEnabled = any;

        }

        public ObservableCollection<ElementSharedDataWrapper> Devices
        {
            get { return _devices; }
            set
            {
                _devices = value;
                InitView();
            }
        }

        public int GroupLevel { get; set; }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // Unlike the wrapper, these setters raise PropertyChanged even when the value is
                // unchanged.
                _isVisible = value;
                OnPropertyChanged();
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value; 
                OnPropertyChanged();
            }
        }

        public ProductCategories ProductCategory { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;


        private void CheckCanExecute()
        {
            IsVisible = PlanValidator.CanPlaceAnyElementInCurrentFloorAndCycle(ProductCategory);
        }
        private void State_Changed(object sender, EventArgs e)
        {
            if (PlanLoader.IsLoading)
                return;

            CheckCanExecute();
        }

        
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
