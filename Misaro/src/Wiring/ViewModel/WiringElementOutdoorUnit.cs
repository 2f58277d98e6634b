/*
 * Builds the wiring view model for an outdoor unit: it creates one single-unit wiring element per
 * base unit, or one for the unit itself, picks the first accessory product for each of four
 * connector codes into option properties and a schematic list without duplicates, and finds the
 * system remote controls tied to the unit's cycle. The constructor runs Initialize and then
 * subscribes two handlers. Accessory collection changes rebuild only the options and schematics,
 * while unit property changes rerun Initialize in full. Cleanup must be called to release the
 * single units and remove both handlers.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Misaro.Wiring.ViewModel
{
    public class WiringElementOutdoorUnit : WiringElement
    {
        public WiringElementOutdoorUnit(PlotElementOutdoorUnit outdoorUnit)
            : base(outdoorUnit)
        {
            Initialize();

            outdoorUnit.UnitAccessories.CollectionChanged += OnAccessoriesChanged;
            // Both subscriptions are removed in Cleanup; until then the accessories collection
            // holds a reference to this view model through its handler.
            PlotElement.UnitPropertiesChanged += OnUnitPropertiesChanged;
        }

        #region Properties

        public override bool HasTb3Connection
        {
            get
            {
                // Tb3Connection is assigned from outside, and any nonzero value, negative
                // included, counts as a connection.
                return this.Tb3Connection != 0;
            }
        }

        public override bool HasTb7Connection
        {
            get
            {
                return true;
            }
        }

        public PlotElementOutdoorUnit OutdoorUnit
        {
            get
            {
                return this.Unit as PlotElementOutdoorUnit;
            }
        }

        public override string Name
        {
            get
            {
                return Unit?.ShortName;
            }
        }

        List<WiringElementOutdoorSingleUnit> _singleUnits;
        public List<WiringElementOutdoorSingleUnit> SingleUnits
        {
            get
            {
                return _singleUnits;
            }
            set
            {
                _singleUnits = value;
                OnPropertyChanged("SingleUnits");
            }
        }

        public bool RequiresExternalPowerSupply
        {
            get
            {
                // For series S the result is true only when the cycle exists and holds no branch
                // box. A branch box gives false, and so does a null cycle, because the lifted
                // comparison of null with false is false. Every other series, and a null unit,
                // gives true.
                if (OutdoorUnit?.Series == OutdoorUnitSeries.S)
                {
                    return OutdoorUnit?.Cycle?.PlotElements.OfType<PlotElementBranchBox>().Any() == false;
                }

                return true;
            }
        }

        /// <summary>
        /// Each option tuple is an accessory product entry: Item2 holds the connector code matched
        /// in InitAccessories, and Item5 is the key AddSchematic uses to skip duplicates.
        /// </summary>
        Tuple<ElementSharedData, string, string, string, string> _cn3dOption;
        public Tuple<ElementSharedData, string, string, string, string>Cn3DOption
        {
            get
            {
                return _cn3dOption;
            }
            set
            {
                _cn3dOption = value;
                OnPropertyChanged("Cn3DOption");
            }
        }
        
        Tuple<ElementSharedData, string, string, string, string> _cn3sOption;
        public Tuple<ElementSharedData, string, string, string, string> Cn3SOption
        {
            get { return _cn3sOption; }
            set
            {
                _cn3sOption = value;
                OnPropertyChanged("Cn3SOption");
            }
        }

        Tuple<ElementSharedData, string, string, string, string> _cn3nOption;
        public Tuple<ElementSharedData, string, string, string, string> Cn3NOption
        {
            get
            {
                return _cn3nOption;
            }
            set
            {
                _cn3nOption = value;
                OnPropertyChanged("Cn3NOption");
            }
        }

        Tuple<ElementSharedData, string, string, string, string> _cn51Option;
        public Tuple<ElementSharedData, string, string, string, string> Cn51Option
        {
            get
            {
                return _cn51Option;
            }
            set
            {
                _cn51Option = value;
                OnPropertyChanged("Cn51Option");
            }
        }

        public int Tb3Connection { get; set; }

        public string AdditionalText { get; set; }

        public string SystemRemoteControl
        {
            get
            {
                return _systemRemoteControl;
            }
            set
            {
                _systemRemoteControl = value;
                OnPropertyChanged("SystemRemoteControl");
            }
        }

        ObservableCollection<Tuple<ElementSharedData, string, string, string, string>> _schematics;
        public ObservableCollection<Tuple<ElementSharedData, string, string, string, string>> Schematics
        {
            get
            {
                return _schematics;
            }
            set
            {
                _schematics = value;
                OnPropertyChanged("Schematics");
            }
        }

        ObservableCollection<SystemRemoteControl> _systemRemoteControlsOnInnerBus;
        public ObservableCollection<SystemRemoteControl> SystemRemoteControlsOnInnerBus
        {
            get
            {
                return _systemRemoteControlsOnInnerBus;
            }
            set
            {
                _systemRemoteControlsOnInnerBus = value;
                OnPropertyChanged("SystemRemoteControlsOnInnerBus");
            }
        }

        /// <summary>
        /// Holds the short name of the first remote control when it has no parent bus (ParentBusId
        /// -1); otherwise it is null.
        /// </summary>
        string _systemRemoteControl;

        #endregion

        #region Initialization

        /// <summary>
        /// Can run many times, once per unit property change, so it first cleans up and clears the
        /// single units from the previous build before creating new ones.
        /// </summary>
        void Initialize()
        {
            if (SingleUnits != null)
            {
                foreach (var singleUnit in SingleUnits)
                {
                    singleUnit.Cleanup();
                }

                SingleUnits?.Clear();
            }

            var singleUnits = new List<WiringElementOutdoorSingleUnit>();

            if (OutdoorUnit.HasBaseUnits) // Is a main unit, collect all base units
            {
                // Example: with three base units, IsFirst is true only at index 0 and IsLast only
                // at index 2. A unit with a single base unit, like a plain unit, gets one element
                // marked as both.
                singleUnits.AddRange(OutdoorUnit.BaseUnits.Select((baseUnit, i) => new WiringElementOutdoorSingleUnit(baseUnit, this)
                {
                    IsFirst = i == 0,
                    IsLast = i == (OutdoorUnit.BaseUnits.Count - 1)
                }));
            }
            else // Is a single unit, use the outdoor unit itself
            {
                singleUnits.Add(new WiringElementOutdoorSingleUnit(OutdoorUnit, this)
                {
                    IsFirst = true,
                    IsLast = true
                });
            }

            SingleUnits = singleUnits;

            InitAccessories();

            var cycle = OutdoorUnit.Cycle;

            if (cycle != null && cycle.ControlSystem?.RemoteControls?.Any() == true)
            {
                // Only controls whose ParentBusId equals the cycle's UId are on this unit's inner
                // bus. When none match, the property is set to null rather than to an empty
                // collection.
                var sruc = cycle.ControlSystem.RemoteControls.Where(r => r.ParentBusId == cycle.UId).ToList();

                if (sruc.Any())
                {
                    var remoteControls = new ObservableCollection<SystemRemoteControl>();
                    foreach (var rc in sruc)
                        remoteControls.Add(rc);

                    SystemRemoteControlsOnInnerBus = remoteControls;
                }
                else
                {
                    SystemRemoteControlsOnInnerBus = null;
                }
            }
            else
            {
                SystemRemoteControlsOnInnerBus = null;
            }

            // Only the first remote control of the control system is examined. If its ParentBusId
            // is not -1, the name stays null even when a later control has -1.
            var srcTb7 = OutdoorUnit.Cycle?.ControlSystem?.RemoteControls?.FirstOrDefault();
            if (srcTb7 != null && srcTb7.ParentBusId == -1)
            {
                SystemRemoteControl = srcTb7.ShortName;
            }
            else
            {
                SystemRemoteControl = null;
            }
            
        }

        /// <summary>
        /// For each connector code, takes the first accessory having a product with that code in
        /// Item2 and stores that product, or null if none has it. With no accessory collection it
        /// returns early and leaves the previous options and schematics as they were.
        /// </summary>
        void InitAccessories()
        {
            var accessories = OutdoorUnit?.UnitAccessories;

            if (accessories == null)
                return;

            // CN3D
            var acc = accessories.FirstOrDefault(a => a.Products.Any(p => p.Item2 == "CN3D"));

            Cn3DOption = acc?.Products.FirstOrDefault(p => p.Item2 == "CN3D");

            // CN3S
            acc = accessories.FirstOrDefault(a => a.Products.Any(p => p.Item2 == "CN3S"));
            Cn3SOption = acc?.Products.FirstOrDefault(p => p.Item2 == "CN3S");

            // CN3N
            acc = accessories.FirstOrDefault(a => a.Products.Any(p => p.Item2 == "CN3N"));
            Cn3NOption = acc?.Products.FirstOrDefault(p => p.Item2 == "CN3N");

            // CN51
            acc = accessories.FirstOrDefault(a => a.Products.Any(p => p.Item2 == "CN51"));
            Cn51Option = acc?.Products.FirstOrDefault(p => p.Item2 == "CN51");

            // The old collection is emptied before a new instance replaces it, so anything still
            // holding the old instance sees no schematics.
            Schematics?.Clear();

            var schematics = new ObservableCollection<Tuple<ElementSharedData, string, string, string, string>>();

            // Call order sets precedence: when two options share Item5, only the earlier one,
            // starting with CN3D, enters the list.
            AddSchematic(schematics, Cn3DOption);
            AddSchematic(schematics, Cn3SOption);
            AddSchematic(schematics, Cn3NOption);
            AddSchematic(schematics, Cn51Option);

            Schematics = schematics;
        }

        void AddSchematic(ObservableCollection<Tuple<ElementSharedData, string, string, string, string>> schematics, Tuple<ElementSharedData, string, string, string, string> option)
        {
            // Null options are skipped, and duplicates are judged by Item5 alone, so products with
            // different codes but an equal Item5 give a single entry.
            if (option != null && !schematics.Any(s => s.Item5 == option.Item5))
            {
                schematics.Add(option);
            }
        }

        #endregion

        #region Event handling

        public override void Cleanup()
        {
            if (SingleUnits != null)
            {
                foreach (var singleUnit in SingleUnits)
                {
                    singleUnit.Cleanup();
                }
                SingleUnits?.Clear();
            }

            PlotElement.UnitPropertiesChanged -= OnUnitPropertiesChanged;
            // OutdoorUnit is null when Unit is missing or is not an outdoor unit, and then the
            // accessory unsubscription is skipped.
            if (OutdoorUnit != null)
            {
                OutdoorUnit.UnitAccessories.CollectionChanged -= OnAccessoriesChanged;
            }

            Schematics?.Clear();

            base.Cleanup();
        }

        void OnAccessoriesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only the options and schematics are refreshed here; the single units and remote
            // control data stay as they are.
            InitAccessories();
        }

        void OnUnitPropertiesChanged(object sender, EventArgs e)
        {
            // Any unit property change rebuilds everything, including fresh single-unit elements.
            Initialize();
        }

        #endregion
    }
}
