/*
 * Unit tests for catalogue helpers: unit address rules, the IP address counter, pipe diameter
 * rules checked against the pipe catalogue, diameter set ordering, indoor capacity range handling
 * and formatting, and the embedded Units.xml resource. IpAddressHelper keeps its counter across
 * calls, so its test resets it before and after use. The capacity range test changes the thread
 * culture and restores it in a finally block.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Xml;
using Misaro.Data;
using Misaro.Data.Helpers;
using Xunit;

namespace Misaro.Tests
{
    /// <summary>
    /// The parts of the unit catalogue path that load under Mono. ElementSharedData has a
    /// Size3D property, so UnitDataProvider.BuildUnits, the unit data classes, CalculationData
    /// (List&lt;PlotElement&gt;), CapacityRange.Create / IsInRange (OutdoorUnitData) and
    /// UnitAddress instances (PlanManager) cannot run here; of Units.xml only the embedded resource
    /// is loaded as XML.
    /// </summary>
    public class CatalogueTests
    {
        [Fact]
        public void UnitAddresses_NeedRoomInTheRange_AndAreBuiltFromDigits()
        {
            // A bus nobody uses has room in any non-empty range, none in an empty one.
            Assert.True(UnitAddress.CanCreate(4711, LesSeries.VRF, 1, 50));
            // The last two arguments act as the low and high ends of a range; the second call
            // shows that a range from 5 down to 4 counts as empty.
            Assert.False(UnitAddress.CanCreate(4711, LesSeries.VRF, 5, 4));

            // The expected values read as the parts' decimal digits in order: (1, 2, 3) gives
            // 1*100 + 2*10 + 3 = 123, and (4, 7) gives 47.
            Assert.Equal(123u, UnitAddress.GetAddressFromParts(1, 2, 3));
            Assert.Equal(47u, UnitAddress.GetAddressFromParts(4, 7));
        }

        [Fact]
        public void IpAddresses_OfSystemRcs_CountUpFrom192_168_1_1_AndRestartAfterReset()
        {
            // Only handed out and written to the plan file; nothing connects to them.
            IpAddressHelper.Reset();
            // Reset comes first because the counter is shared across the process; without it,
            // addresses handed out earlier would shift the expected first address.
            IPAddress first = IpAddressHelper.GetNextIpAddress();
            Assert.Equal("192.168.1.1", first.ToString());
            Assert.Equal("192.168.1.2", IpAddressHelper.GetNextIpAddress().ToString());

            IpAddressHelper.Reset();
            Assert.Equal("192.168.1.1", IpAddressHelper.GetNextIpAddress().ToString());
            // Resetting again leaves the counter at its start for any later code that hands out
            // addresses.
            IpAddressHelper.Reset();
        }

        [Fact]
        public void PipeDiameters_StepWithTheCapacityCode_AndAreAllInThePipeCatalogue()
        {
            // Each pair is a capacity code and its expected liquid diameter, taken on both sides
            // of a step: 300 gives 10 and 301 already gives 12, so each step's upper code still
            // belongs to the smaller diameter.
            var liquid = new (uint Code, int Diameter)[] { (300, 10), (301, 12), (400, 12), (401, 16), (650, 16), (651, 18) };
            foreach (var (code, diameter) in liquid)
            {
                Assert.Equal(diameter, PipeData.GetDiameterLiquidBetweenBranches(code));
            }
            // The same boundary check for gas, from 140 giving 16 up to 801 giving 42.
            var gas = new (uint Code, int Diameter)[] { (140, 16), (141, 18), (200, 18), (201, 22), (300, 22), (301, 28), (650, 28), (651, 35), (800, 35), (801, 42) };
            foreach (var (code, diameter) in gas)
            {
                Assert.Equal(diameter, PipeData.GetDiameterGasBetweenBranches(code));
            }

            // Every diameter the rules give has a catalogue pipe, so the part list can list it.
            for (uint code = 1; code <= 1000; code++)
            {
                Assert.NotNull(PipeData.FindPipe(PipeTypes.Liquid, PipeData.GetDiameterLiquidBetweenBranches(code)));
                Assert.NotNull(PipeData.FindPipe(PipeTypes.Gas, PipeData.GetDiameterGasBetweenBranches(code)));
                // The master-slave rules are checked the same way, including the high gas variant,
                // each against the catalogue of its own pipe type.
                Assert.NotNull(PipeData.FindPipe(PipeTypes.Liquid, PipeData.GetDiameterLiquidMasterSlaveBC(code)));
                Assert.NotNull(PipeData.FindPipe(PipeTypes.Gas, PipeData.GetDiameterGasMasterSlaveBC(code)));
                Assert.NotNull(PipeData.FindPipe(PipeTypes.Gas, PipeData.GetDiameterGasHighMasterSlaveBC(code)));
            }
            // FindPipe gives null, not an exception, when a type has no pipe of that diameter; the
            // BC T-piece liquid diameter for code 141 is one such case.
            Assert.Null(PipeData.FindPipe(PipeTypes.Liquid, 22));
            Assert.Null(PipeData.FindPipe(PipeTypes.Liquid, PipeData.GetDiameterLiquid_BC_TPiece(141)));
            // The found pipe is cast to IExportable to read the product code it carries into
            // exports.
            Assert.Equal("#007003", ((IExportable)PipeData.FindPipe(PipeTypes.Liquid, 12)).ProductCode);
            Assert.Equal("#007012", ((IExportable)PipeData.FindPipe(PipeTypes.Gas, 42)).ProductCode);

            // A liquid size with no catalogue pipe (8) moves up to 12 and liquid 16 moves to 18,
            // while liquid 18 and gas 22 come back unchanged.
            Assert.Equal(12, PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, 8));
            Assert.Equal(18, PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, 16));
            Assert.Equal(18, PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, 18));
            Assert.Equal(22, PipeData.GetNextIncreasedDiameterSize(PipeTypes.Gas, 22));
        }

        [Fact]
        public void DiameterSets_AreLargerOnlyWhenNoDiameterIsSmaller()
        {
            var set = new DiameterSet(10, 16);
            Assert.False(set.IsEmpty);
            Assert.True(DiameterSet.Empty.IsEmpty);

            var larger = new DiameterSet(12, 16);
            var mixed = new DiameterSet(10, 18, -1);
            // The ordering is partial: (12, 16) beats (10, 16) because 12 > 10 and 16 = 16, but
            // against (10, 18, -1) it is larger in the first place and smaller in the second, so
            // neither > nor < holds.
            Assert.True(larger > set);
            Assert.True(set < larger);
            Assert.False(larger > mixed);
            Assert.False(larger < mixed);
            // Equal sets are not greater, and a set with an extra third diameter counts as greater
            // than the same set without it.
            Assert.False(set > new DiameterSet(10, 16));
            Assert.True(new DiameterSet(10, 16, 12) > set);
        }

        [Fact]
        public void IndoorCapacityRange_KeepsTheSelectionInsideTheCatalogueRange()
        {
            // IDK 50 in Units.xml: coolingRange="4.5..5.6".
            var range = new IndoorCapacityRange(4.5, 5.6);
            // The collected property names show how many assignments raised PropertyChanged.
            var changes = new List<string>();
            range.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            // A new range starts at its lower end.
            Assert.Equal(4.5, range.SelectedValue);

            // Only 5.0 lies inside 4.5..5.6; 6.0 and 4.4 are rejected and leave 5.0 in place
            // instead of being clamped to an end.
            range.SelectedValue = 5.0;
            range.SelectedValue = 6.0;
            range.SelectedValue = 4.4;
            Assert.Equal(5.0, range.SelectedValue);
            range.SelectedValue = 5.6;
            Assert.Equal(5.6, range.SelectedValue);
            // The two notifications match the two accepted values, 5.0 and 5.6; rejected values
            // raise none.
            Assert.Equal(new[] { "SelectedValue", "SelectedValue" }, changes);

            // With the ends reversed no value is in range, so the start value is 0 instead of the
            // lower end.
            Assert.Equal(0, new IndoorCapacityRange(5, 4).SelectedValue);

            // FormattedRange follows the current thread culture, so the culture is saved here and
            // put back in finally for code that runs later on this thread.
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // de-DE uses a comma as the decimal separator, so 4.5 and 5.6 show as 4,5 and 5,6.
                Assert.Equal("(4,5 - 5,6 kW)", range.FormattedRange);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UnitsXml_EmbeddedInTheProgram_Loads()
        {
            // UnitDataProvider.LoadUnits reads this resource before BuildUnits.
            using (var stream = typeof(PipeData).Assembly.GetManifestResourceStream("Misaro.Units.xml"))
            {
                // GetManifestResourceStream gives null for an unknown resource name, which this
                // assertion catches; Load then throws if the XML is not well formed.
                Assert.NotNull(stream);
                new XmlDocument().Load(stream);
            }
        }
    }
}
