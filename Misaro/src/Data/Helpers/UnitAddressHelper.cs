/*
 * Looks up a plot element by unit address, returning null for address 0, for no match, or when the
 * search throws.
 */
using Misaro.Core;
using Misaro.Plot;
using System.Linq;

namespace Misaro.Data.Helpers
{
  public static class UnitAddressHelper
  {
    public static PlotElement GetElementByAddress(uint address)
    {
      if (address != 0)
      {
        try
        {
          return PlanManager.Instance.PlotElementsAll.FirstOrDefault(p => p.Address.Address == address);
        }
        catch
        {
          //no error handling
        }
      }
      return null;
    }
  }
}
