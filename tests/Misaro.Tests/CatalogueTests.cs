using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Hvrf;
using Xunit;

namespace Misaro.Tests
{
    /// <summary>
    /// Issue 4: the parts of the unit catalogue path that load under Mono. ElementSharedData has a
    /// Size3D property, so UnitDataProvider.BuildUnits, the unit data classes, CalculationData
    /// (List&lt;PlotElement&gt;), CapacityRange.Create / IsInRange (OutdoorUnitData) and
    /// UnitAddress instances (PlanManager) cannot run here; Units.xml is checked as XML against
    /// the loader's rules instead.
    /// </summary>
    public class CatalogueTests
    {
        [Fact]
        public void AddressRanges_PerAddressType_AndAddressesFromDigits()
        {
            var expected = new Dictionary<AddressType, (uint Min, uint Max, uint Length)>
            {
                { AddressType.Indoor, (1, 50, 50) },
                { AddressType.Outdoor, (51, 100, 50) },
                { AddressType.Bc, (52, 100, 49) },
                { AddressType.DeviceRc, (101, 199, 99) },
                { AddressType.SystemRc, (200, 250, 51) },
            };
            foreach (var pair in expected)
            {
                Assert.Equal(pair.Value.Min, LesAddressLookup.Ranges[pair.Key].Item1);
                Assert.Equal(pair.Value.Max, LesAddressLookup.Ranges[pair.Key].Item2);
                Assert.Equal(pair.Value.Length, LesAddressLookup.GetRangeLength(pair.Key));
            }
            Assert.Throws<KeyNotFoundException>(() => LesAddressLookup.GetRangeLength((AddressType)99));

            // A bus nobody uses has room in any non-empty range, none in an empty one.
            Assert.True(UnitAddress.CanCreate(4711, LesSeries.VRF, 1, 50));
            Assert.False(UnitAddress.CanCreate(4711, LesSeries.VRF, 5, 4));

            Assert.Equal(123u, UnitAddress.GetAddressFromParts(1, 2, 3));
            Assert.Equal(47u, UnitAddress.GetAddressFromParts(4, 7));
        }

        [Fact]
        public void IpAddresses_OfSystemRcs_CountUpFrom192_168_1_1_AndRestartAfterReset()
        {
            // Only handed out and written to the plan file; nothing connects to them.
            IpAddressHelper.Reset();
            IPAddress first = IpAddressHelper.GetNextIpAddress();
            Assert.Equal("192.168.1.1", first.ToString());
            Assert.Equal("192.168.1.2", IpAddressHelper.GetNextIpAddress().ToString());
            // PlanLoader writes ToString() and reads it back with IPAddress.Parse.
            Assert.Equal(first, IPAddress.Parse(first.ToString()));

            IpAddressHelper.Reset();
            Assert.Equal("192.168.1.1", IpAddressHelper.GetNextIpAddress().ToString());
            IpAddressHelper.Reset();
        }

        [Fact]
        public void PipeDiameters_StepWithTheCapacityCode_AndAreAllInThePipeCatalogue()
        {
            var liquid = new (uint Code, int Diameter)[] { (300, 10), (301, 12), (400, 12), (401, 16), (650, 16), (651, 18) };
            foreach (var (code, diameter) in liquid)
            {
                Assert.Equal(diameter, PipeData.GetDiameterLiquidBetweenBranches(code));
            }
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
                Assert.NotNull(PipeData.FindPipe(PipeTypes.Liquid, PipeData.GetDiameterLiquidMasterSlaveBC(code)));
                Assert.NotNull(PipeData.FindPipe(PipeTypes.Gas, PipeData.GetDiameterGasMasterSlaveBC(code)));
                Assert.NotNull(PipeData.FindPipe(PipeTypes.Gas, PipeData.GetDiameterGasHighMasterSlaveBC(code)));
            }
            Assert.Null(PipeData.FindPipe(PipeTypes.Liquid, 22));
            Assert.Null(PipeData.FindPipe(PipeTypes.Liquid, PipeData.GetDiameterLiquid_BC_TPiece(141)));
            Assert.Equal("#007003", ((IExportable)PipeData.FindPipe(PipeTypes.Liquid, 12)).ProductCode);
            Assert.Equal("#007012", ((IExportable)PipeData.FindPipe(PipeTypes.Gas, 42)).ProductCode);

