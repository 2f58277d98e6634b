using Misaro.Wiring.ViewModel;
using Xunit;

namespace Misaro.Tests
{
    /// <summary>
    /// The wiring overlay's bus elements (issue 11). Only the elements that hold no plot element
    /// and no catalogue data load under Mono; the bus layout itself (WiringControlSystem,
    /// WiringSystemControlsViewModel, WiringCycleViewModel, WiringGroup with indoor units) needs
    /// ControlSystem, SystemRemoteControl or PlotElement and does not.
    /// </summary>
    public class WiringTests
    {
        [Fact]
        public void PowerUnit_HangsOnTb7WithoutTb3OrAPortOfItsOwn_UnlikeTheBaseElement()
        {
            // WiringControlSystem marks the last element with a TB7 connection IsLast and every
            // element from it on IsBehindTb7Elements, so a power unit can close the TB7 run.
            WiringElement powerUnit = new WiringElementPowerUnit(null);
            Assert.True(powerUnit.HasTb7Connection);
            Assert.False(powerUnit.HasTb3Connection);
            Assert.False(powerUnit.HasTb7Port);

            // A booster keeps the base rule: no bus connection, but a TB7 port.
            WiringElement booster = new WiringElementTransmissionBooster();
            Assert.False(booster.HasTb7Connection);
            Assert.False(booster.HasTb3Connection);
            Assert.True(booster.HasTb7Port);
        }
    }
}
