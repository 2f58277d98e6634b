/*
 * Decides whether a unit, BC, connector or remote control may be placed into the current cooling
 * cycle and floor, and runs the cycle-wide validation checks that write notes, warnings and errors
 * to the Tracer. The placement checks are layered. CanPlaceElementInCurrentFloorAndCycle first
 * applies the product-code exclusion rules, then dispatches on the data type to a per-kind check.
 * Those checks combine series, HVRF state, refrigerant compatibility and counts of elements
 * already on every floor of PlanManager. The validation half, IsValidCycle and the Check* methods,
 * reads CoolingCycle, PlanManager and DesignToolInterface state and reports through Tracer;
 * UpdateValidation clears all messages before revalidating each cycle. All members are static, so
 * results depend on the shared current cycle, floor list and overlay at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Misaro.BlackBoxCommunication;
using Misaro.Data;
using Misaro.Hvrf;
using Misaro.Plot;
using Misaro.Properties;
using Misaro.RemoteControlPanel.ViewModel;
using Misaro.Tracing;

namespace Misaro.Core
{
    public class PlanValidator
    {
        /// <summary>
        /// True only while UpdateValidation is looping over the cycles, so other code can tell that
        /// a full revalidation is in progress.
        /// </summary>
        private static bool _isProcessingValidation;
        public static bool IsProcessingValidation => _isProcessingValidation;

        public static bool SuspendValidation = false;

        public static bool CanAddFloor()
        {
            // always allow adding floors
            return true;
        }

        #region Check location

        /// <summary>
        /// Checks the unit's refrigerant list against the cycle. A non-null PreferredRefrigerant
        /// takes priority over Refrigerant. A preferred value of Undefined rejects the unit,
        /// whereas an Undefined cycle Refrigerant accepts any unit. A null unitData or null
        /// Refrigerants list makes the == true comparison return false.
        /// </summary>
        public static bool CanPlaceIndoorRefrigerantInFloor(CoolingCycle cycle, IndoorUnitData unitData)
        {
            if (cycle.PreferredRefrigerant != null)
            {
                var pcRefrigerant = (RefrigerantType)cycle.PreferredRefrigerant;
                if (pcRefrigerant != RefrigerantType.Undefined)
                {
                    return unitData?.Refrigerants?.Contains(pcRefrigerant) == true;
                }

                return false;
            }

            if (cycle.Refrigerant == RefrigerantType.Undefined)
            {
                // unknown means the design tool has to decide
                return true;
            }

            return unitData?.Refrigerants?.Contains(cycle.Refrigerant) == true;
        }

        /// <summary>
        /// Unlike the indoor and BC variants, this ignores cycle.Refrigerant entirely. Only a
        /// preferred refrigerant that is set and not Undefined restricts the outdoor unit; every
        /// other case returns true.
        /// </summary>
        public static bool CanPlaceOutdoorRefrigerantInFloor(CoolingCycle cycle, OutdoorUnitData unitData)
        {
            if (cycle.PreferredRefrigerant != null && cycle.PreferredRefrigerant != RefrigerantType.Undefined)
            {
                var pcRefrigerant = (RefrigerantType)cycle.PreferredRefrigerant;
                return unitData?.Refrigerants?.Contains(pcRefrigerant) == true;
            }

            // unknown means the design tool has to decide
            return true;
        }

        /// <summary>
        /// Same decision order as the indoor refrigerant check: a set preferred refrigerant must be
        /// supported, a preferred Undefined rejects, an Undefined cycle refrigerant accepts, and
        /// otherwise the cycle refrigerant must be in the BC's list.
        /// </summary>
        public static bool CanPlaceBcRefrigerantInFloor(CoolingCycle cycle, BCData unitData)
        {
            if (cycle.PreferredRefrigerant != null)
            {
                var pcRefrigerant = (RefrigerantType)cycle.PreferredRefrigerant;
                if (pcRefrigerant != RefrigerantType.Undefined)
                {
                    return unitData?.Refrigerants?.Contains(pcRefrigerant) == true;
                }

                return false;
            }

            if (cycle.Refrigerant == RefrigerantType.Undefined)
            {
                // unknown means the design tool has to decide
                return true;
            }

            return unitData?.Refrigerants?.Contains(cycle.Refrigerant) == true;
        }

        /// <summary>
        /// A cycle holds at most one outdoor unit, so adding a new one is refused once
        /// HasOutdoorUnit is set. Moving an existing unit (newUnit false) skips that test. Only the
        /// R2, S and Y series can be enabled here; any other series value, including Undefined and
        /// All, returns false. The floor argument is not consulted.
        /// </summary>
        public static bool CanPlaceOutdoorUnitSeriesInFloor(
            CoolingCycle cycle, Floor floor, OutdoorUnitSeries series, bool newUnit)
        {
            if (newUnit && cycle.HasOutdoorUnit)
            {
                return false;
            }
            switch (series)
            {
                case OutdoorUnitSeries.R2:
                    return cycle.IsSeriesEnabled(OutdoorUnitSeries.R2);
                case OutdoorUnitSeries.S:
                    return cycle.IsSeriesEnabled(OutdoorUnitSeries.S);
                case OutdoorUnitSeries.Y:
                    return cycle.IsSeriesEnabled(OutdoorUnitSeries.Y);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Combines the series and refrigerant checks with two checks against elements already in
        /// the cycle.
        /// </summary>
        public static bool CanPlaceOutdoorUnitInFloor(
            CoolingCycle cycle, Floor floor, OutdoorUnitData outdoorUnit, bool newUnit)
        {
            if (outdoorUnit is null
                || !CanPlaceOutdoorUnitSeriesInFloor(cycle, floor, outdoorUnit.Series, newUnit)
                || !CanPlaceOutdoorRefrigerantInFloor(cycle, outdoorUnit)
               )
            {
                return false;
            }

            // Every existing plot element's Series flags must include this outdoor unit's series.
            // For example, an element whose Series holds only S blocks placing an R2 outdoor unit.
            if (cycle.PlotElements.Any(p => !p.Series.HasFlag(outdoorUnit.Series)))
            {
                return false;
            }

            // Devices that demand particular outdoor units each get a veto through
            // IsCompatibleOutdoorUnit.
            if (cycle.PlotElements.Select(p => p.Data).OfType<ISpecialOutdoorUnitRequiringDevice>()
                .Any(u => !u.IsCompatibleOutdoorUnit(outdoorUnit)))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Entry point for placement in the current cycle and floor. The product-code exclusion
        /// rules run first and apply to every element kind.
        /// </summary>
        public static bool CanPlaceElementInCurrentFloorAndCycle(ElementSharedData element, bool newElement)
        {
            var cycle = CoolingCycle.CurrentCycle;
            var floor = PlanManager.Instance.CurrentFloor;

            if (!CheckForMismatchingDevices(element, cycle.PlotElements.Select(p => p.Data).ToList()))
            {
                return false;
            }

            // Element kinds without a case here, such as device remote controls, fall through and
            // are allowed. A BC whose BCType matches none of the three cases is refused.
            switch (element)
            {
                case IndoorUnitData indoorUnitData:
                    return CanPlaceIndoorUnitInFloor(cycle, floor, indoorUnitData);
                case OutdoorUnitData outdoorUnitData:
                    return CanPlaceOutdoorUnitInFloor(cycle, floor, outdoorUnitData, newElement);
                case BCData bcData:
                    switch (bcData.BCType)
                    {
                        case BCData.BCDataType.Standard:
                            return CanPlaceStandardBCInFloor(cycle, floor, bcData);
                        case BCData.BCDataType.Master:
                            return CanPlaceMasterBCInFloor(cycle, floor, bcData);
                        case BCData.BCDataType.Slave:
                            return CanPlaceSlaveBCInFloor(cycle, floor, bcData);
                    }

                    return false;
                case MultiTPieceData _:
                    return CanPlaceMTP(cycle);
                case BranchBoxData branchBoxData:
                    return CanPlaceBranchBox(cycle, floor, branchBoxData);
                case HydroUnitData hydroUnitData:
                    return CanPlaceHydroUnit(cycle, floor, hydroUnitData);
                case ExternalConnectorData _:
                    return CanPlaceExternalConnectorInFloor(cycle, floor);
                case ExternalSubConnectorData _:
                    return CanPlaceExternalSubConnectorInFloor(cycle, floor);
                case RemoteControlSystemData systemRcData:
                    return CanPlaceSystemRc(systemRcData, cycle);
            }

            return true;
        }

        /// <summary>
        /// Returns false for a null cycle or unit. The refrigerant check is waived only for
        /// water-piped units when IsHvrf() is exactly true.
        /// </summary>
        public static bool CanPlaceIndoorUnitInFloor(CoolingCycle cycle,
            Floor floor, IndoorUnitData indoorUnit, bool newElement = true)
        {
            if (cycle is null || indoorUnit is null)
            {
                return false;
            }

            var isHvrf = cycle.IsHvrf();

            if (!CanPlaceIndoorRefrigerantInFloor(cycle, indoorUnit))
            {
                // HVRF water is ok
                if (indoorUnit.PipeSystemType != PipeSystemType.Water || isHvrf == false)
                {
                    return false;
                }
            }

            // Units that need special outdoor units must match the cycle series when that series
            // is a concrete one, Undefined and All being exempt. When the cycle already has an
            // outdoor unit, that exact unit data must appear in RequiredOutdoorUnits.
            if (indoorUnit.RequiresSpecialOutdoorUnits)
            {
                if (cycle.Series != OutdoorUnitSeries.Undefined && cycle.Series != OutdoorUnitSeries.All &&
                    indoorUnit.RequiredOutdoorUnits.All(ou => ou.Series != cycle.Series))
                {
                    return false;
                }

                if (cycle.HasOutdoorUnit && !indoorUnit.RequiredOutdoorUnits.Contains(cycle.OutdoorUnit.UnitProperties))
                {
                    return false;
                }
            }

            // Address capacity is checked only for new elements, so moving an existing indoor unit
            // is not blocked by a full address range.
            if (newElement && !PlotElementIndoorUnit.CanCreateAddress(cycle, indoorUnit))
            {
                return false;
            }

            // IsHvrf() is a nullable bool. When it is null, the HVRF state is still open and
            // either pipe type is accepted; true demands water units and false demands refrigerant
            // units.
            if (isHvrf is null)
            {
                return true;
            }
            else if (isHvrf == true)
            {
                return indoorUnit.PipeSystemType == PipeSystemType.Water;
            }
            else
            {
                return indoorUnit.PipeSystemType == PipeSystemType.Refrigerant;
            }
        }


        /// <summary>
        /// A null floor is refused. With no external connector on the floor, placement is allowed.
        /// With exactly one, placement is allowed only when the floor has exactly one master BC in
        /// this cycle. With two or more, placement is refused.
        /// </summary>
        public static bool CanPlaceExternalConnectorInFloor(CoolingCycle cycle, Floor floor)
        {
            if (floor is null)
            {
                return false;
            }

            var du = floor.GetPlotElements(cycle).Count(p => p is PlotElementExternalConnector);
            if (du > 1)
            {
                return false;
            }
            else if (du == 1)
            {
                return floor.GetPlotElements(cycle).Count(p => p is PlotElementMasterBC) == 1;
            }
            return true;
        }

        public static bool CanPlaceExternalSubConnectorInFloor(CoolingCycle cycle, Floor floor)
        {
            return true;
        }

        /// <summary>
        /// The counterpart of a sub connector must go on a different floor than pe, so the check
        /// fails when pe is already among this floor's elements for the cycle.
        /// </summary>
        public static bool CanPlaceExternalSubConnectorCounterpartInFloor(
            PlotElementExternalSubConnector pe, CoolingCycle cycle, Floor floor)
        {
            return !floor.GetPlotElements(cycle).Contains(pe);
        }

        /// <summary>
        /// Gates whole product categories in the catalogue. Most need no overlay open, while both
        /// remote-control categories need the remote control panel overlay to be the current one.
        /// Categories not listed are always allowed.
        /// </summary>
        public static bool CanPlaceAnyElementInCurrentFloorAndCycle(ProductCategories category)
        {
            var cycle = CoolingCycle.CurrentCycle;
            var floor = PlanManager.Instance.CurrentFloor;

            switch (category)
            {
                case ProductCategories.IndoorUnits:
                    return WindowMain.Instance.CurrentOverlay == null;
                case ProductCategories.OutdoorUnits:
                    return WindowMain.Instance.CurrentOverlay == null && CanPlaceAnyOutdoorUnitInFloor(cycle);
                case ProductCategories.BCs:
                    return WindowMain.Instance.CurrentOverlay == null &&
                           CanPlaceAnyBcInFloor(cycle, floor);
                case ProductCategories.MultiTPieces:
                    return WindowMain.Instance.CurrentOverlay == null && CanPlaceMTP(cycle);
                case ProductCategories.SystemRCs:
                    return WindowMain.Instance.CurrentOverlay is RemoteControlPanel2ViewModel;
                case ProductCategories.DeviceRCs:
                    return WindowMain.Instance.CurrentOverlay is RemoteControlPanel2ViewModel;
                default:
                    return true;
            }
        }

        /// <summary>
        /// System remote control data that is both globally scoped and unique may appear only once
        /// among ControlSystem.GlobalControlItems. Other options, and the coolingCycle argument, do
        /// not affect the result.
        /// </summary>
        public static bool CanPlaceSystemRc(RemoteControlSystemData data, CoolingCycle coolingCycle)
        {
            if (data.SystemControlOptions.HasFlag(SystemControlOptions.ScopeGlobal)
                && data.SystemControlOptions.HasFlag(SystemControlOptions.IsUnique)
                && ControlSystem.GlobalControlItems.Any(r => r.RCData == data))
            {
                return false;
            }

            return true;
        }

        public static bool CanPlaceDeviceRc(RemoteControlDeviceData data, CoolingCycle coolingCycle)
        {
            return true;
        }

        /// <summary>
        /// Any outdoor unit is allowed only while the cycle has no outdoor unit plot element at
        /// all; a null cycle is refused.
        /// </summary>
        public static bool CanPlaceAnyOutdoorUnitInFloor(CoolingCycle cycle)
        {
            if (cycle is null)
            {
                return false;
            }

            return !cycle.PlotElements.OfType<PlotElementOutdoorUnit>().Any();
        }


        /// <summary>
        /// True if at least one BC variant could still be added. The operands are evaluated left to
        /// right and stop at the first true.
        /// </summary>
        public static bool CanPlaceAnyBcInFloor(CoolingCycle cycle, Floor floor)
        {
            return CanPlaceNormalMasterBCInFloor(cycle, floor)
                   || CanPlaceMasterHbcInFloor(cycle, floor)
                   || CanPlaceStandardBCInFloor(cycle, floor)
                   || CanPlaceNormalSlaveBCInFloor(cycle, floor)
                   || CanPlaceSlaveHbcInFloor(cycle, floor);
        }

        /// <summary>
        /// In addition to the floor-level rule, a standard BC needs a compatible refrigerant. When
        /// an outdoor unit exists, it must be R2 data listing this BC among SuitableStandardBCs;
        /// any other outdoor data type refuses. Without an outdoor unit, the check passes.
        /// </summary>
        public static bool CanPlaceStandardBCInFloor(CoolingCycle cycle, Floor floor, BCData bcData)
        {
            if (!CanPlaceStandardBCInFloor(cycle, floor))
            {
                return false;
            }

            if (!CanPlaceBcRefrigerantInFloor(cycle, bcData))
            {
                return false;
            }

            if (cycle.OutdoorUnit is PlotElementOutdoorUnit ou)
            {
                switch (ou.UnitProperties)
                {
                    case OutdoorUnitDataR2 ouData:
                        return ouData.SuitableStandardBCs.Contains(bcData);
                    default:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires the R2 series and a floor that belongs to the plan. The final query refuses if
        /// any BC of any kind exists in this cycle on any floor, not only standard BCs.
        /// </summary>
        public static bool CanPlaceStandardBCInFloor(CoolingCycle cycle, Floor floor)
        {
            if (cycle.IsSeriesEnabled(OutdoorUnitSeries.R2) == false ||
                PlanManager.Instance.Floors.IndexOf(floor) == -1)
            {
                return false;
            }

            // there can only be one standard BC
            return !PlanManager.Instance.Floors.SelectMany(f => f.GetPlotElements(cycle).OfType<PlotElementBC>())
                .Any();
        }

        /// <summary>
        /// The HBC or normal master rule is chosen by SystemType; then refrigerant and, when an
        /// outdoor unit is present, R2 suitability are checked as for standard BCs.
        /// </summary>
        public static bool CanPlaceMasterBCInFloor(CoolingCycle cycle, Floor floor, BCData bcData)
        {
            if (bcData.SystemType == BCData.BcSystemType.Hbc)
            {
                if (!CanPlaceMasterHbcInFloor(cycle, floor))
                {
                    return false;
                }
            }
            else if (!CanPlaceNormalMasterBCInFloor(cycle, floor))
            {
                return false;
            }

            if (!CanPlaceBcRefrigerantInFloor(cycle, bcData))
            {
                return false;
            }

            if (cycle.OutdoorUnit is PlotElementOutdoorUnit ou)
            {
                switch (ou.UnitProperties)
                {
                    case OutdoorUnitDataR2 ouData:
                        if (!ouData.SuitableMasterBCs.Contains(bcData))
                        {
                            return false;
                        }

                        break;
                    default:
                        return false;
                }
            }

            // there can only be one master BC (or 2 master HBCs)
            var hbcs = GetMasterHbcs(cycle, floor).ToList();
            // The final count uses only master HBCs across all floors. A normal master needs none.
            // An HBC master is allowed while fewer than two exist, e.g. one existing master HBC
            // still allows a second. An unknown SystemType is treated like a normal BC.
            switch (bcData.SystemType)
            {
                case BCData.BcSystemType.Bc:
                    return hbcs.Count == 0;
                case BCData.BcSystemType.Hbc:
                    return hbcs.Count < 2;
            }

            return hbcs.Count == 0;
        }

        /// <summary>
        /// Needs R2 enabled and IsHvrf() not true, so a null HVRF state is accepted. The floor must
        /// be in the plan, and any existing non-slave BC in the cycle on any floor blocks a new
        /// master.
        /// </summary>
        public static bool CanPlaceNormalMasterBCInFloor(CoolingCycle cycle, Floor floor)
        {
            if (cycle.IsSeriesEnabled(OutdoorUnitSeries.R2) != true
                || cycle.IsHvrf() == true)
            {
                return false;
            }

            if (PlanManager.Instance.Floors.IndexOf(floor) != -1)
            {
                foreach (var f in PlanManager.Instance.Floors)
                {
                    if (f.GetPlotElements(cycle).OfType<PlotElementBC>().Any(pe => !(pe is PlotElementSlaveBC)))
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs R2 enabled and IsHvrf() not false. The scan is per floor: any master, standard or
        /// slave BC of those types blocks, as does a floor already holding two or more master HBCs.
        /// </summary>
        public static bool CanPlaceMasterHbcInFloor(CoolingCycle cycle, Floor floor)
        {
            if (cycle.IsSeriesEnabled(OutdoorUnitSeries.R2) != true
                || cycle.IsHvrf() == false)
            {
                return false;
            }

            if (PlanManager.Instance.Floors.IndexOf(floor) != -1)
            {
                foreach (var f in PlanManager.Instance.Floors)
                {
                    var list = f.GetPlotElements(cycle).OfType<PlotElementBC>().ToList();
                    // there can be up to two master HBCs
                    if (list.OfType<PlotElementMasterBC>().Any() ||
                        list.OfType<PlotElementStandardBC>().Any() ||
                        list.OfType<PlotElementSlaveBC>().Any() ||
                        list.OfType<PlotElementMasterHbc>().Count() > 1)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Lazily yields every master HBC of the cycle across all floors. It yields nothing when
        /// floor is not part of the plan, so callers see an empty sequence for a foreign floor.
        /// </summary>
        private static IEnumerable<PlotElementMasterHbc> GetMasterHbcs(CoolingCycle cycle, Floor floor)
        {
            if (PlanManager.Instance.Floors.IndexOf(floor) != -1)
            {
                foreach (var f in PlanManager.Instance.Floors)
                {
                    foreach (var ms in f.GetPlotElements(cycle).OfType<PlotElementMasterHbc>())
                    {
                        yield return ms;
                    }
                }
            }
        }

        private static IEnumerable<PlotElementSlaveHbc> GetSlaveHbcs(CoolingCycle cycle, Floor floor)
        {
            if (PlanManager.Instance.Floors.IndexOf(floor) != -1)
            {
                foreach (var f in PlanManager.Instance.Floors)
                {
                    foreach (var ms in f.GetPlotElements(cycle).OfType<PlotElementSlaveHbc>())
                    {
                        yield return ms;
                    }
                }
            }
        }

        /// <summary>
        /// For HBC data, the result is CanPlaceSlaveHbcInFloor alone, and the refrigerant and
        /// outdoor-unit checks below apply only to normal slave BCs.
        /// </summary>
        public static bool CanPlaceSlaveBCInFloor(CoolingCycle cycle, Floor floor, BCData bcData)
        {
            if (bcData.SystemType == BCData.BcSystemType.Hbc)
            {
                return CanPlaceSlaveHbcInFloor(cycle, floor);
            }
            else if (!CanPlaceNormalSlaveBCInFloor(cycle, floor))
            {
                return false;
            }

            if (!CanPlaceBcRefrigerantInFloor(cycle, bcData))
            {
                return false;
            }

            // With an outdoor unit present, its data must be R2 and list this BC among
            // SuitableSlaveBCs; without one, the slave is accepted.
            if (cycle.OutdoorUnit is PlotElementOutdoorUnit ou)
            {
                return ou.UnitProperties is OutdoorUnitDataR2 ouDataR2
                       && ouDataR2.SuitableSlaveBCs.Contains(bcData);
            }

            return true;
        }

        /// <summary>
        /// Requires R2 enabled, IsHvrf() not false, and a floor in the plan. Each floor is then
        /// checked on its own.
        /// </summary>
        public static bool CanPlaceSlaveHbcInFloor(CoolingCycle cycle, Floor floor)
        {
            if (!cycle.IsSeriesEnabled(OutdoorUnitSeries.R2)
                || cycle.IsHvrf() == false)
            {
                return false;
            }

            var floors = PlanManager.Instance.Floors;
            if (!floors.Contains(floor))
            {
                return false;
            }

            foreach (var f in floors)
            {
                var list = f.GetPlotElements(cycle).OfType<PlotElementBC>().ToList();
                var rest = list.OfType<PlotElementMasterHbc>().ToList();
                var mastersCount = rest.Count;
                var slaveCount = list.OfType<PlotElementSlaveHbc>().Count();
                // the only allowed normal BC type are HBCs
                if (mastersCount + slaveCount != list.Count)
                {
                    return false;
                }

                // The slave limit per floor is the largest MaxSlaves among that floor's master
                // HBCs, or 2 when it has none. For example, masters with MaxSlaves 3 and 4 and
                // four existing slaves give 4 >= 4, so placement is refused.
                var max = rest.Any() ? rest.Max(m => m.MaxSlaves) : 2;
                if (slaveCount >= max)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires R2 enabled, IsHvrf() not true, and a floor in the plan. Across all floors, any
        /// HBC or standard BC refuses. masterBcCount actually counts slave BCs and fails on the
        /// second one found, so one existing slave still allows a new one.
        /// </summary>
        public static bool CanPlaceNormalSlaveBCInFloor(CoolingCycle cycle, Floor floor)
        {
            if (cycle.IsSeriesEnabled(OutdoorUnitSeries.R2) != true
                || cycle.IsHvrf() == true)
            {
                return false;
            }

            if (PlanManager.Instance.Floors.IndexOf(floor) != -1)
            {
                uint masterBcCount = 0;
                foreach (var f in PlanManager.Instance.Floors)
                {
                    foreach (var bc in f.GetPlotElements(cycle).OfType<PlotElementBC>())
                    {
                        if (bc.BCProperties?.SystemType == BCData.BcSystemType.Hbc)
                        {
                            // there can't be HBCs
                            return false;
                        }
                        else if (bc is PlotElementStandardBC)
                        {
                            // there can't be standard BCs
                            return false;
                        }
                        else if (bc is PlotElementSlaveBC)
                        {
                            // there can be up to two slave BCs
                            if (++masterBcCount > 1)
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Branch boxes belong to the S series only; floor is not consulted.
        /// </summary>
        public static bool CanPlaceBranchBox(CoolingCycle cycle, Floor floor)
        {
            return cycle.IsSeriesEnabled(OutdoorUnitSeries.S);
        }

        /// <summary>
        /// Up to two existing branch boxes are unconditional. From two on, an outdoor unit whose
        /// data Code is below 250 refuses. With exactly two existing, a third is allowed only if
        /// one of them or the new box has 3 ports; with three or more, placement is refused.
        /// </summary>
        public static bool CanPlaceBranchBox(CoolingCycle cycle, Floor floor, BranchBoxData data)
        {
            if (data is null
                || !CanPlaceBranchBox(cycle, floor)
               )
            {
                return false;
            }

            var bbList = cycle.PlotElements.OfType<PlotElementBranchBox>().ToList();
            if (bbList.Count < 2)
            {
                return true;
            }

            if (cycle.OutdoorUnit != null
                && cycle.OutdoorUnit.UnitProperties.Code < 250)
            {
                return false;
            }

            if (bbList.Count == 2)
            {
                return bbList.Any(b => b.BranchBoxProperties.NumPorts == 3)
                       || data.NumPorts == 3;
            }

            return false;
        }

        /// <summary>
        /// Hydro units need a non-null cycle with the Y series enabled and an HVRF state that is
        /// not false, and at most one hydro unit can exist per cycle.
        /// </summary>
        public static bool CanPlaceHydroUnit(CoolingCycle cycle, Floor floor, HydroUnitData data)
        {
            if ((cycle is null || !cycle.IsSeriesEnabled(OutdoorUnitSeries.Y) || cycle.IsHvrf() == false))
            {
                return false;
            }

            if (cycle.PlotElements.OfType<PlotElementHydroUnit>().Any())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Multi T-pieces are allowed when the S or the Y series is enabled.
        /// </summary>
        public static bool CanPlaceMTP(CoolingCycle cycle)
        {
            return cycle.IsSeriesEnabled(OutdoorUnitSeries.S) || cycle.IsSeriesEnabled(OutdoorUnitSeries.Y);
        }

        #endregion

        /// <summary>
        /// A cycle whose IsValidCycle is null counts as invalid. The result is never null despite
        /// the nullable return type, and an empty cycle list yields true.
        /// </summary>
        public static bool? IsValidPlan()
        {
            return CoolingCycle.CoolingCycles.All(cc => cc.IsValidCycle?.IsFullyValid ?? false);
        }

        /// <summary>
        /// Messages are cleared once for the whole plan before the loop, so the messages of every
        /// cycle accumulate instead of replacing each other.
        /// </summary>
        public static void UpdateValidation()
        {
            _isProcessingValidation = true;

            Tracer.ClearMessages();
            foreach (var cc in CoolingCycle.CoolingCycles)
            {
                cc.UpdateValidation(false);
            }

            _isProcessingValidation = false;
        }

        /// <summary>
        /// Convenience overload that always clears the Tracer first.
        /// </summary>
        public static CycleValidationResult IsValidCycle(CoolingCycle cycle, ValidationProps props)
        {
            return IsValidCycle(cycle, true, props);
        }

        /// <summary>
        /// Returns null when the cycle has no root floor or outdoor unit. It returns a result with
        /// no checks run when not every rendered non-RC element is reachable from the outdoor unit.
        /// Otherwise it fills branch, remote control and design-tool validity.
        /// </summary>
        public static CycleValidationResult IsValidCycle(CoolingCycle cycle, bool clearMessages,
            ValidationProps props = ValidationProps.AdditionalLiqAmount)
        {
            var result = new CycleValidationResult();

            if (clearMessages)
            {
                Tracer.ClearMessages();
            }

            var r = PlanManager.Instance.GetRootFloor(cycle);
            var ouNode = cycle.OutdoorUnit;
            if (r is null || ouNode is null)
            {
                Tracer.AddMessage(Resources.Error_MissingOutdoorUnit, TracingCategories.Note);
                return null;
            }

            // Warning-type notes are written twice, once for the screen category and once for the
            // printable category.
            if (ouNode.HasCustomCapacityMultiplier)
            {
                Tracer.AddMessage(Resources.Note_CustomCapacityMultiplier, TracingCategories.Warning);
                Tracer.AddMessage(Resources.Note_CustomCapacityMultiplier, TracingCategories.PrintableNote);
            }

            if (cycle.Refrigerant == RefrigerantType.R32)
            {
                Tracer.AddMessage(Resources.Note_R32A2L, TracingCategories.Note);
                Tracer.AddMessage(Resources.Note_R32A2L, TracingCategories.PrintableNote);
            }
            else if (cycle.Refrigerant == RefrigerantType.R410A)
            {
                Tracer.AddMessage(Resources.Note_R410A1, TracingCategories.Note);
                Tracer.AddMessage(Resources.Note_R410A1, TracingCategories.PrintableNote);
            }

            // we have to count all plot elements in the cycle which are rendered
            var branchLoad = ouNode.GetBranchLoad();
            // The branch load walked from the outdoor unit must include every rendered element
            // except remote controls. For example, 12 rendered elements against 11 in the branch
            // load means one element is not connected, and validation stops there.
            if (branchLoad.PlotElements.Count !=
                cycle.PlotElements.Count(pe => pe.IsPlotRendered && !(pe is PlotElementRC)))
            {
                Tracer.AddMessage(Resources.Error_UnconnectedElements, TracingCategories.Error);
                return result;
            }

            result.IsInternallyValid = ouNode.IsValidBranch();
            result.IsValidDeviceRemoteControling = IsValidDeviceRemoteControling(cycle);

            result.IsNdtValid = IsValidWithDesignTool(cycle);
            // The additional liquid amount is calculated last, after all checks, regardless of
            // their outcome.
            cycle.CalculateAdditionalLiquidAmountWithoutPlanValidation();

            return result;
        }

        /// <summary>
        /// Indoor units with an RC in group 0 are ignored. Each other group may hold at most two
        /// units with their own RC. A group with three or more adds a German message naming each
        /// such unit with its labeling and floor. All offending groups are reported in one error
        /// entry, and the method returns false.
        /// </summary>
        private static bool IsValidDeviceRemoteControling(CoolingCycle cycle)
        {
            var s = "";
            var indoorUnits = cycle?.PlotElements.OfType<PlotElementIndoorUnit>()
                .Where(iu => iu.RC != null && iu.RC.Group != 0);
            if (indoorUnits is { })
            {
                foreach (var groups in indoorUnits
                             .GroupBy(iu => iu.RC.Group))
                {
                    if (groups.Count(iu => iu.HasOwnRC()) > 2)
                    {
                        var rcList = groups.Where(iu => iu.HasOwnRC())
                            .Select(iu =>
                                Environment.NewLine + iu.ShortName
                                + " (" + (string.IsNullOrEmpty(iu.Labeling) ? "" : iu.Labeling + ", ") + "Etage " +
                                iu.ParentFloor?.FloorName + ")");
                        s += $"Die Fernbedienungsgruppe {groups.Key} enthält mehr als 2 Fernbedienungen.{Environment.NewLine}Bitte entfernen Sie eine Fernbedienung bei folgenden Innengeräten:{string.Join(",", rcList)}{Environment.NewLine}";
                    }
                }
            }

            if (string.IsNullOrEmpty(s))
            {
                return true;
            }
            else
            {
                Tracer.AddMessage(s, TracingCategories.Error);
                return false;
            }
        }

        /// <summary>
        /// Exclusion rules checked by CheckForMismatchingDevices. Each HashSet holds product codes
        /// compared against ElementSharedData.ProductCode, and devices from different groups of one
        /// rule count as mismatching.
        /// </summary>
        private static readonly MatchRule[] DeviceMatchRules = new[]
        {
            // since 2023-09-18 these models are not allowed to be mixed
            new MatchRule
            {
                Name = "MixedPacMkVrfPumy",
                MatchType = ElementMatchType.Exclude,
                ElementGroups = new List<HashSet<string>>
                {
                    // PACKAGED MKs
                    new HashSet<string>{
                        "000001", // PACKAGED PC 140 MKI
                        "000002", // PACKAGED PC 160 MKII
                        "000003", // PACKAGED PC 180 MKII
                        "000078", // PACKAGED PC 140 MKI R2
                        "000079", // PACKAGED PC 160 MKII R2
                        "000080", // PACKAGED PC 180 MKII R2
                        "000279", // PACKAGED PC 140 MKII R2,
                        // PACKAGED PUH/PFH/EKO_M
                        "000004", // PACKAGED PC 240/340 S 
                        "000005", // PACKAGED PC 380/440/540 S
                        "000006", // PACKAGED PC 660 S
                        "000081", // PACKAGED PC 380/440/540 S   R2
                        "000082", // PACKAGED PC 660 S           R2
                        "000083", // PACKAGED PC 290 Y2-24 MK II R2
                        // PACKAGED CHITOSE
                        "338632", // CHITOSE 140-160-180
                        "338635", // CHITOSE 240-340
                        "338614", // CHITOSE 380-440-540-660
                    },
                    // OUTDOOR PUMY-P units
                    new HashSet<string>
                    {
                        "327398", // PUMY-P JXVGA Outdoor unit 2-6 HP
                        "327399", // PUMY-P JXVGA Outdoor unit 8-14 HP
                    },
                    // VAM+, UTB units
                    new HashSet<string>
                    {
                        // VAM
                        "404744", // VAM 18-55 D1
                        "404745", // VAM 18-36 D2
                        "404747", // VAM 18-36 G1
                        "404750", // VAM 18-36 G2
                        "404751", // VAM 18-36 M1
                        "404763", // VAM 18-36 M2
                        "404766",
                        "001082", // VAM 54 S2
                        "001083", // VAM 72 S2
                        "001084", // VAM 90 S2
                        "001085", // VAM 108 S2
                        "001086", // VAM 126 S2
                        "001087", // VAM 144 S2
                        "001088", // VAM 162 S2
                        "001089", // VAM 180 S2
                        "001036", // VAM 54 S3
                        "001037", // VAM 72 S3
                        "001038", // VAM 90 S3
                        "001039", // VAM 108 S3
                        "001040", // VAM 126 S3
                        "001041", // VAM 144 S3
                        "001042", // VAM 162 S3
                        "001043", // VAM 180 S3
                        "001044", // VAM 54 M3
                        "001045", // VAM 72 M3
                        "492277", // VAM 54-108 M4z
                        "492279", // VAM 126-180 M4
                        "492281", // VAM 72-180 S4
                        "492372", // VAM 54/72 G6M
                        "492373", // VAM 90/108 G6M
                        "492374", // VAM 126/144/162/180 G6M
                        // UTB
                        "271247", // UTB 54
                        "271248", // UTB 72
                        "271249", // UTB 90
                        "271250", // UTB 108
                        "271251" // UTB 126-180
                    }
                }
            }
        };


        /// <summary>
        /// When the external design tool is unavailable, the check is skipped and passes. A missing
        /// response or a nonzero ErrorCode fails. A response without an entry for this cycle's UId
        /// passes.
        /// </summary>
        private static bool IsValidWithDesignTool(CoolingCycle cycle)
        {
            if (!DesignToolInterface.IsAvailable)
            {
                // skip check
                return true;
            }

            var ndt = DesignToolInterface.Response;
            if (ndt is null || ndt.ErrorCode != 0)
            {
                return false;
            }

            var messages = "";
            var errorMessages = "";

            var isValid = true;
            var cycleResult = ndt.RefSystems
                .FirstOrDefault(r => r.Id == cycle.UId);
            if (cycleResult is null)
            {
                return true;
            }

            // Each NotGood key is looked up as a resource name built from a fixed prefix plus the
            // key, e.g. key Main becomes Error_NewDesignToolPipeLengthMain. The raw key is shown
            // when no localized text exists. The height and connection checks below use the same
            // pattern.
            var toCheck = cycleResult.PipeLength.Where(v => v.Value == DTCheckValue.NotGood).ToList();
            if (toCheck.Any())
            {
                isValid = false;
                foreach (var kvp in toCheck)
                {
                    var loc = Resources.ResourceManager.GetString($"Error_NewDesignToolPipeLength{kvp.Key}",
                        Resources.Culture);
                    errorMessages += $"Pipe Limit(s) exceeded: {loc ?? kvp.Key}{Environment.NewLine}";
                }
            }
            else
            {
                messages += $"Pipe Limits OK{Environment.NewLine}";
            }

            toCheck = cycleResult.HeightLimitation.Where(v => v.Value == DTCheckValue.NotGood)
                .ToList();
            if (toCheck.Any())
            {
                isValid = false;
                foreach (var kvp in toCheck)
                {
                    var loc = Resources.ResourceManager.GetString($"Error_NewDesignToolHeightLimitation{kvp.Key}",
                        Resources.Culture);
                    errorMessages += $"Height Limitation exceeded: {loc ?? kvp.Key}{Environment.NewLine}";
                }
            }
            else
            {
                messages += $"Height Limitations OK{Environment.NewLine}";
            }

            toCheck = cycleResult.ConnectionStatus.Where(v => v.Value == DTCheckValue.NotGood)
                .ToList();
            if (toCheck.Any())
            {
                isValid = false;
                foreach (var kvp in toCheck)
                {
                    var loc = Resources.ResourceManager.GetString($"Error_NewDesignToolConnectionStatus{kvp.Key}",
                        Resources.Culture);
                    errorMessages += $"{loc ?? kvp.Key}{Environment.NewLine}";
                }
            }
            else
            {
                messages += $"Connection Status OK{Environment.NewLine}";
            }

            // Errors and OK lines go out as separate Tracer entries, so a cycle can report both
            // failed and passed categories at once.
            if (!string.IsNullOrEmpty(errorMessages))
            {
                Tracer.AddMessage(
                    $"New Design Tool:{Environment.NewLine}{errorMessages}", TracingCategories.Error);
            }

            if (!string.IsNullOrEmpty(messages))
            {
                Tracer.AddMessage($"New Design Tool:{Environment.NewLine}{messages}");
            }

            return isValid;
        }

        public static void CheckLiquidConcentrationAll()
        {
            foreach (var cc in CoolingCycle.CoolingCycles)
            {
                CheckLiquidConcentration(cc);
            }
        }

        /// <summary>
        /// A smallest room volume of zero only warns about missing dimensions and returns before
        /// the division. Otherwise, the additional liquid amount per unit of room volume is
        /// compared with the provider's maximum concentration.
        /// </summary>
        public static void CheckLiquidConcentration(CoolingCycle cycle)
        {
            if (PlanManager.Instance.SmallestRoom.Volume == 0)
            {
                Tracer.AddMessage(Resources.Warning_missingRoomDimensions, TracingCategories.Warning);
                return;
            }
            else if (cycle.CalculateAdditionalLiquidAmount(true) / PlanManager.Instance.SmallestRoom.Volume >
                     UnitDataProvider.GetMaxLiquidConcentration())
            {
                Tracer.AddMessage(Resources.Error_maxLiquidConcentration, TracingCategories.Warning);
            }
        }

        public static void CheckFloorHeightsAll()
        {
            foreach (var cc in CoolingCycle.CoolingCycles)
            {
                CheckFloorHeights(cc);
            }
        }

        /// <summary>
        /// Sums floor heights between the outdoor unit's root floor and the indoor units, and
        /// compares them with the outdoor unit's limits. Nothing happens without an outdoor unit or
        /// a root floor in the plan.
        /// </summary>
        public static void CheckFloorHeights(CoolingCycle cycle)
        {
            var ou = cycle.OutdoorUnit;
            var r = PlanManager.Instance.GetRootFloor(cycle);
            int outdoorUnitFloorIdx;
            if (ou is null || r is null || (outdoorUnitFloorIdx = PlanManager.Instance.Floors.IndexOf(r)) == -1)
            {
                return;
            }

            double up = 0;
            double down = 0;
            double iu = 0;

            var indoorUnitTopFloor = -1;
            var indoorUnitBottomFloor = -1;
            // Walks the floors with an index below the outdoor unit floor. The first floor with
            // indoor units sets the top index and any later one sets the bottom index. From the
            // top floor onward, each floor's height is added to up.
            for (int i = 0; i < outdoorUnitFloorIdx; i++)
            {
                var f = PlanManager.Instance.Floors[i];
                if (f.HasIndoorUnits(cycle))
                {
                    if (indoorUnitTopFloor == -1)
                    {
                        indoorUnitTopFloor = i;
                    }
                    else
                    {
                        indoorUnitBottomFloor = i;
                    }
                }

                if (indoorUnitTopFloor != -1)
                {
                    up += f.FloorHeight;
                }
            }

            // Walks from the last floor down to the outdoor unit floor. The first floor with
            // indoor units moves the bottom index there, and every later floor with a smaller
            // index adds its height to down. For example, with the outdoor unit on index 2, indoor
            // units on index 3, and 3 m floors, only floor 2 adds, so down is 3.
            for (int i = PlanManager.Instance.Floors.Count - 1; i >= outdoorUnitFloorIdx; i--)
            {
                var f = PlanManager.Instance.Floors[i];
                if (f.HasIndoorUnits(cycle))
                {
                    if (indoorUnitBottomFloor < i)
                    {
                        indoorUnitBottomFloor = i;
                    }
                    else if (indoorUnitTopFloor == -1)
                    {
                        indoorUnitTopFloor = i;
                    }
                }

                if (indoorUnitBottomFloor > i)
                {
                    down += f.FloorHeight;
                }
            }

            // iu spans floors from the top index to just before the bottom index. For example,
            // with indoor units on floors 0 and 3 and 3 m floors, floors 0 to 2 give 9.
            if (indoorUnitTopFloor != -1 && indoorUnitBottomFloor != -1 && indoorUnitTopFloor < indoorUnitBottomFloor)
            {
                for (int i = indoorUnitTopFloor; i < indoorUnitBottomFloor; i++)
                {
                    iu += PlanManager.Instance.Floors[i].FloorHeight;
                }
            }

            var data = ou.UnitProperties;
            // Each limit is exceeded only beyond its value plus 3. For example, an up of 52
            // against a limit of 50 raises no warning.
            var tol = 3d; // be tolerant
            if (up > data.MaxHeightToIndoorUnitsBelow + tol || down > data.MaxHeightToIndoorUnitsAbove + tol)
            {
                Tracer.AddMessage(Resources.Warning_MaxHeightBetweenOutdoorUnitAndIndoorUnits,
                    TracingCategories.Warning);
            }

            if (iu > data.MaxHeightBetweenIndoorUnits + tol)
            {
                Tracer.AddMessage(Resources.Warning_MaxHeightBetweenIndoorUnits, TracingCategories.Warning);
            }
        }

        /// <summary>
        /// Writes at most one warning, on the first floor with no elements of this cycle.
        /// </summary>
        public static void CheckEmptyFloors(CoolingCycle cycle)
        {
            foreach (var fl in PlanManager.Instance.Floors)
            {
                if (fl.GetPlotElements(cycle).Count == 0)
                {
                    Tracer.AddMessage(Resources.Warning_emptyFloors, TracingCategories.Warning);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes at most one warning, on the first sub connector that is not connected.
        /// </summary>
        public static void CheckOpenSubControllers(CoolingCycle cycle)
        {
            foreach (var e in cycle.PlotElements)
            {
                if (e is PlotElementExternalSubConnector subcon && !subcon.IsConnected)
                {
                    Tracer.AddMessage(Resources.Warning_openSubConnectors, TracingCategories.Warning);
                    return;
                }
            }
        }

        /// <summary>
        /// Merges the results of every cycle. Data seen in several cycles keeps the value from the
        /// last cycle processed.
        /// </summary>
        public static Dictionary<ElementSharedData, ElementSharedData> CheckArchivedElements()
        {
            var result = new Dictionary<ElementSharedData, ElementSharedData>();
            foreach (var cycle in CoolingCycle.CoolingCycles)
            {
                foreach (var kvp in CheckArchivedElements(cycle))
                {
                    result[kvp.Key] = kvp.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Collects each element's own and child data whose archive status is not Default. Replaced
        /// data with available replacement data maps to that replacement; all others, including
        /// Replaced data without one, map to null.
        /// </summary>
        public static Dictionary<ElementSharedData, ElementSharedData> CheckArchivedElements(CoolingCycle cycle)
        {
            var result = new Dictionary<ElementSharedData, ElementSharedData>();
            foreach (var d in cycle.PlotElements.SelectMany(c => c.GetSelfAndChildrenData())
                         .Where(d => d != null && d.Archive != ArchiveStatus.Default))
            {
                if (d.Archive == ArchiveStatus.Replaced)
                {
                    ElementSharedData repl;
                    if ((repl = d.GetReplacementData()) != null)
                    {
                        result[d] = repl;
                        continue;
                    }
                }

                result[d] = null;
            }

            return result;
        }

        /// <summary>
        /// An empty or null list of existing elements always passes. Only Exclude rules are
        /// considered, and the first rule having a group with the new element's product code
        /// decides the result.
        /// </summary>
        public static bool CheckForMismatchingDevices(ElementSharedData newElement,
            IList<ElementSharedData> existingElements)
        {
            if (existingElements is null || !existingElements.Any())
            {
                return true;
            }

            foreach (var rule in DeviceMatchRules.Where(r => r.MatchType == ElementMatchType.Exclude))
            {
                HashSet<string> groupWithElement = null;
                foreach (var group in rule.ElementGroups)
                {
                    if (group.Contains(newElement.ProductCode))
                    {
                        groupWithElement = group;
                        break;
                    }
                }

                if (groupWithElement != null)
                {
                    // For each other group of that rule, the existing product codes are searched.
                    // As soon as one other group has no match, the element is accepted. It is
                    // refused only when every other group contains at least one existing code:
                    // with three groups, a new element from the first is refused when existing
                    // codes from both the second and third are present.
                    foreach (var group in rule.ElementGroups.Where(g => g != groupWithElement))
                    {
                        // check if all existing codes are not in the existing group 
                        bool found = false;
                        foreach (var c in existingElements.Where(e => !string.IsNullOrEmpty(e?.ProductCode))
                                     .Select(e => e.ProductCode))
                        {
                            if (group.Contains(c))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            return true;
                        }
                    }

                    // there is only one rule which applies
                    return false;
                }
            }

            // No rule lists the new element's product code, so it is accepted.
            return true;
        }
    }
}
