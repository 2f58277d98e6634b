/*
 * Serializes the current plan into the XML request sent to DesignToolInterface and keeps the
 * reply. ExportPlan starts the server and writes a root "DT" element holding one or more "Project"
 * elements and one "RefSystem" per cooling cycle that has an outdoor unit. It then sends the text
 * and stores the result in LastResponse. Inside each RefSystem, WriteChildren walks the unit tree
 * depth first from the outdoor unit; every unit becomes a closed, flat "Unit" sibling, and the
 * tree shape is carried only by each unit's ParentUnitID. Numbers are formatted with one culture,
 * chosen at the start of ExportPlan and passed down through every writer method.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Misaro.Data.Helpers;
using Misaro.Properties;
using Misaro.Utils;

namespace Misaro.BlackBoxCommunication
{
    /// <summary>
    /// Converter creating the DesignTool xml input
    /// </summary>
    public class BlackBoxXmlConverter
    {
        #region Constants

        /// <summary>
        /// Indicates that indoor unit mode is off
        /// </summary>
        public const bool IndoorUnitOperate = false;

        /// <summary>
        /// Whether xml comments should be written in Debug mode
        /// </summary>
        private const bool WriteXmlCommentsInDebugMode = false;

        #endregion Constants

        #region Fields

        /// <summary>
        /// Created lazily on first access of Instance; with the constructor private, Instance is
        /// the only way to obtain the converter.
        /// </summary>
        private static BlackBoxXmlConverter _instance;

        /// <summary>
        /// Backing field for LastResponse; null until the first export finishes, after an export
        /// that could not start the server or whose request failed, and after Reset.
        /// </summary>
        private DesignToolResponse _lastResponse;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Private constructor
        /// </summary>
        private BlackBoxXmlConverter() { }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets the singleton instance
        /// </summary>
        public static BlackBoxXmlConverter Instance
        {
            get { return _instance ?? (_instance = new BlackBoxXmlConverter()); }
        }

        /// <summary>
        /// Gets the last design tool response
        /// </summary>
        public DesignToolResponse LastResponse
        {
            get { return _lastResponse; }
            private set
            {
                _lastResponse = value;
                // Refreshed on every assignment, including assignments of null on failure or
                // Reset, so it marks the last change of LastResponse rather than the last
                // successful reply.
                LastResponseTimestamp = DateTime.Now;
            }
        }

        /// <summary>
        /// Gets the timestamp of last response
        /// </summary>
        public DateTime LastResponseTimestamp { get; private set; }

        /// <summary>
        /// Whether validation has been started
        /// </summary>
        public bool IsValidating { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Exports current plan
        /// </summary>
        /// <returns>Task returning DesignToolResponse object, null if an error occurred</returns>
        public async Task<DesignToolResponse> ExportPlan()
        {
            // Set before any await, so callers polling IsValidating see the export as busy while
            // the server starts and the request is in flight; it is cleared again before each of
            // the two returns below.
            IsValidating = true;

            // start server
            await DesignToolInterface.StartServer();
            // If the server did not reach Running, nothing is built or sent, and the null result
            // is also stored as LastResponse.
            if (DesignToolInterface.ServerState != DesignToolServerState.Running)
            {
                IsValidating = false;
                LastResponse = null;
                return null;
            }

            // create xml input
            var culture = Settings.Default.DesignToolCulture;
            // An invariant-culture setting is replaced by the user's current culture, so numbers
            // follow local formatting; for example, under a German culture 2.5 is written as
            // "2,5".
            if (ReferenceEquals(CultureInfo.InvariantCulture, culture))
                culture = CultureInfo.CurrentCulture;
            var settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 };
            string xml;
            using (var ms = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(ms, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("DT");

                    // The count covers the indoor units of the whole plan, not of one cycle. Above
                    // 50, each RefSystem gets its own Project wrapper; otherwise one Project holds
                    // all of them. For example, 60 indoor units over three cycles yield three
                    // Project elements, each repeating the project settings.
                    var any = PlotElement.PlotElements.OfType<PlotElementIndoorUnit>().Count() > 50;
                    if (!any)
                        WriteStartProject(writer, culture);
                    foreach (var cycle in CoolingCycle.CoolingCycles)
                    {

                        var outdoorUnit = cycle.OutdoorUnit;
                        // Cycles without an outdoor unit produce no element at all, and in the
                        // split mode also no empty Project, because the skip happens before
                        // WriteStartProject.
                        if (outdoorUnit == null) continue;
                        if (any)
                            WriteStartProject(writer, culture);
                        writer.WriteStartElement("RefSystem");
                        writer.WriteAttributeString("ID", cycle.UId.ToString());
                        // Starts the recursive walk at the outdoor unit with no parent and no
                        // connector, which is the only element WriteChildren writes without both.
                        WriteChildren(writer, outdoorUnit, null, null, culture);
                        writer.WriteEndElement();
                        if (any)
                            writer.WriteEndElement();
                    }
                    if (!any)
                        writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                // Read only after the inner using block has disposed the writer, because XmlWriter
                // buffers its output and the stream is incomplete until then.
                xml = Encoding.UTF8.GetString(ms.ToArray());
            }

            // validate
            try
            {
                var input = xml;
                // An exception from sending or from building the response is caught below and
                // turns into a null LastResponse instead of propagating.
                var output = await DesignToolInterface.SendRequest(xml);

                LastResponse = new DesignToolResponse(input, output);
            }
            catch (Exception)
            {
                LastResponse = null;
            }

            IsValidating = false;

            // Returns the stored response, so the caller gets the same object that LastResponse
            // exposes.
            return LastResponse;
        }

        /// <summary>
        /// Writes the start attributes and children of the "Project" element
        /// </summary>
        /// <param name="w"></param>
        /// <param name="culture"></param>
        private void WriteStartProject(XmlWriter w, CultureInfo culture)
        {
            // Opens a Project element and leaves it open: the caller writes the RefSystem elements
            // into it and closes it itself.
            var manager = PlanManager.Instance;

            // project element
            w.WriteStartElement("Project");
            // The four unit attributes are fixed strings; temperatures, lengths, heights and
            // capacities written later are sent as plain numbers under these units.
            w.WriteAttributeString("Frequency", manager.Frequency.SelectedItem.ToString(culture));
            w.WriteAttributeString("TemperatureUnit", "Celsius");
            w.WriteAttributeString("RefrigerantChargeUnit", "kg");
            w.WriteAttributeString("LengthUnit", "m");
            w.WriteAttributeString("CapacityUnit", "kW");
            {
                // property element
                w.WriteStartElement("Property");
                w.WriteAttributeString("ContractNo", "XXXXXX");
                w.WriteAttributeString("CustomersName1", "XXXXXX");
                w.WriteAttributeString("CustomersName2", "XXXXXX");
                // Only the two titles come from the plan; the remaining Property attributes are
                // constant strings, and every Check flag is "False".
                w.WriteAttributeString("Title1", manager.ProjectName);
                w.WriteAttributeString("Title2", manager.ProjectDescription);
                w.WriteAttributeString("CheckTitle1", "False");
                w.WriteAttributeString("CheckTitle2", "False");
                w.WriteAttributeString("Comment1", "XXXXXX");
                w.WriteAttributeString("Comment2", "XXXXXX");
                w.WriteAttributeString("Comment3", "XXXXXX");
                w.WriteAttributeString("Comment4", "XXXXXX");
                w.WriteAttributeString("CheckComment1", "False");
                w.WriteAttributeString("CheckComment2", "False");
                w.WriteAttributeString("CheckComment3", "False");
                w.WriteAttributeString("CheckComment4", "False");
                w.WriteAttributeString("Remarks", "XXXXXX");
                w.WriteAttributeString("CheckRemarks", "False");
                w.WriteEndElement(); // property
            }
            {
                // capacity setting
                w.WriteStartElement("CapacitySetting");
                // bool.ToString yields "False" for the constant, matching the capitalization of
                // the literal flags above.
                w.WriteAttributeString("IndoorUnitOperate", IndoorUnitOperate.ToString());
                w.WriteAttributeString("MaxCapacity", manager.MaxCapacity.SelectedItem.ToString(culture));
                w.WriteEndElement();
            }
            {
                //design condition
                w.WriteStartElement("DesignCondition");
                w.WriteAttributeString("CoolingOutdoorDryBulbTemperature", manager.CoolingOutdoorDryBulbTemperature.ToString(culture));
                w.WriteAttributeString("HeatingOutdoorWetBulbTemperature", manager.HeatingOutdoorWetBulbTemperature.ToString(culture));
                w.WriteAttributeString("CoolingIndoorWetBulbTemperature", manager.CoolingIndoorWetBulbTemperature.ToString(culture));
                w.WriteAttributeString("HeatingIndoorDryBulbTemperature", manager.HeatingIndoorDryBulbTemperature.ToString(culture));
                w.WriteAttributeString("CoolingInletWaterTemperature", manager.CoolingInletWaterTemperature.ToString(culture));
                w.WriteAttributeString("HeatingInletWaterTemperature", manager.HeatingInletWaterTemperature.ToString(culture));
                w.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes element attributes, children elements and child element attributes for the passed item and its children
        /// </summary>
        /// <param name="w"></param>
        /// <param name="unit">the element to consider</param>
        /// <param name="parent">the parent of the passed element</param>
        /// <param name="connector">the connector between the passed element and its parent</param>
        /// <param name="culture"></param>
        private void WriteChildren(XmlWriter w, PlotElement unit, PlotElement parent, IPipe connector, CultureInfo culture)
        {
            // The outdoor unit is written by its own method. Any other element is written only
            // when both a parent and a connector are known. An element with neither ends the walk,
            // so its children are not visited.
            if (unit is PlotElementOutdoorUnit outdoorUnit)
                WriteOutdoorUnit(w, outdoorUnit, culture);
            else if (parent != null && connector != null)
                WriteUnit(w, unit, parent, connector, culture);
            else return;
            // Children are visited even when WriteUnit skipped the current element (unsupported
            // type, sub connector, connector without T-pieces), so the walk passes through such
            // elements and their children still appear. Each written parent precedes its children.
            foreach (var childUnitInfo in unit.GetChildren())
            {
                WriteChildren(w, childUnitInfo.Element, unit, childUnitInfo.Connector, culture);
            }
        }

        /// <summary>
        /// Writes attributes of OutdoorUnit to the passed xml output
        /// </summary>
        /// <param name="w">the xml output</param>
        /// <param name="unit">the outdoor unit</param>
        /// <param name="culture"></param>
        private static void WriteOutdoorUnit(XmlWriter w, PlotElementOutdoorUnit unit, CultureInfo culture)
        {
            // Writes nothing when the writer, unit or its properties are missing; WriteChildren
            // still continues into the children.
            var data = unit?.UnitProperties;
            if (w == null || unit == null || data == null) return;
            // outdoor unit
            {
                w.WriteStartElement("Unit");
                w.WriteAttributeString("ID", unit.ElementUid.ToString());
                w.WriteAttributeString("Model", "Outdoor");
                w.WriteAttributeString("ModelName", unit.ToBlackBoxName());
                // Formatted once and reused for Height2 and Height3, so all base units report the
                // outdoor unit's height; a NaN height becomes "0" through GetHeight.
                var height = GetHeight(unit).ToString(culture);
                w.WriteAttributeString("Height", height);
                if (unit.SupportsVaporizationTemperature)
                    w.WriteAttributeString("ETControl", unit.VaporizationTemperature.ToString());
                // With base units, segment A is sent as zero length and zero bends. Two base units
                // send segments B and C from the unit; three send B and C as zero and D and E from
                // the unit. Any other count writes only the zero A segment.
                if (data.HasBaseUnits)
                {
                    w.WriteAttributeString("PipeLengthA", 0d.ToString(culture));
                    w.WriteAttributeString("BendA", 0.ToString(culture));
                    var basCount = data.BaseUnits.Count;
                    if (basCount == 2)
                    {
                        w.WriteAttributeString("Height2", height);
                        w.WriteAttributeString("PipeLengthB", unit.PipeB.ToString(culture));
                        w.WriteAttributeString("BendB", unit.BendB.ToString(culture));
                        w.WriteAttributeString("PipeLengthC", unit.PipeC.ToString(culture));
                        w.WriteAttributeString("BendC", unit.BendC.ToString(culture));
                    }
                    else if (basCount == 3)
                    {
                        w.WriteAttributeString("Height2", height);
                        w.WriteAttributeString("PipeLengthB", 0d.ToString(culture));
                        w.WriteAttributeString("BendB", 0.ToString(culture));
                        w.WriteAttributeString("PipeLengthC", 0d.ToString(culture));
                        w.WriteAttributeString("BendC", 0.ToString(culture));
                        w.WriteAttributeString("Height3", height);
                        w.WriteAttributeString("PipeLengthD", unit.PipeD.ToString(culture));
                        w.WriteAttributeString("BendD", unit.BendD.ToString(culture));
                        w.WriteAttributeString("PipeLengthE", unit.PipeE.ToString(culture));
                        w.WriteAttributeString("BendE", unit.BendE.ToString(culture));
                    }
                }
                else
                {
                    // Without base units, segment A carries the unit's own pipe length and bends.
                    w.WriteAttributeString("PipeLengthA", unit.PipeA.ToString(culture));
                    w.WriteAttributeString("BendA", unit.BendA.ToString(culture));
                }
                // Closed before any child is written, so children become siblings in RefSystem
                // rather than nested elements.
                w.WriteEndElement(); // unit
            }
        }

        /// <summary>
        /// Writes custom attribtes of the passed item
        /// </summary>
        /// <param name="w"></param>
        /// <param name="unit">the item</param>
        /// <param name="parent">the parent element of the passed item</param>
        /// <param name="culture"></param>
        private static void WriteCustomUnitAttributes(XmlWriter w, PlotElement unit, PlotElement parent,
            CultureInfo culture)
        {
            // Model and ModelName come from the first matching case: indoor units by element type,
            // the rest by the type of unit.Data. An element matching no case gets neither
            // attribute.
            if (unit is PlotElementIndoorUnit indoorUnit)
            {
                w.WriteAttributeString("Model", "Indoor");
                var adaptedModel = indoorUnit.AdaptedUnit;
                // The adapted unit, when present, replaces the unit's own properties for both the
                // name and the capacity code.
                var data = adaptedModel ?? indoorUnit.UnitProperties;
                var name = data.ToBlackBoxName(indoorUnit.Cycle);
                // Names starting with "SEZ-" are written unchanged. For others, an adapted unit
                // adds a LEV-kit suffix; failing that, M or MrSlim series add a wired suffix.
                if (!name.StartsWith("SEZ-"))
                {
                    if (adaptedModel != null)
                    {
                        // The naming rule may rewrite name through ref; "(LEV Kit)" is appended
                        // afterwards in every case.
                        data.GetNdtNamingRule("LEVKIT", ref name); // level kit (adapter wird angezeigt)
                        name += "(LEV Kit)";
                    }
                    else if (data.Series.HasFlag(LesSeries.M) || data.Series.HasFlag(LesSeries.MrSlim))
                    {
                        var wired = "(Wired)";
                        // The default suffix "(Wired)" is kept unless the naming rule replaces it;
                        // for example, a name "X" with no rule becomes "X(Wired)".
                        data.GetNdtNamingRule("WIRED", ref wired); // wired
                        name += wired;
                    }
                }
                w.WriteAttributeString("ModelName", name);
                // With a custom capacity, the data code is sent together with explicit cooling and
                // heating capacities; otherwise UnitCapacity is "0" and no AHU attributes appear.
                if (indoorUnit.HasCustomCapacity)
                {
                    w.WriteAttributeString("UnitCapacity", data.Code + "");
                    w.WriteAttributeString("AHUCapacityCooling", indoorUnit.Capacity.ToString(culture));
                    w.WriteAttributeString("AHUCapacityHeating", indoorUnit.CapacityHeating.ToString(culture));
                }
                else
                    w.WriteAttributeString("UnitCapacity", 0 + "");

                // Group numbers of zero or below are omitted.
                if (indoorUnit.GroupName > 0)
                    w.WriteAttributeString("GroupName", indoorUnit.GroupName.ToString(culture));
            }
            else if (unit.Data is TPieceSharedData tpieceShared)
            {
                w.WriteAttributeString("Model", "Branch");
                w.WriteAttributeString("ModelName", tpieceShared.ToBlackBoxName());
            }
            else if (unit.Data is MultiTPieceData multiTpieceData)
            {
                w.WriteAttributeString("Model", "Branch");
                w.WriteAttributeString("ModelName", multiTpieceData.ToBlackBoxName());
            }
            else if (unit.Data is BCData bc)
            {
                // Slave BC and slave HBC elements carry the same BC data type, so they are told
                // apart by element type.
                if (unit is PlotElementSlaveBC || unit is PlotElementSlaveHbc)
                    w.WriteAttributeString("Model", "BCSlaveController");
                else
                    w.WriteAttributeString("Model", "BCController");
                w.WriteAttributeString("ModelName", bc.ToBlackBoxName());
            }
            else if (unit.Data is BranchBoxData bb)
            {
                w.WriteAttributeString("Model", "Branch");
                w.WriteAttributeString("ModelName", bb.DeviceName);
            }
        }

        /// <summary>
        /// Write attributes of the passed unit and the model specific attributes
        /// to the passed xml output
        /// </summary>
        /// <param name="w"></param>
        /// <param name="unit">the unit or manifold pipe to write</param>
        /// <param name="parent">parent element</param>
        /// <param name="connector">connecting pipe to parent element</param>
        /// <param name="culture"></param>
        private static void WriteUnit(XmlWriter w, PlotElement unit, PlotElement parent, IPipe connector,
            CultureInfo culture)
        {
            // Returns without output for unsupported elements or a missing parent; the caller
            // still recurses into this element's children.
            if (w == null || parent == null || !IsSupportedUnit(unit)) return;
            // The default link is the direct parent. The switch below redirects it when the parent
            // is a connector, because connectors are never written as Unit elements under their
            // own id.
            var parentUnitId = parent.ElementUid;

            switch (parent)
            {
                // T-Piece
                case PlotElementExternalConnector connParent:
                {
                    // A connector forming T-pieces is written as a Branch under the T-piece id
                    // (see below), so its children must point at that id.
                    var tpData = connParent.GetAsTPieces();
                    if (!tpData.IsEmpty)
                        parentUnitId = tpData.ElementUid;
                    else
                    {
                        // Otherwise the nearest ancestor connector that is a T-piece is used; if
                        // its T-piece data is empty, the unit is dropped entirely.
                        var connGrandparent = connParent.GetNextAncestorExternalConnector();
                        if (connGrandparent != null && connGrandparent.IsTPiece)
                        {
                            tpData = connGrandparent.GetAsTPieces();
                            if (tpData.IsEmpty) return;
                            parentUnitId = tpData.ElementUid;
                        }
                        else
                        {
                            // Failing that, the link skips every connector and sub connector up to
                            // the first other ancestor element; with none, the unit is dropped.
                            var p = connParent.FindParentElement<PlotElement>(-1, -1,
                                element =>
                                    !(element is PlotElementExternalConnector) &&
                                    !(element is PlotElementExternalSubConnector));
                            if (p == null) return;
                            parentUnitId = p.ElementUid;
                        }
                    }

                    break;
                }
                case PlotElementExternalSubConnector subConnParent:
                {
                    // The connection behavior decides whether the link goes to the remote element
                    // on the remote sub connector or directly to the remote element; without one,
                    // the unit is dropped.
                    var subConnChild = subConnParent.ConnectionBehavior == ConnectionType.ToAncestors
                        ? subConnParent.RemoteElementOnRemoteSubConnectorElement
                        : subConnParent.RemoteElement;
                    if (subConnChild == null) return;
                    parentUnitId = subConnChild.ElementUid;
                    break;
                }
            }
            // ignore sub connectors
            if (unit is PlotElementExternalSubConnector) return;
            // write element
            if (unit is PlotElementExternalConnector conn)
            {
                // Connectors appear only as Branch units, and only when they form T-pieces; the ID
                // matches the one their children receive through the switch above.
                var tpData = conn.GetAsTPieces();
                if (tpData.IsEmpty) return;
                w.WriteStartElement("Unit");
                w.WriteAttributeString("ID", tpData.ElementUid.ToString());
                w.WriteAttributeString("Model", "Branch");
                w.WriteAttributeString("ModelName", tpData.Data.ToBlackBoxName());
                w.WriteAttributeString("ParentUnitID", parentUnitId.ToString());
                if (connector != null)
                {
                    w.WriteAttributeString("PipeLength", connector.Length.ToString(culture));
                    w.WriteAttributeString("Bend", connector.Bends.ToString(culture));
                }

                // The height is the connector element's own installation height.
                WriteHeightAttribute(w, unit, culture);
                w.WriteEndElement(); // unit
            }
            else
            {
                w.WriteStartElement("Unit");
                w.WriteAttributeString("ID", unit.ElementUid.ToString());
                WriteCustomUnitAttributes(w, unit, parent, culture);
                WriteRoom(w, unit);
                w.WriteAttributeString("ParentUnitID", parentUnitId.ToString());
                if (connector != null)
                {
                    w.WriteAttributeString("PipeLength", connector.Length.ToString(culture));
                    w.WriteAttributeString("Bend", connector.Bends.ToString(culture));
                }

                WriteHeightAttribute(w, unit, culture);
                // Written last because, once a child element has started, XmlWriter can no longer
                // add attributes to this Unit.
                if (unit is PlotElementIndoorUnit iu)
                {
                    // Indoor units without a remote controller or its data get no RemoteController
                    // element.
                    var rc = iu.RC?.RCData;
                    if (rc != null)
                    {
                        w.WriteStartElement("RemoteController");
                        w.WriteAttributeString("Model", rc.ToBlackBoxName());
                        w.WriteEndElement(); // model="RemoteController"
                    }
                }

                w.WriteEndElement(); // unit
            }
        }

        /// <summary>
        /// Writes the "Room" attributes for the xml writer
        /// </summary>
        /// <param name="w"></param>
        /// <param name="unit"></param>
        private static void WriteRoom(XmlWriter w, PlotElement unit)
        {
            // Room is omitted when the label is null, empty or whitespace.
            var r = unit.Labeling;
            if (!string.IsNullOrWhiteSpace(r))
                w.WriteAttributeString("Room", r);
        }

        /// <summary>
        /// Gets the installation height from street level of the unit
        /// </summary>
        /// <param name="unit">the unit</param>
        /// <returns>The installation height, if it is a number, zero else.</returns>
        private static double GetHeight(PlotElement unit) =>
            unit.InstallationHeightFromStreetLevel is var a && !double.IsNaN(a) ? a : 0.0;

        /// <summary>
        /// Writes the height attribute
        /// </summary>
        /// <param name="w"></param>
        /// <param name="unit"></param>
        /// <param name="culture"></param>
        private static void WriteHeightAttribute(XmlWriter w, PlotElement unit, CultureInfo culture)
        {
            // A NaN height is written as "0"; for example, 3.5 under a German culture becomes
            // "3,5".
            w.WriteAttributeString("Height", GetHeight(unit).ToString(culture));
        }

        /// <summary>
        /// Gets whether unit is supprted by black box
        /// </summary>
        /// <param name="unit">element to check</param>
        /// <returns>boolean</returns>
        private static bool IsSupportedUnit(IPlanElement unit)
        {
            // Elements are accepted by the type of their Data or, for connectors and sub
            // connectors, by element type; null is rejected.
            if (unit == null) return false;
            return
                unit.Data is IndoorUnitData ||
                unit.Data is OutdoorUnitData ||
                unit.Data is TPieceSharedData ||
                unit.Data is MultiTPieceData ||
                unit.Data is BCData ||
                unit is PlotElementExternalConnector ||
                unit is PlotElementExternalSubConnector ||
                unit.Data is BranchBoxData;
        }

        /// <summary>
        /// Resets the converter
        /// </summary>
        public void Reset()
        {
            // Also refreshes LastResponseTimestamp through the setter.
            LastResponse = null;
        }

        #endregion Methods
    }
}
