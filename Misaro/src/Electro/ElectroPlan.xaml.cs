/*
 * Builds the electrical wiring plan of a cooling cycle as WPF controls spread over several panels:
 * outdoor units, an indoor bus with BC controllers, branch boxes, indoor units and bus remotes,
 * indoor power connectors, system controls and transmission boosters. DrawPlan clears everything
 * and lays out the indoor bus through DrawBranchPlan and its helpers. It then adds remote
 * controls, one power connector per indoor row and the recommended boosters. The indoor panel is
 * filled strictly in order, and its child count decides row breaks. _rowItems and _prevRemoteGroup
 * carry row and remote-group state from one added unit to the next, and group ends are set by
 * looking back at the last child whenever something is appended.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;

namespace Misaro.Electro
{
    /// <summary>
    /// Interaction logic for ElectroPlan.xaml
    /// </summary>
    public partial class ElectroPlan
    {
        /// <summary>
        /// Shared by every instance. A new indoor row starts each time the indoor panel's child
        /// count reaches a multiple of this value, and that count includes controllers, branch
        /// boxes and bus remotes as well as units.
        /// </summary>
        public static int IndoorUnitsPerRow = 4;
        /// <summary>
        /// Indoor unit controls grouped by layout row. Each row is created together with its first
        /// unit, so no row is empty. AddIndoorPowerConnectors adds one power connector per row.
        /// </summary>
        private readonly List<List<EIndoorUnit>> _rowItems = new List<List<EIndoorUnit>>();

        /// <summary>
        /// Returning early in design mode keeps the designer from reading cycle data. A null cycle
        /// falls back to CoolingCycle.CurrentCycle.
        /// </summary>
        public ElectroPlan(CoolingCycle cycle)
        {
            InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            DrawPlan(cycle ?? CoolingCycle.CurrentCycle);
        }

        /// <summary>
        /// Passes null so the other constructor draws CoolingCycle.CurrentCycle.
        /// </summary>
        public ElectroPlan()
            : this(null)
        {
        }

        /// <summary>
        /// Remote group of the most recently added indoor unit, handed to the next unit's control
        /// so it can compare groups. ClearPlan resets it to 0.
        /// </summary>
        private int _prevRemoteGroup;

        /// <summary>
        /// Resets row and group state and empties every panel, so DrawPlan can redraw the same
        /// control for another cycle.
        /// </summary>
        private void ClearPlan()
        {
            _prevRemoteGroup = 0;
            _rowItems.Clear();
            indoor.Children.Clear();
            outdoor.Children.Clear();
            indoorPower.Children.Clear();
            systemControl.Children.Clear();
            boostersOnInnerBus.Children.Clear();
        }

        /// <summary>
        /// Order matters here. The indoor bus must be laid out before AddRemoteControls appends bus
        /// remotes after the units, and AddIndoorPowerConnectors counts the rows that the branch
        /// drawing created.
        /// </summary>
        public void DrawPlan(CoolingCycle cycle)
        {
            ClearPlan();

            PlotElementOutdoorUnit outdoorUnit = cycle.OutdoorUnit;
            if (outdoorUnit != null)
            {
                // With an outdoor unit, only the elements in its branch load are drawn. Without
                // one, every indoor unit and BC in the cycle is used.
                DrawBranchPlan(cycle, outdoorUnit.GetBranchLoad().PlotElements);
                AddOutdoorUnit(outdoorUnit);
            }
            else
            {
                // draw plan from ALL available indoors in this cycle
                List<PlotElement> elements = new List<PlotElement>();
                foreach (PlotElement element in cycle.PlotElements)
                {
                    if (element is PlotElementIndoorUnit)
                    {
                        elements.Add(element as PlotElementIndoorUnit);
                    }
                    else if (element is PlotElementBC)
                    {
                        elements.Add(element as PlotElementBC);
                    }
                }

                DrawBranchPlan(cycle, elements);
            }

            AddRemoteControls(cycle);
            AddIndoorPowerConnectors();
            AddTransmissionBoosters(cycle);
        }

        private void AddTransmissionBoosters(CoolingCycle cycle)
        {
            // Adds one booster control per recommended booster on the inner bus; a count of 0 adds
            // none.
            int count = PlanManager.Instance.GetNumberOfRecommendedTransmissionBoostersOnInnerBus(cycle);
            for (int i = 0; i < count; i++)
            {
                boostersOnInnerBus.Children.Add(new ETransmissionBooster() { Label = "PAC-SF46EPA" });
            }
        }

        /// <summary>
        /// For R2 cycles that have BCs, only BC branches are drawn and the method returns early.
        /// Otherwise branch boxes come first, followed by the VRF-compatible indoor units.
        /// </summary>
        private void DrawBranchPlan(CoolingCycle cycle, List<PlotElement> elements)
        {
            // Check for series R2 and if there are BCs, draw BC lines
            if (cycle.IsSeries(OutdoorUnitSeries.R2))
            {
                IEnumerable<PlotElementStandardBC> standardBCs = elements.OfType<PlotElementStandardBC>().ToList();
                IEnumerable<PlotElementBC> masterBCs = elements.OfType<PlotElementBC>().Where(bc => bc is PlotElementMasterBC || bc is PlotElementMasterHbc);
                IEnumerable<PlotElementBC> slaveBCs = elements.OfType<PlotElementBC>().Where(bc => bc is PlotElementSlaveBC || bc is PlotElementSlaveHbc);

                if (standardBCs.Any())
                {
                    // Only the first standard BC is drawn, together with its connected indoor
                    // units.
                    AddBCControllerBranch(standardBCs.First());
                    return; // there can be only one branch standard BC
                }

                if (masterBCs.Any())
                {
                    // The first master BC leads, followed by every slave BC in ascending address
                    // order, each with its own indoor units.
                    AddBCControllerBranch(masterBCs.First());

                    if (slaveBCs.Any())
                    {
                        foreach (PlotElementBC bc in slaveBCs.OrderBy(bc => bc.Address.Address))
                        {
                            AddBCControllerBranch(bc);
                        }
                    }

                    return;
                }
            }

            // Indoor units that are not VRF compatible are left out of the bus layout.
            List<PlotElementIndoorUnit> units = elements.OfType<PlotElementIndoorUnit>().Where(iu => iu.IsVrfCompatible).ToList();
            bool hasIouToAdd = false;

            List<PlotElementBranchBox> boxes = elements.OfType<PlotElementBranchBox>().ToList();
            if (boxes.Any())
            {
                for (int i = 0; i < boxes.Count; i++)
                {
                    PlotElementBranchBox box = boxes[i];
                    bool isLast = i == boxes.Count - 1;

                    // The isLast argument is true only for the last box, and only when no
                    // standalone units follow it. It controls the top pass-through of that box's
                    // units.
                    AddBoxBranch(box, isLast && !units.Any(), isLast, i == 0);
                }

                // One extra power connector serves the branch-box section, on top of the one per
                // indoor row added later.
                indoorPower.Children.Add(new EIndoorPowerConnector());
                hasIouToAdd = true;
            }

            // add remaining IU's
            units.Sort();
            // The drawing order follows the comparison that PlotElementIndoorUnit defines for
            // Sort.
            AddIndoorUnits(units);

            // When branch boxes were drawn, the first EIndoorUnit found in the indoor panel gets
            // its bus connector suppressed. Only that one child is changed.
            if (hasIouToAdd)
            {
                foreach (object obj in indoor.Children)
                {
                    EIndoorUnit unit = obj as EIndoorUnit;
                    if (unit != null)
                    {
                        unit.SuppressBusConnector = true;
                        break;
                    }
                }
            }
        }

        private void AddElement(UIElement element)
        {
            Container.Children.Add(element);
        }

        /// <summary>
        /// Places one indoor unit in the current row or opens a new row. It also closes the
        /// previous unit's remote group when needed and records this unit's group for the next
        /// call.
        /// </summary>
        private void AddIndoorUnit(PlotElementIndoorUnit unit, bool isLast)
        {
            bool isFirstInRow = GetIsNextIndoorFirstInRow(unit);

            List<EIndoorUnit> rowItems;

            // A new row opens at a row break, for the panel's first child, or when no row exists
            // yet, for example after only a BC controller was added. The previous row's last unit
            // is then told it ends its row, with the new unit's group.
            if (isFirstInRow || indoor.Children.Count == 0 || !_rowItems.Any())
            {
                if (_rowItems.Any())
                {
                    List<EIndoorUnit> lastRow = _rowItems.LastOrDefault();
                    if (lastRow != null && lastRow.Any())
                    {
                        lastRow.Last().SetIsLastInRow(unit.RC.Group);
                    }
                }

                rowItems = new List<EIndoorUnit>();
                _rowItems.Add(rowItems);
            }
            else
            {
                rowItems = _rowItems.Last();
            }

            // Tells the new control whether the unit before it in the same row has an adapted
            // unit.
            bool hasAdaptedPowerLastInRow = rowItems.Any() && rowItems.Last().Unit.AdaptedUnit != null;

            // The panel's very first child has no predecessor, so it uses the short constructor
            // without a previous group or row flags.
            EIndoorUnit gui = indoor.Children.Count == 0 ? new EIndoorUnit(unit, true) : new EIndoorUnit(unit, true, _prevRemoteGroup, isFirstInRow, hasAdaptedPowerLastInRow);

            // Group 0 is never closed here. The previous unit is closed when this unit's group
            // differs, and the last unit also closes its own group.
            if (unit.RC.Group != 0)
            {
                // Example with groups 1, 1, 2: adding the second group-1 unit leaves the first one
                // open. Adding the group-2 unit ends the second one. Because the group-2 unit is
                // last, it also ends itself.
                if (isLast)
                {
                    SetIndoorGroupEnd((int)unit.RC.Group);
                    gui.IsGroupEnd = true;
                }
                else
                {
                    SetIndoorGroupEnd((int)unit.RC.Group);
                }
            }

            indoor.Children.Add(gui);
            rowItems.Add(gui);

            _prevRemoteGroup = (int)unit.RC.Group;
        }

        /// <summary>
        /// isLast is true only at the final index, so if that entry is null no unit is flagged
        /// last.
        /// </summary>
        private void AddIndoorUnits(List<PlotElementIndoorUnit> units)
        {
            for (int i = 0; i < units.Count; i++)
            {
                if (units[i] != null)
                {
                    AddIndoorUnit(units[i], i == units.Count - 1);
                }
            }

            // Set visibility of adapted units
            foreach (EIndoorUnit indoorUnit in _rowItems.Select(r => r.LastOrDefault()).Where(i => i.Unit.AdaptedUnit != null))
            {
                // Looks at the last unit of every row built so far, not only the rows from this
                // call. Where that unit has an adapted unit, its adapted power connector is
                // hidden.
                indoorUnit.AdaptedUnitPowerConnector.Visibility = Visibility.Hidden;
            }
        }

        private void AddIndoorPowerConnectors()
        {
            // Adds one power connector per indoor row; with no indoor units, none is added here.
            int rows = _rowItems.Count;
            for (uint i = 0; i < rows; i++)
            {
                indoorPower.Children.Add(new EIndoorPowerConnector());
            }
        }

        private void AddOutdoorUnit(PlotElementOutdoorUnit unit)
        {
            // With a twinning kit, each base unit is drawn separately with its own address, and
            // only the first gets true as the second argument. Otherwise the unit is drawn once
            // with true.
            if (unit.UnitProperties.HasTwinningKit)
            {
                for (int idx = 0; idx < unit.BaseUnits.Count; idx++)
                {
                    PlotElementOutdoorUnit bu = unit.BaseUnits[idx];
                    outdoor.Children.Add(new EOutdoorUnit(bu, idx == 0, bu.Address));
                }
            }
            else
            {
                outdoor.Children.Add(new EOutdoorUnit(unit, true));
            }
        }

        private void AddController(PlotElementBC bc)
        {
            // A controller that is the panel's first child gets no bus flags. Otherwise the
            // previous unit's group is closed and the row-break flag is passed.
            if (indoor.Children.Count == 0)
            {
                indoor.Children.Add(new EBCController(bc));
            }
            else
            {
                // Passing 0 ends any non-zero group of the preceding indoor unit before the
                // controller.
                SetIndoorGroupEnd(0);
                indoor.Children.Add(new EBCController(bc, true, GetIsNextIndoorFirstInRow(null)));
            }
        }

        private void AddBCControllerBranch(PlotElementBC bc)
        {
            if (bc == null)
                return;

            AddController(bc);

            // Only indoor units on the BC's indoor-unit ports are drawn, and they are sorted
            // before being added.
            List<PlotElementIndoorUnit> units = bc.GetConnectedDescendantsOnIndoorUnitPorts().OfType<PlotElementIndoorUnit>().ToList();
            units.Sort();
            AddIndoorUnits(units);
        }

        /// <summary>
        /// Draws a branch box followed by one EIndoorUnitM per occupied port. isLast controls the
        /// units' top pass-through, while isFirstBox and isLastBox hide the bus connectors at the
        /// ends of the box chain.
        /// </summary>
        private void AddBoxBranch(PlotElementBranchBox branchBox, bool isLast, bool isLastBox, bool isFirstBox)
        {
            if (branchBox == null)
            {
                return;
            }

            // Ends the preceding indoor unit's group, if it has a non-zero one, before the box is
            // placed.
            SetIndoorGroupEnd(0);

            EBranchBox electroBranchBox = new EBranchBox(branchBox)
            {
                BusConnector = { Visibility = isFirstBox ? Visibility.Hidden : Visibility.Visible },
                BusConnectorToNext = { Visibility = isLastBox ? Visibility.Hidden : Visibility.Visible },
            };

            indoor.Children.Add(electroBranchBox);

            // VisibleConnectors is refilled below with only the ports that carry indoor units.
            electroBranchBox.VisibleConnectors.Clear();

            List<int> visibleConnectors = new List<int>();

            // Ports are scanned from the highest index down, so visibleConnectors ends up in
            // descending order.
            for (int i = branchBox.PortsToIndoorUnits.Count - 1; i >= 0; i--)
            {
                if (branchBox.PortsToIndoorUnits[i].RemoteElement is PlotElementIndoorUnit)
                {
                    visibleConnectors.Add(i);
                }
            }

            for (int i = 0; i < visibleConnectors.Count; i++)
            {
                int j = visibleConnectors[i];
                PlotElementIndoorUnit indoorUnit = branchBox.PortsToIndoorUnits[j].RemoteElement as PlotElementIndoorUnit;

                if (indoorUnit != null)
                {
                    EIndoorUnitM indoor = new EIndoorUnitM(indoorUnit, false)
                    {
                        OwnConnector = j,
                        ShowTopPassThrough = !isLast,
                        BusconnectorPassthrough = { Visibility = isLastBox ? Visibility.Hidden : Visibility.Visible },
                    };

                    // The local variable named indoor shadows the panel field, which is why
                    // this.indoor is used here.
                    this.indoor.Children.Add(indoor);

                    electroBranchBox.VisibleConnectors.Add(j);

                    // build list of passthroughs
                    List<int> passthroughs = new List<int>();
                    // Each unit passes through the ports listed after it. Example: indoor units on
                    // ports 0, 2 and 3 give visibleConnectors [3, 2, 0]. The port 3 unit gets
                    // passthroughs [2, 0], the port 2 unit gets [0] and the port 0 unit gets none.
                    for (int k = i + 1; k < visibleConnectors.Count; k++)
                    {
                        passthroughs.Add(visibleConnectors[k]);
                    }

                    indoor.Passthroughs = passthroughs;
                }
            }
        }

        private void AddRemoteControls(CoolingCycle cycle)
        {
            // The outer-bus booster count is given to each W-type system remote.
            int transmissionBoosters = PlanManager.Instance.GetNumberOfRecommendedTransmissionBoostersOnOuterBus(cycle);

            // Remotes are sorted by SType. Types P and W go to the system-control panel. Every
            // other type becomes a bus remote appended to the indoor panel after all units; it
            // closes the last unit's group and counts toward row breaks.
            List<PlotElementRC> rcList = cycle.PlotElements.OfType<PlotElementRC>().OrderBy(rc => rc.RCProperties.SType).ToList();

            foreach (PlotElementRC rc in rcList)
            {
                if (rc.RCProperties.SType == "P")
                {
                    systemControl.Children.Add(new ERemoteSystemP());
                }
                else if (rc.RCProperties.SType == "W")
                {
                    systemControl.Children.Add(new ERemoteSystemW(rc.RCProperties, rc.Address) { TransmissionBoosters = transmissionBoosters });
                }
                else
                {
                    SetIndoorGroupEnd(0);
                    indoor.Children.Add(new ERemoteSystemBus(rc.RCProperties, rc.Address, GetIsNextIndoorFirstInRow(null)));
                }
            }
        }

        /// <summary>
        /// Returns false until the first row exists. After that, a row break falls where the indoor
        /// panel's child count is a multiple of IndoorUnitsPerRow; for example, 8 children with 4
        /// per row means the next element starts a row.
        /// </summary>
        private bool GetIsNextIndoorFirstInRow(PlotElementIndoorUnit nextUnit)
        {
            if (_rowItems.Count == 0)
            {
                return false;
            }

            return indoor.Children.Count % IndoorUnitsPerRow == 0;
        }

        private bool GetIsNextFirstInRow(double width)
        {
            if (indoor.Children.Count > 0)
            {
                (indoor.Children[indoor.Children.Count - 1] as UserControl).Background = Brushes.DeepPink;
            }
            return false;
        }

        /// <summary>
        /// Only the last child of the indoor panel is checked. It is marked as a group end when it
        /// is an indoor unit whose non-zero group differs from group. Example: a last unit in group
        /// 2 is ended by 3 or 0, but not by 2.
        /// </summary>
        private void SetIndoorGroupEnd(int group)
        {
            if (indoor.Children.Count > 0)
            {
                EIndoorUnit eUnit = indoor.Children[indoor.Children.Count - 1] as EIndoorUnit;

                if (eUnit != null)
                {
                    if (eUnit.RC.Group != 0 && (int)eUnit.RC.Group != group)
                    {
                        eUnit.IsGroupEnd = true;
                    }
                }
            }
        }
    }
}
