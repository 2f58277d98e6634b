/*
 * Backs the editing panel of one indoor unit on a plot. It turns the unit's data into a chain of
 * selectable lists: unit type, unit name with piping code, model, capacity row, adapted model and
 * adapted capacity, plus remote-control and accessory lists. Choices made in those lists are
 * written back to the unit. Each list is rebuilt from UnitDataProvider rows that pass
 * PlanValidator placement checks, and rebuilding one list cascades into the lists below it. Every
 * rebuild detaches the list's SelectedItemChanged handler first and attaches it to the new list
 * only after the initial selection is set, so building a list does not fire the user-change
 * handlers.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Dialogs;
using BelmeVan.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Misaro.Plot.Wrapper
{
    /// <summary>
    /// Handlers stay attached to the lists and to remote-control and accessory events for the
    /// wrapper's lifetime; CleanupOverride removes them, so a discarded wrapper has to be cleaned
    /// up to stop reacting.
    /// </summary>
    public class PlotElementIndoorUnitWrapper : ElementWrapperBase
    {
        public PlotElementIndoorUnit Unit { get; }

        /// <summary>
        /// Lists are replaced wholesale on each rebuild rather than edited in place, so each setter
        /// raises a change notification for the view to rebind to the new instance.
        /// </summary>
        private SelectableCollection<IndoorUnitTypes> _unitTypes;
        public SelectableCollection<IndoorUnitTypes> UnitTypes
        {
            get => _unitTypes;
            set
            {
                _unitTypes = value;
                OnPropertyChanged(nameof(UnitTypes));
            }
        }


        private SelectableCollection<IndoorUnitData> _availableUnits;
        public SelectableCollection<IndoorUnitData> AvailableUnits
        {
            get => _availableUnits;
            set
            {
                _availableUnits = value;
                OnPropertyChanged(nameof(AvailableUnits));
            }
        }


        private SelectableCollection<IndoorUnitData> _availableModels;
        public SelectableCollection<IndoorUnitData> AvailableModels
        {
            get => _availableModels;
            set
            {
                _availableModels = value;
                OnPropertyChanged(nameof(AvailableModels));
            }
        }

        private SelectableCollection<IndoorUnitData> _availableCapacities;
        public SelectableCollection<IndoorUnitData> AvailableCapacities
        {
            get => _availableCapacities;
            set
            {
                _availableCapacities = value;
                OnPropertyChanged(nameof(AvailableCapacities));
            }
        }

        private SelectableCollection<IndoorUnitData> _availableAdaptedModels;
        public SelectableCollection<IndoorUnitData> AvailableAdaptedModels
        {
            get => _availableAdaptedModels;
            set
            {
                _availableAdaptedModels = value;
                OnPropertyChanged(nameof(AvailableAdaptedModels));
            }
        }

        private SelectableCollection<IndoorUnitData> _availableAdaptedCapacities;
        public SelectableCollection<IndoorUnitData> AvailableAdaptedCapacities
        {
            get => _availableAdaptedCapacities;
            set
            {
                _availableAdaptedCapacities = value;
                OnPropertyChanged(nameof(AvailableAdaptedCapacities));
            }
        }

        private SelectableCollection<RemoteControlDeviceData> _availableRemoteControls;
        public SelectableCollection<RemoteControlDeviceData> AvailableRemoteControls
        {
            get => _availableRemoteControls;
            set
            {
                _availableRemoteControls = value;
                OnPropertyChanged(nameof(AvailableRemoteControls));
            }
        }

        /// <summary>
        /// One item per accessory offered by the selected model; the ticked items are mirrored into
        /// Unit.UnitAccessories by OnUnitAccessoryItemChanged.
        /// </summary>
        private ObservableCollection<UnitAccessoryItem> _accessoryItems;
        public ObservableCollection<UnitAccessoryItem> AccessoryItems
        {
            get => _accessoryItems;
            set
            {
                _accessoryItems = value;
                OnPropertyChanged(nameof(AccessoryItems));
            }
        }

        public ICommand AddRemoteControlCommand { get; }
        public ICommand RemoveRemoteControlCommand { get; }

        public PlotElementIndoorUnitWrapper(PlotElementIndoorUnit unit)
            : base(unit)
        {
            // Adding is gated by CanExecute, which limits how many units of one remote-control
            // group carry their own device; removing has no condition.
            AddRemoteControlCommand = new RelayCommand(p => CreateRemoteControl(), CanExecute);
            RemoveRemoteControlCommand = new RelayCommand(p => RemoveRemoteControl());

            Unit = unit;

            // Any remote-control data change reaches this handler, and OnRcDataChanged reacts only
            // when the sender is this unit's RC.
            RemoteControlDevice.DataChanged += OnRcDataChanged;

            // Undetermined is left out of the choices, so for a unit still of that type IndexOf
            // finds no matching entry to preselect.
            SelectableCollection<IndoorUnitTypes> unitTypes = new SelectableCollection<IndoorUnitTypes>();
            foreach (IndoorUnitTypes type in System.Enum.GetValues(typeof(IndoorUnitTypes)).Cast<IndoorUnitTypes>())
            {
                if (type != IndoorUnitTypes.Undetermined)
                {
                    unitTypes.Add(type);
                }
            }
            UnitTypes = unitTypes;
            UnitTypes.SelectedIndex = UnitTypes.IndexOf(Unit.UnitProperties.UnitType);
            // Attached after the preselection so it does not trigger a rebuild; InitUnit below
            // performs the first build.
            UnitTypes.SelectedItemChanged += UnitTypes_SelectedItemChanged;

            InitUnit();
        }


        /// <summary>
        /// Attaches the first listed device; with an empty list FirstOrDefault yields null, which
        /// leaves the unit with no remote data, as removal does.
        /// </summary>
        private void CreateRemoteControl()
        {
            Unit.RC.RCData = AvailableRemoteControls.FirstOrDefault();
            PlanManager.Instance.IsChangedPlan = true;
        }


        /// <summary>
        /// Counts the units in this cycle that share this unit's RC group and have their own RC,
        /// and allows adding only while fewer than two do. For group 3 with one such unit the count
        /// is 1 and adding is allowed; with two it is refused. Group 0 or no RC always allows it.
        /// </summary>
        bool CanExecute(object obj)
        {
            var ownGroup = Unit?.RC?.Group ?? 0;
            if (ownGroup > 0)
            {
                bool groupAssigned = Unit.Cycle.PlotElements
                    .OfType<PlotElementIndoorUnit>()
                    .Count(iu => iu.RC?.Group == ownGroup && iu.HasOwnRC()) < 2;
                return groupAssigned;
            }
            return true;
        }


        private void RemoveRemoteControl()
        {
            Unit.RC.RCData = null;
            PlanManager.Instance.IsChangedPlan = true;
        }

        /// <summary>
        /// Rebuilds only when the changed element is this unit, so changes to other elements passed
        /// through the base do not reset these lists.
        /// </summary>
        protected override void OnUnitPropertiesChanged(PlotElement changed)
        {
            base.OnUnitPropertiesChanged(changed);
            if (changed == Unit)
            {
                InitUnit();
            }
        }
        /// <summary>
        /// The unit chain runs first because it can set or clear AdaptedUnit, whose series then
        /// filters the remote controls below.
        /// </summary>
        private void InitUnit()
        {
            UpdateUnitsComboBox();
            InitAddress();

            if (AvailableRemoteControls != null)
            {
                AvailableRemoteControls.SelectedItemChanged -= AvailableRemoteControls_SelectedItemChanged;
            }
            SelectableCollection<RemoteControlDeviceData> items = new SelectableCollection<RemoteControlDeviceData>();
            // An adapter unit is matched by its adapted unit's series, otherwise by its own
            // series.
            LesSeries series = Unit.AdaptedUnit?.Series ?? Unit.LesSeries;
            foreach (RemoteControlDeviceData rc in UnitDataProvider
                .GetRemoteControlsDevice(Unit.UnitProperties.AllowedRCGroups)
                .Where(r => r.Series.HasFlag(series) && r.Status == DeviceStatus.Enabled)
                )
            {
                // An archived device stays listed only when it is the one already attached to this
                // unit, matched by RCName, so that choice is still shown; other devices must be
                // non-archived.
                bool isCurrentDevice = Unit.HasOwnRC() && (Unit.RC?.RCData?.RCName == rc.RCName);
                if (rc.Archive == ArchiveStatus.Default || isCurrentDevice)
                {
                    items.Add(rc);
                    if (isCurrentDevice)
                    {
                        items.SelectedItem = rc;
                    }
                }
            }

            AvailableRemoteControls = items;
            AvailableRemoteControls.SelectedItemChanged += AvailableRemoteControls_SelectedItemChanged;
        }


        /// <summary>
        /// Rebuilds the unit-name list for the selected type and then cascades into models,
        /// capacities and adapted lists.
        /// </summary>
        private void UpdateUnitsComboBox()
        {
            if (AvailableUnits != null)
            {
                AvailableUnits.SelectedItemChanged -= AvailableUnits_SelectedItemChanged;
            }
            if (Unit == null)
            {
                return;
            }

            CoolingCycle cycle = Unit.Cycle;
            Floor floor = Unit.ParentFloor;

            IndoorUnitData selectedUnit = null;
            SelectableCollection<IndoorUnitData> tmpAvailableUnits = new SelectableCollection<IndoorUnitData>();

            // VRF units offer only VRF rows, any other series offers M or MrSlim rows; rows must
            // also be plottable, of the selected type, placeable on this floor in this cycle, and
            // of the unit's pipe system type.
            var distincts = UnitDataProvider.GetIndoorUnitsAll(true)
                            .Where(iu =>
iu.IsPlottableElement &&
(Unit.LesSeries == LesSeries.VRF ?
iu.Series == LesSeries.VRF :
iu.Series == LesSeries.M || iu.Series == LesSeries.MrSlim)
            && iu.UnitType == UnitTypes.SelectedItem
            && PlanValidator.CanPlaceIndoorUnitInFloor(cycle, floor, iu, false)
            && iu.PipeSystemType == Unit.UnitProperties.PipeSystemType
            )
                                                    .GroupBy(iu => new { iu.UnitName, iu.PipingCode })
                                                    .Select(grp => grp.First());

            foreach (IndoorUnitData unit in distincts)
            {
                tmpAvailableUnits.Add(unit);
                if (unit.UnitName == Unit.UnitProperties.UnitName && unit.PipingCode == Unit.UnitProperties.PipingCode)
                {
                    selectedUnit = unit;
                }
            }

            if (selectedUnit != null)
            {
                tmpAvailableUnits.SelectedItem = selectedUnit;
            }
            else
            {
                // When the unit's own name and piping code are not listed, for example after a
                // type change, the first entry is preselected; the unit itself is only updated
                // further down, from the capacity list.
                tmpAvailableUnits.SelectedIndex = 0;
            }
            AvailableUnits = tmpAvailableUnits;

            AvailableUnits.SelectedItemChanged += AvailableUnits_SelectedItemChanged;

            UpdateModelsComboBox();
        }
        private void AvailableUnits_SelectedItemChanged(object sender, SelectedItemChangedEventArgs<IndoorUnitData> e)
        {
            UpdateModelsComboBox();

            PlanManager.Instance.IsChangedPlan = true;
        }

        /// <summary>
        /// Writes the chosen device straight to the unit's RC, and only when the unit has an RC
        /// object to hold it.
        /// </summary>
        void AvailableRemoteControls_SelectedItemChanged(object sender, SelectedItemChangedEventArgs<RemoteControlDeviceData> e)
        {
            var rcd = Unit?.RC;
            if (rcd != null)
            {
                rcd.RCData = e.NewValue;
                PlanManager.Instance.IsChangedPlan = true;
            }
        }

        /// <summary>
        /// Builds the model list for the selected unit name, so AvailableUnits must already have
        /// been rebuilt.
        /// </summary>
        private void UpdateModelsComboBox()
        {
            if (AvailableModels != null)
            {
                AvailableModels.SelectedItemChanged -= AvailableModels_SelectedItemChanged;
            }
            if (Unit?.UnitProperties == null)
            {
                return;
            }

            SelectableCollection<IndoorUnitData> tmpAvailableUnits = new SelectableCollection<IndoorUnitData>();

            IndoorUnitData selectedUnit = AvailableUnits.SelectedItem;
            if (selectedUnit == null)
            {
                return;
            }

            string modelName = "";
            IndoorUnitData selectedModel = null;

            // When the unit's current piping code is WL or WP, models with either of those two
            // codes are offered; otherwise only models with the selected entry's piping code are
            // offered.
            var filteredUnits = Unit.UnitProperties.PipingCode == "WL" ||
                                Unit.UnitProperties.PipingCode == "WP"
                                    ? UnitDataProvider.GetIndoorUnits(selectedUnit.UnitName, availableOnly: false)
                                                    .Where(iu => iu.PipeSystemType == Unit.UnitProperties.PipeSystemType &&
                                                                (iu.PipingCode == "WL" ||
                                                                iu.PipingCode == "WP"))
                                    : UnitDataProvider.GetIndoorUnits(selectedUnit.UnitName, availableOnly: false)
                                                    .Where(iu => iu.PipeSystemType == Unit.UnitProperties.PipeSystemType &&
                                                                iu.PipingCode == selectedUnit.PipingCode);
            foreach (IndoorUnitData iu in filteredUnits)
            {
                // Only adjacent rows with the same ModelName are collapsed, so the provider's
                // ordering matters: rows A, A, B give A, B. Because modelName advances even for
                // rows that fail placement, a rejected first A also hides the A rows right after
                // it.
                if (iu.ModelName != modelName &&
                    PlanValidator.CanPlaceIndoorUnitInFloor(Unit.Cycle, Unit.ParentFloor, iu, false))
                {
                    tmpAvailableUnits.Add(iu);
                    if (iu.ModelName == Unit.UnitProperties.ModelName)
                    {
                        selectedModel = iu;
                    }
                }
                modelName = iu.ModelName;
            }
            if (selectedModel != null)
            {
                tmpAvailableUnits.SelectedItem = selectedModel;
            }
            else
            {
                tmpAvailableUnits.SelectedIndex = 0;
            }
            AvailableModels = tmpAvailableUnits;
            AvailableModels.SelectedItemChanged += AvailableModels_SelectedItemChanged;

            OnModelChanged();
        }
        private void AvailableModels_SelectedItemChanged(object sender, SelectedItemChangedEventArgs<IndoorUnitData> e)
        {
            OnModelChanged();

            PlanManager.Instance.IsChangedPlan = true;
        }

        /// <summary>
        /// Lists every capacity row of the selected model that can be placed. This is the step that
        /// writes a new name, model or type choice into Unit.UnitProperties.
        /// </summary>
        void UpdateCapacitiyComboBox()
        {
            if (AvailableCapacities != null)
            {
                AvailableCapacities.SelectedItemChanged -= AvailableCapacitiesSelectedItemChanged;
            }
            if (Unit == null)
            {
                return;
            }

            SelectableCollection<IndoorUnitData> tmpAvailableUnits = new SelectableCollection<IndoorUnitData>();

            IndoorUnitData model = AvailableModels.SelectedItem;
            if (model == null)
            {
                return;
            }

            foreach (IndoorUnitData properties in UnitDataProvider.GetIndoorUnits(model.UnitName, model.ModelName, model.PipeSystemType, model.PipingCode, availableOnly: false))
            {
                if (PlanValidator.CanPlaceIndoorUnitInFloor(Unit.Cycle, Unit.ParentFloor, properties, false))
                {
                    tmpAvailableUnits.Add(properties);
                    // The unit's current row is recognised by Code, so an equal code keeps the
                    // existing capacity selected across rebuilds.
                    if (properties.Code == Unit?.UnitProperties.Code)
                    {
                        tmpAvailableUnits.SelectedItem = properties;
                    }
                }
            }

            if (tmpAvailableUnits.SelectedItem == null && tmpAvailableUnits.Count != 0)
            {
                tmpAvailableUnits.SelectedIndex = 0;
            }

            // When the preselected row differs from the unit's properties, for example after the
            // first entry was chosen as a fallback, it is written to the unit at once.
            if (tmpAvailableUnits.SelectedItem != null && Unit != null && Unit.UnitProperties != tmpAvailableUnits.SelectedItem)
            {
                SetPropertiesToUnit(tmpAvailableUnits.SelectedItem);
            }

            AvailableCapacities = tmpAvailableUnits;
            AvailableCapacities.SelectedItemChanged += AvailableCapacitiesSelectedItemChanged;
            // Runs even when the properties were not replaced, so the adapted lists always follow
            // the current properties.
            UpdateAdaptedUnit();
        }

        /// <summary>
        /// Replacing the properties can change IsAdapter and ForeignUnits, so the adapted lists are
        /// rebuilt right away.
        /// </summary>
        private void SetPropertiesToUnit(IndoorUnitData newProperties)
        {
            Unit.UnitProperties = newProperties;
            UpdateAdaptedUnit();
        }

        /// <summary>
        /// Units that are not adapters ignore the value, which keeps AdaptedUnit empty for them.
        /// </summary>
        private void SetAdaptedUnitToUnit(IndoorUnitData newAdaptedUnit)
        {
            if (Unit?.UnitProperties?.IsAdapter == true)
            {
                Unit.AdaptedUnit = newAdaptedUnit;
            }
        }


        protected override void CleanupOverride()
        {
            // Every handler attached during the wrapper's life is removed here before the base
            // cleans up its own state.
            RemoteControlDevice.DataChanged -= OnRcDataChanged;
            // Detached so that a view letting go of its lists cannot write a cleared selection
            // back to the unit.
            UnitTypes.SelectedItemChanged -= UnitTypes_SelectedItemChanged;
            if (AvailableUnits != null) AvailableUnits.SelectedItemChanged -= AvailableUnits_SelectedItemChanged;
            if (AvailableModels != null) AvailableModels.SelectedItemChanged -= AvailableModels_SelectedItemChanged;
            if (AvailableCapacities != null) AvailableCapacities.SelectedItemChanged -= AvailableCapacitiesSelectedItemChanged;
            if (AvailableAdaptedModels != null) AvailableAdaptedModels.SelectedItemChanged -= AvailableAdaptedModels_SelectedItemChanged;
            if (AvailableAdaptedCapacities != null) AvailableAdaptedCapacities.SelectedItemChanged -= AvailableAdaptedCapacities_SelectedItemChanged;
            if (AvailableRemoteControls != null) AvailableRemoteControls.SelectedItemChanged -= AvailableRemoteControls_SelectedItemChanged;
            UnitAccessoryItem.IsSetChanged -= OnUnitAccessoryItemChanged;
            base.CleanupOverride();
        }

        /// <summary>
        /// Rebuilds capacities and the adapted lists, then rebuilds the accessory list for the
        /// selected model.
        /// </summary>
        private void OnModelChanged()
        {
            UpdateCapacitiyComboBox();

            IndoorUnitData model = AvailableModels?.SelectedItem;
            // Without a selected model the previous accessory items and their handler are left as
            // they were.
            if (model == null)
            {
                return;
            }

            // Detached so that any IsSetChanged raised while items are built does not reach
            // OnUnitAccessoryItemChanged, which would rewrite Unit.UnitAccessories from a
            // half-built list.
            UnitAccessoryItem.IsSetChanged -= OnUnitAccessoryItemChanged;
            ObservableCollection<UnitAccessoryItem> oldItems = AccessoryItems;
            AccessoryItems = new ObservableCollection<UnitAccessoryItem>();
            HashSet<UnitAccessory> accessories = model.UnitAccessories;
            if (accessories.Any())
            {
                // On a model change a tick carries over when the new model offers the same
                // accessory, so ticks on shared accessories survive and the others are dropped.
                if (oldItems != null)
                {
                    foreach (var unitAccessory in accessories)
                    {
                        AccessoryItems.Add(
                            new UnitAccessoryItem(unitAccessory)
                            {
                                IsSet = oldItems
                                            .Any(a => a.IsSet && (a.Accessory == unitAccessory)),
                            }
                        );
                    }
                }
                else
                {
                    // On the first build there are no earlier items, so ticks come from the
                    // accessories already stored on the unit.
                    foreach (UnitAccessory a in accessories)
                    {
                        AccessoryItems.Add(
                            new UnitAccessoryItem(a)
                            {
                                IsSet = Unit?.UnitAccessories.Contains(a) ?? false
                            }
                        );
                    }
                }
            }
            // Runs after all ticks are set, so port conflicts are judged on the complete list.
            UnitAccessoryItem.DisableAccessoriesWithOccupiedPorts(AccessoryItems);
            UnitAccessoryItem.IsSetChanged += OnUnitAccessoryItemChanged;
        }

        /// <summary>
        /// Rebuilds the adapted-model list from the adapter's ForeignUnits, or clears AdaptedUnit
        /// when the unit is not an adapter.
        /// </summary>
        private void UpdateAdaptedUnit()
        {
            if (AvailableAdaptedModels != null)
            {
                AvailableAdaptedModels.SelectedItemChanged -= AvailableAdaptedModels_SelectedItemChanged;
                AvailableAdaptedModels = null;
            }
            // Covers both missing properties and a non-adapter unit; AdaptedUnit is cleared only
            // if set, so an already empty value is not assigned again.
            if (Unit?.UnitProperties == null || Unit.UnitProperties?.IsAdapter == false)
            {
                if (Unit?.AdaptedUnit != null)
                {
                    Unit.AdaptedUnit = null;
                }
                return;
            }

            IndoorUnitData oldModel = Unit.AdaptedUnit;

            SelectableCollection<IndoorUnitData> tmpAdaptedModels = new SelectableCollection<IndoorUnitData>();
            if (AvailableUnits.SelectedItem == null)
            {
                return;
            }

            List<IndoorUnitData> distincts = new List<IndoorUnitData>();
            // Keeps the first foreign unit for each UnitName and ModelName pair; foreign units
            // X/M1/cap1, X/M1/cap2 and X/M2 give X/M1 and X/M2.
            foreach (IndoorUnitData unit in Unit.UnitProperties.ForeignUnits
                    .Where(unit => !distincts.Any(u => u.UnitName == unit.UnitName && u.ModelName == unit.ModelName)))
            {
                distincts.Add(unit);
            }

            foreach (IndoorUnitData unit in distincts)
            {
                tmpAdaptedModels.Add(unit);
                // The previous adapted unit is matched by name and model, not by capacity, so the
                // model stays selected even when its capacity row changes.
                if (oldModel != null && unit.UnitName == oldModel.UnitName && unit.ModelName == oldModel.ModelName)
                {
                    tmpAdaptedModels.SelectedItem = unit;
                }
            }

            if (tmpAdaptedModels.SelectedIndex == -1 && tmpAdaptedModels.Count != 0)
            {
                tmpAdaptedModels.SelectedIndex = 0;
            }
            AvailableAdaptedModels = tmpAdaptedModels;
            AvailableAdaptedModels.SelectedItemChanged += AvailableAdaptedModels_SelectedItemChanged;

            UpdateAdaptedCapacities();
        }

        /// <summary>
        /// Lists the capacity rows of the chosen foreign model that the selected model accepts as
        /// foreign units.
        /// </summary>
        private void UpdateAdaptedCapacities()
        {
            if (AvailableAdaptedCapacities != null)
            {
                AvailableAdaptedCapacities.SelectedItemChanged -= AvailableAdaptedCapacities_SelectedItemChanged;
            }

            IndoorUnitData model = AvailableModels?.SelectedItem;
            if (model == null)
            {
                return;
            }

            IndoorUnitData foreignUnit = AvailableAdaptedModels?.SelectedItem;
            if (foreignUnit == null)
            {
                return;
            }

            SelectableCollection<IndoorUnitData> tmpAdaptedUnits = new SelectableCollection<IndoorUnitData>();

            foreach (IndoorUnitData properties in UnitDataProvider.GetIndoorUnits(foreignUnit.UnitName, foreignUnit.ModelName, foreignUnit.PipeSystemType, foreignUnit.PipingCode, availableOnly: false))
            {
                // Rows are filtered against the ForeignUnits of the selected model row in
                // AvailableModels.
                if (model.ForeignUnits.Contains(properties))
                {
                    tmpAdaptedUnits.Add(properties);
                    if (properties == Unit?.AdaptedUnit)
                    {
                        tmpAdaptedUnits.SelectedItem = properties;
                    }
                }
            }

            // Only a fallback to the first row is written to the unit; a row matching the current
            // AdaptedUnit is already stored there.
            if (tmpAdaptedUnits.SelectedIndex == -1 && tmpAdaptedUnits.Count != 0)
            {
                tmpAdaptedUnits.SelectedIndex = 0;
                SetAdaptedUnitToUnit(tmpAdaptedUnits.SelectedItem);
            }

            AvailableAdaptedCapacities = tmpAdaptedUnits;
            AvailableAdaptedCapacities.SelectedItemChanged += AvailableAdaptedCapacities_SelectedItemChanged;
        }

        /// <summary>
        /// Writes the chosen capacity row to the unit only when it differs from the current
        /// properties, so reselecting the same row does not mark the plan changed.
        /// </summary>
        void AvailableCapacitiesSelectedItemChanged(object sender, SelectedItemChangedEventArgs<IndoorUnitData> e)
        {
            if (AvailableCapacities?.SelectedItem != null && Unit != null && Unit.UnitProperties != AvailableCapacities.SelectedItem)
            {
                SetPropertiesToUnit(AvailableCapacities.SelectedItem);

                PlanManager.Instance.IsChangedPlan = true;
            }
        }
        /// <summary>
        /// A different adapted model only rebuilds its capacities; the unit is updated if that
        /// rebuild falls back to the first row.
        /// </summary>
        private void AvailableAdaptedModels_SelectedItemChanged(object sender, SelectedItemChangedEventArgs<IndoorUnitData> e)
        {
            UpdateAdaptedCapacities();
        }

        /// <summary>
        /// A null NewValue is passed through, so clearing this list clears AdaptedUnit on an
        /// adapter unit.
        /// </summary>
        private void AvailableAdaptedCapacities_SelectedItemChanged(object sender, SelectedItemChangedEventArgs<IndoorUnitData> e)
        {
            SetAdaptedUnitToUnit(e.NewValue);
        }

        /// <summary>
        /// A type change rebuilds the whole chain starting from the unit-name list.
        /// </summary>
        private void UnitTypes_SelectedItemChanged(object sender, SelectedItemChangedEventArgs<IndoorUnitTypes> e)
        {
            UpdateUnitsComboBox();
        }

        /// <summary>
        /// Recomputes disabled items first, then replaces the unit's accessory set with the ticked
        /// items; ticking B while A is ticked stores exactly A and B.
        /// </summary>
        void OnUnitAccessoryItemChanged(object sender, System.EventArgs e)
        {
            UnitAccessoryItem.DisableAccessoriesWithOccupiedPorts(AccessoryItems);
            Unit?.UnitAccessories.Clear();
            foreach (UnitAccessory accessory in AccessoryItems.Where(a => a.IsSet).Select(a => a.Accessory))
            {
                Unit?.UnitAccessories.Add(accessory);
            }
        }

        /// <summary>
        /// Rebuilds this unit's lists only when the changed device object is this unit's RC.
        /// </summary>
        void OnRcDataChanged(object sender, System.EventArgs e)
        {
            if (Unit.RC == sender)
            {
                InitUnit();
            }

        }
    }
}
