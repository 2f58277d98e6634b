/*
 * Tests for shared helpers, each reached through the code that uses it: DuctData id allocation,
 * the unit loader's private series parsers, and the format strings in Resources. The series
 * parsers are private, so ReadSeries builds an XML attribute and calls them by reflection. The
 * xUnit collection "DuctData" is shared with FloorplanTests, so xUnit runs the two classes one
 * after the other, never in parallel. They need that because both create and remove ducts in the
 * static DuctData.Ducts list.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using Misaro.Data;
using Misaro.Properties;
using Xunit;

namespace Misaro.Tests
{
    /// <summary>
    /// The helpers and Properties, through the first-commit code that uses them.
    /// ControlSystem and CoolingCycle (UidHelper) touch PresentationCore/-Framework and cannot
    /// run under Mono; DuctData takes the same UidHelper path and does load. The backup naming
    /// (FileHelper through BackupManager/BackupFileItem) is covered in PlanFileTests.
    /// </summary>
    [Collection("DuctData")]
    public class FoundationTests
    {
        [Fact]
        public void DuctIds_AreTheSmallestFreeFromOne_AndFreedIdsAreGivenOutAgain()
        {
            // Empties the shared list first, because the expected ids below assume that no id is
            // taken yet. The loop walks a copy, so each Remove does not change the list being
            // enumerated.
            foreach (var duct in DuctData.Ducts.ToList())
            {
                duct.Remove();
            }
            try
            {
                new DuctData(0);                     // 0 means "no id" and blocks nothing
                Assert.Equal(1u, new DuctData().UId); // new duct from the tool
                var second = new DuctData();
                Assert.Equal(2u, second.UId);
                new DuctData(5);                     // a duct read from a plan file keeps its id
                // Ids 1 and 2 are taken and 5 was given explicitly, so 3 is the smallest free id.
                Assert.Equal(3u, new DuctData().UId);
                second.Remove();
                // Removing the second duct frees 2, which is then the smallest free id. After that
                // the next ids are 4, and then 6, because 5 is still held.
                Assert.Equal(2u, new DuctData().UId);
                Assert.Equal(4u, new DuctData().UId);
                Assert.Equal(6u, new DuctData().UId);
            }
            finally
            {
                // Removes everything this test made, so the other test in this collection starts
                // with no ducts.
                foreach (var duct in DuctData.Ducts.ToList())
                {
                    duct.Remove();
                }
            }
        }

        /// <summary>
        /// A null value passes a null attribute, which stands for a missing "series" attribute. Any
        /// other value is set on a throwaway &lt;Control series="..."/&gt; element. The loader is
        /// then called with (attribute, fallback).
        /// </summary>
        private static T ReadSeries<T>(string loaderMethod, string value, T fallback)
        {
            XmlAttribute attribute = null;
            if (value != null)
            {
                var doc = new XmlDocument();
                doc.LoadXml("<Control/>");
                attribute = doc.CreateAttribute("series");
                attribute.Value = value;
                doc.DocumentElement.Attributes.Append(attribute);
            }
            MethodInfo method = typeof(UnitDataProvider).GetMethod(loaderMethod, BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                return (T)method.Invoke(null, new object[] { attribute, fallback });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the loader's own exception, so Assert.Throws sees the ArgumentException
                // and not the reflection wrapper.
                throw e.InnerException;
            }
        }

        [Fact]
        public void SeriesAttributes_OfRcsAndTPieces_AreReadAsFlagLists_ByTheUnitLoader()
        {
            const string les = "GetLesSeriesFromXmlAttribute";
            const string outdoor = "GetOutdoorUnitSeriesFromXmlAttribute";

            // A missing or empty attribute gives the fallback. The lines below expect names to be
            // trimmed and matched without regard to case, and comma-separated names to be combined
            // as flags.
            Assert.Equal(LesSeries.All, ReadSeries(les, null, LesSeries.All));
            Assert.Equal(LesSeries.All, ReadSeries(les, "", LesSeries.All));
            Assert.Equal(LesSeries.M, ReadSeries(les, "M", LesSeries.All));
            Assert.Equal(LesSeries.VRF | LesSeries.M, ReadSeries(les, "VRF, M", LesSeries.All));
            Assert.Equal(LesSeries.Foreigns, ReadSeries(les, "M|MrSlim", LesSeries.All));
            Assert.Equal(LesSeries.VRF, ReadSeries(les, "vrf", LesSeries.All));

            Assert.Equal(OutdoorUnitSeries.S | OutdoorUnitSeries.Y, ReadSeries(outdoor, "S,Y", OutdoorUnitSeries.All));
            Assert.Equal(OutdoorUnitSeries.R2, ReadSeries(outdoor, " R2 ", OutdoorUnitSeries.All));
            // An unknown name such as "X" makes the whole read throw, not just skip that name.
            Assert.Throws<ArgumentException>(() => ReadSeries(outdoor, "S, X", OutdoorUnitSeries.All));
        }

        [Fact]
        public void Resources_TheCodeFormats_TakeEveryArgumentItPasses()
        {
            // Text and the number of arguments the code's string.Format call passes.
            var formatted = new (string Text, int Arguments)[]
            {
                (Resources.Note_numImportedPrices, 2),
                (Resources.Warning_ElementsOutsidePlan, 1),
                (Resources.Note_CustomCapacityMultiplierReset, 1),
                (Resources.Warning_IndoorUnitNotCompatibleWithOutdoorUnit, 1),
                (Resources.Warning_NoSuitableOutdoorModelFound, 1),
                (Resources.Warning_UnitCannotBeConnectedToOutdoorUnitSY, 1),
                (Resources.Error_MaxPipeLengthBetweenHBCs, 1),
                (Resources.Error_MaxDistanceBeforeBranchBoxes, 2),
                (Resources.Error_MaxDistanceAfterBranchBoxes, 2),
                (Resources.Error_MaxCapacityOfIndoorUnitsOnSlaveHbc, 1),
                (Resources.Error_CapacityOfIndoorUnitsOnMasterHbcPortBlockExceeded, 2),
                (Resources.Error_MaxCapacityOfIndoorUnitsOnMasterHbc, 1),
                (Resources.Warning_IndoorUnitIsNotCompatibleWithThisBc, 1),
                (Resources.Warning_CannotConnectToBcBecauseMaximumNumberOfIndoorUnitsOrCapacityExceeds, 2),
                (Resources.Warning_CannotConnectToBcBecauseMaximumNumberOfTpiecesOnPortExceeds, 1),
            };

            foreach (var (text, arguments) in formatted)
            {
                Assert.False(string.IsNullOrEmpty(text));
                // Passes one distinct marker per argument, for example "<arg0>" and "<arg1>" for
                // two. A placeholder index above the count would make string.Format throw. A
                // placeholder that is missing would leave its marker out of the result.
                object[] markers = Enumerable.Range(0, arguments).Select(i => (object)("<arg" + i + ">")).ToArray();
                string result = string.Format(text, markers);
                foreach (object marker in markers)
                {
                    Assert.Contains((string)marker, result);
                }
                // A leftover "{" would come from an escaped "{{" or from braces outside a
                // placeholder.
                Assert.DoesNotContain("{", result);
            }
        }
    }
}
