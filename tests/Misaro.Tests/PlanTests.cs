using System;
using Misaro.Core;
using Misaro.Data;
using Misaro.Tracing;
using Xunit;
using Xunit.Abstractions;

namespace Misaro.Tests
{
    public class PlanTests
    {
        private readonly ITestOutputHelper _o;
        public PlanTests(ITestOutputHelper o) { _o = o; }

        [Fact] public void P1_ControlSystem() { var n = ControlSystem.ControlSystems.Count; _o.WriteLine("cs " + n); var c = ControlSystem.CreateControlSystem(); _o.WriteLine("id " + c.UId); }
        [Fact] public void P2_CoolingCycle() { var n = CoolingCycle.CoolingCycles.Count; _o.WriteLine("cc " + n); }
        [Fact] public void P3_UnitAddress() { var a = new UnitAddress(77, LesSeries.VRF, AddressType.Indoor); _o.WriteLine("a " + a.Address); }
        [Fact] public void P4_PlanManager() { _o.WriteLine("pm " + PlanManager.Instance.ExpertMode); }
        [Fact] public void P5_Tracer() { Tracer.TracingEnabled = true; Tracer.AddMessage("x"); _o.WriteLine(Tracer.GetMessagesByCategory(TracingCategories.Note)); Tracer.ClearMessages(); Tracer.TracingEnabled = false; }
        [Fact] public void P6_Validator() { _o.WriteLine("v " + PlanValidator.CanPlaceOutdoorRefrigerantInFloor(null, null)); }
        [Fact] public void P7_Floor() { _o.WriteLine("f " + typeof(Floor).GetFields().Length); Floor.PlotElementAdded += (s, e) => { }; }
        [Fact] public void P8_FPManager() { _o.WriteLine("fp " + Misaro.Floorplan.FPManager.IsChangedFloorPlan); }
    }
}
