/*
 * Assigns liquid and gas diameters to the PlotConnector pipes of a calculation according to what
 * each pipe joins. UpdateAll first finds the outdoor unit and derives one fixed set, from its code
 * and the longest pipe length, for pipes touching that unit. It then walks the connectors. A pipe
 * with an indoor unit at either end is sized from that unit's code by SetFromIndoorUnit, and a
 * pipe between two T-pieces is sized from the downstream branch's cooling capacity by
 * GetBetweenBranches. Any other pipe, and every pipe when no outdoor unit exists, keeps its
 * current values.
 */
using Misaro.Data;
using Misaro.Data.CustomFunctions;
using Misaro.Data.Helpers;
using Misaro.Plot;
using BelmeVan.Utils;
using System.Linq;

namespace Misaro.Data.CustomFunctions
{
  public class PumyYbmPipeFunction : ICustomPipeFunction
  {
    #region ICustomPipeFunction Implementation

    public void UpdateAll(CalculationData cd)
    {
      PlotElementOutdoorUnit ouEl = cd?.PlotElements.OfType<PlotElementOutdoorUnit>().FirstOrDefault();
      if (ouEl == null)
        return;
      // Gas-high stays -1 for these pipes. Example: outdoor code 250 with a longest pipe of 95
      // gives 12/22, and with 90 or less gives 10/22; code 300 and up gives 12/25 at any length.
      DiameterSet rest = new DiameterSet() { DiameterGasHigh = -1 };
      if (ouEl.UnitProperties.Code < 300)
      {
        if (cd.LongestPipeLength > 90)
        {
          rest.DiameterLiquid = 12;
          rest.DiameterGasLow = 22;
        }
        else
        {
          rest.DiameterLiquid = 10;
          rest.DiameterGasLow = 22;
        }
      }
      else
      {
        rest.DiameterLiquid = 12;
        rest.DiameterGasLow = 25;
      }
      foreach (PlotConnector connector in cd.Pipes.OfType<PlotConnector>())
      {
        PlotElement psClient = connector.StartPort.RemoteElement;
        PlotElement psSource = connector.TargetPort.RemoteElement;
        PlotElementIndoorUnit iu;
        if (psClient != null && psSource != null)
        {
          // The indoor checks run first, so a pipe running from the outdoor unit straight to an
          // indoor unit is sized from the indoor unit, not from the fixed set.
          if (psClient is PlotElementIndoorUnit)
          {
            iu = psClient as PlotElementIndoorUnit;
            SetFromIndoorUnit(connector, iu.UnitProperties);
            continue;
          }
          if (psSource is PlotElementIndoorUnit)
          {
            iu = psSource as PlotElementIndoorUnit;
            SetFromIndoorUnit(connector, iu.UnitProperties);
            continue;
          }
          if (psClient is PlotElementOutdoorUnit || psSource is PlotElementOutdoorUnit)
          {
            connector.SetPipeValues(rest);
            continue;
          }
          else if ((psClient is PlotElementTPiece) && (psSource is PlotElementTPiece))
          {
            // The T-piece whose logical parent is the other end is the downstream one, and its
            // branch cooling capacity drives the size.
            PlotElement peBranch = psClient.GetLogicalParentElement() == psSource ? psClient : psSource;
            connector.SetPipeValues(GetBetweenBranches(peBranch.GetBranchLoad().TotalCoolingCapacity, cd.LongestPipeLength, ouEl.UnitProperties.Code));
            continue;
          }
        }
      }
    }

    #endregion ICustomPipeFunction Implementation

    #region Non-public Members

    /// <summary>
    /// Capacity bands in kW pick the gas size. Example: 20 kW with code 250 and a longest pipe of
    /// 80 gives 10/18; code 300, or a longest pipe over 90, makes liquid 12; above 36.4 kW the
    /// result is 12/25.
    /// </summary>
    private static DiameterSet GetBetweenBranches(double totalKw, double longestPipe, uint codeOutdoor)
    {
      int liquidDia;
      int gasDia;
      if (totalKw <= 16)
      {
        liquidDia = ((codeOutdoor < 300) && (longestPipe <= 90)) ? 10 : 12;
        gasDia = 16;
      }
      else if (totalKw <= 22.4)
      {
        liquidDia = ((codeOutdoor < 300) && (longestPipe <= 90)) ? 10 : 12;
        gasDia = 18;
      }
      else if (totalKw <= 36.4)
      {
        liquidDia = ((codeOutdoor < 300) && (longestPipe <= 90)) ? 10 : 12;
        gasDia = 22;
      }
      else
      {
        liquidDia = 12;
        gasDia = 25;
      }

      return new DiameterSet(liquidDia, gasDia);
    }

    /// <summary>
    /// The bands are half-open on the indoor code: code 63 already gets 10/16, and 250 gets 10/22.
    /// </summary>
    private static void SetFromIndoorUnit(IPipe pipe, IndoorUnitData data)
    {
      if (data.Code < 63)
      {
        pipe.SetPipeValues(new DiameterSet(6, 12));
      }
      else if (data.Code < 200)
      {
        pipe.SetPipeValues(new DiameterSet(10, 16));
      }
      else if (data.Code < 250)
      {
        pipe.SetPipeValues(new DiameterSet(10, 18));
      }
      else
      {
        pipe.SetPipeValues(new DiameterSet(10, 22));
      }
    }

    #endregion Non-public Members
  }
}
