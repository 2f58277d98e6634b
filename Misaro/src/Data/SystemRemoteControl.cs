/*
 * Wraps one system-level remote control in a plan, holding its RemoteControlSystemData and
 * exposing its address, optional IP address, selection state and bus, power and MNet data. The
 * constructor stores the data, registers the uid, creates a fresh address, draws an IP address
 * when the options ask for one, and marks the control as unattached with ParentBusId -1. Controls
 * flagged DependencyController also get a ControlledItems list and subscribe to static
 * ControlSystem events. Those events prune items that no longer belong to any control system, and
 * Cleanup removes the subscriptions again. Every setter reports its change through
 * PropertyChanged.
 */
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Data.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;

namespace Misaro.Data
{
    public class SystemRemoteControl : INotifyPropertyChanged, IPlanElement, IMNetDevice
    {
        #region Properties

        private RemoteControlSystemData _rcData;
        public RemoteControlSystemData RCData
        {
            get { return _rcData; }
            set {
                // Null and dummy data are both stored as null, so ShortName then reads "N/A" and
                // MNetPoints reads 0.
                _rcData = value != null && !value.IsDummy ? value : null;
                OnPropertyChanged(nameof(RCData));
            }
        }

        private UnitAddress _address;
        public UnitAddress Address
        {
            get { return _address; }
            protected set
            {
                // The handler is detached from the old address first, so the replaced instance no
                // longer calls into this object.
                if (_address != null)
                {
                    _address.PropertyChanged -= Address_Changed;
                }

                _address = value;

                if (_address != null)
                {
                    _address.PropertyChanged += Address_Changed;
                }
                OnPropertyChanged(nameof(Address));
            }
        }

        public uint AddressNumber
        {
            // Reads 0 when there is no address.
            get { return Address?.Address ?? 0; }
            set
            {
                // Writes are silently dropped while Address is null.
                if (Address != null)
                {
                    Address.Address = value;
                }
            }
        }

        /// <summary>
        /// Fixed once in the constructor from the HasIpAddress option.
        /// </summary>
        public bool HasIpAddress { get; private set; }

        private IPAddress _ipAddress;
        public IPAddress IpAddress
        {
            get { return _ipAddress; }
            set
            {
                // Assignments are ignored unless RCData exists and its options include
                // HasIpAddress. CanDeleteIpAddress is re-announced because it depends on the
                // value.
                if(RCData?.SystemControlOptions.HasFlag(SystemControlOptions.HasIpAddress) == true)
                {
                    _ipAddress = value;
                    OnPropertyChanged(nameof(IpAddress));
                    OnPropertyChanged(nameof(CanDeleteIpAddress));
                }
            }
        }

        /// <summary>
        /// True only when an IP is set and the options also carry ScopeControlSystem.
        /// </summary>
        public bool CanDeleteIpAddress => IpAddress != null && RCData?.SystemControlOptions.HasFlag(SystemControlOptions.ScopeControlSystem) == true;

        private void Address_Changed(object sender, PropertyChangedEventArgs e)
        {
        }

        #endregion Properties

        #region IPlanElement

        public uint ElementUid { get; }
        public string ShortName
        {
            get
            {
                if (RCData != null)
                    return RCData.RCName;

                return "N/A";
            }
        }
        public ElementSharedData Data => RCData;
        public bool Selected
        {
            // Selection state lives in SelectionHelper rather than in this object.
            get { return SelectionHelper.IsSelected(this); }
            set
            {
                SelectionHelper.Select(this, value);
                OnPropertyChanged(nameof(Selected));
            }
        }
        /// <summary>
        /// Cooling cycles are not tracked here: AddCycle and RemoveFromCycle do nothing, and
        /// IsInCycle is always false.
        /// </summary>
        public void AddCycle(CoolingCycle cycle)
        {

        }
        public bool IsInCycle(CoolingCycle cycle) => false;

        public void RemoveFromCycle(CoolingCycle cycle)
        {
            
        }
        #endregion IPlanElement

        #region IMNetDevice

