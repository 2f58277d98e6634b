using System.Collections.Generic;
using System.Linq;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;

namespace Misaro.Tools
{
    class ToolDeviceRc : ToolCreateElement
    {
        public ToolDeviceRc()
        {
            ToolType = MisaroToolType.DEVICE_RC;
        }
         
        public void CreateRc(IEnumerable<PlotElementIndoorUnit> indoors)
        {
            // A fresh instance of RC data is introduced to the plan by this function call
            //
            RemoteControlDeviceData d = ToolOptions as RemoteControlDeviceData;
            if (d != null && PlanValidator.CanPlaceDeviceRc(d, CoolingCycle.CurrentCycle))
            {
                bool placed = false;
                // Group by IUs
                //
                var groups = (from iu in indoors group iu by iu.RC?.Group).ToList();

                // 1st round, all IUs of one group
                //
                if (groups.Any())
                {
                    // Only groups with a positive key are handled here, in ascending key order.
                    foreach (var sel in from g in groups where g.Key > 0 orderby g.Key select g)
                    {
                        // Re-establish Linq context
                        //
                        List<PlotElementIndoorUnit> selx = sel.ToList();
                        
                        // Check how many IUs in this group
                        if (selx.Count == 1)
                        {
                            selx[0].RC.RCData = d;
                            placed = true;
                        }
                        else if (selx.Count > 1)
                        {
                            int c = selx.Count(iu => iu.HasOwnRC());

                            // With no own RC, or only one, in the group, exactly one indoor unit
                            // gets the data. Groups with more than two own RCs get none.
                            if (c < 2)
                            {
                                // Use the first IU that has got no own RC, or the last one if all have
                                //
                                for (int i = 0; i < selx.Count; i++)
                                {
                                    if (!selx[i].HasOwnRC() || i == selx.Count - 1)
                                    {
                                        selx[i].RC.RCData = d;
                                        placed = true;
                                        break;
                                    }
                                }
                            }

                            // Exactly two IUs have their own RC: assign the RC to the last of them
                            //
                            else if (c == 2)
                            {
                                PlotElementIndoorUnit iu = selx.LastOrDefault(piu => piu.HasOwnRC());

                                if (iu != null)
                                {
                                    iu.RC.RCData = d;
                                    placed = true;
                                    // Move on to the next group; the standalone round still runs.
                                    continue;
                                }
                            }
                        }
                    }

                    // 2nd round, all standalone IUs
                    //
                    var sel2 = groups.FirstOrDefault(g => g.Key == 0);
                    if (sel2 != null)
                    {
                        // Every standalone indoor unit receives the same RC data instance, in
                        // ascending address order.
                        foreach (var piu in sel2.OrderBy(iu => iu.AddressNumber))
                        {
                            piu.RC.RCData = d;
                            placed = true;
                        }
                    }
                }

                // The plan is only marked as changed when at least one assignment happened.
                if (placed)
                    PlanManager.Instance.IsChangedPlan = true;
            }

            // The tool ends in every case, including when validation rejects the data.
            EndTool();
        }

        public bool CanPlaceCurrentData()
        {
            RemoteControlDeviceData d = ToolOptions as RemoteControlDeviceData;
            return d != null && PlanValidator.CanPlaceDeviceRc(d, CoolingCycle.CurrentCycle);
        }
    }
}
