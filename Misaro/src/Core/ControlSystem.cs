/*
 * Keeps a static registry of control systems, tracks which one is current, and exposes each
 * system's cooling cycles and remote controls. Each constructed instance adds itself to the shared
 * list and subscribes to static CoolingCycle events, and Remove unregisters it, picks a new
 * current system and calls Cleanup to unsubscribe. AutoSetCurrent keeps one system current after
 * removals and creates a new one when the list becomes empty. Adding or removing a Floor plot
 * element reruns the swap of global remote controls between smaller and larger models, based on
 * how many indoor units they control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Misaro.Annotations;
using Misaro.Data;
using Misaro.Plot;
using Misaro.Utils;

namespace Misaro.Core
{
    public class ControlSystem : INotifyPropertyChanged, IUniqueId
    {
        public static event EventHandler<EventArgs> ControlSystemCreated;
        public static event EventHandler<EventArgs> CurrentControlSystemChanged;
        public static event EventHandler<EventArgs> ControlSystemRemoved;
        public static event EventHandler<PlanItemEventArgs> GlobalControlItemsChanged;
        public static event EventHandler<PlanItemEventArgs> ControlItemsChanged;

        private static List<ControlSystem> _controlSystems;
        /// <summary>
        /// Created on first access and shared by all instances; the constructor adds to it and
        /// Remove takes from it.
        /// </summary>
        public static List<ControlSystem> ControlSystems => _controlSystems ?? (_controlSystems = new List<ControlSystem>());

        private static ObservableCollection<SystemRemoteControl> _globalControlItems;

        /// <summary>
        /// The change handler is attached once, when the collection is created, so every later
        /// change to the same collection raises GlobalControlItemsChanged.
        /// </summary>
        public static ObservableCollection<SystemRemoteControl> GlobalControlItems
        {
            get
            {
                if (_globalControlItems == null)
                {
                    _globalControlItems = new ObservableCollection<SystemRemoteControl>();
                    _globalControlItems.CollectionChanged += GlobalControlItems_CollectionChanged;
                }

                return _globalControlItems;
            }
        }

        private ObservableCollection<SystemRemoteControl> _remoteControls;

        #region Static Stuff

        /// <summary>
        /// Hooks the Floor events once per type, so any plot element added or removed recomputes
        /// which remote control models are needed.
        /// </summary>
        static ControlSystem()
        {
            Floor.PlotElementAdded += PlotElementsChanged;
            Floor.PlotElementRemoved += PlotElementsChanged;
        }
        
        #endregion

        #region Ctor + Setup

        /// <summary>
        /// Takes the next id that UidHelper finds free among the systems already registered.
        /// </summary>
        public ControlSystem():this(GetNextFreeUId())
        {
            
        }

        /// <summary>
        /// Registers the instance at construction; the CoolingCycle subscriptions made here stay in
        /// place until Cleanup runs.
        /// </summary>
        public ControlSystem(uint id)
        {
            RemoteControls = new ObservableCollection<SystemRemoteControl>();

            RemoteControls.CollectionChanged += RemoteControls_CollectionChanged;
            UId = id;
            ControlSystems.Add(this);
            
            // A count of one means this is the only registered system, so it becomes current.
            if (ControlSystems.Count == 1) IsSelected = true;

            CoolingCycle.CurrentCycleChanged += CoolingCycle_CurrentCycleChanged;
            CoolingCycle.CycleRemoved += CoolingCycle_CycleRemoved;

        }

        #endregion

        #region Properties
        
        /// <summary>
        /// Rescans every cooling cycle on each call, so the result is empty once no cycle refers to
        /// this system.
        /// </summary>
        public IEnumerable<CoolingCycle> Cycles => CoolingCycle.CoolingCycles.Where(c => c.ControlSystem == this);

        public uint UId { get; private set; }

        /// <summary>
        /// Set only through IsSelected, and cleared to null by Remove and RemoveAll.
        /// </summary>
        public static ControlSystem Current { get; private set; }
        
        public string Name => "Steuersystem " + UId.ToString();

        public ObservableCollection<SystemRemoteControl> RemoteControls
        {
            get => _remoteControls;
            set
            {
                if (_remoteControls != null)
                {
                    _remoteControls.CollectionChanged -= OnRcCollectionChanged;
                }
                _remoteControls = value;
                if (_remoteControls != null)
                {
                    _remoteControls.CollectionChanged += OnRcCollectionChanged;
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stamps each added remote control's address with this system's UId and resets removed
        /// ones to 0. A Clear raises a Reset event with no OldItems, so cleared items keep their
        /// id.
        /// </summary>
        private void OnRcCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var newItem in e.NewItems.OfType<SystemRemoteControl>())
                {
                    newItem.Address.ControlSystemId = UId;
                }
            }

            if (e.OldItems != null)
            {
                foreach (var newItem in e.OldItems.OfType<SystemRemoteControl>())
                {
                    newItem.Address.ControlSystemId = 0;
                }
            }
        }

        /// <summary>
        /// Only a registered system can become current; selecting the system that is already
        /// current raises nothing.
        /// </summary>
        public bool IsSelected
        {
            get { return Current == this; }
            set
            {
                if (Current == this) return;

                if (ControlSystems.Contains(this))
                {
                    Current = this;
                    CurrentControlSystemChanged?.Invoke(null, new EventArgs());
                    OnPropertyChanged();
                }
            }
        }
        #endregion
        
        #region Factories
        private static uint GetNextFreeUId()
        {
            // The ids of all registered systems are passed, so the result does not clash with any
            // of them.
            return UidHelper.GetNextFreeUid(ControlSystems.Cast<IUniqueId>().ToList());
        }

        /// <summary>
        /// Unlike calling the constructor directly, the factories raise ControlSystemCreated with
        /// the new system as sender once it is fully registered.
        /// </summary>
        public static ControlSystem CreateControlSystem()
        {
            var cs = new ControlSystem();

            ControlSystemCreated?.Invoke(cs, EventArgs.Empty);

            return cs;
        }

        public static ControlSystem CreateControlSystem(uint id)
        {
            var cs = new ControlSystem(id);

            ControlSystemCreated?.Invoke(cs, EventArgs.Empty);

            return cs;
        }
        #endregion
        
        #region Methods
        /// <summary>
        /// Does nothing while a system is current. Otherwise it selects the first listed system,
        /// creating one first if the list is empty, so after removing the only system a fresh one
        /// gets the next free UId.
        /// </summary>
        private static void AutoSetCurrent()
        {
            if (Current == null)
            {
                if (ControlSystems.Count == 0)
                {
                    CreateControlSystem();
                }
                ControlSystems[0].IsSelected = true;
            }
        }
        
        public static void Remove(ControlSystem controlSystem)
        {
            if (ControlSystems.Contains(controlSystem))
            {
                // Current is cleared first so AutoSetCurrent picks ControlSystems[0] once this
                // system is gone.
                if (controlSystem == Current) Current = null;

                ControlSystems.Remove(controlSystem);
                AutoSetCurrent();
                
                // Listeners are told only after the replacement has been selected; Cleanup then
                // unsubscribes the removed instance.
                ControlSystemRemoved?.Invoke(controlSystem, new EventArgs());
                controlSystem.Cleanup();
            }
        }
        /// <summary>
        /// Needs at least one registered system, or ControlSystems[0] throws. The last system is
        /// removed by hand rather than through Remove, so no replacement is created before
        /// ControlSystemRemoved fires for it.
        /// </summary>
        private static void RemoveAll()
        {
            while (ControlSystems.Count > 1)
            {
                // Taking from the back leaves ControlSystems[0] in place, so the current system
                // only moves to index 0 and is not swapped repeatedly.
                Remove(ControlSystems.Last()); //Achtung !!  muss von hinten sein
            }

            var c = ControlSystems[0];
            Current = null;
            ControlSystems.RemoveAt(0);
            ControlSystemRemoved?.Invoke(c, new EventArgs());
            c.Cleanup();
            AutoSetCurrent();
        }

        /// <summary>
        /// Leaves no global control items and exactly one newly created system, which is current.
        /// </summary>
        public static void Reset()
        {
            GlobalControlItems.Clear();
            RemoveAll();
        }
        #endregion       


        public static ControlSystem GetById(uint csId) => ControlSystems.FirstOrDefault( cs => cs.UId == csId);
        /// <summary>
        /// ToList takes a snapshot because Remove changes ControlSystems during the loop; if every
        /// system is empty, AutoSetCurrent ends up creating a new one.
        /// </summary>
        public static void RemoveEmptySystems()
        {
            foreach (var c in ControlSystems.Where(c => !c.Cycles.Any()).ToList())
            {
                Remove(c);
            }
        }

        /// <summary>
        /// A system whose last cycle is gone removes itself from the registry.
        /// </summary>
        public void NotifyCycleLost(CoolingCycle coolingCycle)
        {
            if (!Cycles.Any())
            {
                Remove(this);
            }
        }
        public uint GetUid()
        {
            return UId;
        }

        /// <summary>
        /// Runs two passes over GlobalControlItems, first upgrading and then downgrading. Each pass
        /// collects its swaps in a dictionary and assigns RCData only after all counts are done, so
        /// the first pass's changes are in place before the second pass reads the items.
        /// </summary>
        public static void AutoSwapControlsThatDependOnNumberOfDevices()
        {
            var dict = new Dictionary<SystemRemoteControl, RemoteControlSystemData>();

            foreach (var rc in GlobalControlItems.Where(item => !string.IsNullOrEmpty(item.Data.NextLargerDeviceProductCode)))
            {
                int unitCount = 0;
                if (rc.ControlledItems?.Any() == true)
                {
                    // Counts indoor units in every cycle of every system that owns at least one of
                    // the controlled items, for example 20 units across two systems.
                    unitCount = ControlSystems
                        .Where(c => c.RemoteControls.Intersect(rc.ControlledItems).Any()).Distinct()
                        .SelectMany(cs => cs.Cycles)
                        .SelectMany(cc => cc.PlotElements.OfType<PlotElementIndoorUnit>()).Count();
                }

                // With AdressableUnits 16 and 20 counted units, the next larger model is looked
                // up; nothing changes if it is not found in the catalogue.
                if (unitCount > rc.RCData.AdressableUnits)
                {
                    var largerData = UnitDataProvider.GetRemoteControlsSystem().FirstOrDefault(
                        (RemoteControlSystemData s) =>
                        {
                            return s.ProductCode == rc.Data.NextLargerDeviceProductCode;
                        });

                    if (largerData != null)
                    {
                        dict.Add(rc, largerData);
                    }
                }

            };

            foreach (var d in dict)
            {
                d.Key.RCData = d.Value;
            }

            dict = new Dictionary<SystemRemoteControl, RemoteControlSystemData>();
            foreach (var rc in GlobalControlItems.Where(item => !string.IsNullOrEmpty(item.Data.NextSmallerDevice)))
            {
                var smallerData = UnitDataProvider.GetRemoteControlsSystem().FirstOrDefault(
                    (RemoteControlSystemData s) => s.ProductCode == rc.Data.NextSmallerDevice);

                if (smallerData != null)
                {
                    int unitCount = 0;
                    if (rc.ControlledItems?.Any() == true)
                    {
                        // The set counts each system only once, even when several controlled items
                        // belong to it; each item is matched to the first system that contains it.
                        var countedSystems = new HashSet<ControlSystem>();
                        foreach (var rc2 in rc.ControlledItems)
                        {
                            var cs = ControlSystems.FirstOrDefault(c => c.RemoteControls.Contains(rc2));
                            if (cs != null && countedSystems.Add(cs))
                            {
                                unitCount += cs.Cycles.SelectMany(cc => cc.PlotElements.OfType<PlotElementIndoorUnit>())
                                    .Count();
                            }
                        }
                    }

                    // The comparison includes equality, so 8 units with a smaller model rated for
                    // 8 still downgrades.
                    if (unitCount <= smallerData.AdressableUnits)
                    {
                        dict.Add(rc, smallerData);
                    }
                }

            };

            foreach (var d in dict)
            {
                d.Key.RCData = d.Value;
            }
        }

        /// <summary>
        /// Unsubscribes the static CoolingCycle events, which would otherwise keep calling into a
        /// removed instance.
        /// </summary>
        public void Cleanup()
        {
            CoolingCycle.CurrentCycleChanged -= CoolingCycle_CurrentCycleChanged;
            CoolingCycle.CycleRemoved -= CoolingCycle_CycleRemoved;
        }

        /// <summary>
        /// When the newly current cooling cycle belongs to this system, this system becomes the
        /// current one as well.
        /// </summary>
        private void CoolingCycle_CurrentCycleChanged(object sender, EventArgs e)
        {
            if (Cycles.Contains(CoolingCycle.CurrentCycle))
            {
                IsSelected = true;
            }
        }

        private void CoolingCycle_CycleRemoved(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Raised with a null sender and null payload, so listeners must re-read
        /// GlobalControlItems.
        /// </summary>
        private static void GlobalControlItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            GlobalControlItemsChanged?.Invoke(null, new PlanItemEventArgs(null));
        }

        private void RemoteControls_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ControlItemsChanged?.Invoke(this, new PlanItemEventArgs(null));
        }

        #region PropertyChange

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Handles both PlotElementAdded and PlotElementRemoved from Floor.
        /// </summary>
        private static void PlotElementsChanged(object sender, PlanItemEventArgs e)
        {
            AutoSwapControlsThatDependOnNumberOfDevices();
        }
    }
}
