using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Misaro.Core;
using Misaro.Data;

namespace Misaro.Plot.Wrapper
{
   /// <summary>
   /// Details view model for a networked central controller: which controllers it controls and
   /// which bus it sits on.
   /// </summary>
   public class PlotElementSystemRcWrapper : ElementWrapperBase
   {


      /// <summary>
      /// The base receives null; the controller is held in Unit.
      /// </summary>
      public PlotElementSystemRcWrapper(SystemRemoteControl unit) : base(null)
      {
         this.DeleteIpAddressCommand = new RelayCommand(p => this.OnDeleteRequested());
         this.ConnectedItemsChangedCommand = new RelayCommand(p => this.OnConnectedItemsChanged(p));
         this.ParentBusChangedCommand = new RelayCommand(p => this.OnParentBusChanged(p));

         // Must be set before the initializers, which read it.
         this.Unit = unit;
         this.InitializeConnectedItems();
         // Static event: the subscription keeps this instance reachable until CleanupOverride
         // removes it.
         ControlSystem.ControlItemsChanged += this.ControlSystem_ControlItemsChanged;
         this.InitializeParentBusCycles();
      }

      /// <summary>
      /// Gets or sets the command for deleting the IP Address.
      /// </summary>
      public ICommand DeleteIpAddressCommand { get; set; }

      /// <summary>
      /// Gets or sets the command for managing connected items or connection selection is chanced.
      /// </summary>
      public ICommand ConnectedItemsChangedCommand { get; set; }

      /// <summary>
      /// Gets or sets the command for managing changes in the selection of the parent bus cycle.
      /// </summary>
      public ICommand ParentBusChangedCommand { get; set; }

      /// <summary>
      /// Gets or sets the remote control.
      /// </summary>
      public SystemRemoteControl Unit { get; set; }

      /// <summary>
      /// Stores a list of items and their controlled/connected state.
      /// </summary>
      private List<Tuple<bool, SystemRemoteControl>> _connectedItems;

      /// <summary>
      /// Gets or sets the list of items that are being controlled or connected.
      /// </summary>
      public List<Tuple<bool, SystemRemoteControl>> ConnectedItems
      {
         get => this._connectedItems;

         set
         {
            this._connectedItems = value;
            this.OnPropertyChanged("ConnectedItems");
         }
      }

      private List<Tuple<bool, string, CoolingCycle>> _busCycles;

      /// <summary>
      /// Gets or sets the parent bus cycles.
      /// </summary>
      public List<Tuple<bool, string, CoolingCycle>> BusCycles
      {
         get
         {
            return _busCycles;
         }

         set
         {
            _busCycles = value;
            this.OnPropertyChanged("BusCycles");
         }
      }

      /// <summary>
      /// Stores the cooling cycle that is currently active and used as the bus.
      /// </summary>
      private CoolingCycle _parentBus;

      /// <summary>
      /// Gets or sets the cooling cycle that is currently active and used as the bus.
      /// </summary>
      public CoolingCycle ParentBus
      {
         get
         {
            return _parentBus;
         }

         set
         {
            _parentBus = value;
            this.OnPropertyChanged("ParentBus");
         }
      }

      /// <summary>
      /// Gets a value indicating whether this instance can connect to inner bus.
      /// </summary>
      public bool CanConnectToInnerBus => this.Unit?.RCData?.SystemControlOptions.HasFlag(SystemControlOptions.ScopeCycle) == true;

      #region Networking

      /// <summary>
      /// Initializes the connection options and determines whether an item is connected.
      /// </summary>
      private void InitializeConnectedItems()
      {
         var controlledItems = this.Unit.ControlledItems;
         // When ControlledItems is null, the list is set to null rather than left empty.
         if (controlledItems != null)
         {
            // build a list with connected and unconnected items
            var connectedItems = new List<Tuple<bool, SystemRemoteControl>>();
            foreach (var controlSystem in ControlSystem.ControlSystems)
            {
               // Only controllers with an IP address, from all control systems, are offered.
               foreach (var rc in controlSystem.RemoteControls.Where(c => c.IpAddress != null))
               {
                  connectedItems.Add(new Tuple<bool, SystemRemoteControl>(controlledItems.Contains(rc), rc));
               }
            }

            this.ConnectedItems = connectedItems;
         }
         else
         {
            this.ConnectedItems = null;
         }
      }

