/*
 * Wraps one IPlanElement, fixed at construction, as the payload of an event.
 */
using System;
using Misaro.Data;

namespace Misaro.Core
{
    public class PlanItemEventArgs : EventArgs
    {
        public IPlanElement PlanElement { get; }

        public PlanItemEventArgs(IPlanElement pElm)
        {
            PlanElement = pElm;
        }
    }
}
