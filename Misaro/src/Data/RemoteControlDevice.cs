/*
 * Models a remote control tied to a cooling cycle. It holds catalog data, a group number in the
 * range 0 to 99 and, when the data marks the device as on the bus, a unit address. Every
 * constructed instance registers itself in a static list. Assigning data or an accepted group
 * raises static events as well as per-instance property notifications. SetUnitAddress reads both
 * Cycle.ControlSystem and RCData, so the constructor assigns Cycle before RCData. Cleanup disposes
 * the address and removes the instance from the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Data.Helpers;
using Misaro.Plot;

namespace Misaro.Data
{
    /// <summary>
    /// RemoteControlDevice datastore
    /// </summary>
    public class RemoteControlDevice : INotifyPropertyChanged, IPlanElement, IMNetDevice
    {
        #region static references
        /// <summary>
        /// Registry of instances: the constructor adds each new device and Cleanup removes it.
        /// </summary>
        private static readonly List<RemoteControlDevice> _all = new List<RemoteControlDevice>();
        public static IEnumerable<RemoteControlDevice> AllInstances => _all.AsEnumerable();

        /// <summary>
        /// Raised by OnRCDataChanged on every RCData assignment, even when the same value is
        /// assigned again.
        /// </summary>
        public static event EventHandler<EventArgs> DataChanged;
        /// <summary>
        /// Raised by SetGroup only after a value passes the range check and the group rules.
        /// </summary>
        public static event EventHandler<EventArgs> GroupChanged;

        #endregion

        private uint _group;

        private RemoteControlDeviceData _rcData;
        private UnitAddress _rcAddress;
        private uint _parentIndoorUnitAddressNumber;


        /// <summary>
        /// RemoteControlDevice constructor
        /// </summary>
        /// <param name="rcData">RcData from catalog or custom values by user</param>
        /// <param name="group"></param>
        /// <param name="address"></param>
        /// <param name="cycle">The cooling cycle the remote control is part of</param>
        public RemoteControlDevice(RemoteControlDeviceData rcData, uint group, uint address, CoolingCycle cycle)
        {
            Cycle = cycle;
            // Only devices created with data get a fresh uid; a null rcData leaves ElementUid at
            // 0.
            ElementUid = rcData != null ? ElementUidHelper.GetNextUid() : 0;
            // The RCData setter already runs SetUnitAddress with no value, so on a bus device the
            // address is formed from ParentIndoorUnitAddressNumber + 100 before the explicit
            // address below is considered.
            RCData = rcData;
            Group = group;

            // SetUnitAddress keeps an existing non-empty address, so this value applies only when
            // the RCData setter left none.
            SetUnitAddress(address);

            if (!_all.Contains(this))
            {
                _all.Add(this);
            }
        }

        public uint ParentIndoorUnitAddressNumber
        {
            get => _parentIndoorUnitAddressNumber;
            set
            {
                _parentIndoorUnitAddressNumber = value;
                // Recomputes the address, but an existing non-empty address is kept, so a new
                // parent number changes nothing until that address is cleared.
                SetUnitAddress();
            }
        }

        public RemoteControlDeviceData RCData
        {
            get => _rcData;
            set
            {
                // Dummy data is stored as null, so HasData, ShortName, MNetPoints and
                // RequiresReceiver treat a dummy like missing data.
                _rcData = value == null || value.IsDummy ? null : value;
                OnPropertyChanged();
                OnRCDataChanged();
            } 
        }

        

        // Part of the multi select mechanism

        public bool Selected
        {
            get => SelectionHelper.IsSelected(this);
            set
            {
                SelectionHelper.Select(this, value);
                OnPropertyChanged();
            }
        }




        #region IPlanElement implementations

        public uint ElementUid { get; private set; }

        public string ShortName => RCData == null ? "N/A" : RCData.RCName;

        public ElementSharedData Data => RCData;

        /// <summary>
        /// Null cycles and duplicates are ignored.
        /// </summary>
        public void AddCycle(CoolingCycle cycle)
        {
            if (cycle != null)
            {
                if (!Cycles.Contains(cycle))
                {
                    Cycles.Add(cycle);
                }
            }
        }

        public bool IsInCycle(CoolingCycle cycle)
        {
            return Cycles.Contains(cycle);
        }

        public void RemoveFromCycle(CoolingCycle cycle)
        {
            if (Cycles.Contains(cycle))
            {
                Cycles.Remove(cycle);
            }
        }

        /// <summary>
        /// Membership set used by the IPlanElement methods; it is separate from the single Cycle
        /// property used for the address and the group rules.
        /// </summary>
        public HashSet<CoolingCycle> Cycles { get; } = new HashSet<CoolingCycle>();


        #endregion

        #region IMnetDevice implementation

        public double MNetPoints
        {
            get
            {
                if (RCData == null)
                    return 0;

                return RCData.MNetPoints;
            }
        }

        public BusType Bus => BusType.InnerBus;

        /// <summary>
        /// Throws if Cycle has not been set.
        /// </summary>
        public uint CycleId => Cycle.UId;

        public CoolingCycle Cycle { get; set; }

        #endregion 

        /// <summary>
        /// A bus device with no address, or only an empty one, gets a new address: addressValue if
        /// nonzero, else parent number + 100 (parent 12 gives 112). A device without data, or with
        /// Bus false, has any non-empty address disposed and the reference cleared.
        /// </summary>
        public void SetUnitAddress(uint addressValue = 0)
        {
            if (RCData?.Bus ?? false)
            {
                if (RCAddress == null || RCAddress.IsEmpty)
                {
                    var newAddress = addressValue != 0 ? addressValue : (ParentIndoorUnitAddressNumber + 100);
                    // Needs Cycle and its ControlSystem to be set.
                    RCAddress = new UnitAddress(Cycle.ControlSystem.UId, LesSeries.VRF, AddressType.DeviceRc,
                        true, newAddress); //incoming address from element instance, not from outdoor unit
                }
            }
            else
            {
                if (RCAddress != null && !RCAddress.IsEmpty)
                {
                    RCAddress.Dispose();
                }
                RCAddress = null;
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void SetGroup(uint newValue, bool fromUserInput = false)
        {
            // Values above 99 are dropped without any notification; for example 100 leaves the
            // group unchanged.
            if (newValue <= 99)
            {
                if (!CheckForSpecificGroupRules(newValue, fromUserInput))
                    return;

                _group = newValue;
                // Group and GroupInput both read _group, so both are announced.
                OnPropertyChanged(nameof(Group));
                OnPropertyChanged(nameof(GroupInput));
                GroupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnRCDataChanged()
        {
            // The address is updated before listeners to DataChanged are told.
            SetUnitAddress();
            DataChanged?.Invoke(this, EventArgs.Empty);
        }

        public UnitAddress RCAddress
        {
            get => _rcAddress;
            set
            {
                _rcAddress = value;
                OnPropertyChanged();
            }
        }

        public uint Group
        {
            get => _group;
            // Programmatic assignments go through the non-user path of the group rules.
            set => SetGroup(value);
        }


        // Public setter is only used by UI
        public uint GroupInput
        {
            get => _group;
            // Marks the change as user input, which lets a BC parent push the group to related
            // indoor units.
            set => SetGroup(value, true);
        }

        /// <summary>
        /// Check for specific rules in specific series or regions. If the rule is not fulfilled, the method returns false 
        /// No message will be shown to the user (work with OnInformationInvoked in the parent window if it is needed)
        /// </summary>
        /// <param name="groupNumber"></param>
        /// <param name="fromUserInput"></param>
        /// <returns></returns>
        private bool CheckForSpecificGroupRules(uint groupNumber, bool fromUserInput)
        {
            //a value of zero has no special meaning and is always allowed
            if (groupNumber == 0)
            {
                // Zero is accepted before the R2 checks run.
                return true;
            }
            
            // For R2 only
            // Prevent user to set specific group numbers for the RC in relation to the group number of ancestors
            if (!PlanLoader.IsLoading && Cycle.Series == OutdoorUnitSeries.R2)
            {
                
                // Looks for the indoor unit element whose RC is this exact instance.
                var pei = Cycle.PlotElements.OfType<PlotElementIndoorUnit>().FirstOrDefault(p =>
                    ReferenceEquals(p.RC, this));
                if (pei != null)
                {
                    // Try to find a BC parent
                    var peb = pei.FindParentElement<PlotElementBC>() as PlotElementBC;
                    if (peb != null)
                    {
                        if (fromUserInput)
                        {
                            // With user input the BC parent applies the group to its descendant
                            // indoor units, and the value is always accepted.
                            peb.ForceUpdateRcGroupOfDescendantIndoorUnits(pei, groupNumber);
                            return true; // ForceUpdateRcGroupOfDescendantIndoorUnits already takes care of informing the user if something has been updated
                        }

                        // Otherwise the BC parent alone decides whether the value is allowed.
                        return peb.CheckIfRcGroupUpdateOfDescendantIndoorUnitAllowed(pei, groupNumber);
                    }
                }
            }
            // Values are accepted during plan loading, for series other than R2, and when no
            // owning indoor unit or BC parent is found.
            return true;
        }


        public bool RequiresReceiver => RCData != null && RCData.RequiresReceiver;

        /// <summary>
        /// Returns the digit at 1-based position digitPos, counted from the right: 47 with position
        /// 2 gives "47"[0] = 4, while position 3 exceeds the length 2 and gives 0.
        /// </summary>
        private static uint GetGroupDigit(uint num, int digitPos)
        {
            var s = num.ToString(CultureInfo.InvariantCulture);
            if (s.Length < digitPos)
            {
                return 0;
            }

            return uint.Parse(s[s.Length - digitPos].ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns true if RCData has been set - false if it is a dummy or null
        /// </summary>
        /// <returns></returns>
        public bool HasData()
        {
            return RCData != null;
        }

        public uint GetGroupTensDigit()
        {
            // Groups below 10 have no tens digit, so 0 is returned.
            if (Group >= 10)
            {
                return GetGroupDigit(Group, 2);
            }

            return 0;
        }

        public uint GetGroupOnesDigit()
        {
            return GetGroupDigit(Group, 1);
        }

        public void SetGroupFromParts(uint tensDigit, uint onesDigit)
        {
            // Goes through SetGroup, so a combination above 99 is ignored: tens 12 and ones 3 give
            // 123, and the group stays unchanged.
            Group = (10 * tensDigit) + onesDigit;
        }

        public void Cleanup()
        {
            // Mirrors the non-bus branch of SetUnitAddress: a non-empty address is disposed and
            // the reference cleared.
            if (RCAddress != null && !RCAddress.IsEmpty)
            {
                RCAddress.Dispose();
            }
            RCAddress = null;
            if (_all.Contains(this))
            {
                _all.Remove(this);
            }
        }

        ~RemoteControlDevice()
        {
            // Drops the reference without disposing it; disposal happens only in Cleanup or
            // SetUnitAddress.
            RCAddress = null;
        }
    }
}
