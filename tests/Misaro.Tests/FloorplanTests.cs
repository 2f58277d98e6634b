using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using Misaro.CoolingLoad;
using Misaro.Data;
using Xunit;

namespace Misaro.Tests
{
    /// <summary>
    /// The room plan: the parts of its path that load under Mono. FPManager (an
    /// FPPropertiesWindow field), FootPrint, Wall, RoomDrawing and the FP tools are WPF controls
    /// and shapes, so writing and reading a RoomPlan node and a room's cooling load cannot run
    /// here; the cooling-load mapping they rest on (CoolingLoadManager, CLPropertyItem) does.
    /// DuctData's id allocation is covered in FoundationTests; only explicit ids are used here.
    /// </summary>
    [Collection("DuctData")]
    public class FloorplanTests
    {
        [Fact]
        public void DuctVertices_WrittenAndReadAsThePlanFileDoes_ComeBackWithTheirId_InAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            var ducts = new List<DuctData>();
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                var points = new List<Point> { new Point(12.5, 40), new Point(-3.25, 0), new Point(1000, 7.125) };
                var drawn = new DuctData(4711) { Vertices = points };   // as FPToolDuct creates it
                ducts.Add(drawn);

                // PlanLoader writes UId and VerticesToString(), and reads them into new DuctData(uid).
                string vertices = drawn.VerticesToString();
                Assert.Equal("12.5;40,-3.25;0,1000;7.125", vertices);
                var loaded = new DuctData(drawn.UId);
                ducts.Add(loaded);
                loaded.SetVerticesFromString(vertices);
                Assert.Equal(4711u, loaded.UId);
                Assert.Equal(points, loaded.Vertices);

                // Reading replaces what the duct held before.
                loaded.SetVerticesFromString("1;2");
                Assert.Equal(new[] { new Point(1, 2) }, loaded.Vertices);

                // A duct without vertices is written as "" and comes back without any, not with (0,0).
                var empty = new DuctData(4712);
                ducts.Add(empty);
                Assert.Equal("", empty.VerticesToString());
                var emptyLoaded = new DuctData(4712);
                ducts.Add(emptyLoaded);
                emptyLoaded.SetVerticesFromString(empty.VerticesToString());
                Assert.Empty(emptyLoaded.Vertices);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                ducts.ForEach(d => d.Remove());
            }
        }

        [Fact]
        public void CoolingLoadProperties_HaveTheirDefaults_AndEachItemNameMapsBackToItsOwnProperty()
        {
            CoolingLoadManager.Init();
            CoolingLoadManager.Init();   // Wall and RoomDrawing call it again for every new element

            var expected = new Dictionary<string, (string[] Names, string Default)>
            {
                { "WallBehind", (new[] { "Indoor", "IndoorAC", "Outdoor" }, "Outdoor") },
                { "WindowShading", (new[] { "Unshaded", "ShadedInside", "ShadedOutside" }, "ShadedInside") },
                { "FloorBehind", (new[] { "Room", "RoomAC" }, "RoomAC") },
                { "CeilingBehind", (new[] { "Room", "RoomAC", "FlatRoof", "Attic" }, "RoomAC") },
            };
            foreach (var pair in expected)
            {
                Assert.Single(CLProperty.AllProperties, p => p.Key == pair.Key);
                CLProperty property = CLProperty.GetPropertyByKey(pair.Key);
                Assert.Equal(pair.Value.Names, property.Items.Select(i => i.Name));
                Assert.Equal(pair.Value.Default, property.DefaultItem.Name);
                // FPManager writes item.Name under the property's key and reads it back with
                // GetPropertyItem(key, name): each item must come back as the same object.
                foreach (CLPropertyItem item in property.Items)
                {
                    Assert.Same(item, CLPropertyItem.GetPropertyItem(pair.Key, item.Name));
                }
            }
            Assert.Same(CLProperty.GetPropertyByKey("WallBehind").DefaultItem, CoolingLoadManager.WallBehindProperty.DefaultItem);

            // "Room" exists under floor and ceiling: the key decides which one a room gets.
            Assert.NotSame(CLPropertyItem.GetPropertyItem("FloorBehind", "Room"), CLPropertyItem.GetPropertyItem("CeilingBehind", "Room"));

            // Values the load must ignore: a name of another property, wrong case, unknown or
            // missing key or value (GetStringFromAttribute gives null).
            Assert.Null(CLPropertyItem.GetPropertyItem("FloorBehind", "Attic"));
            Assert.Null(CLPropertyItem.GetPropertyItem("FloorBehind", "roomac"));
            Assert.Null(CLPropertyItem.GetPropertyItem("RoofBehind", "Room"));
            Assert.Null(CLPropertyItem.GetPropertyItem(null, "Room"));
            Assert.Null(CLPropertyItem.GetPropertyItem("WallBehind", null));
            Assert.Null(CLProperty.GetPropertyByKey("RoofBehind").DefaultItem);
        }
    }
}
