/*
 * A view-model base that mirrors a plot element's address number into an editable Address property
 * and validates it through IDataErrorInfo. The constructor subscribes to static PlotElement
 * events, so each wrapper hears changes from every element. CleanupOverride must run to detach
 * them, because a static event keeps its subscribers reachable. Derived wrappers call InitAddress
 * to load the starting value and override the two protected hooks to react to changes.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Misaro.Data;

namespace Misaro.Plot.Wrapper
{
    public abstract class ElementWrapperBase : BaseViewModel, IDataErrorInfo
    {
        private uint _address;

        protected ElementWrapperBase(PlotElement unitBase)
        {
            UnitBase = unitBase;
            PlotElement.UnitPropertiesChanged += PlotElement_UnitPropertiesChanged;
            PlotElement.AddressChanged        += PlotElement_AddressChanged;
            UpdateAddressCommand              =  new RelayCommand(p => SetAddress());
        }

        public PlotElement UnitBase { get; }

        public uint Address
        {
            get => _address;
            set
            {
                _address = value;
                OnPropertyChanged(nameof(Address));
            }
        }

        public ICommand UpdateAddressCommand { get; }

        protected void InitAddress()
        {
            Address = UnitBase?.AddressNumber ?? 0;
        }

        private void SetAddress()
        {
            // Zero means no address, so it is never written back, and a null UnitBase leaves
            // nothing to update.
            if (Address != 0)
            {
                if (UnitBase != null) UnitBase.AddressNumber = Address;
            }
        }

        protected override void CleanupOverride()
        {
            PlotElement.UnitPropertiesChanged -= PlotElement_UnitPropertiesChanged;
            PlotElement.AddressChanged        -= PlotElement_AddressChanged;
        }

        private void PlotElement_UnitPropertiesChanged(object sender, EventArgs e)
        {
            OnUnitPropertiesChanged(sender as PlotElement);
        }

        private void PlotElement_AddressChanged(object sender, EventArgs e)
        {
            // Only the wrapper's own element refreshes Address, but the hook below still runs for
            // any sender.
            if (sender == UnitBase)
            {
                Address = UnitBase?.AddressNumber ?? 0;
            }
            OnUnitAddressChangedOverride(sender as PlotElement);
        }

        protected virtual void OnUnitPropertiesChanged(PlotElement changed)
        {
        }

        protected virtual void OnUnitAddressChangedOverride(PlotElement plotElement)
        {
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// Every column gets the same check. It yields "Not valid!" only when the element's address
        /// rules reject the value, and null when UnitBase or its Address is null.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                if (UnitBase?.Address?.IsAllowedAddress(Address) == false)
                    result = "Not valid!";
                return result;
            }
        }

        public string Error => null;

        #endregion
    }
}
