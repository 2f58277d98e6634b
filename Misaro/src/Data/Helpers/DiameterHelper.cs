/*
 * Works out the liquid, gas and gas-high diameters a pipe should get from the element at its far
 * end and that element's branch load. CalculateDiameters tries cases in a fixed order, and the
 * first match wins: slave BC constraint, indoor units, HVRF controllers, water T-pieces, external
 * connectors and sub-connectors, branch boxes, then a plain capacity-code lookup. Most results
 * pass through ApplyRestrictions, which clamps each size to the cycle's limits and raises the
 * liquid size for pipes the outdoor unit lists. A set of -1 values means no size can be given.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Hvrf;
using Misaro.Plot;
using BelmeVan.Utils;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Data.Helpers
{
  public static class DiameterHelper
  {
    /// <summary>
    /// Diameters calculated based on the remote respectively.
    /// </summary>
    /// <param name="portRemote">The remote port of the first element in the chain.</param>
    public static DiameterSet CalculateDiameters(ConnectionPort portRemote)
    {
      // A null port gives the all -1 set. Otherwise the port is handed on as the local port, so
      // the restriction step can see its connection.
      return portRemote != null ? DiameterHelper.CalculateDiameters(portRemote.RemoteElement, portRemote) : new DiameterSet(-1, -1, -1);
    }

    /// <summary>
    /// Diameters calculated based on the remote element.
    /// </summary>
    /// <param name="peRemote">The first element in the chain.</param>
    /// <param name="localPort">The port of the second element in the chain.</param>
    public static DiameterSet CalculateDiameters(PlotElement peRemote, ConnectionPort localPort = null)
    {
      if (peRemote == null)
        return new DiameterSet(-1, -1, -1);

      CoolingCycle cyclePlot = peRemote.Cycle;
      CalculationData branchLoadRemote = peRemote.GetBranchLoad();
      uint totalCapacityCodeRemote = branchLoadRemote.TotalCapacityCode;
      // A zero capacity code means the branch carries no load, so no size is given.
      if (totalCapacityCodeRemote == 0)
        return new DiameterSet(-1, -1, -1);

      // This check precedes every element-type check, so a branch holding a slave BC gets the
      // master/slave BC sizes even when the remote element is an indoor unit.
      if (CSet.In(CalculationDataConstrains.SlaveBCInBranch, branchLoadRemote.Constrains))
        return DiameterHelper.ApplyRestrictions(new DiameterSet(PipeData.GetDiameterLiquidMasterSlaveBC(totalCapacityCodeRemote), PipeData.GetDiameterGasMasterSlaveBC(totalCapacityCodeRemote), PipeData.GetDiameterGasHighMasterSlaveBC(totalCapacityCodeRemote)), cyclePlot, localPort?.Connection);

      if (peRemote is PlotElementIndoorUnit plotElementIu)
      {
        // The diameters of an adapted unit take precedence over the unit's own, while the unit's
        // pipe system type is kept.
        if (plotElementIu.AdaptedUnit != null)
        {
          return DiameterHelper.ApplyRestrictions(new DiameterSet(plotElementIu.AdaptedUnit.GetDiameterLiquid(), plotElementIu.AdaptedUnit.GetDiameterGas(), -1, plotElementIu.UnitProperties.PipeSystemType), cyclePlot, localPort?.Connection);
        }
        else
        {
          IndoorUnitData indoorUnit = plotElementIu.UnitProperties;
          // Water indoor units return their own sizes with no restriction step.
          if (indoorUnit.PipeSystemType == PipeSystemType.Water)
          {
            return new DiameterSet(indoorUnit.GetDiameterLiquid(), indoorUnit.GetDiameterGas(), -1, indoorUnit.PipeSystemType);
          }
          else if (plotElementIu.GetLogicalParentElement() is PlotElementBranchBox)
          {
            // Branch-box sizes, when found, are returned unrestricted; when they are absent, the
            // unit's own sizes are used below.
            DiameterSet? indoorDiameters = BranchBoxHelper.GetIndoorDiameters(plotElementIu);
            if (indoorDiameters.HasValue)
              return indoorDiameters.GetValueOrDefault();
          }
          return DiameterHelper.ApplyRestrictions(new DiameterSet(indoorUnit.GetDiameterLiquid(), indoorUnit.GetDiameterGas(), -1, indoorUnit.PipeSystemType), cyclePlot, localPort?.Connection);
        }
      }
      else if (cyclePlot.IsHvrf().GetValueOrDefault())
      {
        if (peRemote is PlotElementMasterHbc || branchLoadRemote.PlotElements.OfType<PlotElementMasterHbc>().Any())
        {
          // The fixed sizes apply only when the master HBC hangs off a T-piece that itself hangs
          // directly off the outdoor unit.
          if (peRemote.GetLogicalParentElement() is PlotElementTPiece parent && parent.GetLogicalParentElement() is PlotElementOutdoorUnit)
          {
            return HvrfCalculator.GetPipeDiametersBetweenTPieceAndHbc((parent.GetLogicalParentElement() as PlotElementOutdoorUnit).UnitProperties);
          }
        }
        else if (peRemote is PlotElementSlaveHbc)
        {
          return HvrfCalculator.GetDefaultWaterPipeValues();
        }
      }
      if (peRemote is PlotElementTPiece && (peRemote as PlotElementTPiece).PipeSystemType == PipeSystemType.Water  && localPort != null)
      {
        // Collects the T-piece's other connections, leaving out the port whose remote is the local
        // port, i.e. the pipe being sized.
        List<PlotConnector> plotConnectors = (peRemote as PlotElementTPiece).Ports.Where(p => p.Connection != null && p.RemotePort != localPort).Select(p => p.Connection).ToList();
        if (plotConnectors.Any())
        {
          // Takes the largest of those pipes: connections with liquid 20 and 25 give 25. Gas-high
          // stays 0, and no restriction is applied.
          return new DiameterSet() { DiameterLiquid = plotConnectors.Max(c => c.DiameterLiquid), DiameterGasLow = plotConnectors.Max(c => c.DiameterGas), PipeSystemType = PipeSystemType.Water };
        }
        // With no other connection yet, the result is Empty, which is all zero.
        return DiameterSet.Empty;
      }
      else if (peRemote is PlotElementExternalConnector
        && branchLoadRemote.PlotElements.All(p => p is PlotElementIndoorUnit || p is PlotElementExternalConnector || p is PlotElementExternalSubConnector || p == peRemote))
      {
        List<IPipe> pipes = branchLoadRemote.Pipes;
        // Takes the largest sizes already on the branch's pipes and raises them to at least the
        // capacity-code sizes: a branch maximum liquid of 10 against a code minimum of 12 gives
        // 12.
        DiameterSet diameters = new DiameterSet(pipes.Max(p => p.DiameterLiquid), pipes.Max(p => p.DiameterGas), pipes.Max(p => p.DiameterGasHigh));
        int min1 = PipeData.GetDiameterLiquidBetweenBranches(totalCapacityCodeRemote);
        int min2 = PipeData.GetDiameterGasBetweenBranches(totalCapacityCodeRemote);
        return new DiameterSet(System.Math.Max(diameters.DiameterLiquid, min1), System.Math.Max(diameters.DiameterGasLow, min2), diameters.DiameterGasHigh);
      }
      else if (peRemote is PlotElementExternalSubConnector && branchLoadRemote.PlotElements.All(p => p is PlotElementIndoorUnit || p is PlotElementExternalSubConnector || p is PlotElementTPiece || p == peRemote))
      {
        // With T-pieces on the branch, the size follows the capacity code without gas-high.
        // Otherwise it copies the outgoing pipe of the paired sub-connector, or gives -1 when that
        // chain is broken.
        if (branchLoadRemote.PlotElements.OfType<PlotElementTPiece>().Any())
        {
          return DiameterSet.FromCapacityCode(branchLoadRemote, true);
        }
        else
        {
          return (peRemote as PlotElementExternalSubConnector).RemoteSubConnector?.PortOut.Connection?.Diameters ?? new DiameterSet(-1, -1, -1);
        }
      }
      else if (peRemote is PlotElementBranchBox)
      {
        BranchBoxData bbData = (peRemote as PlotElementBranchBox).BranchBoxProperties;
        // Applies only to a branch box under a T-piece directly under an outdoor unit with
        // OutdoorUnitDataS data. If the outlet pipe plus the box's ancestor pipe exceeds the
        // unit's threshold, e.g. 30 + 25 against 50, liquid goes up one size.
        if ((peRemote as PlotElementBranchBox).GetParentElement(null) is PlotElementTPiece tPiece
          && tPiece.GetParentElement(null) is PlotElementOutdoorUnit outdoorUnit
          && outdoorUnit.UnitProperties is OutdoorUnitDataS outdoorData
          && outdoorUnit.PortOut.Connection.Length + (peRemote as PlotElementBranchBox).PortToAncestors.Connection.Length > outdoorData.IncreaseDiameterPipeLengthBeforeBranchBoxes)
        {
          DiameterSet portToAncestorDimensions = bbData.PortToAncestorDimensions;
          return DiameterHelper.ApplyRestrictions(new DiameterSet(PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, portToAncestorDimensions.DiameterLiquid), portToAncestorDimensions.DiameterGasLow, portToAncestorDimensions.DiameterGasHigh), cyclePlot, localPort?.Connection);
        }
        return DiameterHelper.ApplyRestrictions(bbData.PortToAncestorDimensions, cyclePlot, localPort?.Connection);
      }
      // Fallback for every other element: sizes by capacity code, with gas-high -1.
      return DiameterHelper.ApplyRestrictions(new DiameterSet(PipeData.GetDiameterLiquidBetweenBranches(totalCapacityCodeRemote), PipeData.GetDiameterGasBetweenBranches(totalCapacityCodeRemote)), cyclePlot, localPort?.Connection);
    }

    /// <summary>
    /// Checks if any of these diameters do not fit the size limitations of the individual cycle and increases them by one if necessary
    /// </summary>
    /// <param name="diametersRaw">Raw dimensions</param>
    /// <param name="cycle">The cycle to which the diameters should belong.</param>
    /// <param name="connection">The pipe that determines and applies the diameters</param>
    public static DiameterSet ApplyRestrictions(DiameterSet diametersRaw, CoolingCycle cycle, IPipe connection)
    {
      // A water set clamps all three sizes as water pipes; otherwise each size uses its own pipe
      // type.
      bool isWaterPipe = diametersRaw.PipeSystemType == PipeSystemType.Water;
      diametersRaw.DiameterLiquid = RestrictionManager.ApplyPipeDiameterLimitations(isWaterPipe ? PipeTypes.Water : PipeTypes.Liquid, diametersRaw.DiameterLiquid, cycle);
      diametersRaw.DiameterGasLow = RestrictionManager.ApplyPipeDiameterLimitations(isWaterPipe ? PipeTypes.Water : PipeTypes.Gas, diametersRaw.DiameterGasLow, cycle);
      diametersRaw.DiameterGasHigh = RestrictionManager.ApplyPipeDiameterLimitations(isWaterPipe ? PipeTypes.Water : PipeTypes.GasHigh, diametersRaw.DiameterGasHigh, cycle);

      // The increase comes after the limits, so a listed pipe's liquid ends one size above its
      // clamped value. The set is a struct copy, so the caller's value is not changed.
      if (connection != null && cycle?.OutdoorUnit is PlotElementOutdoorUnit oc && oc.PipesToIncrease.Contains(connection.Uid))
      {
        diametersRaw.DiameterLiquid = PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, diametersRaw.DiameterLiquid);
      }

      return diametersRaw;
    }

  }
}