        public PowerUnit GetPowerUnit()
        {
            // Only a control not on a parent bus yields a power unit. It matches an exportable
            // item whose ProductCode equals PowerUnitId, and it returns null if there is no match
            // or the match is not ElementSharedData.
            if (ParentBusId == -1)
            {
                string powerUnitId = RCData?.PowerUnitId;
                if (powerUnitId != null)
                {
                    var dataObject = UnitDataProvider.GetExportableItems<IExportable>().FirstOrDefault(e => e.ProductCode == powerUnitId) as ElementSharedData;
                    if (dataObject != null)
                    {
                        return new PowerUnit(dataObject) { CycleId = CycleId, MNetPoints = -5 };
                    }
                }
            }

            return null;
        }

        public void Cleanup()
        {
            // Only dependency controllers have a list. Nulling it makes a second Cleanup call do
            // nothing.
            if(ControlledItems != null)
            {
                ControlledItems.CollectionChanged -= OwnControlledItemsChanged;
                ControlledItems = null;
                ControlSystem.ControlItemsChanged -= ControlSystemControlItemsChanged;
                ControlSystem.GlobalControlItemsChanged -= ControlSystemControlItemsChanged;
            }
        }

        public double MNetPoints => RCData?.MNetPoints ?? 0;
        public BusType Bus => BusType.OuterBus;
        /// <summary>
        /// Always 0, and this value is copied into the PowerUnit built above.
        /// </summary>
        public uint CycleId => 0;
        public ObservableCollection<SystemRemoteControl> ControlledItems { get; private set; }

        private int _parentBusId;
        public int ParentBusId
        {
            get { return _parentBusId; }
            set { _parentBusId = value; OnPropertyChanged(nameof(ParentBusId)); }
        }

        private void ControlSystemControlItemsChanged(object sender, PlanItemEventArgs e)
        {
            if(ControlledItems != null)
            {
                // Stale items are gathered first and removed afterwards, because removing while
                // enumerating an ObservableCollection throws. Each removal raises
                // CollectionChanged and so triggers the auto-swap below.
                List<SystemRemoteControl> tmpList = new List<SystemRemoteControl>();

                foreach (SystemRemoteControl rc in ControlledItems)
                {
                    // An item is kept if it appears in GlobalControlItems or in any control
                    // system's RemoteControls.
                    if (!ControlSystem.GlobalControlItems.Contains(rc))
                    {
                        if (!ControlSystem.ControlSystems.SelectMany(cs => cs.RemoteControls).Contains(rc))
                        {
                            tmpList.Add(rc);
                        }
                    }
                }

                foreach (SystemRemoteControl rc in tmpList)
                {
                    if (ControlledItems.Contains(rc))
                    {
                        ControlledItems.Remove(rc);
                    }
                }
            }
        }

        private void OwnControlledItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change to the list, whether an add, a remove or a reset, re-runs the swap of
            // controls that depend on device counts.
            ControlSystem.AutoSwapControlsThatDependOnNumberOfDevices();
        }

        #endregion IMNetDevice

        #region Constructor

        public SystemRemoteControl(uint uId, RemoteControlSystemData rcData)
        {
            ElementUid = uId;
            ElementUidHelper.RegisterUid(uId);
            // RCData must be assigned before IpAddress because the IpAddress setter checks
            // RCData's options. When the data is a dummy, RCData is null and the drawn IP is
            // discarded.
            RCData = rcData;
            Address = new UnitAddress(0, LesSeries.VRF, AddressType.SystemRc, true, 0);
            HasIpAddress = rcData.SystemControlOptions.HasFlag(SystemControlOptions.HasIpAddress);
            IpAddress = HasIpAddress ? IpAddressHelper.GetNextIpAddress() : null;
            // -1 means no parent bus, and GetPowerUnit relies on this value.
            ParentBusId = -1;

            if(rcData.SystemControlOptions.HasFlag(SystemControlOptions.DependencyController))
            {
                ControlledItems = new ObservableCollection<SystemRemoteControl>();
                ControlledItems.CollectionChanged += OwnControlledItemsChanged;
                ControlSystem.ControlItemsChanged += ControlSystemControlItemsChanged;
                ControlSystem.GlobalControlItemsChanged += ControlSystemControlItemsChanged;
            }
        }

        /// <summary>
        /// Null data gets uid 0 instead of consuming the next uid.
        /// </summary>
        public SystemRemoteControl(RemoteControlSystemData rcData) : this(rcData != null ? ElementUidHelper.GetNextUid() : 0, rcData)
        {
        }

        #endregion Constructor

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the null-conditional skips the call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged
    }
}
