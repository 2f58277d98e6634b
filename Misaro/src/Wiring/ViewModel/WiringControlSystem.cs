/*
 * Turns one ControlSystem into the ordered MnetBusItems list that the wiring view draws for it.
 * InitializeAll first places remote controls that belong to no cycle, each followed by its power
 * unit. It then walks every cycle, adding its rendered outdoor units (one element per base module
 * where it has them) and then the remote controls attached to that cycle. Afterwards it marks the
 * first element, the last element with a Tb7 connection and everything after it, and derives
 * HasEthernetConnection. NumItemsOnHub and PositionOnHub are copied into remote control elements,
 * so they must be set before InitializeAll, as WiringSystemControlsViewModel does.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using Misaro.Wiring.View;

namespace Misaro.Wiring.ViewModel
{
    public class WiringControlSystem : WiringEthernetItem, INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced as a whole at the end of InitializeAll, so bindings see one change per rebuild
        /// rather than one per added element.
        /// </summary>
        private ObservableCollection<WiringElement> _mnetBusItems;
        private bool _hasEthernetConnection;
        private bool _isLast;

        public WiringControlSystem(ControlSystem controlSystem)
        {
            ControlSystem = controlSystem;
        }

        public ControlSystem ControlSystem { get; }

        public ObservableCollection<WiringElement> MnetBusItems
        {
            get => _mnetBusItems;
            set
            {
                _mnetBusItems = value;
                OnPropertyChanged();
            }
        }

        public bool HasEthernetConnection
        {
            get => _hasEthernetConnection;
            set
            {
                _hasEthernetConnection = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set by WiringSystemControlsViewModel only on the last item of its list, and only when
        /// that item is a control system.
        /// </summary>
        public bool IsLast
        {
            get => _isLast;
            set
            {
                _isLast = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilds MnetBusItems from scratch, cleaning and clearing any previous elements first.
        /// When ControlSystem is null it returns early: MnetBusItems is left as the emptied old
        /// collection (or null) and HasEthernetConnection is false.
        /// </summary>
        public override void InitializeAll()
        {
            if (MnetBusItems != null)
            {
                foreach (WiringElement item in MnetBusItems)
                {
                    item.Cleanup();
                }

                MnetBusItems.Clear();
            }


            ObservableCollection<WiringElement> elements = new ObservableCollection<WiringElement>();

            if (ControlSystem == null)
            {
                HasEthernetConnection = false;
                return;
            }

            // Global-scope remote controls that have an IP address are left out here, because
            // WiringSystemControlsViewModel shows them as separate ethernet options.
            List<SystemRemoteControl> remoteControls = ControlSystem.RemoteControls
                .Where(r => !r.RCData.SystemControlOptions.HasFlag(SystemControlOptions.ScopeGlobal)
                            || r.IpAddress == null)
                .ToList();

            // ParentBusId -1 marks a control tied to no cycle. A value below -1 falls into neither
            // this list nor controlsWithParent, so such a control is not drawn.
            List<SystemRemoteControl> controlsWithoutParent = remoteControls.Where(r => r.ParentBusId == -1)
                .ToList();

            // Add SystemRemoteControl that has no connected Cycle
            foreach (SystemRemoteControl remoteControl in controlsWithoutParent
                .Where(r => r.HasIpAddress)
                .Concat(controlsWithoutParent.Where(r => !r.HasIpAddress)))
            {
                // The Concat above yields controls with an IP address first and those without
                // after, each group keeping list order. For example, [A (no IP), B (IP)] is drawn
                // as B, A.
                elements.Add(new WiringElementSystemRemoteControl(remoteControl)
                {
                    NumItemsOnHub = this.NumItemsOnHub,
                    PositionOnHub = this.PositionOnHub,
                    Parent = this
                });

                // A control's power unit, if it has one, is placed directly after that control.
                Data.PowerUnit powerUnit = remoteControl.GetPowerUnit();
                if (powerUnit != null)
                {
                    elements.Add(new WiringElementPowerUnit(powerUnit)
                    {
                        Parent = this
                    });
                }
            }

            List<SystemRemoteControl> controlsWithParent = remoteControls
                .Where(r => r.ParentBusId > -1)
                .ToList();


            // Add SystemRemoteControl
            foreach (CoolingCycle cycle in ControlSystem.Cycles)
            {
                // Add All OutdoorUnit 
                foreach (PlotElementOutdoorUnit outdoorUnit in cycle.PlotElements.OfType<PlotElementOutdoorUnit>()
                             .Where(o => o.IsPlotRendered))
                {
                    // Modular outdoor units get one element per base unit. Tb3Connection is 1 for
                    // the first module, 3 for the last and 2 for those between: three modules give
                    // 1, 2, 3; two give 1, 3; a single module gets 1. Only the first module takes
                    // double space.
                    if (outdoorUnit.HasBaseUnits)
                    {
                        for (int i = 0; i < outdoorUnit.BaseUnits.Count; i++)
                        {
                            PlotElementOutdoorUnit tmpOutdoorUnit = outdoorUnit.BaseUnits[i];
                            elements.Add(
                                new WiringElementOutdoorUnit(tmpOutdoorUnit)
                                {
                                    Tb3Connection = i == 0
                                        ? 1
                                        : i == (outdoorUnit.BaseUnits.Count - 1)
                                            ? 3
                                            : 2,
                                    DoubleSpace = i == 0,
                                    AdditionalText = " Modul " + (i + 1),
                                    Parent = this
                                }
                            );
                        }
                    }
                    else
                    {
                        // A plain outdoor unit takes double space and leaves Tb3Connection at its
                        // default.
                        elements.Add(
                            new WiringElementOutdoorUnit(outdoorUnit)
                            {
                                DoubleSpace = true,
                                Parent = this
                            }
                        );
                    }
                }

                // ParentBusId is matched against the cycle's UId, so a control whose id matches no
                // cycle is not drawn.
                List<SystemRemoteControl> rcsWithThisCycle = controlsWithParent
                    .Where(r => r.ParentBusId == cycle.UId).ToList();

                // Add all SystemRemoteControl that have connection to Cycle
                if (rcsWithThisCycle.Any())
                {
                    foreach (SystemRemoteControl remoteControl in rcsWithThisCycle)
                    {
                        elements.Add(new WiringElementSystemRemoteControl(remoteControl)
                        {
                            NumItemsOnHub = this.NumItemsOnHub,
                            PositionOnHub = this.PositionOnHub,
                            Parent = this
                        });
                    }

                    // At least one control was just appended, so the last element is this cycle's
                    // last control. It closes the Tb3 run, and when it is the cycle's only control
                    // it opens the run too.
                    if (elements.LastOrDefault() is WiringElementSystemRemoteControl lastRemoteControl)
                    {
                        if (rcsWithThisCycle.Count == 1)
                        {
                            lastRemoteControl.IsFirstOnTb3 = true;
                        }

                        lastRemoteControl.IsLastOnTb3 = true;
                    }

                    // This searches the whole list, so it finds the latest outdoor unit added so
                    // far, which comes from an earlier cycle when this cycle rendered none. A
                    // Tb3Connection of 0 is raised to 1 once the cycle has remote controls.
                    WiringElementOutdoorUnit lastOutdoorUnit =
                        elements.OfType<WiringElementOutdoorUnit>().LastOrDefault();
                    if (lastOutdoorUnit?.Tb3Connection == 0)
                    {
                        lastOutdoorUnit.Tb3Connection = 1;
                    }
                }
            }

            // IsFirst goes to the first element in drawing order. That is a cycle-less control
            // when any exist, otherwise the first outdoor unit or control of the first cycle; an
            // empty list is left alone.
            WiringElement firstElement = elements.FirstOrDefault();
            if (firstElement != null)
            {
                firstElement.IsFirst = true;
            }

            // The last element with a Tb7 connection gets IsLast, and it and every later element
            // get IsBehindTb7Elements. For example, with five elements and the last Tb7 one at
            // index 2, indices 2, 3 and 4 are flagged.
            WiringElement lastWithTb7 = elements.LastOrDefault(w => w.HasTb7Connection);
            if (lastWithTb7 != null)
            {
                lastWithTb7.IsLast = true;
                for (int i = elements.IndexOf(lastWithTb7); i < elements.Count; i++)
                {
                    elements[i].IsBehindTb7Elements = true;
                }
            }

            // True when any drawn remote control has an IP address. WiringSystemControlsViewModel
            // reads this after InitializeAll to decide HasEthernetHub.
            HasEthernetConnection = elements.OfType<WiringElementSystemRemoteControl>()
                .Any(r => r.RemoteControl?.HasIpAddress ?? false);

            MnetBusItems = elements;
        }

        /// <summary>
        /// Cleans every element before clearing, then runs the base cleanup; MnetBusItems keeps the
        /// now empty collection.
        /// </summary>
        public override void Cleanup()
        {
            if (MnetBusItems != null)
            {
                foreach (WiringElement item in MnetBusItems)
                {
                    item.Cleanup();
                }

                MnetBusItems.Clear();
            }

            base.Cleanup();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
