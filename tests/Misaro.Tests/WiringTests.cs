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
    }
}
