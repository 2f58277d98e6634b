/*
 * Adds a system remote control without placing anything on a floor. CreateRc checks the
 * RemoteControlSystemData in ToolOptions against the current cycle. It then attaches a
 * SystemRemoteControl either to a given control system or to the global list, marks the plan
 * changed, and ends the tool in every case.
 */
using System;
using System.Linq;
using Misaro.Core;
using Misaro.Data;
using BelmeVan.Forms;

namespace Misaro.Tools
{
    class ToolRC : ToolCreateElement
    {
        public ToolRC()
            : base()
        {
            this.ToolType = MisaroToolType.RC;
        }

        public void CreateRc(ControlSystem preferredControlSystem)
        {
            RemoteControlSystemData rcd = ToolOptions as RemoteControlSystemData;
            if (rcd != null && PlanValidator.CanPlaceSystemRc(rcd, CoolingCycle.CurrentCycle))
            {
                // Control-system scope takes precedence when a target system is supplied;
                // otherwise a global-scope remote goes to the global items. If neither applies,
                // nothing is added, but the plan is still marked changed.
                if (preferredControlSystem != null && rcd.SystemControlOptions.HasFlag(SystemControlOptions.ScopeControlSystem))
                {
                    preferredControlSystem.RemoteControls.Add(new SystemRemoteControl(rcd));
                }
                else if (rcd.SystemControlOptions.HasFlag(SystemControlOptions.ScopeGlobal))
                {
                    SystemRemoteControl rc = new SystemRemoteControl(rcd);
                    ControlSystem.GlobalControlItems.Add(rc);

                    // A global remote controls the remotes of at most the first two control
                    // systems: with 2 systems both are used, and with 5 only the first 2.
                    var controlSystems = (ControlSystem.ControlSystems.Count < 3)
                        ? ControlSystem.ControlSystems
                        : ControlSystem.ControlSystems.Take(2);
                    var controlledItems = rc.ControlledItems;
                    // The controlled list is filled only if the remote exposes one.
                    if (controlledItems != null)
                    {
                        foreach (var item in controlSystems.SelectMany(cs => cs.RemoteControls))
                        {
                            controlledItems.Add(item);
                        }
                    }
                }

                PlanManager.Instance.IsChangedPlan = true;
            }

            // Runs whether or not anything was added.
            EndTool();
        }

        /// <summary>
        /// Runs the same check as CreateRc, so callers can decide whether to offer it.
        /// </summary>
        public bool CanPlaceCurrentData()
        {
            RemoteControlSystemData rcd = ToolOptions as RemoteControlSystemData;
            return rcd != null && PlanValidator.CanPlaceSystemRc(rcd, CoolingCycle.CurrentCycle);
        }
    }
}