            Assert.Equal(12, PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, 8));
            Assert.Equal(18, PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, 16));
            Assert.Equal(18, PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, 18));
            Assert.Equal(22, PipeData.GetNextIncreasedDiameterSize(PipeTypes.Gas, 22));
        }

        [Fact]
        public void DiameterSets_AreLargerOnlyWhenNoDiameterIsSmaller_AndWaterPipesHaveOnlyLiquid()
        {
            var set = new DiameterSet(10, 16);
            Assert.Equal(-1, set.DiameterGasHigh);
            Assert.Equal(PipeSystemType.Refrigerant, set.PipeSystemType);
            Assert.False(set.IsEmpty);
            Assert.True(DiameterSet.Empty.IsEmpty);

            var larger = new DiameterSet(12, 16);
            var mixed = new DiameterSet(10, 18, -1);
            Assert.True(larger > set);
            Assert.True(set < larger);
            Assert.False(larger > mixed);
            Assert.False(larger < mixed);
            Assert.False(set > new DiameterSet(10, 16));
            Assert.True(new DiameterSet(10, 16, 12) > set);

            // The one-argument DiameterSet the HVRF code asked for is now (liquid, -1, -1).
            DiameterSet water = HvrfCalculator.GetDefaultWaterPipeValues();
            Assert.Equal(20, water.DiameterLiquid);
            Assert.Equal(-1, water.DiameterGasLow);
            Assert.Equal(-1, water.DiameterGasHigh);
            Assert.Equal(PipeSystemType.Water, water.PipeSystemType);
        }

        [Fact]
        public void IndoorCapacityRange_KeepsTheSelectionInsideTheCatalogueRange()
        {
            // IDK 50 in Units.xml: coolingRange="4.5..5.6".
            var range = new IndoorCapacityRange(4.5, 5.6);
            var changes = new List<string>();
            range.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            Assert.Equal(4.5, range.SelectedValue);

            range.SelectedValue = 5.0;
            range.SelectedValue = 6.0;
            range.SelectedValue = 4.4;
            Assert.Equal(5.0, range.SelectedValue);
            range.SelectedValue = 5.6;
            Assert.Equal(5.6, range.SelectedValue);
            Assert.Equal(new[] { "SelectedValue", "SelectedValue" }, changes);

            Assert.Equal(0, new IndoorCapacityRange(5, 4).SelectedValue);

            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("(4,5 - 5,6 kW)", range.FormattedRange);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TPieceDiameters_AreWrittenInletFirst_ThenLargerAndSmallerOutlet()
        {
            Assert.Equal("16/12/10", new TPiece { Diameter1 = 10, Diameter2 = 16, Diameter3 = 12 }.DiametersToOrderedString());
            Assert.Equal("16/12/10", new TPiece { Diameter1 = 12, Diameter2 = 16, Diameter3 = 10 }.DiametersToOrderedString());
            Assert.Equal("16/10/-1", new TPiece { Diameter2 = 16, Diameter3 = 10 }.DiametersToOrderedString());
        }

        private static string FindRepoFile(string relativePath)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null)
            {
                string candidate = Path.Combine(dir.FullName, relativePath);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
                dir = dir.Parent;
            }
            throw new FileNotFoundException(relativePath + " not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        [Fact]
        public void UnitsXml_ShippedWithTheProgram_FollowsTheLoaderRules()
        {
            string path = FindRepoFile(Path.Combine("001_Misaro", "src", "Units.xml"));
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(path);
            using (var stream = typeof(PipeData).Assembly.GetManifestResourceStream("Misaro.Units.xml"))
            {
                Assert.NotNull(stream);
                using (var reader = new StreamReader(stream))
                {
                    Assert.Equal(File.ReadAllText(path), reader.ReadToEnd());
                }
            }

            var errors = new List<string>();
            XmlElement[] All(string xpath) => doc.SelectNodes(xpath).Cast<XmlElement>().ToArray();
            HashSet<string> Values(string xpath, string attribute) =>
                new HashSet<string>(All(xpath).Where(e => e.HasAttribute(attribute)).Select(e => e.GetAttribute(attribute)));
            string Label(XmlElement e) => e.HasAttribute("name") ? e.GetAttribute("name") : e.GetAttribute("id");
            bool IsUInt(string s) => uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out _);
            bool IsNumber(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            void Required(string xpath, string attribute, Func<string, bool> valid)
            {
                foreach (XmlElement e in All(xpath))
                {
                    if (!e.HasAttribute(attribute) || !valid(e.GetAttribute(attribute)))
                        errors.Add($"{e.Name} '{Label(e)}': {attribute}='{e.GetAttribute(attribute)}'");
                }
            }
            void References(string xpath, string attribute, HashSet<string> targets, params string[] allowed)
            {
                foreach (XmlElement e in All(xpath).Where(e => e.HasAttribute(attribute)))
                {
                    string value = e.GetAttribute(attribute);
                    if (allowed.Contains(value))
                        continue;
                    foreach (string reference in value.Split(','))
                    {
                        if (!targets.Contains(reference))
                            errors.Add($"{e.Name} '{Label(e)}': {attribute} names unknown '{reference}'");
                    }
                }
            }

            // productCode: exactly 6 characters (else 000000), and unique, as the loader indexes by it.
            var codes = All("//*[@productCode]").Select(e => e.GetAttribute("productCode")).ToList();
            errors.AddRange(codes.Where(c => c.Length != 6).Select(c => "productCode not 6 characters: " + c));
            errors.AddRange(codes.GroupBy(c => c).Where(g => g.Count() > 1).Select(g => "duplicate productCode " + g.Key));
            var ids = All("//*[@id]").Select(e => e.GetAttribute("id")).ToList();
            errors.AddRange(ids.GroupBy(c => c).Where(g => g.Count() > 1).Select(g => "duplicate id " + g.Key));

            // Attributes read without a check (a missing or bad one aborts the load).
            Required("Units/RCs/DeviceRCs/Control", "description", s => true);
            Required("Units/RCs/DeviceRCs/Control", "addressableUnits", IsUInt);
            Required("Units/RCs/DeviceRCs/Control", "timer", s => true);
            Required("Units/RCs/*/Control", "bus", s => bool.TryParse(s, out _));
            Required("Units/TPieces/TPiece", "maxCapacity", s => s == "*" || IsUInt(s));
            Required("Units/MultiTPieces/MultiTPiece", "ports", IsUInt);
            Required("Units/MultiTPieces/MultiTPiece", "maxCapacity", IsUInt);
            Required("Units/*/BC | Units/BranchBoxes/BranchBox", "ports", IsUInt);
            Required("Units/IndoorUnits/Unit/Model/Capacity", "gas", s => true);
            Required("Units/IndoorUnits/Unit/Model/Capacity", "liq", s => true);
            Required("Units/IndoorUnits/Unit[@unitType] | Units/IndoorUnits/Unit/Model[@unitType]", "unitType",
                s => Enum.GetNames(typeof(IndoorUnitTypes)).Contains(s));
            Required("Units/IndoorUnits/Unit[@LesSeries]", "LesSeries", s => Enum.GetNames(typeof(LesSeries)).Contains(s));
            Required("Units/RCs/SystemRCs/Control[@systemControlOptions]", "systemControlOptions",
                s => Enum.TryParse(s, true, out SystemControlOptions _));

            // References by productCode.
            var allCodes = new HashSet<string>(codes);
            References("Units/Miscellaneous/Element", "isAccessoryOf", allCodes);
            References("Units/IndoorUnits//*", "irReceivers", Values("Units/Miscellaneous/Element", "productCode"));
            References("//*", "replacedBy", allCodes, "000000");
            References("//*", "powerUnit", allCodes);
            References("//*", "expansionController", allCodes);
            References("//*", "nextLargerDevice", Values("Units/RCs/SystemRCs/Control", "productCode"));
            References("//*", "nextSmallerDevice", Values("Units/RCs/SystemRCs/Control", "productCode"));
            var rcsAndOptions = Values("Units/RCs/*/Control | Units/RCs/Options/OptionGroup/Item", "productCode");
            Assert.Contains("128659", rcsAndOptions);
            Assert.Contains("104630", rcsAndOptions);

            // References by name or id.
            var standardBcs = Values("Units/StandardBCs/BC", "name");
            var masterBcs = Values("Units/MasterBCs/BC", "name");
            var slaveBcs = Values("Units/SlaveBCs/BC", "name");
            References("Units/OutdoorUnits/Unit/Model/Capacity", "stdBCs", standardBcs, "*");
            References("Units/OutdoorUnits/Unit/Model/Capacity", "masterBCs", masterBcs, "*");
            References("Units/OutdoorUnits/Unit/Model/Capacity", "slaveBCs", slaveBcs, "*");
            References("Units/MasterBCs/BC", "slaves", slaveBcs);
            References("Units/SlaveBCs/BC", "masters", masterBcs);
            References("Units/OutdoorUnits/Unit/Model/Capacity", "hydroUnit", Values("Units/HydroUnits/HydroUnit", "name"));
            References("Units/IndoorUnits//*", "adaptedUnits", Values("Units/IndoorUnits/Unit[@LesSeries='M']", "name"));
            var outdoorIds = Values("Units/OutdoorUnits/Unit/Model/Capacity", "id");
            References("Units/OutdoorUnits/Unit/Model/Capacity", "basedOnIds", outdoorIds);
            foreach (XmlElement e in All("Units/IndoorUnits//*[@outdoorUnits]"))
            {
                foreach (string entry in e.GetAttribute("outdoorUnits").Split(','))
                {
                    if (!MatchesOutdoorIds(entry, outdoorIds))
                        errors.Add($"outdoorUnits entry '{entry}' matches no outdoor unit id");
                }
            }
            // The loader groups every outdoor id by its first three '_' parts once any indoor unit
            // names outdoor units, and an id of exactly two parts throws there.
            if (All("Units/IndoorUnits//*[@outdoorUnits]").Any())
                errors.AddRange(outdoorIds.Where(id => id.Split('_').Length == 2).Select(id => "outdoor id with one '_': " + id));

            // Outdoor series: S, Y and R2, each with two or more capacities the loader takes.
            foreach (XmlElement unit in All("Units/OutdoorUnits/Unit"))
            {
                if (!new[] { "S", "Y", "R2" }.Contains(unit.GetAttribute("name")))
                    errors.Add("outdoor Unit name " + unit.GetAttribute("name"));
            }
            foreach (string series in new[] { "S", "Y", "R2" })
            {
                var taken = All($"Units/OutdoorUnits/Unit[@name='{series}']/Model[@name and @suffix]/Capacity")
                    .Where(c => IsUInt(c.GetAttribute("code")) && IsNumber(c.GetAttribute("cooling")) && IsNumber(c.GetAttribute("heating"))
                                && int.TryParse(c.GetAttribute("gas"), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                                && int.TryParse(c.GetAttribute("liq"), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                                && IsUInt(c.GetAttribute("maxIndoor")) && IsNumber(c.GetAttribute("maxLiqAddAmount"))
                                && (series != "R2" || (c.GetAttribute("pipeLimits").Split(';').Length == 2 && c.GetAttribute("pipeLimits").Split(';').All(IsNumber))))
                    .Select(c => c.GetAttribute("code"))
                    .Distinct();
                if (taken.Count() < 2)
                    errors.Add($"series {series} has fewer than two capacities");
            }

            Assert.Empty(errors);
        }

        /// <summary>
        /// UnitDataProvider.AssignOutdoorUnitsToIndoorUnit: a plain id, or one part "a..b" that in
        /// the third of three parts names the groups A_B_a..A_B_b, and elsewhere is put in place.
        /// </summary>
        private static bool MatchesOutdoorIds(string entry, ICollection<string> ids)
        {
            if (!entry.Contains(".."))
                return ids.Contains(entry);

            string[] parts = entry.Split('_');
            string range = parts.First(p => p.Contains(".."));
            string[] bounds = range.Split(new[] { ".." }, StringSplitOptions.None);
            if (bounds.Length != 2 || !uint.TryParse(bounds[0], out uint left) || !uint.TryParse(bounds[1], out uint right))
                return false;

            for (uint i = left; i <= right; i++)
            {
                string number = i.ToString(CultureInfo.InvariantCulture);
                if (parts.Length == 3
                        ? ids.Any(id => id.Split('_').Length > 2 && string.Join("_", id.Split('_').Take(3)) == parts[0] + "_" + parts[1] + "_" + number)
                        : ids.Contains(entry.Replace(range, number)))
                    return true;
            }
            return false;
        }
    }
}