      /// <summary>
      /// Initializes the parent bus cycles to which self can connect.
      /// </summary>
      private void InitializeParentBusCycles()
      {
         // add outer bus
         var cycles = new List<Tuple<bool, string, CoolingCycle>> { new Tuple<bool, string, CoolingCycle>(this.Unit.ParentBusId == -1, "Außenbus", null) };

         // add inner buses in plan
         foreach (var cycle in CoolingCycle.CoolingCycles)
         {
            // An inner bus is matched to the controller by the cycle's UId.
            cycles.Add(new Tuple<bool, string, CoolingCycle>(this.Unit.ParentBusId == cycle.UId, $"Innenbus - {cycle.Name} ({cycle.Series})", cycle));
         }

         this.BusCycles = cycles;
      }

      #endregion Networking

      #region Delegate commands

      /// <summary>
      /// Occurs when the delete action is requested.
      /// </summary>
      private void OnDeleteRequested()
      {
         if (this.Unit.CanDeleteIpAddress)
            this.Unit.IpAddress = null;
      }

      /// <summary>
      /// Occurs when any of the checkbox states are changed for item connections.
      /// </summary>
      /// <param name="changedItem">The item that was changed.</param>
      private void OnConnectedItemsChanged(object changedItem)
      {
         // The tuples are immutable, so the checkbox does not update Item1. The toggle goes by
         // membership in ControlledItems instead.
         if (changedItem is Tuple<bool, SystemRemoteControl> item)
         {
            var controlledItems = this.Unit.ControlledItems;
            if (controlledItems != null)
            {
               if (controlledItems.Contains(item.Item2))
                  controlledItems.Remove(item.Item2);
               else
                  controlledItems.Add(item.Item2);

               // Rebuilt so that each Item1 shows the new controlled state.
               this.InitializeConnectedItems();
            }
         }
      }

      /// <summary>
      /// Occurs when the selection for the parent bus is changed.
      /// </summary>
      /// <param name="changedItem">The item that was changed.</param>
      private void OnParentBusChanged(object changedItem)
      {
         if (changedItem is Tuple<bool, string, CoolingCycle> item)
         {
            var cycle = item.Item3;
            if (cycle != null)
            {
               // Only a real change of bus marks the plan changed.
               if (cycle.UId != this.Unit.ParentBusId)
               {
                  this.Unit.ParentBusId = (int)cycle.UId;
                  PlanManager.Instance.IsChangedPlan = true;
               }
            }
            else
            {
               if (this.Unit.ParentBusId != -1)
               {
                  this.Unit.ParentBusId = -1;
                  PlanManager.Instance.IsChangedPlan = true;
               }
            }

            // Rebuilt so that Item1 marks the newly chosen bus.
            this.InitializeParentBusCycles();
         }
      }

      #endregion Delegate commands

      #region Cleanup

      /// <summary>
      /// Performs the cleanup process.
      /// </summary>
      protected override void CleanupOverride()
      {
         // Detached before Unit is cleared so that a later event cannot rebuild the list from a
         // null Unit.
         ControlSystem.ControlItemsChanged -= this.ControlSystem_ControlItemsChanged;

         this.Unit = null;
         base.CleanupOverride();
      }

      #endregion Cleanup

      #region Event handlers
      /// <summary>
      /// Handles the ControlItemsChanged event of the ControlSystem control.
      /// </summary>
      /// <param name="sender">The source of the event.</param>
      /// <param name="e">The <see cref="PlanItemEventArgs"/> instance containing the event data.</param>
      private void ControlSystem_ControlItemsChanged(object sender, PlanItemEventArgs e)
      {
         this.InitializeConnectedItems();
      }
      #endregion
   }
}
