/*
 * Presents a PlotElementOutdoorUnit for editing through three view lists: the models the unit may
 * switch to, its accessories, and a fixed set of vaporization temperatures. The constructor wires
 * the command and the temperature handler, then InitUnit fills the model list, builds the
 * accessory items and selects the unit's current temperature. Picking a model writes it to
 * Unit.UnitProperties and rebuilds the accessory items. Toggling an accessory raises the static
 * UnitAccessoryItem.IsSetChanged, whose handler re-checks occupied ports and rewrites
 * Unit.UnitAccessories. Cleanup detaches all three handlers.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Dialogs;
using BelmeVan.Collections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Plot.Wrapper
{
   public class PlotElementOutdoorUnitWrapper : ElementWrapperBase
   {
      #region Properties

      private SelectableCollection<OutdoorUnitData> _availableModels;
      private ObservableCollection<UnitAccessoryItem> _accessoryItems;
      private SelectableCollection<int> _vaporizationTemperatures;
      #endregion

      #region Constructor

      public PlotElementOutdoorUnitWrapper(PlotElementOutdoorUnit unit) : base(unit)
      {
         // The command is enabled only while the model list has a selection and that selection is
         // the very object held in Unit.UnitProperties.
         EditBaseUnitsCommand = new RelayCommand(param => this.EditBaseUnits(), CanExecuteEditBaseUnits);

         VaporizationTemperatures = new SelectableCollection<int> { 0, 6, 9, 11, 14 };
         // Attached before InitUnit sets the initial selection; the handler writes nothing then,
         // because the selected value equals the unit's value.
         VaporizationTemperatures.SelectedItemChanged += VaporizationTemperatures_SelectedItemChanged;

         Unit = unit;

         InitUnit();
      }

      #endregion
      #region Public methods

      public PlotElementOutdoorUnit Unit { get; }

      public SelectableCollection<OutdoorUnitData> AvailableModels
      {
         get => _availableModels;

         set
         {
            _availableModels = value;
            OnPropertyChanged("AvailableModels");
         }
      }

      public ObservableCollection<UnitAccessoryItem> AccessoryItems
      {
         get => _accessoryItems;

         set
         {
            _accessoryItems = value;
            OnPropertyChanged("AccessoryItems");
         }
      }

      public SelectableCollection<int> VaporizationTemperatures
      {
         get => _vaporizationTemperatures;

         set
         {
            _vaporizationTemperatures = value;
            OnPropertyChanged("VaporizationTemperatures");
         }
      }

      public ICommand EditBaseUnitsCommand { get; set; }
      #endregion
      #region Private methods

      private void InitUnit()
      {
         // Order matters: UpdateUnitsComboBox may replace Unit.UnitProperties with the first valid
         // model, and PopulateAccessories must read accessories from that final model.
         InitAddress();

         UpdateUnitsComboBox();

         PopulateAccessories();

         VaporizationTemperatures.SelectedItem = Unit.VaporizationTemperature;
      }

      protected override void CleanupOverride()
      {
         // Detached so that a view letting go of its lists cannot write a cleared selection back
         // to the unit.
         if (AvailableModels != null)
            AvailableModels.SelectedItemChanged -= AvailableModelsSelectedItemChanged;
         VaporizationTemperatures.SelectedItemChanged -= VaporizationTemperatures_SelectedItemChanged;
         // The event is static, so leaving this subscribed would keep the wrapper alive and keep
         // it rewriting the unit's accessories after cleanup.
         UnitAccessoryItem.IsSetChanged -= OnUnitAccessoryItemChanged;
         base.CleanupOverride();
      }

      private void UpdateUnitsComboBox()
      {
         // Detached first, so that choosing the initial selection on the new list cannot reach
         // SetUnit.
         if (AvailableModels != null)
            AvailableModels.SelectedItemChanged -= AvailableModelsSelectedItemChanged;

         if (Unit == null)
            return;

         // Uses the unit's custom multiplier when it has one; otherwise it uses the minimum
         // allowed by the current model.
         var econCustomValue = Unit.HasCustomCapacityMultiplier ? Unit.CustomCapacityMultiplier : Unit.UnitProperties.CustomCapacityMultiplierMin;
         var refrigerant = Unit.Cycle?.PreferredRefrigerant;

         //
         // Select all models of same series
         //
         var modelsOfSeries = new SelectableCollection<OutdoorUnitData>();
         // With a connected outgoing port, candidates are limited by the load of the connected
         // branch; otherwise every model of the series with matching efficiency is offered.
         var allOutdoorModels = Unit.PortOut.HasConnection
            ? UnitDataProvider.GetOutdoorUnitModelsForSeriesAndTotalIndoorUnitsCapacity(Unit.UnitProperties.Series, Unit.GetBranchLoad(), false, econCustomValue, true, Unit.UnitProperties?.Efficiency)
            : UnitDataProvider.GetOutdoorUnitModelsForSeries(Unit.UnitProperties.Series, true, Unit.UnitProperties?.Efficiency);

         //
         // Only models with specific refrigerant
         //
         var outdoorModels = !refrigerant.HasValue
            ? allOutdoorModels.ToList()
            : allOutdoorModels.Where(u => u.Refrigerants.Contains(refrigerant.Value)).ToList();

         List<OutdoorUnitData> selectableModels;
         if (Unit.UnitProperties is OutdoorUnitDataR2)
         {
            //
            // R2 models must be compatible with connected BCs.
            //
            var bcs = Unit?.Cycle?.BCs;
            // Without any BCs in the cycle there is nothing to check compatibility against, so the
            // refrigerant-filtered list is used unchanged.
            selectableModels = bcs == null || bcs.Count == 0
               ? outdoorModels
               : UnitDataProvider.GetOutdoorUnitsR2SuitableForBCs(outdoorModels, bcs.ConvertAll(e => e.BCProperties));
         }
         else
         {
            //
            // No need for filtering all R1 models
            //
            selectableModels = outdoorModels;
         }

         //
         // No units available?
         //
         if (selectableModels.Count == 0)
            return;

         //
         // Find available models
         //
         foreach (var item in selectableModels)
         {
            // Each candidate must also pass the floor placement check for this cycle and floor.
            if (PlanValidator.CanPlaceOutdoorUnitInFloor(Unit.Cycle, Unit.ParentFloor, item, false))
               modelsOfSeries.Add(item);
         }

         //
         // Ensure currently selected model is selectable and select it initially
         //
         var res = System.Linq.Enumerable.FirstOrDefault(modelsOfSeries, m => m.ProductCode == Unit.UnitProperties.ProductCode);
         if (res != null)
         {
            modelsOfSeries.SelectedItem = res;
         }
         else if (modelsOfSeries.Count != 0)
         {
            // Example: if the current product code is not among three valid models, the unit
            // switches to the first one. Because the handler is not attached yet, SetUnit does not
            // run, and InitUnit builds the accessories afterwards.
            Unit.UnitProperties = modelsOfSeries[0];
            modelsOfSeries.SelectedIndex = 0;
         }

         AvailableModels = modelsOfSeries;

         // Attached last, so that later user selections only, not the initial one, call SetUnit.
         AvailableModels.SelectedItemChanged += AvailableModelsSelectedItemChanged;
      }

      private void PopulateAccessories()
      {
         IEnumerable<UnitAccessory> accessories = Unit?.UnitProperties?.UnitAccessories;
         // With no accessory list on the model, the previous AccessoryItems stay as they are.
         if (accessories is null)
            return;

         // Detached during the rebuild, so that no IsSetChanged raised meanwhile can overwrite
         // Unit.UnitAccessories from a half-filled list.
         UnitAccessoryItem.IsSetChanged -= OnUnitAccessoryItemChanged;

         var prev = AccessoryItems;

         AccessoryItems = new ObservableCollection<UnitAccessoryItem>();

         if (accessories.Any())
         {
            // On a rebuild after a model change, an accessory stays checked only if the very same
            // instance was checked before. Example: A was checked, and the new model lists the
            // same A object, so A remains checked. On the first build, the checks come from the
            // unit's stored accessories.
            if (prev is not null)
            {
               foreach (var accessory in accessories)
                  AccessoryItems.Add(new UnitAccessoryItem(accessory) { IsSet = prev.Any(a => a.IsSet && ReferenceEquals(a.Accessory, accessory)) });
            }
            else
            {
               foreach (var accessory in accessories)
                  AccessoryItems.Add(new UnitAccessoryItem(accessory) { IsSet = Unit.UnitAccessories.Contains(accessory) });
            }
         }

         // Runs even when the list is empty, so port-based disabling always reflects the new
         // items.
         UnitAccessoryItem.DisableAccessoriesWithOccupiedPorts(AccessoryItems);

         UnitAccessoryItem.IsSetChanged += OnUnitAccessoryItemChanged;
      }

      private void EditBaseUnits()
      {
         var dialog = new OutdoorBaseUnitsDialog(Unit);
         dialog.ShowDialog();
      }

      private bool CanExecuteEditBaseUnits(object o)
      {
         return AvailableModels != null && AvailableModels.SelectedIndex != -1 && Unit != null && AvailableModels.SelectedItem == Unit.UnitProperties;
      }

      private void SetUnit(OutdoorUnitData unit)
      {
         Unit.UnitProperties = unit;

         PopulateAccessories();

         // Pushes the rebuilt check states into Unit.UnitAccessories, which no longer match after
         // the model change.
         if (AccessoryItems != null)
            OnUnitAccessoryItemChanged(this, EventArgs.Empty);
      }

      #endregion

      #region Event handlers

      private void AvailableModelsSelectedItemChanged(object sender, SelectedItemChangedEventArgs<OutdoorUnitData> e)
      {
         SetUnit(e.NewValue);
      }

      /// <summary>
      /// The event is static, so every subscribed wrapper runs this on any item's change, and each
      /// one rebuilds its own unit's list from its own items.
      /// </summary>
      private void OnUnitAccessoryItemChanged(object sender, EventArgs e)
      {
         UnitAccessoryItem.DisableAccessoriesWithOccupiedPorts(AccessoryItems);

         if (Unit?.UnitAccessories != null)
         {
            Unit.UnitAccessories.Clear();

            foreach (UnitAccessory accessory in AccessoryItems.Where(a => a.IsSet).Select(a => a.Accessory))
               Unit.UnitAccessories.Add(accessory);
         }
      }

      private void VaporizationTemperatures_SelectedItemChanged(object sender, SelectedItemChangedEventArgs<int> e)
      {
         // The plan is flagged as changed only when the stored temperature really differs.
         if (Unit != null && Unit.VaporizationTemperature != VaporizationTemperatures.SelectedItem)
         {
            Unit.VaporizationTemperature = VaporizationTemperatures.SelectedItem;
            PlanManager.Instance.IsChangedPlan = true;
         }
      }

      #endregion
   }
}
