/*
 * Loads a catalogue of climate system components from an XML resource embedded in the assembly
 * into static, in-memory collections that the rest of the program queries. LoadUnits reads the
 * resource into a shared XmlDocument. BuildUnits then walks fixed element paths in order:
 * miscellaneous items, remote controls, T-pieces, branch controllers, branch boxes, hydro units,
 * outdoor units and indoor units. After that it adds cross-links such as accessories, connection
 * kits, RC adapters and replacement codes. Small helpers read single attributes with fallbacks,
 * and SetCommonProperties applies the attributes every element shares. Later build steps look up
 * elements stored by earlier ones, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Media3D;
using System.Xml;
using Misaro.Data.CustomFunctions;
using Misaro.Properties;
using Misaro.Utils;
using BelmeVan.Core;

namespace Misaro.Data
{
    // ReSharper disable once UnusedMember.Global
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class UnitDataProvider
    {
        #region Constants

        /// <summary>
        /// Fallback product code used when a productCode or replacedBy attribute is missing, empty
        /// or not exactly six characters long. SetArchiveStatusFromXmlAttribute treats a
        /// replacement equal to this value as "no replacement" and records nothing in _replaceIds,
        /// so changing it changes which elements count as replaced.
        /// </summary>
        public const string DefaultProductCode = "000000";

        #endregion

        #region Variables

        /// <summary>
        /// The parsed resource document, shared by BuildUnits and GetIndoorUnitsXML. It is replaced
        /// on every LoadUnits call and stays null until the first one, which is why
        /// GetIndoorUnitsXML reads it through a null-conditional access.
        /// </summary>
        private static XmlDocument _xmlUnits;

        /// <summary>
        /// Gets or sets all indoor units.
        /// </summary>
        /// <value>
        /// All indoor units.
        /// </value>
        private static HashSet<IndoorUnitData> _indoorUnits;

        /// <summary>
        /// Subset of _indoorUnits, filled at the very end of BuildUnits with only those units whose
        /// Archive is 0 and whose status is Enabled. GetIndoorUnitsAll and GetIndoorUnits choose
        /// between this set and the full one through their availableOnly flag.
        /// </summary>
        private static HashSet<IndoorUnitData> _availableIndoorUnits;

        /// <summary>
        /// Gets or sets all outdoor units.
        /// </summary>
        /// <value>
        /// All outdoor units.
        /// </value>
        private static HashSet<OutdoorUnitData> _outdoorUnits;

        /// <summary>
        /// Gets all remote controls for devices.
        /// </summary>
        /// <value>
        /// All remote controls.
        /// </value>
        private static HashSet<RemoteControlDeviceData> _remoteControlsDevice;

        /// <summary>
        /// Gets all remote controls for systems.
        /// </summary>
        /// <value>
        /// All remote controls.
        /// </value>
        private static HashSet<RemoteControlSystemData> _remoteControlsSystem;

        /// <summary>
        /// Gets all multi t-pieces.
        /// </summary>
        /// <value>
        /// The multi t-pieces.
        /// </value>
        private static HashSet<MultiTPieceData> _multiTPieces;

        /// <summary>
        /// Gets or sets all standard branch controllers.
        /// </summary>
        /// <value>
        /// All branch controllers.
        /// </value>
        private static HashSet<BCData> _standardBCs;

        /// <summary>
        /// Gets or sets all master branch controllers.
        /// </summary>
        /// <value>
        /// All branch controllers.
        /// </value>
        private static HashSet<BCData> _masterBCs;

        /// <summary>
        /// Gets or sets all slave branch controllers.
        /// </summary>
        /// <value>
        /// All branch controllers.
        /// </value>
        private static HashSet<BCData> _slaveBCs;

        /// <summary>
        /// Every element passed to AddToAll, keyed by product code. A later element with the same
        /// code overwrites the earlier entry, and elements without a product code are never stored.
        /// FindLatestReplacement reads it to turn a replacement code back into an element.
        /// </summary>
        private static readonly Dictionary<string, ElementSharedData> _allElements = new Dictionary<string, ElementSharedData>();
        /// <summary>
        /// Maps the product code of a replaced element to the pair (replacement product code,
        /// replaced element), filled by SetArchiveStatusFromXmlAttribute. FindLatestReplacementId
        /// follows these entries as a chain, and BuildUnits finally rewrites each recorded
        /// element's ReplacementId to the end of its chain.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, ElementSharedData>> _replaceIds = new Dictionary<string, Tuple<string, ElementSharedData>>();

        /// <summary>
        /// Gets or sets all branch boxes.
        /// </summary>
        /// <value>
        /// All branch boxes.
        /// </value>
        private static HashSet<BranchBoxData> _branchBoxes;

        /// <summary>
        /// Gets or sets all hydro units.
        /// </summary>
        /// <value>
        /// All hydro units.
        /// </value>
        private static HashSet<HydroUnitData> _hydroUnits;

        /// <summary>
        /// Gets or sets all RC adapters.
        /// </summary>
        /// <value>
        /// All RC adapters.
        /// </value>
        private static HashSet<RcAdapter> _rcAdapters;

        /// <summary>
        /// Gets or sets all accessories and rarely used units in general.
        /// </summary>
        /// <value>
        /// All miscellaneous elements.
        /// </value>
        private static HashSet<IExportable> _miscElements;

        /// <summary>
        /// Gets all accessories and rarely used units in general.
        /// </summary>
        /// <value>
        /// All miscellaneous elements.
        /// </value>
        public static HashSet<IExportable> MiscElements
        {
            // Created on first access, so BuildUnits and GetReceiversFromXmlAttribute can use it
            // without a separate initialisation step. BuildUnits adds the two built-in entries
            // before any XML-based ones.
            get { return _miscElements ?? (_miscElements = new HashSet<IExportable>()); }
        }

        /// <summary>
        /// Gets or sets all external (that are not added automatically) accessories, indoor units and outdoor units.
        /// </summary>
        private static HashSet<IExportable> _externalElements;

        /// <summary>
        /// Gets or sets all external (that are not added automatically) accessories, indoor units and outdoor units.
        /// </summary>
        public static HashSet<IExportable> ExternalElements
        {
            // Created lazily like MiscElements. BuildUnits does not fill it; entries are added
            // through the returned set.
            get { return _externalElements ?? (_externalElements = new HashSet<IExportable>()); }
        }

        #endregion

        /// <summary>
        /// Loads the unit data from the xmlUnitData file.
        /// </summary>
        public static void LoadUnits()
        {
            // A fresh document per call, so a reload drops the previous XML. BuildUnits then
            // reassigns most collections, while MiscElements, _allElements and _replaceIds keep
            // the entries they already hold.
            _xmlUnits = new XmlDocument();

            // GetManifestResourceStream looks the resource up by this exact name and returns null
            // when no such resource is embedded.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Misaro.Units.xml"))
            {
                try
                {
                    // The try covers only the load step. Exceptions thrown later by BuildUnits,
                    // for example from uint.Parse on a required attribute, reach the caller
                    // unwrapped.
                    _xmlUnits.Load(stream);
                }
                catch (XmlException exc)
                {
                    // Malformed XML gets its own localized message. Both branches put only the
                    // caught exception's message text into a new plain Exception, after a line
                    // break and the details label.
                    throw new Exception(string.Format("{0}\n{1} {2}", Resources.Error_loadUnitsXml, Resources.Label_Details, exc.Message));
                }
                catch (Exception err)
                {
                    throw new Exception(string.Format("{0}\n{1} {2}", Resources.Error_loadUnits, Resources.Label_Details, err.Message));
                }
            }

            // Runs only after a successful load, because every load failure has already thrown
            // above.
            BuildUnits();
        }

        /// <summary>
        /// Tests whether the attribute values of the specified element has duplicates throughout the entire xml document.
        /// Throws an exception if such duplicates exist.
        /// </summary>
        /// <param name="nodes">The child nodes of the xml element to search in.</param>
        /// <param name="attributeName">The name of the attribute to check for duplicate values.</param>
        /// <param name="ids">The collection to store the retrived values in (call with an empty, non-null collection initially).</param>
        /// <param name="duplicates">The list of duplicate values.</param>
        private static void CheckDuplicateAttributeValues(XmlNodeList nodes, string attributeName, IList<string> ids, IList<string> duplicates)
        {
            // A null collection turns the whole check into a no-op. duplicates is not checked and
            // must be non-null whenever ids is.
            if (ids == null)
                return;

            // Walks the node list depth-first. ids is shared across the whole recursion, so a
            // value seen anywhere earlier in the document counts as a duplicate. Example: values
            // "a", "b", "a", "a" in document order leave four entries in ids and add "a" to
            // duplicates twice, once for each repeat.
            foreach (object o in nodes)
            {
                if (o is XmlNode)
                {
                    var node = (XmlNode)o;

                    if (node.Attributes != null && node.Attributes[attributeName] != null)
                    {
                        string value = node.Attributes[attributeName].Value;

                        if (ids.Contains(value))
                            duplicates.Add(value);

                        ids.Add(value);
                    }

                    // Recursion descends into every child, including text nodes. Those have no
                    // Attributes collection, so the attribute check above passes over them.
                    if (node.HasChildNodes)
                        CheckDuplicateAttributeValues(node.ChildNodes, attributeName, ids, duplicates);
                }
                else if (o is XmlNodeList)
                    CheckDuplicateAttributeValues((XmlNodeList)o, attributeName, ids, duplicates);
            }
        }

        private static void CheckDuplicateAttributeValues()
        {
            // Product codes and ids are checked in separate passes with fresh lists, so a
            // productCode value equal to some id value is not reported.
            var attributeNames = new List<string> {"productCode", "id"};

            foreach (string attributeName in attributeNames)
            {
                var ids = new List<string>();
                var duplicates = new List<string>();

                // Starting from the Units element, the recursion covers the whole catalogue. The
                // first attribute name with duplicates throws, so the remaining name is not
                // checked in that case.
                CheckDuplicateAttributeValues(_xmlUnits.SelectNodes("Units"), attributeName, ids, duplicates);

                if (duplicates.Any())
                {
                    // The message lists the duplicates separated by single spaces. The Aggregate
                    // seed is empty, so the first value is appended without a leading space. A
                    // value that occurs three times is listed twice.
                    throw new Exception(string.Format("Invalid Units.xml!{0}Duplicate Attribute Values [{1}]:{0}{2}",
                                                      Environment.NewLine, attributeName, duplicates.Aggregate("", (current, duplicate) => (current == "" ? "" : current + " ") + duplicate)));
                }
            }
        }

        public static bool ProductCodeExists(string code)
        {
            // Searches ElementSharedData.ElementsAll and MiscElements through GetExportableItems
            // with ordinal string equality, so the answer depends on what those collections hold
            // at call time.
            return GetExportableItems<IExportable>().Any(i => i.ProductCode == code);
        }

        /// <summary>
        /// Assigns the values from XML to member variables.
        /// </summary>
        private static void BuildUnits()
        {
            // Maps a parent product code to the codes of its accessories. It is filled while the
            // miscellaneous elements are read and resolved near the end, once every element
            // exists.
            var accessoryRelations = new Dictionary<string, List<string>>();
            // Holds attribute values that can only be applied after all indoor units exist. Here
            // it carries the adaptedUnits list of connection kits.
            var extraUnitProperties = new Dictionary<ElementSharedData, Dictionary<string, string>>();

            // The two built-in miscellaneous items go in first. On a repeated load the HashSet
            // keeps a single entry for an item it already contains.
            MiscElements.Add(MiscellaneousExportableData.BusCable);
            MiscElements.Add(MiscellaneousExportableData.IncidentalMaterial);

            // assign miscellaneous stuff
            XmlNodeList nodeProductNation = _xmlUnits.SelectNodes("Units/Miscellaneous/Element");
            // Miscellaneous elements must be read before indoor units, because
            // GetReceiversFromXmlAttribute resolves IR receiver codes by searching MiscElements.
            if (nodeProductNation != null)
            {
                foreach (XmlNode node in nodeProductNation)
                {
                    if (node.Attributes == null) continue;

                    // Only Element nodes with a name attribute become items; all others are
                    // skipped without error.
                    if (node.Name != "Element" || node.Attributes["name"] == null) continue;

                    // A missing or unknown category falls back to Misc.
                    MiscellaneousExportableData miscData = new MiscellaneousExportableData(GetCategoryFromXmlAttribute(node.Attributes["category"], ProductCategories.Misc), node.Attributes["name"].Value);
                    SetProductCodeAndSapFromXmlNode(miscData, node);
                    MiscElements.Add(miscData);
                    // Each miscellaneous element may name parent products in isAccessoryOf. Those
                    // links are only recorded here and attached once all elements are built.
                    AddRelations(miscData.ProductCode, node, accessoryRelations);
                }
            }

            _remoteControlsDevice = new HashSet<RemoteControlDeviceData>();
            foreach (XmlNode nodeRc in _xmlUnits.SelectNodes("Units/RCs/DeviceRCs/Control"))
            {
                // description, addressableUnits, bus and timer are read without null checks and
                // parsed with uint.Parse and bool.Parse. A device control that has a name must
                // therefore carry all of them in valid form, or the whole load throws.
                if (nodeRc.Name != "Control" || nodeRc.Attributes == null || nodeRc.Attributes["name"] == null)
                    continue;

                RemoteControlDeviceData rcData = new RemoteControlDeviceData(nodeRc.Attributes["name"].Value,
                                                                   nodeRc.Attributes["description"].Value,
                                                                   uint.Parse(nodeRc.Attributes["addressableUnits"].Value),
                                                                   bool.Parse(nodeRc.Attributes["bus"].Value),
                                                                   nodeRc.Attributes["timer"].Value);

                // Without a series attribute the control is treated as fitting LesSeries.All;
                // otherwise the value is parsed as flags by EnumHelper.ParseFlags.
                rcData.Series = GetLesSeriesFromXmlAttribute(nodeRc.Attributes["series"], LesSeries.All);

                // A control without a group attribute belongs to group 1, the same default indoor
                // units get for a missing rcGroup. A listed group string is parsed by
                // ExtractRCGroupsFromAttributeString.
                if (nodeRc.Attributes["group"] == null)
                    rcData.Groups.Add(1); // default Group 1
                else
                    rcData.Groups.AddRange(ExtractRCGroupsFromAttributeString(nodeRc.Attributes["group"].Value));

                XmlAttribute nodeAttrReceiver = nodeRc.Attributes["requiresReceiver"];
                if (nodeAttrReceiver != null)
                {
                    // Only the exact lowercase text "true" sets the flag; any other value leaves
                    // RequiresReceiver at its initial value.
                    if (nodeAttrReceiver.Value == "true")
                        rcData.RequiresReceiver = true;
                }

                // A missing or unparsable mNetPoints gives 0.
                rcData.MNetPoints = GetDoubleValueFromXmlAttribute(nodeRc.Attributes["mNetPoints"], 0);
                SetCommonProperties(rcData, nodeRc);

                // Status defaults to Enabled and is parsed case-insensitively by SetDeviceStatus.
                // In this method only device controls receive a status.
                rcData.Status = SetDeviceStatus(nodeRc, DeviceStatus.Enabled);
                _remoteControlsDevice.Add(rcData);
                AddToAll(rcData);
            }

            _remoteControlsSystem = new HashSet<RemoteControlSystemData>();
            foreach (XmlNode nodeCtrl in _xmlUnits.SelectNodes("Units/RCs/SystemRCs/Control"))
            {
                if (nodeCtrl.Name != "Control" || nodeCtrl.Attributes == null || nodeCtrl.Attributes["name"] == null)
                    continue;

                // Only name and bus are required for system controls, and bus must parse as a
                // boolean. Every other attribute is optional and leaves the constructor's value in
                // place when absent.
                RemoteControlSystemData rcData = new RemoteControlSystemData(nodeCtrl.Attributes["name"].Value, bool.Parse(nodeCtrl.Attributes["bus"].Value));

                string strRcUnitAmounts = nodeCtrl.Attributes["addressableUnits"]?.Value;
                if (strRcUnitAmounts != null)
                    rcData.AdressableUnits = uint.Parse(strRcUnitAmounts);

                string productCodeNextLargerDevice = nodeCtrl.Attributes["nextLargerDevice"]?.Value;
                if (productCodeNextLargerDevice != null)
                {
                    // A neighbour device code is kept only when it has exactly six characters, the
                    // same length rule GetProductCodeFromXmlAttribute applies. Other values are
                    // ignored without error.
                    if (productCodeNextLargerDevice.Length == 6)
                        rcData.NextLargerDeviceProductCode = productCodeNextLargerDevice;
                }

                string productCodeNextSmallerDevice = nodeCtrl.Attributes["nextSmallerDevice"]?.Value;
                if (productCodeNextSmallerDevice != null)
                {
                    if (productCodeNextSmallerDevice.Length == 6)
                        rcData.NextSmallerDevice = productCodeNextSmallerDevice;
                }

                string strDescription = nodeCtrl.Attributes["description"]?.Value;
                if (strDescription != null)
                    rcData.Description = strDescription;

                string strTimer = nodeCtrl.Attributes["timer"]?.Value;
                if (strTimer != null)
                    rcData.RCTimer = strTimer;

                string strSType = nodeCtrl.Attributes["sType"]?.Value;
                if (strSType != null)
                    rcData.SType = strSType;
                if (nodeCtrl.Attributes["powerUnit"] != null)
                    rcData.PowerUnitId = nodeCtrl.Attributes["powerUnit"].Value;

                if (nodeCtrl.Attributes["expansionController"] != null)
                    rcData.ExpansionControllerId = nodeCtrl.Attributes["expansionController"].Value;

                string strSystemControlOptions = nodeCtrl.Attributes["systemControlOptions"]?.Value;
                SystemControlOptions systemControlOptions;
                if (strSystemControlOptions != null)
                {
                    // Parsed case-insensitively. An unknown option name leaves the property
                    // unchanged instead of throwing.
                    if (Enum.TryParse(strSystemControlOptions, true, out systemControlOptions))
                        rcData.SystemControlOptions = systemControlOptions;
                }


                rcData.MNetPoints = GetDoubleValueFromXmlAttribute(nodeCtrl.Attributes["mNetPoints"], 0);
                SetCommonProperties(rcData, nodeCtrl);

                _remoteControlsSystem.Add(rcData);
                AddToAll(rcData);
            }

            // T-pieces are collected in the static list on TPieceSharedData instead of a set in
            // this class, and they are not passed to AddToAll.
            TPieceSharedData.AllTpieces = new List<TPieceSharedData>();
            foreach (XmlNode nodeTPiece in _xmlUnits.SelectNodes("Units/TPieces/TPiece"))
            {
                if (nodeTPiece.Name != "TPiece")
                    continue;
                if (nodeTPiece.Attributes["name"] == null)
                    continue;

                // A maxCapacity of "*" keeps capacity at 0 and still creates the T-piece. Any
                // other value must parse as an unsigned integer, or the entry is skipped. The
                // maxCapacity attribute itself must be present.
                uint capacity = 0;
                string capacityVal = nodeTPiece.Attributes["maxCapacity"].Value;
                if (!(capacityVal == "*" || SxUInt32.TryParseInvariant(capacityVal, out capacity)))
                    continue;

                // Without a series attribute the T-piece applies to OutdoorUnitSeries.All;
                // otherwise the value is parsed as flags by EnumHelper.ParseFlags.
                var tpieceData = new TPieceSharedData(nodeTPiece.Attributes["name"].Value, capacity, GetOutdoorUnitSeriesFromXmlAttribute(nodeTPiece.Attributes["series"], OutdoorUnitSeries.All));
                SetCommonProperties(tpieceData, nodeTPiece);
                TPieceSharedData.AllTpieces.Add(tpieceData);
            }

            _multiTPieces = new HashSet<MultiTPieceData>();
            foreach (XmlNode nodeMTPiece in _xmlUnits.SelectNodes("Units/MultiTPieces/MultiTPiece"))
            {
                if (nodeMTPiece.Name != "MultiTPiece" ||
                    nodeMTPiece.Attributes["name"] == null)
                    continue;

                // ports and maxCapacity are required. uint.Parse and double.Parse throw on missing
                // or malformed values and abort the load.
                MultiTPieceData data = new MultiTPieceData(nodeMTPiece.Attributes["name"].Value,
                                               uint.Parse(nodeMTPiece.Attributes["ports"].Value),
                                               double.Parse(nodeMTPiece.Attributes["maxCapacity"].Value));
                SetCommonProperties(data, nodeMTPiece);
                _multiTPieces.Add(data);
                AddToAll(data);
            }

            // Branch controllers are built before outdoor units, because R2 outdoor units resolve
            // their stdBCs, masterBCs and slaveBCs lists against these three sets.
            _standardBCs = new HashSet<BCData>();
            foreach (XmlNode bc in _xmlUnits.SelectNodes("Units/StandardBCs/BC"))
            {
                AddBc(bc, BCData.BCDataType.Standard, _standardBCs);
            }

            _masterBCs = new HashSet<BCData>();
            foreach (XmlNode bc in _xmlUnits.SelectNodes("Units/MasterBCs/BC"))
            {
                // AddBc returns null for a skipped node. AddCustomProperty ignores a null element,
                // so invalid BC nodes do not throw here.
                var data = AddBc(bc, BCData.BCDataType.Master, _masterBCs);
                AddCustomProperty<int>(data, bc, "maxSlaves");
                AddCustomProperty<string[]>(data, bc, "slaves");
            }

            _slaveBCs = new HashSet<BCData>();
            foreach (XmlNode bc in _xmlUnits.SelectNodes("Units/SlaveBCs/BC"))
            {
                var data = AddBc(bc, BCData.BCDataType.Slave, _slaveBCs);
                AddCustomProperty<string[]>(data, bc, "masters");
            }

            _branchBoxes = new HashSet<BranchBoxData>();
            foreach (XmlNode boxNode in _xmlUnits.SelectNodes("Units/BranchBoxes/BranchBox"))
            {
                // name may come out null, but ports must be present and numeric, since uint.Parse
                // throws otherwise.
                BranchBoxData data = new BranchBoxData(boxNode.Attributes?["name"]?.Value, uint.Parse(boxNode.Attributes?["ports"]?.Value));
                SetCommonProperties(data, boxNode);
                string strImage = boxNode.Attributes?["image"]?.Value;
                if (strImage != null)
                    data.Image = strImage;
                _branchBoxes.Add(data);
                AddToAll(data);
            }

            // Hydro units must exist before outdoor units, because Y-series models look up their
            // hydroUnit attribute by FullName in this set.
            _hydroUnits = new HashSet<HydroUnitData>();
            foreach (XmlNode hydroNode in _xmlUnits.SelectNodes("Units/HydroUnits/HydroUnit"))
            {
                HydroUnitData data = new HydroUnitData(hydroNode.Attributes?["name"]?.Value);
                SetCommonProperties(data, hydroNode);
                string strImage = hydroNode.Attributes?["image"]?.Value;
                if (strImage != null)
                    data.Image = strImage;
                _hydroUnits.Add(data);
                AddToAll(data);
            }

            _outdoorUnits = new HashSet<OutdoorUnitData>();
            // Shared across all outdoor series. It maps each model's id attribute to its unit and
            // later serves basedOnIds lookups and the outdoorUnits lists of indoor units. A
            // repeated id keeps the last unit read.
            var indexedOutdoorUnits = new Dictionary<string, OutdoorUnitData>();
            foreach (XmlNode seriesNode in _xmlUnits.SelectNodes("Units/OutdoorUnits/Unit"))
            {
                if (seriesNode.Name != "Unit" || seriesNode.Attributes?["name"] == null)
                    continue;
                // The series name must match an OutdoorUnitSeries member exactly; Enum.Parse
                // throws otherwise, which aborts the load.
                var ouSeries = (OutdoorUnitSeries)Enum.Parse(typeof(OutdoorUnitSeries), seriesNode.Attributes["name"].Value);

                // basedOnIds lists are remembered during the model loop and resolved after all
                // models of this series. A model can therefore refer to any id read so far,
                // including ids from earlier series, but not ids from later series.
                var strNamesForIndexedOuObjects = new Dictionary<OutdoorUnitData, string[]>();
                foreach (XmlNode node in seriesNode)
                {
                    // Model nodes need name and suffix. The model-level image serves as the
                    // fallback for capacity nodes that lack their own.
                    if (node.Attributes == null || node.Name != "Model" || node.Attributes["name"] == null || node.Attributes["suffix"] == null)
                        continue;

                    var strImage = node.Attributes["image"]?.Value;

                    foreach (XmlNode outdoorModelNode in node)
                    {
                        // A capacity node is skipped when code, cooling or heating is missing, or
                        // when any numeric attribute fails to parse. gas, liq, maxIndoor and
                        // maxLiqAddAmount are read without null checks, so they must be present
                        // once the earlier checks pass.
                        if (outdoorModelNode.Name != "Capacity" || outdoorModelNode.Attributes?["code"] == null ||
                            outdoorModelNode.Attributes["cooling"] == null ||
                            outdoorModelNode.Attributes["heating"] == null ||
                            !SxDouble.TryParseInvariant(outdoorModelNode.Attributes["cooling"].Value, out var cooling) ||
                            !SxDouble.TryParseInvariant(outdoorModelNode.Attributes["heating"].Value, out var heating) ||
                            !SxUInt32.TryParseInvariant(outdoorModelNode.Attributes["code"].Value, out var ouCode) ||
                            !SxInt32.TryParseInvariant(outdoorModelNode.Attributes["gas"].Value, out var gasSize) ||
                            !SxInt32.TryParseInvariant(outdoorModelNode.Attributes["liq"].Value, out var liqSize) ||
                            !SxUInt32.TryParseInvariant(outdoorModelNode.Attributes["maxIndoor"].Value, out var indoorUnitsCount) ||
                            !SxDouble.TryParseInvariant(outdoorModelNode.Attributes["maxLiqAddAmount"].Value, out var addLiqAmount))
                            continue;

                        OutdoorUnitData ouData = null;
                        switch (ouSeries)
                        {
                            case OutdoorUnitSeries.R2:
                                {
                                    // R2 models are created only with a pipeLimits attribute of
                                    // the form "min;max" holding two invariant numbers, e.g.
                                    // "5;60" gives 5 and 60. Without it, or with a bad value,
                                    // ouData stays null and the model is skipped below.
                                    if (outdoorModelNode.Attributes["pipeLimits"] != null)
                                    {
                                        string[] arrPipeLimits = outdoorModelNode.Attributes["pipeLimits"].Value.Split(new[] { ';' });
                                        if (arrPipeLimits.Length != 2 || !SxDouble.TryParseInvariant(arrPipeLimits[0], out var pipeMin) ||
                                            !SxDouble.TryParseInvariant(arrPipeLimits[1], out var pipeMax))
                                            break;

                                        ouData = new OutdoorUnitDataR2(node.Attributes["name"].Value, node.Attributes["suffix"].Value, ouCode,
                                                                       cooling, heating, gasSize, liqSize, indoorUnitsCount, addLiqAmount, pipeMin, pipeMax);

                                        var ouDataR2 = ouData as OutdoorUnitDataR2;
                                        // Each BC list is optional. A blank list adds nothing, "*"
                                        // adds every BC of that kind, and any other value is read
                                        // as comma-separated device names.
                                        if (outdoorModelNode.Attributes["stdBCs"] != null)
                                        {
                                            string strBcs = outdoorModelNode.Attributes["stdBCs"].Value.Trim();
                                            if (strBcs != "")
                                                AddBCsToOutdoorUnit(ouDataR2?.SuitableStandardBCs, strBcs, _standardBCs);
                                        }
                                        if (outdoorModelNode.Attributes["masterBCs"] != null)
                                        {
                                            string strBcs = outdoorModelNode.Attributes["masterBCs"].Value.Trim();
                                            if (strBcs != "")
                                                AddBCsToOutdoorUnit(ouDataR2?.SuitableMasterBCs, strBcs, _masterBCs);
                                        }
                                        if (outdoorModelNode.Attributes["slaveBCs"] != null)
                                        {
                                            string strBcs = outdoorModelNode.Attributes["slaveBCs"].Value.Trim();
                                            if (strBcs != "")
                                                AddBCsToOutdoorUnit(ouDataR2?.SuitableSlaveBCs, strBcs, _slaveBCs);
                                        }
                                    }
                                }
                                break;
                            case OutdoorUnitSeries.S:
                                var ouDataS = new OutdoorUnitDataS(node.Attributes["name"].Value, node.Attributes["suffix"].Value, ouCode,
                                                               cooling, heating, gasSize, liqSize, indoorUnitsCount, addLiqAmount);

                                // S-series values come from the model node, not the capacity node:
                                // customPipeValues pairs such as "a:1.5", and a formula id that
                                // defaults to 1.
                                foreach (Tuple<string, double> pair in GetStringDoublePairsFromXmlAttribute(node.Attributes["customPipeValues"]))
                                {
                                    ouDataS.SetCustomPipeValue(pair.Item1, pair.Item2);
                                }

                                ouDataS.MaxLiqAddAmountFormulaId = GetInt32ValueFromXmlAttribute(node.Attributes["customMaxLiqAddAmountFormula"], 1);

                                ouData = ouDataS;
                                break;
                            case OutdoorUnitSeries.Y:
                                ouData = new OutdoorUnitDataY(node.Attributes["name"].Value, node.Attributes["suffix"].Value, ouCode,
                                                              cooling, heating, gasSize, liqSize, indoorUnitsCount, addLiqAmount);
                                // An unknown hydro unit name leaves RequiredHydroUnits untouched;
                                // a match replaces it with a one-element list.
                                var attributeHydroUnit = outdoorModelNode?.Attributes?["hydroUnit"];
                                if (attributeHydroUnit != null)
                                {
                                    var strHydro = attributeHydroUnit?.Value;
                                    if (strHydro != null)
                                    {
                                        var hydro = _hydroUnits.FirstOrDefault(h => string.Equals(h.FullName, strHydro));
                                        if (hydro != null)
                                            (ouData as OutdoorUnitDataY).RequiredHydroUnits = new List<HydroUnitData> { hydro };
                                    }
                                }
                                break;
                        }

                        // Null here for R2 models without valid pipeLimits and for any series the
                        // switch does not handle.
                        if (ouData == null)
                            continue;

                        // efficiency comes from the model node. The outdoor-unit query methods
                        // compare it by exact string equality.
                        if (node.Attributes["efficiency"] != null)
                            ouData.Efficiency = node.Attributes["efficiency"].Value;

                        // Common properties come from the capacity node, so product code,
                        // replacement, manual, menu index, tags and NDT name are per capacity. The
                        // refrigerants below are read from the model node, with no fallback.
                        SetCommonProperties(ouData, outdoorModelNode);

                        TrySetRefrigerants(ouData, node);

                        string strOriginalLiqAmount = outdoorModelNode.Attributes?["originalLiqAmount"]?.Value;
                        if (strOriginalLiqAmount != null && SxDouble.TryParseInvariant(strOriginalLiqAmount, out double originalLiqAmount))
                            ouData.OriginalLiqAmount = originalLiqAmount;

                        _outdoorUnits.Add(ouData);
                        AddToAll(ouData);

                        // Only models with an id can later be referenced by basedOnIds or by an
                        // indoor unit's outdoorUnits list.
                        if (outdoorModelNode.Attributes["id"] != null)
                            indexedOutdoorUnits[outdoorModelNode.Attributes["id"].Value] = ouData;
                        // basedOnIds is a comma-separated id list. Ids are not trimmed, so a space
                        // after a comma prevents a match.
                        if (outdoorModelNode.Attributes["basedOnIds"] != null)
                            strNamesForIndexedOuObjects[ouData] = outdoorModelNode.Attributes["basedOnIds"].Value.Split(',');
                        if (outdoorModelNode.Attributes["twinningKit"] != null)
                            ouData.TwinningKit = outdoorModelNode.Attributes["twinningKit"].Value;

                        // A capacity-level image wins over the model-level one, and an empty model
                        // image is ignored.
                        if (outdoorModelNode.Attributes["image"] != null)
                            ouData.Image = outdoorModelNode.Attributes["image"].Value;
                        else if (!string.IsNullOrEmpty(strImage))
                            ouData.Image = strImage;

                        if (outdoorModelNode.Attributes["addLiqAmount"] != null &&
                            SxDouble.TryParseInvariant(outdoorModelNode.Attributes["addLiqAmount"].Value, out double addLiqAmountSelf))
                            ouData.AdditionalLiquidAmountSelf = addLiqAmountSelf;

                        string strCustomPipeFunctionClassName = outdoorModelNode.Attributes["customPipeFunction"]?.Value;
                        if (strCustomPipeFunctionClassName != null && !string.IsNullOrWhiteSpace(strCustomPipeFunctionClassName))
                        {
                            try
                            {
                                // The class is looked up by name in the
                                // Misaro.Data.CustomFunctions namespace. If the type cannot be
                                // resolved or constructed, the exception is caught and
                                // CustomPipeFunction keeps its previous value. If the type does
                                // not implement ICustomPipeFunction, it is set to null.
                                ouData.CustomPipeFunction = (Activator.CreateInstance(Type.GetType("Misaro.Data.CustomFunctions." + strCustomPipeFunctionClassName)) as ICustomPipeFunction);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // Each listed id found in the index is added as a base unit; unknown ids are
                // skipped without error.
                foreach (var pair in strNamesForIndexedOuObjects)
                {
                    string[] basedOnNames = pair.Value;
                    OutdoorUnitData ouToExtendWithBaseValues = pair.Key;

                    foreach (string basedOn in basedOnNames)
                    {
                        OutdoorUnitData ouToUseAsBase;
                        if (indexedOutdoorUnits.TryGetValue(basedOn, out ouToUseAsBase))
                        {
                            ouToExtendWithBaseValues.AddBaseUnit(ouToUseAsBase);
                        }
                    }
                }
            }

            // Indoor units come last among the unit types, because they link to indexed outdoor
            // units, IR receivers in MiscElements and replacement entries already recorded.
            _indoorUnits = new HashSet<IndoorUnitData>();
            _availableIndoorUnits = new HashSet<IndoorUnitData>();
            foreach (XmlNode modelNode in _xmlUnits.SelectNodes("Units/IndoorUnits/Unit"))
            {
                if (modelNode.Name != "Unit")
                    continue;
                if (modelNode.Attributes?["name"] == null)
                    continue;

                string modelNameParent = modelNode.Attributes["name"].Value;
                string desc = modelNode.Attributes["description"]?.Value;
                // Read from the LesSeries attribute, defaulting to VRF.
                LesSeries iuSeries = GetIndoorUnitSeries(modelNode);
                // Dimensions cascade: the unit-level value, or an empty Size3D, is the base for
                // each model, and the model's value is the base for each capacity.
                Size3D parentModelDimensions = GetDimensionFromXml(modelNode, new Size3D());

                // receiversModel is declared per unit. A model with irReceivers replaces it, and
                // later models of the same unit keep that replacement unless they set their own.
                List<IExportable> receiversModel = null;
                if (modelNode.Attributes["irReceivers"] != null)
                    receiversModel = GetReceiversFromXmlAttribute(modelNode.Attributes["irReceivers"]).ToList();

                // The unit type works the same way. A missing attribute gives Undetermined, and an
                // unknown name throws from Enum.Parse. A model-level unitType changes the type for
                // that model and for the models after it.
                IndoorUnitTypes iuType = modelNode.Attributes["unitType"]?.Value == null ? IndoorUnitTypes.Undetermined : (IndoorUnitTypes)Enum.Parse(typeof(IndoorUnitTypes), modelNode.Attributes["unitType"].Value);

                string imageSource = null, hiResImageSource = null;
                string strImage = modelNode.Attributes["image"]?.Value;
                if (strImage != null)
                {
                    // An explicit image name becomes full normal and high-resolution paths.
                    // Without it, each model builds its paths from the unit and model names,
                    // unless the model sets its own image.
                    imageSource = GetImageSourceFromExplicitFileName(strImage);
                    hiResImageSource = GetHiResImageSourceFromExplicitFileName(strImage);
                }

                // Status cascades: the unit status, default Enabled, is the fallback for each
                // model, and the model status is the fallback for each capacity.
                DeviceStatus parentStatus = SetDeviceStatus(modelNode, DeviceStatus.Enabled);

                foreach (XmlNode childNode in modelNode)
                {
                    if (childNode.Name != "Model" || childNode.Attributes?["name"] == null)
                        continue;

                    if (childNode.Attributes["unitType"]?.Value != null)
                        iuType = (IndoorUnitTypes)Enum.Parse(typeof(IndoorUnitTypes), childNode.Attributes["unitType"].Value);

                    PipeSystemType childPipeSystemType = PipeSystemType.Refrigerant;
                    // Only the exact value "Water" selects water piping. Anything else is refrigerant.
                    if (childNode.Attributes["pipeSystemType"] != null && childNode.Attributes["pipeSystemType"].Value == "Water")
                        childPipeSystemType = PipeSystemType.Water;

                    if (childNode.Attributes["irReceivers"] != null)
                        receiversModel = GetReceiversFromXmlAttribute(childNode.Attributes["irReceivers"]).ToList();

                    Size3D childModelDimensions = GetDimensionFromXml(childNode, parentModelDimensions);

                    string modelName = childNode.Attributes["name"].Value;
                    string imageSourceChild, hiResImageSourceChild;
                    string imgSrcModel = childNode.Attributes["image"]?.Value;
                    if (imgSrcModel != null)
                    {
                        imageSourceChild = GetImageSourceFromExplicitFileName(imgSrcModel);
                        hiResImageSourceChild = GetHiResImageSourceFromExplicitFileName(imgSrcModel);
                    }
                    else
                    {
                        imageSourceChild = imageSource ?? GetImageSourceFromUnitName(modelNameParent, modelName);
                        hiResImageSourceChild = hiResImageSource ?? GetHiResImageSourceFromUnitName(modelNameParent, modelName);
                    }

                    // A missing or non-integer modelMenuIndex gives 0.
                    int menuIndexModel = GetModelMenuIndex(childNode);
                    DeviceStatus modelStatus = SetDeviceStatus(childNode, parentStatus);

                    foreach (XmlNode capacity in childNode)
                    {
                        if (capacity.Name != "Capacity")
                            continue;

                        // One new indoor unit is built per Capacity child; children with other
                        // names are skipped above.
                        IndoorUnitData data = new IndoorUnitData(iuSeries, modelNameParent, desc, imageSourceChild, hiResImageSourceChild, iuType)
                        {
                            UnitDescription = modelNode.Attributes["description"]?.Value,
                            ModelName = modelName,
                            ModelDescription = childNode.Attributes["description"]?.Value,
                            PipeSystemType = childPipeSystemType,
                            ModelMenuIndex = menuIndexModel,
                            Status = SetDeviceStatus(capacity, modelStatus)
                        };

                        XmlAttribute attributeExplicitName = capacity.Attributes["explicitName"];
                        if (attributeExplicitName != null)
                            data.ExplicitName = attributeExplicitName.Value;

                        // Refrigerants come from the unit node; when none parse, the unit gets
                        // R410A.
                        TrySetRefrigerants(data, modelNode, RefrigerantType.R410A);

                        // A model pipingCode beats the unit's. Without either, PipingCode keeps
                        // its initial value.
                        string iuPipingCode = childNode.Attributes?["pipingCode"]?.Value;
                        if (iuPipingCode != null)
                            data.PipingCode = iuPipingCode;
                        else if (modelNode.Attributes["pipingCode"] != null)
                            data.PipingCode = modelNode.Attributes["pipingCode"].Value;

                        string strImageChild = capacity.Attributes?["image"]?.Value;
                        if (strImageChild != null)
                            data.Image = strImageChild;

                        // gas and liq must be present on every capacity node, because their values
                        // are read directly. Unparsable values leave the custom diameters unset.
                        if (SxInt32.TryParseInvariant(capacity.Attributes["gas"].Value, out int customDiameterGas))
                            data.CustomDiameterGas = customDiameterGas;
                        if (SxInt32.TryParseInvariant(capacity.Attributes["liq"].Value, out int customDiameterLiquid))
                            data.CustomDiameterLiquid = customDiameterLiquid;

                        // Ranges use the form "min..max", e.g. coolingRange "1.5..3.6" sets
                        // MinCapacity 1.5 and MaxCapacity 3.6. The method's return value is not
                        // used here.
                        SetCapacityRange(data, capacity);

                        data.Dimensions = GetDimensionFromXml(capacity, childModelDimensions);

                        // Connection kits are exempt from needing code, cooling and heating. Any
                        // other capacity node that fails these checks is dropped: the continue
                        // comes before the unit is added, so the properties set so far are
                        // discarded.
                        if (iuType != IndoorUnitTypes.ConnectionKit)
                        {
                            if (capacity.Attributes["code"] == null || capacity.Attributes["cooling"] == null ||
                                capacity.Attributes["heating"] == null || !SxDouble.TryParseInvariant(capacity.Attributes["cooling"].Value, out var cooling) ||
                                !SxDouble.TryParseInvariant(capacity.Attributes["heating"].Value, out var heating) ||
                                !SxUInt32.TryParseInvariant(capacity.Attributes["code"].Value, out var iuCode))
                                continue;

                            data.Capacity = cooling;
                            data.CapacityHeating = heating;
                            data.Code = iuCode;
                        }

                        // In the model's manual pattern, each "*" is replaced by the capacity
                        // code, e.g. "doc*.pdf" with code 50 gives "doc50.pdf". A manual attribute
                        // on the capacity node then overrides it.
                        SetManualFromPattern(data, childNode, data.Code.ToString());
                        SetManual(data, capacity);

                        // Only the exact text "True", the value of bool.TrueString, matches;
                        // lowercase "true" leaves IsSingle false.
                        if (capacity.Attributes["isSingle"] != null && capacity.Attributes["isSingle"].Value == bool.TrueString)
                            data.IsSingle = true;
                        if (receiversModel != null)
                        {
                            foreach (IExportable receiver in receiversModel)
                                data.AddReceiver(receiver);
                        }

                        SetCommonProperties(data, capacity);

                        if (SxDouble.TryParseInvariant(capacity.Attributes["waterAmount"]?.Value, out double waterAmount))
                            data.WaterAmount = waterAmount;

                        _indoorUnits.Add(data);
                        AddToAll(data);

                        // M and MrSlim units first get every indexed outdoor unit whose full name
                        // starts with "PUMY" and whose capacity is below 200. The outdoorUnits
                        // attribute below adds to this list.
                        if (data.Series == LesSeries.M || data.Series == LesSeries.MrSlim)
                        {
                            foreach (OutdoorUnitData ou in indexedOutdoorUnits.Values.Where(o => o.FullName.StartsWith("PUMY") && o.Capacity < 200))
                            {
                                data.RequiredOutdoorUnits.Add(ou);
                            }
                        }

                        // build data.RqOutdoorUnits from XML outdoorUnits attribute
                        if (capacity.Attributes["outdoorUnits"] != null)
                            AssignOutdoorUnitsToIndoorUnit(data, capacity.Attributes["outdoorUnits"].Value, indexedOutdoorUnits);
                        else if (childNode.Attributes["outdoorUnits"] != null)
                            AssignOutdoorUnitsToIndoorUnit(data, childNode.Attributes["outdoorUnits"].Value, indexedOutdoorUnits);
                        else if (modelNode.Attributes["outdoorUnits"] != null)
                            AssignOutdoorUnitsToIndoorUnit(data, modelNode.Attributes["outdoorUnits"].Value, indexedOutdoorUnits);

                        // A missing rcGroup means group 1. Otherwise the value is a
                        // comma-separated list of group numbers, with duplicates removed.
                        if (childNode.Attributes["rcGroup"] == null)
                            data.AllowedRCGroups.Add(1);
                        else
                            data.AllowedRCGroups.AddRange(ExtractRCGroupsFromAttributeString(childNode.Attributes["rcGroup"].Value));

                        // adaptedUnits names other indoor units that may not exist yet, so it is
                        // kept aside and resolved after this loop.
                        string strAdaptedUnits = childNode.Attributes["adaptedUnits"]?.Value;
                        if (strAdaptedUnits != null)
                            AddSpecialCreationProperty(extraUnitProperties, data, "adaptedUnits", strAdaptedUnits);
                    }
                }
            }

            // The candidate partners for connection kits are all M-series indoor units, including
            // unavailable ones.
            HashSet<IndoorUnitData> connectionKits = new HashSet<IndoorUnitData>(_indoorUnits.Where(iu => iu.Series == LesSeries.M));
            foreach (IndoorUnitData ck in _indoorUnits.Where(iu => iu.UnitType == IndoorUnitTypes.ConnectionKit))
            {
                Dictionary<string, string> extraProperties;
                string value;
                // With adaptedUnits, only M units whose UnitName appears in the comma-separated
                // list are added, compared exactly and without trimming. Without it, every M unit
                // becomes a foreign unit of the kit.
                if (extraUnitProperties.TryGetValue(ck, out extraProperties) && extraProperties.TryGetValue("adaptedUnits", out value))
                {
                    string[] unitNames = value.Split(',');
                    foreach (IndoorUnitData iu in connectionKits)
                    {
                        if (unitNames.Contains(iu.UnitName))
                            ck.ForeignUnits.Add(iu);
                    }
                }
                else
                {
                    foreach (IndoorUnitData iu in connectionKits)
                    {
                        ck.ForeignUnits.Add(iu);
                    }
                }
            }

            //Assign external accessory items and OU-sets
            XmlNodeList optionNodes = _xmlUnits.SelectNodes("Units/RCs/Options/OptionGroup");
            if (optionNodes != null)
            {
                foreach (XmlNode optionGroup in optionNodes)
                {
                    if (optionGroup.Attributes == null)
                        continue;

                    // A missing or unknown category falls back to Misc; parsing ignores case.
                    ProductCategories itemCategory = GetCategoryFromXmlAttribute(optionGroup.Attributes["category"], ProductCategories.Misc);

                    XmlNodeList optionItems = optionGroup.SelectNodes("Item");
                    if (optionItems != null)
                    {
                        foreach (XmlNode optionItem in optionItems)
                        {
                            if (optionItem.Attributes == null || optionItem.Attributes["name"] == null)
                                continue;
                            // Each item gets the common properties plus the inner text of its
                            // short and text child elements, or an empty string when a child is
                            // missing. This method does not add the item to any collection.
                            ControllerItem item = new ControllerItem(itemCategory, optionItem.Attributes["name"].Value);
                            SetCommonProperties(item, optionItem);

                            item.ShortName = GetElementTextFromXml(optionItem, "short");
                            item.Description = GetElementTextFromXml(optionItem, "text");
                        }
                    }
                }
            }

            // Build ProductCode-Dictionaries for Accessory relations
            List<IExportable> allExportables = GetExportableItems<IExportable>().ToList();
            // Collected once into a list so Find can search it for each accessory code. A parent
            // gets its accessories in isAccessoryOf order. An accessory code that matches nothing
            // is skipped, and when two items share a code, the first one found is used.
            foreach (IExportable exportable in allExportables)
            {
                if (!accessoryRelations.ContainsKey(exportable.ProductCode)) continue;
                foreach (string relChildProductCode in accessoryRelations[exportable.ProductCode])
                {
                    IExportable val = allExportables.Find(i => i.ProductCode == relChildProductCode);
                    if (val != null)
                        exportable.AddAccessoryItem(val);
                }
            }

            // Two product elements are looked up by fixed codes and reused as the product of every
            // accessory built below.
            ElementSharedData dataTempGasPipe = ElementSharedData.GetElementDataByProductCode("128659");
            ElementSharedData dataSwithOffMainWithAdhReg = ElementSharedData.GetElementDataByProductCode("104630");

            // Add general accessory items
            CreateIndoorAccessory(Guid.Parse("4ca467cd-bb36-4a1c-8f6d-e7601b519f5c"), "Externe Betriebsanzeige Kühlen, Heizen, Lüfter", dataTempGasPipe, LesSeries.VRF, "CN52", "PAC_738-9;7.3.9", KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToSchematics + "pacsh88ha_cn52_status.png");

            // Each accessory has a fixed Guid, a connector name on the board, a "document;section"
            // reference split at the semicolon, and a schematic image path built from the
            // application directory and the configured schematics folder.
            CreateIndoorAccessory(Guid.Parse("a5f744d7-9529-4748-9704-aea564100dad"), "Externe Statusanzeige / Störmeldung", dataTempGasPipe, LesSeries.VRF, "CN51", "PAC_738-9;7.3.9", KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToSchematics + "pacsh88ha_cn51.png");

            CreateIndoorAccessory(Guid.Parse("b30cf0a3-6433-4338-9553-e32fdc5af240"), "Fern Ein Aus Schalten", dataSwithOffMainWithAdhReg, LesSeries.VRF, "CN32", "PAC_736-7;7.3.7", KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToSchematics + "pacse55ra_cn32.png");


            // Outdoor accessories use flag sets: a unit receives the accessory when every flag of
            // its series is contained in the given set, so S | Y covers S-series and Y-series
            // units.
            CreateOutdoorAccessory(Guid.Parse("24d5ecbf-429f-40e9-bdf6-71d772fd0257"), "Betriebs-/Störmeldung", dataTempGasPipe, "CN51", OutdoorUnitSeries.All, "PAC_736-7;7.3.6", KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToSchematics + "pacsh88ha_cn51_outdoor.png");

            CreateOutdoorAccessory(Guid.Parse("b396de8f-1fcc-4c81-b92a-1c5b9cf7f593"), "Stufenschaltung/Verdichter", dataSwithOffMainWithAdhReg, "CN3D", OutdoorUnitSeries.All, "PAC_732;7.3.2", KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToSchematics + "pacse55ra_cn3d_verdichter.png");

            CreateOutdoorAccessory(Guid.Parse("c3b58efb-1350-4a22-a250-f310fb423053"), "Nachtbetrieb/Leiselauf", dataSwithOffMainWithAdhReg, "CN3D", OutdoorUnitSeries.All, "PAC_731;7.3.1", KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToSchematics + "pacse55ra_cn3d_verdichter.png");

            CreateOutdoorAccessory(Guid.Parse("ed0b8139-28ee-4e6c-951b-fb0ff62d8281"), "Erzwungener Wechsel der Betriebsart", dataSwithOffMainWithAdhReg, "CN3N", OutdoorUnitSeries.S | OutdoorUnitSeries.Y, "PAC_733-5;7.3.5", KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToSchematics + "pacse55ra_cn3n.png");

            CreateOutdoorAccessory(Guid.Parse("cee5f95c-19c1-4a69-82ce-32ed458d2f8c"), "Schneesensor", dataSwithOffMainWithAdhReg, "CN3S", OutdoorUnitSeries.Y | OutdoorUnitSeries.R2, "PAC_733-5;7.3.3", KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToSchematics + "pacse55ra_cn3s.png");

            _rcAdapters = new HashSet<RcAdapter>();
            // RC adapters come from tags rather than their own XML section. Any element tagged
            // RcAdapter becomes an adapter, and WiFi_Adapter sets the connection type.
            // M_VRF_Adapter or MrSlim_VRF_Adapter sets source and target series, and the first one
            // wins if both appear.
            foreach (ElementSharedData data in ElementSharedData.ElementsAll)
            {
                var tags = data.Tags;
                if (tags == null || !tags.Contains("RcAdapter"))
                    continue;
                var adapter = new RcAdapter(data);

                if (tags.Contains("WiFi_Adapter"))
                    adapter.AdapterConnectionType = RcAdapterConnectionType.WiFi;

                if (tags.Contains("M_VRF_Adapter"))
                {
                    adapter.SourceSeries = LesSeries.M;
                    adapter.TargetSeries = LesSeries.VRF;
                }
                else if (tags.Contains("MrSlim_VRF_Adapter"))
                {
                    adapter.SourceSeries = LesSeries.MrSlim;
                    adapter.TargetSeries = LesSeries.VRF;
                }
                _rcAdapters.Add(adapter);
            }

            // rebuild relations between elements (new Productcode vs Old replacement ID) 
            foreach (Tuple<string, ElementSharedData> item in _replaceIds.Values)
            {
                // Runs after every element is read, so each recorded element's ReplacementId
                // points to the last code in its chain. Example: A replaced by B and B replaced by
                // C gives A the replacement C, and B's entry resolves to C as well.
                item.Item2.ReplacementId = FindLatestReplacementId(item.Item1);
            }

            // build complete indoor units lists
            foreach (IndoorUnitData iu in _indoorUnits.Where(u => u.Archive == 0 && u.Status == DeviceStatus.Enabled))
            {
                // Runs last, so archive numbers and statuses set during the build are final. Units
                // that fail either test stay only in _indoorUnits.
                _availableIndoorUnits.Add(iu);
            }
        }

        /// <summary>
        /// Passes the raw attribute text, together with the type parameter, to SetCustomProperty.
        /// Nothing happens when the element is null or the attribute is missing, so callers can use
        /// it right after AddBc without checking its result.
        /// </summary>
        private static void AddCustomProperty<T>(ElementSharedData elementData, XmlNode node, string key)
        {
            if (elementData != null)
            {
                string strVal = node?.Attributes?[key]?.Value;
                if (strVal != null)
                    elementData.SetCustomProperty<T>(key, strVal);
            }
        }

        /// <summary>
        /// The attribute is a comma-separated list of RefrigerantType names, parsed
        /// case-sensitively, and unknown names are dropped. Only outdoor units, indoor units and
        /// branch controllers take refrigerants. The fallback applies only when nothing from the
        /// list was added, e.g. an unknown name alone with fallback R410A gives R410A.
        /// </summary>
        private static void TrySetRefrigerants(ElementSharedData data, XmlNode unitNode, RefrigerantType? fallbackValue = null)
        {
            bool refrigerantAssigned = false;
            string refrigerantString = unitNode?.Attributes?["refrigerant"]?.Value;
            if (refrigerantString != null)
            {
                foreach (RefrigerantType r in refrigerantString.Split(',').Select(s => Enum.TryParse(s, out RefrigerantType refType) ? (RefrigerantType?)refType : null).Where(n => n != null))
                {
                    if (data is OutdoorUnitData)
                    {
                        ((OutdoorUnitData)data).Refrigerants.Add(r);
                        refrigerantAssigned = true;
                    }
                    else if (data is IndoorUnitData)
                    {
                        ((IndoorUnitData)data).Refrigerants.Add(r);
                        refrigerantAssigned = true;
                    }
                    else if (data is BCData)
                    {
                        ((BCData)data).Refrigerants.Add(r);
                        refrigerantAssigned = true;
                    }
                }
            }
            if (!refrigerantAssigned && fallbackValue != null)
            {
                RefrigerantType r = (RefrigerantType)fallbackValue;
                if (data is OutdoorUnitData)
                {
                    ((OutdoorUnitData)data).Refrigerants.Add(r);
                }
                else if (data is IndoorUnitData)
                {
                    ((IndoorUnitData)data).Refrigerants.Add(r);
                }
                else if (data is BCData)
                {
                    ((BCData)data).Refrigerants.Add(r);
                }
            }
        }

        /// <summary>
        /// Order matters: the product code must be set before SetArchiveStatusFromXmlAttribute,
        /// which keys _replaceIds by the element's product code.
        /// </summary>
        private static void SetCommonProperties(ElementSharedData data, XmlNode node)
        {
            SetProductCodeAndSapFromXmlNode(data, node);
            SetArchiveStatusFromXmlAttribute(data, node.Attributes?["replacedBy"]);
            SetManual(data, node);
            SetMenuIndex(data, node);
            SetTagsFromXml(data, node);
            TrySetNdtName(data, node.Attributes);
        }

        private static void SetTagsFromXml(ElementSharedData data, XmlNode node)
        {
            // A non-empty attribute replaces any earlier tag set. Values are split at commas
            // without trimming, so "a, b" yields "a" and " b".
            string dataTags = node?.Attributes?["tags"]?.Value;
            if (dataTags != null && !string.IsNullOrEmpty(dataTags))
            {
                HashSet<string> tags = new HashSet<string>();
                foreach (string tag in dataTags.Split(','))
                {
                    tags.Add(tag);
                }
                data.Tags = tags;
            }
        }

        private static void SetMenuIndex(ElementSharedData data, XmlNode node)
        {
            string menuIndex = node?.Attributes?["menuIndex"]?.Value;
            // int.TryParse uses the current culture. A missing or bad value leaves MenuIndex
            // unchanged.
            if (menuIndex != null && int.TryParse(menuIndex, out int value))
            {
                data.MenuIndex = value;
            }
        }

        private static int GetModelMenuIndex(XmlNode node)
        {
            string modelMenuIndex = node?.Attributes?["modelMenuIndex"]?.Value;
            return modelMenuIndex == null || !int.TryParse(modelMenuIndex, out int value) ? 0 : value;
        }

        /// <summary>
        /// dimensions needs exactly three comma-separated numbers, passed in order to the Size3D
        /// constructor as X, Y and Z. Any other count returns the inherited base value.
        /// double.Parse uses the current culture and throws on a bad number.
        /// </summary>
        private static Size3D GetDimensionFromXml(XmlNode node, Size3D baseValue)
        {
            string dimString = node?.Attributes?["dimensions"]?.Value;
            if (dimString != null)
            {
                string[] dimArr = dimString.Split(',');
                if (dimArr.Length == 3)
                    return new Size3D(double.Parse(dimArr[0]), double.Parse(dimArr[1]), double.Parse(dimArr[2]));
            }
            return baseValue;
        }

        /// <summary>
        /// A value with a comma after its first character is a list: an entry without a colon sets
        /// the default name, and each "a:b" entry adds a naming rule. Example: "N,x:y" sets NdtName
        /// to "N" and adds the rule ("x", "y"). Entries with more than one colon are ignored, and a
        /// value without such a comma is the whole name.
        /// </summary>
        private static void TrySetNdtName(ElementSharedData elementData, XmlAttributeCollection elementAttributes)
        {
            string strNDTName = elementAttributes?["NDTName"]?.Value;
            if (strNDTName == null || string.IsNullOrEmpty(strNDTName))
                return;

            if (strNDTName.IndexOf(',') > 0)
            {
                string[] defaultAndReplacementValues = strNDTName.Split(',');
                foreach (string s in defaultAndReplacementValues)
                {
                    string[] singleValueArray = s.Split(':');
                    if (singleValueArray.Length == 1)
                        elementData.NdtName = singleValueArray[0];
                    else if (singleValueArray.Length == 2)
                        elementData.AddNdtNamingRule(singleValueArray[0], singleValueArray[1]);
                }
            }
            else
                elementData.NdtName = strNDTName;
        }

        private static LesSeries GetIndoorUnitSeries(XmlNode indoorUnit)
        {
            // Reads the attribute named LesSeries, with that capitalisation. A missing or unknown
            // name gives VRF, and indoorUnit.Attributes must be non-null.
            string strVal = indoorUnit.Attributes["LesSeries"]?.Value;
            return strVal != null && Enum.TryParse(strVal, out LesSeries series) ? series : LesSeries.VRF;
        }

        /// <summary>
        /// Returns a status and sets nothing: the case-insensitively parsed status attribute, or
        /// fallbackValue when the node, the attribute or a valid parse is missing.
        /// </summary>
        private static DeviceStatus SetDeviceStatus(XmlNode xml, DeviceStatus fallbackValue)
        {
            string statusStr = xml?.Attributes?["status"]?.Value;
            if (statusStr == null || !Enum.TryParse(statusStr, true, out DeviceStatus status))
                return fallbackValue;

            return status;
        }

        /// <summary>
        /// Builds one accessory and hands the same instance to every matching indoor unit. When
        /// schematicDocument is given it must contain a semicolon, since both halves are read; e.g.
        /// "DOC;1.2" stores "DOC" and "1.2" in the product tuple beside product, port and image. A
        /// unit matches when every flag of its series is set in series.
        /// </summary>
        private static void CreateIndoorAccessory(Guid id, string title, ElementSharedData product, LesSeries series, string portOnBoard, string schematicDocument = null, string image = null)
        {
            UnitAccessory acc = new UnitAccessory(id, title);
            if (schematicDocument != null)
            {
                string[] attr = schematicDocument.Split(new[] { ';' });
                acc.Products.Add(new Tuple<ElementSharedData, string, string, string, string>(product, portOnBoard, attr[0], attr[1], image));
            }
            else
            {
                acc.Products.Add(new Tuple<ElementSharedData, string, string, string, string>(product, portOnBoard, null, null, image));
            }

            foreach (IndoorUnitData data in ElementSharedData.ElementsAll.OfType<IndoorUnitData>().Where(iu => series.HasFlag(iu.Series)))
            {
                data.AddAccessory(acc);
            }
        }

        /// <summary>
        /// Uses the same tuple layout as the indoor variant, filtered by OutdoorUnitSeries flags.
        /// The candidates come from ElementSharedData.ElementsAll, not from _outdoorUnits.
        /// </summary>
        private static void CreateOutdoorAccessory(Guid id, string title, ElementSharedData product, string portOnBoard, OutdoorUnitSeries onlyInSeries, string schematicDocument = null, string image = null)
        {
            UnitAccessory acc = new UnitAccessory(id, title);

            if (schematicDocument != null)
            {
                string[] attr = schematicDocument.Split(new[] { ';' });
                acc.Products.Add(new Tuple<ElementSharedData, string, string, string, string>(product, portOnBoard, attr[0], attr[1], image));
            }
            else
            {
                acc.Products.Add(new Tuple<ElementSharedData, string, string, string, string>(product, portOnBoard, null, null, image));
            }

            foreach (OutdoorUnitData data in ElementSharedData.ElementsAll.OfType<OutdoorUnitData>().Where(u => onlyInSeries.HasFlag(u.Series)))
            {
                data.AddAccessory(acc);
            }
        }

        /// <summary>
        /// Returns null without adding anything for nodes that are not named BC or have no name.
        /// ports is required and parsed with uint.Parse. The two capacity limits keep the
        /// constructor's values unless their attributes hold valid unsigned integers.
        /// </summary>
        private static BCData AddBc(XmlNode bc, BCData.BCDataType bcType, HashSet<BCData> bcCollection)
        {
            if (bc.Attributes == null || bc.Name != "BC" || bc.Attributes["name"] == null)
                return null;

            // Only the exact text "Hbc" selects Hbc. Any other value, or none, gives Bc.
            var systemType = (bc.Attributes["systemType"]?.Value != null && bc.Attributes["systemType"].Value == "Hbc") ? BCData.BcSystemType.Hbc : BCData.BcSystemType.Bc;
            BCData data = new BCData(bc.Attributes["name"].Value, uint.Parse(bc.Attributes["ports"].Value), bcType, systemType);
            data.MaxTotalIndoorUnitCapacity = GetUint32ValueFromXmlAttribute(bc.Attributes["maxIndoorCapacity"], data.MaxTotalIndoorUnitCapacity);
            data.MaxTotalIndoorUnitCapacityOnPort = GetUint32ValueFromXmlAttribute(bc.Attributes["maxIndoorCapacityOnPort"], data.MaxTotalIndoorUnitCapacityOnPort);
            SetCommonProperties(data, bc);
            if (SxDouble.TryParseInvariant(bc.Attributes["waterAmount"]?.Value, out var waterAmount))
                data.WaterAmount = waterAmount;

            if (bc.Attributes["image"] != null)
                data.Image = bc.Attributes["image"].Value;

            // Refrigerants default to R410A when the attribute lists none.
            TrySetRefrigerants(data, bc, RefrigerantType.R410A);

            string outdoorCapacRange = bc.Attributes["outdoorCapacityRange"]?.Value;
            if (outdoorCapacRange != null)
            {
                // outdoorCapacityRange uses "min..max". When the value splits into exactly two
                // parts, a bad bound becomes 200 for the minimum or 350 for the maximum, e.g.
                // "250..x" gives 250 and 350. Values of another shape leave both bounds untouched.
                var capacRangeArray = outdoorCapacRange.Split(new[] { ".." }, StringSplitOptions.None);
                if (capacRangeArray != null && capacRangeArray.Length == 2)
                {
                    data.MinOutdoorCapacity = uint.TryParse(capacRangeArray[0], out var minOutdoorCapacity) ? minOutdoorCapacity : 200;
                    data.MaxOutdoorCapacity = uint.TryParse(capacRangeArray[1], out var maxOutdoorCapacity) ? maxOutdoorCapacity : 350;
                }
            }

            bcCollection.Add(data);
            AddToAll(data);
            return data;

        }

        /// <summary>
        /// Overwrites ManualDocument only when the node has a manual attribute, so an earlier value
        /// survives otherwise.
        /// </summary>
        private static void SetManual(ElementSharedData data, XmlNode node)
        {
            string manual = node?.Attributes?["manual"]?.Value;
            if (manual != null)
                data.ManualDocument = manual;
        }

        /// <summary>
        /// An empty or missing pattern changes nothing; otherwise every "*" in it is replaced by
        /// val.
        /// </summary>
        private static void SetManualFromPattern(ElementSharedData data, XmlNode parentNode, string val)
        {
            string manual = parentNode?.Attributes?["manual"]?.Value;
            if (!string.IsNullOrEmpty(manual))
                data.ManualDocument = manual.Replace("*", val);
        }

        /// <summary>
        /// Returns false only when the node, its attributes or either range attribute is missing;
        /// once both attributes exist it returns true, even if a range fails to parse.
        /// </summary>
        private static bool SetCapacityRange(IndoorUnitData iuData, XmlNode capacity)
        {
            if (capacity == null || capacity.Attributes == null)
                return false;
            XmlAttribute attrCooling = capacity.Attributes["coolingRange"];
            XmlAttribute attrHeating = capacity.Attributes["heatingRange"];
            if (attrCooling == null || attrHeating == null)
                return false;
            {
                // Each range is applied only when both bounds parse, and a failed cooling range
                // does not prevent the heating range from being applied.
                var capacRangeArray = attrCooling.Value.Split(new[] { ".." }, StringSplitOptions.None);
                if (capacRangeArray.Length == 2 && SxDouble.TryParseInvariant(capacRangeArray[0], out var min) && SxDouble.TryParseInvariant(capacRangeArray[1], out var max))
                {
                    iuData.MinCapacity = min;
                    iuData.MaxCapacity = max;
                }
            }

            {
                var capacRangeArray = attrHeating.Value.Split(new[] { ".." }, StringSplitOptions.None);
                if (capacRangeArray.Length == 2 && SxDouble.TryParseInvariant(capacRangeArray[0], out var min) && SxDouble.TryParseInvariant(capacRangeArray[1], out var max))
                {
                    iuData.MinHeatingCapacity = min;
                    iuData.MaxHeatingCapacity = max;
                }
            }
            return true;
        }

        private static void AddToAll(ElementSharedData data)
        {
            if (data != null && data.ProductCode != null)
                _allElements[data.ProductCode] = data;
        }

        /// <summary>
        /// Recursively follows _replaceIds from a code to the first code that has no entry. A code
        /// without an entry is returned unchanged.
        /// </summary>
        private static string FindLatestReplacementId(string replacementId)
        {
            if (!_replaceIds.ContainsKey(replacementId))
                return replacementId;

            return FindLatestReplacementId(_replaceIds[replacementId].Item1);
        }

        /// <summary>
        /// Resolves one step: returns the element stored in _allElements under the direct
        /// replacement code of data. It returns data itself when there is no replacement or that
        /// code is unknown, and null for null.
        /// </summary>
        private static ElementSharedData FindLatestReplacement(ElementSharedData data)
        {
            ElementSharedData retVal;
            if (data == null)
                return null;
            if (_replaceIds.TryGetValue(data.ProductCode, out var elem) && _allElements.TryGetValue(elem.Item1, out retVal))
                return retVal;

            return data;
        }

        /// <summary>
        /// Creates a double-entry relationship between an accessory item and a parent product. Xml attribute must be present at parent product node named isAccessoryOf, containing values that match the product codes of the accessory products.
        /// </summary>
        /// <param name="productCodeOfAccessoryItem">The product code of the accessory item.</param>
        /// <param name="xmlNodeWithAccessoryParentsAttribute">The xml node that holds the isAccessoryOf attribute for the given product code.</param>
        /// <param name="accessoryRelations">The dictionary holding the product codes of the corresponding parent products(key of dictionary) and the corresponding child products(value of dictionary).</param>
        private static void AddRelations(string productCodeOfAccessoryItem, XmlNode xmlNodeWithAccessoryParentsAttribute, IDictionary<string, List<string>> accessoryRelations)
        {
            // Each parent code in isAccessoryOf gets the accessory code appended, and lists are
            // created as needed. Codes are split at commas without trimming. Example: accessory
            // "A" with "P,Q" adds A to the lists of P and Q.
            if (productCodeOfAccessoryItem == null || accessoryRelations == null)
                return;
            string strIsAccessoryOf = xmlNodeWithAccessoryParentsAttribute?.Attributes?["isAccessoryOf"]?.Value;
            if (strIsAccessoryOf == null || string.IsNullOrEmpty(strIsAccessoryOf))
                return;

            foreach (var productCodeSearchedInAccessoryUnit in strIsAccessoryOf.Split(new[] { ',' }))
            {
                if (accessoryRelations.TryGetValue(productCodeSearchedInAccessoryUnit, out var relations))
                {
                    relations.Add(productCodeOfAccessoryItem);
                }
                else
                {
                    accessoryRelations[productCodeSearchedInAccessoryUnit] = new List<string> { productCodeOfAccessoryItem };
                }
            }
        }

        /// <summary>
        /// Creates the element's inner dictionary on first use; a second value for the same key
        /// replaces the first.
        /// </summary>
        private static void AddSpecialCreationProperty(IDictionary<ElementSharedData, Dictionary<string, string>> specialCreationProperties, ElementSharedData data, string key, string values)
        {
            Dictionary<string, string> specialProperties;
            if (!specialCreationProperties.TryGetValue(data, out specialProperties))
            {
                specialProperties = new Dictionary<string, string>();
                specialCreationProperties[data] = specialProperties;
            }
            specialProperties[key] = values;
        }

        /// <summary>
        /// Accepts any value of exactly six characters without checking its content. "12345" or
        /// "1234567" return the fallback, as do a null attribute and an empty value.
        /// </summary>
        public static string GetProductCodeFromXmlAttribute(XmlNode attr, string fallbackValue = DefaultProductCode)
        {
            if (attr == null || string.IsNullOrEmpty(attr.Value))
                return fallbackValue;

            return (attr.Value?.Length == 6) ? attr.Value : fallbackValue;
        }

        /// <summary>
        /// Returns false with null outputs when neither productCode nor sap exists, so the setters
        /// leave the element untouched. Without productCode, the sap value doubles as product code:
        /// only sap "X1" gives productCode "X1", sap "X1" and sapPredecessor "". A productCode of
        /// the wrong length becomes DefaultProductCode.
        /// </summary>
        private static bool ExtractProductNumbers(XmlNode node, out string productCode, out string sap, out string sapPredecessor)
        {
            if (node.Attributes != null)
            {
                XmlAttribute attrProductCode = node.Attributes["productCode"];
                XmlAttribute attrSap = node.Attributes["sap"];
                XmlAttribute attrSapPred = node.Attributes["sapPredecessor"];

                if (attrProductCode != null || attrSap != null)
                {
                    productCode = (attrProductCode != null) ? GetProductCodeFromXmlAttribute(attrProductCode, DefaultProductCode) : attrSap.Value;
                    sap = (attrSap != null) ? attrSap.Value : "";
                    sapPredecessor = (attrSapPred != null) ? attrSapPred.Value : "";
                    return true;
                }
            }
            productCode = null;
            sap = null;
            sapPredecessor = null;
            return false;
        }

        public static void SetProductCodeAndSapFromXmlNode(ElementSharedData item, XmlNode node)
        {
            string productCode, sap, sapPredecessor;
            if (item != null && ExtractProductNumbers(node, out productCode, out sap, out sapPredecessor))
            {
                item.ProductCode = productCode;
                item.Sap = sap;
                item.SapPredecessor = sapPredecessor;
            }
        }

        /// <summary>
        /// Same logic as the overload above, for the miscellaneous items BuildUnits creates.
        /// </summary>
        public static void SetProductCodeAndSapFromXmlNode(MiscellaneousExportableData item, XmlNode node)
        {
            string productCode, sap, sapPredecessor;
            if (item != null && ExtractProductNumbers(node, out productCode, out sap, out sapPredecessor))
            {
                item.ProductCode = productCode;
                item.Sap = sap;
                item.SapPredecessor = sapPredecessor;
            }
        }

        /// <summary>
        /// SelectSingleNode treats the name as a relative XPath and returns the first child element
        /// of that name. InnerText includes the text of nested elements.
        /// </summary>
        private static string GetElementTextFromXml(XmlNode node, string elementName, string fallbackValue = "")
        {
            XmlNode childNode = node.SelectSingleNode(elementName);
            return (childNode == null) ? fallbackValue : childNode.InnerText;
        }

        /// <summary>
        /// Accepts either the replacedBy attribute itself or an element carrying it. A valid
        /// six-character code is recorded in _replaceIds under the element's own product code. An
        /// invalid code still sets ReplacementId to DefaultProductCode but records nothing.
        /// </summary>
        private static void SetArchiveStatusFromXmlAttribute(ElementSharedData item, XmlNode node)
        {
            if (item == null)
                return;

            XmlAttribute attr = node as XmlAttribute ?? node?.Attributes?["replacedBy"];

            if (attr != null)
            {
                string producCodeReplacement = GetProductCodeFromXmlAttribute(attr, DefaultProductCode);
                item.ReplacementId = producCodeReplacement;

                if (producCodeReplacement != DefaultProductCode)
                {
                    _replaceIds[item.ProductCode] = new Tuple<string, ElementSharedData>(producCodeReplacement, item);
                }
            }
        }

        /// <summary>
        /// Parsing ignores case; a missing attribute or an unknown name gives the fallback.
        /// </summary>
        private static ProductCategories GetCategoryFromXmlAttribute(XmlAttribute attr, ProductCategories fallbackCategory)
        {
            return (attr != null && Enum.TryParse(attr.Value, true, out ProductCategories category)) ? category : fallbackCategory;
        }

        /// <summary>
        /// These three readers share one rule: a missing attribute or a failed parse returns the
        /// given default instead of throwing. The int and uint versions parse with the current
        /// culture, the double version through SxDouble.TryParseInvariant.
        /// </summary>
        private static int GetInt32ValueFromXmlAttribute(XmlAttribute attr, int defaultValue)
        {
            return (attr == null || !int.TryParse(attr.Value, out int result)) ? defaultValue : result;
        }

        private static uint GetUint32ValueFromXmlAttribute(XmlAttribute attr, uint defaultValue)
        {
            return (attr == null || !uint.TryParse(attr.Value, out uint result)) ? defaultValue : result;
        }

        private static double GetDoubleValueFromXmlAttribute(XmlAttribute attr, double defaultValue)
        {
            return (attr == null || !SxDouble.TryParseInvariant(attr.Value, out var d)) ? defaultValue : d;
        }

        /// <summary>
        /// A lazy iterator: each code is looked up in MiscElements only when enumerated, and
        /// callers call ToList at once. Unknown codes are skipped, and an item is yielded once for
        /// each time its code is listed.
        /// </summary>
        private static IEnumerable<IExportable> GetReceiversFromXmlAttribute(XmlAttribute attr)
        {
            var strAttr = attr?.Value;
            if (strAttr == null || string.IsNullOrEmpty(strAttr))
                yield break;

            foreach (var s in strAttr.Split(new[] { ',' }))
            {
                IExportable item = MiscElements.FirstOrDefault(m => m.ProductCode == s);
                if (item != null)
                    yield return item;
            }
        }

        /// <summary>
        /// Entries are split at commas, then at colons; names and numbers are trimmed, and entries
        /// not of the form name:number are skipped. Example: "a:1.5, b:x, c" yields only ("a",
        /// 1.5).
        /// </summary>
        private static IEnumerable<Tuple<string, double>> GetStringDoublePairsFromXmlAttribute(XmlAttribute attr)
        {
            string input = attr?.Value;
            if (input != null && !string.IsNullOrEmpty(input))
            {
                foreach (var pair in input.Split(new[] { ',' })
                                          .Select(s => s.Split(new[] { ':' })).Where(parts => parts.Length == 2))
                {
                    if (SxDouble.TryParseInvariant(pair[1].Trim(), out var number))
                        yield return new Tuple<string, double>(pair[0].Trim(), number);
                }
            }
        }

        /// <summary>
        /// A non-empty value goes to EnumHelper.ParseFlags, and an empty or missing one gives the
        /// fallback; the LesSeries reader below works the same way.
        /// </summary>
        private static OutdoorUnitSeries GetOutdoorUnitSeriesFromXmlAttribute(XmlAttribute attr, OutdoorUnitSeries fallbackValue)
        {
            var strAttrVal = attr?.Value;
            if (attr != null && !string.IsNullOrEmpty(strAttrVal))
                return EnumHelper.ParseFlags<OutdoorUnitSeries>(strAttrVal);
            return fallbackValue;
        }

        private static LesSeries GetLesSeriesFromXmlAttribute(XmlAttribute attr, LesSeries fallbackValue)
        {
            var strAttrVal = attr?.Value;
            if (attr != null && !string.IsNullOrEmpty(strAttrVal))
                return EnumHelper.ParseFlags<LesSeries>(strAttrVal);
            return fallbackValue;
        }

        /// <summary>
        /// Fills an indoor unit with all the outdoor units it should hold, according to its "OutdoorUnits"-attribute. 
        /// Capacity and code of IU and OU must match. OU-groups are filled too if they are specified in the attribute.
        /// </summary>
        /// <param name="indoorUnit">The indoor unit instance that shall be filled with related outdoor units.</param>
        /// <param name="strAttrOUsToAdd">Attribute content containing Ids of the outdoor units that should be added.</param>
        /// <param name="indexedOutdoorUnitsToSearchIn">The collection of outdoor units the specified attribute content should be looked up in.</param>
        private static void AssignOutdoorUnitsToIndoorUnit(IndoorUnitData indoorUnit, string strAttrOUsToAdd, IDictionary<string, OutdoorUnitData> indexedOutdoorUnitsToSearchIn)
        {
            var arrOusToAdd = strAttrOUsToAdd.Split(new[] { ',' });
            var ouGroups = new Dictionary<string, List<OutdoorUnitData>>();

            // Groups come from the index keys: every id with more than two underscore-separated
            // parts belongs to the group named by its first three parts, e.g. "X_Y_3_1" and
            // "X_Y_3_2" both fall into "X_Y_3". Ids with fewer parts belong to no group.
            foreach (string key in indexedOutdoorUnitsToSearchIn.Keys)
            {
                OutdoorUnitData ouDat = indexedOutdoorUnitsToSearchIn[key];
                string[] keyExpldForGroups = key.Split(new[] { '_' });
                if (keyExpldForGroups.Length > 2)
                {
                    string groupId = keyExpldForGroups[0] + "_" + keyExpldForGroups[1] + "_" + keyExpldForGroups[2];
                    List<OutdoorUnitData> refList;
                    if (ouGroups.TryGetValue(groupId, out refList) && !refList.Contains(ouDat))
                        refList.Add(ouDat);
                    else
                        ouGroups[groupId] = new List<OutdoorUnitData> { ouDat };
                }
            }

            // An entry without ".." names a single id. It is added in its latest replacement form
            // when indexed, without a duplicate check, and unknown ids are ignored.
            foreach (string ouId in arrOusToAdd)
            {
                // IF NO WILDCARDS ARE SPECIFIED...
                // handle single outdoor unit - add and continue
                if (ouId.IndexOf("..", StringComparison.Ordinal) == -1)
                {
                    if (indexedOutdoorUnitsToSearchIn.ContainsKey(ouId))
                    {
                        var ouToAdd = FindLatestReplacement(indexedOutdoorUnitsToSearchIn[ouId]) as OutdoorUnitData;
                        if (ouToAdd != null)
                            indoorUnit.RequiredOutdoorUnits.Add(ouToAdd);
                    }
                    continue;
                }

                // continue here - here are only wildcard demands
                // find outdoor units
                string[] outdoorIdExpld = ouId.Split(new[] { '_' });
                // Only the first segment containing ".." is expanded; the break after it ends the
                // segment loop whether or not anything matched. An invalid range such as "a..5"
                // ends the expansion of this entry.
                foreach (string item in outdoorIdExpld)
                {
                    // find out where to add outdoor unit or group
                    if (item.IndexOf("..", StringComparison.Ordinal) != -1)
                    {
                        // target expression detected! expand demands!
                        string[] arrIdRanges = item.Split(new[] { ".." }, StringSplitOptions.None);

                        // stop wildcard expansion if the range is invalid
                        if (arrIdRanges.Length != 2 || !SxUInt32.TryParseInvariant(arrIdRanges[0], out var left) || !SxUInt32.TryParseInvariant(arrIdRanges[1], out var right))
                            break;

                        // Both bounds are inclusive, and a left bound above the right adds
                        // nothing. With three segments the range selects groups: "X_Y_1..3" adds
                        // all units of groups X_Y_1, X_Y_2 and X_Y_3. Otherwise each number
                        // replaces the range text in the entry, e.g. "X_1..2_Z" tries "X_1_Z" and
                        // "X_2_Z".
                        for (uint i = left; i <= right; i++)
                        {
                            // if group is specified (wildcard has been found in the third part of the three-part-string)
                            if (outdoorIdExpld.Length == 3)
                            {
                                string groupName = outdoorIdExpld[0] + "_" + outdoorIdExpld[1] + "_" + i.ToString(CultureInfo.InvariantCulture);
                                List<OutdoorUnitData> ouList;
                                if (ouGroups.TryGetValue(groupName, out ouList))
                                {
                                    foreach (var dat in ouList)
                                    {
                                        var ou = FindLatestReplacement(dat) as OutdoorUnitData;
                                        if (ou != null && !indoorUnit.RequiredOutdoorUnits.Contains(ou))
                                            indoorUnit.RequiredOutdoorUnits.Add(ou);
                                    }
                                }
                            } // or just add a single outdoor unit
                            else
                            {
                                // Replace substitutes every occurrence of the range text in the
                                // entry, not only the segment being expanded.
                                string singleUnitName = ouId.Replace(item, i.ToString(CultureInfo.InvariantCulture));
                                if (indexedOutdoorUnitsToSearchIn.ContainsKey(singleUnitName))
                                {
                                    var ouDat = FindLatestReplacement(indexedOutdoorUnitsToSearchIn[singleUnitName]) as OutdoorUnitData;
                                    if (ouDat != null && !indoorUnit.RequiredOutdoorUnits.Contains(ouDat))
                                        indoorUnit.RequiredOutdoorUnits.Add(ouDat);
                                }
                            }
                        }

                        // outdoor unit added, break wildcard expansion
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the first occurrence of each number in order and drops parts that do not parse,
        /// e.g. "1,2,2,x" gives [1, 2].
        /// </summary>
        private static IEnumerable<uint> ExtractRCGroupsFromAttributeString(string strAttr)
        {
            var groups = new List<uint>();
            foreach (var part in strAttr.Split(new[] { ',' }))
            {
                if (SxUInt32.TryParseInvariant(part, out var result) && !groups.Contains(result))
                    groups.Add(result);
            }
            return groups;
        }

        /// <summary>
        /// Adds branch controllers to a specified outdoor unit instance according to a group-search expression held by a string value.
        /// If the string contents the keyword "*", all BCs are being assigned. If nothing matches, no branch controller is added to the instance.
        /// </summary>
        /// <param name="bcs">The collection of branch controllers the specified outdoor unit instance shall be filled into.</param>
        /// <param name="strAttrBCs">The string that holds the product codes of the branch controllers.</param>
        /// <param name="bcsToSearchIn">The collection of branch controllers to be searched in, for the specified product codes.</param>
        private static void AddBCsToOutdoorUnit(List<BCData> bcs, string strAttrBCs, IEnumerable<BCData> bcsToSearchIn)
        {
            // "*" must be the whole trimmed value. Other names are compared with DeviceName
            // exactly and untrimmed, the first matching BC is added, and a name listed twice is
            // added twice.
            if (strAttrBCs == "*")
            {
                bcs.AddRange(bcsToSearchIn);
                return;
            }
            string[] arrBCs = strAttrBCs.Split(new[] { ',' });
            foreach (string t in arrBCs)
            {
                string bcName = t;
                var bcData = bcsToSearchIn.FirstOrDefault(bc => bc.DeviceName == bcName);
                if (bcData != null)
                    bcs.Add(bcData);
            }
        }

        /// <summary>
        /// Returns the stored set itself, so changes made by a caller affect every later query.
        /// Before LoadUnits it returns null.
        /// </summary>
        public static HashSet<IndoorUnitData> GetIndoorUnitsAll(bool availableOnly)
        {
            return availableOnly ? _availableIndoorUnits : _indoorUnits;
        }

        public static List<IndoorUnitData> GetIndoorUnits(string unitName, bool availableOnly)
        {
            if (!availableOnly)
                return _indoorUnits.Where(unit => unit.UnitName == unitName).ToList();

            return _availableIndoorUnits.Where(unit => unit.UnitName == unitName).ToList();
        }

        /// <summary>
        /// All four criteria must match exactly; a null pipingCode matches units whose PipingCode
        /// is null.
        /// </summary>
        public static List<IndoorUnitData> GetIndoorUnits(string unitName, string modelName, PipeSystemType pipeType, string pipingCode, bool availableOnly)
        {
            return (availableOnly ? _availableIndoorUnits : _indoorUnits).Where(unit => unit.UnitName == unitName && unit.ModelName == modelName && unit.PipeSystemType == pipeType && unit.PipingCode == pipingCode).ToList();
        }

        public static IEnumerable<RemoteControlDeviceData> GetRemoteControlsDevice()
        {
            return GetRemoteControlsDevice(null);
        }

        /// <summary>
        /// A null groupIds returns the whole set. Otherwise controls are collected group by group,
        /// and a control in two listed groups appears twice: groups [1, 2] with a control in both
        /// yields it twice.
        /// </summary>
        public static IEnumerable<RemoteControlDeviceData> GetRemoteControlsDevice(List<uint> groupIds)
        {
            if (_remoteControlsDevice == null)
                _remoteControlsDevice = new HashSet<RemoteControlDeviceData>();

            if (groupIds == null)
                return _remoteControlsDevice;

            var controls = new List<RemoteControlDeviceData>();
            foreach (uint gId in groupIds)
            {
                controls.AddRange(_remoteControlsDevice.Where(rc => rc.Groups.Contains(gId)));
            }

            return controls;
        }

        public static IEnumerable<RemoteControlSystemData> GetRemoteControlsSystem()
        {
            return _remoteControlsSystem ?? (_remoteControlsSystem = new HashSet<RemoteControlSystemData>());
        }

        public static IEnumerable<OutdoorUnitData> GetOutdoorUnitsAll()
        {
            // Unlike the other getters it does not create an empty set, so it returns null until
            // LoadUnits has run.
            return _outdoorUnits;
        }


        /// <summary>
        /// Sorted by size, choose lowest diameter from XML. Gas size first!
        /// </summary>
        /// <param name="series">The outdoor unit series the outdoor unit must belong to.</param>
        /// <param name="cd">The calculation data to determine class instance of CapacityRange for further calculations.</param>
        /// <param name="considerLowerLimits">Indicate whether the lower limit of capacities is to be considered for the outdoor unit search.</param>
        /// <param name="capacityMultiplier">The multiplier used to build the capacity range.</param>
        /// <param name="currentOnly">Indicate whether all outdoor units are returned or only the current models..</param>
        /// <param name="efficiency">Indicate, if a special efficiency is to be considered.</param>
        /// <returns></returns>
        public static List<OutdoorUnitData> GetOutdoorUnitModelsForSeriesAndTotalIndoorUnitsCapacity(OutdoorUnitSeries series, CalculationData cd, bool considerLowerLimits, double capacityMultiplier, bool currentOnly, string efficiency = null)
        {
            // CapacityRange.Create derives the range from series, calculation data and multiplier.
            // With considerLowerLimits each unit must pass IsInRange, otherwise IsAboveLowerLimit.
            // currentOnly also requires Archive 0, and a non-null efficiency must match exactly.
            CapacityRange range = CapacityRange.Create(series, cd, capacityMultiplier);
            IEnumerable<OutdoorUnitData> alloudu;
            if (currentOnly)
            {
                alloudu = considerLowerLimits ? _outdoorUnits.Where(ou => ou.Archive == 0 && ou.Series == series && range.IsInRange(ou)) : _outdoorUnits.Where(ou => ou.Archive == 0 && ou.Series == series && range.IsAboveLowerLimit(ou));
            }
            else
            {
                alloudu = considerLowerLimits ? _outdoorUnits.Where(ou => ou.Series == series && range.IsInRange(ou)) : _outdoorUnits.Where(ou => ou.Series == series && range.IsAboveLowerLimit(ou));
            }

            if (efficiency != null)
                return alloudu.Where(ou => ou.Efficiency == efficiency).ToList();

            return alloudu.ToList();
        }

        public static List<OutdoorUnitData> GetOutdoorUnitModelsForSeries(OutdoorUnitSeries series, bool currentOnly, string efficiency = null)
        {
            // Same series, archive and efficiency filters as above, without any capacity range.
            IEnumerable<OutdoorUnitData> allOus = currentOnly ? _outdoorUnits.Where(ou => ou.Archive == 0 && ou.Series == series) : _outdoorUnits.Where(ou => ou.Series == series);
            if (efficiency != null)
                allOus = allOus.Where(ou => ou.Efficiency == efficiency);

            return allOus.ToList();
        }

        public static List<OutdoorUnitData> GetOutdoorUnitsR2SuitableForBCs(List<OutdoorUnitData> outdoorUnits, List<BCData> bcs)
        {
            // Non-R2 units are dropped; an R2 unit is kept when IsSuitableForBCs accepts the given
            // BC list.
            return outdoorUnits.OfType<OutdoorUnitDataR2>().Where(ouDataR2 => ouDataR2.IsSuitableForBCs(bcs)).Cast<OutdoorUnitData>().ToList();
        }

        /// <summary>
        /// Returns the first control whose RCName matches exactly, or RemoteControlSystemData.Empty
        /// when none does.
        /// </summary>
        public static RemoteControlSystemData GetRemoteControlSystemDataByName(string rcName)
        {
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (RemoteControlSystemData rc in GetRemoteControlsSystem().Where(rcd => rcd.RCName == rcName))
                return rc;

            return RemoteControlSystemData.Empty;
        }

        public static RemoteControlDeviceData GetRemoteControlDeviceDataByName(string rcName)
        {
            foreach (RemoteControlDeviceData rc in GetRemoteControlsDevice().Where(rcd => rcd.RCName == rcName))
                return rc;

            return RemoteControlDeviceData.Empty;
        }

        public static IEnumerable<MultiTPieceData> GetMultiTPieces()
        {
            return _multiTPieces ?? (_multiTPieces = new HashSet<MultiTPieceData>());
        }

        public static IEnumerable<BCData> GetStandardBCs()
        {
            return _standardBCs ?? (_standardBCs = new HashSet<BCData>());
        }


        public static IEnumerable<BCData> GetMasterBCs()
        {
            return _masterBCs ?? (_masterBCs = new HashSet<BCData>());
        }

        public static IEnumerable<BCData> GetSlaveBCs()
        {
            return _slaveBCs ?? (_slaveBCs = new HashSet<BCData>());
        }

        /// <summary>
        /// Standard, then master, then slave controllers. Each getter creates an empty set before
        /// the first load, so the result is never null.
        /// </summary>
        public static List<BCData> GetAllBCs()
        {
            var result = new List<BCData>();
            result.AddRange(GetStandardBCs());
            result.AddRange(GetMasterBCs());
            result.AddRange(GetSlaveBCs());
            return result;
        }

        public static IEnumerable<BranchBoxData> GetBranchBoxes()
        {
            return _branchBoxes ?? (_branchBoxes = new HashSet<BranchBoxData>());
        }

        public static IEnumerable<HydroUnitData> GetHydroUnits()
        {
            return _hydroUnits ?? (_hydroUnits = new HashSet<HydroUnitData>());
        }

        public static HashSet<RcAdapter> GetRcAdapters()
        {
            return _rcAdapters ?? (_rcAdapters = new HashSet<RcAdapter>());
        }

        public static IEnumerable<T> GetExportableItems<T>() where T : IExportable
        {
            // Elements of type T from ElementSharedData.ElementsAll come first, then matching
            // miscellaneous items. The query is deferred and reflects both collections at
            // enumeration time.
            return ElementSharedData.ElementsAll.OfType<T>().Concat(MiscElements.OfType<T>());
        }

        public static string GetBCJointAdapterDefaultName()
        {
            return "CMY-R160-J";
        }

        /// <summary>
        /// Determines the additional refrigerant amount that has to be added to the outdoor unit's liquid refrigerant amount. Values are in kg.
        /// </summary>
        /// <param name="totalCapacityCode">The total capacity code of an indoor unit.</param>
        /// <returns>The additional amount of liquid refrigerant in kg as specified in a table within the VRF Manual.</returns>
        public static double GetAdditionalLiquidAmount_IndoorUnitAddititon(double totalCapacityCode)
        {
            // Each threshold is an inclusive upper bound checked in ascending order. 170 passes
            // 160 and stops at 330, giving 3; anything above 1250 gives 14.
            if (totalCapacityCode <= 80)
                return 2;
            if (totalCapacityCode <= 160)
                return 2.5;
            if (totalCapacityCode <= 330)
                return 3;
            if (totalCapacityCode <= 390)
                return 3.5;
            if (totalCapacityCode <= 480)
                return 4.5;
            if (totalCapacityCode <= 630)
                return 5;
            if (totalCapacityCode <= 710)
                return 6;
            if (totalCapacityCode <= 800)
                return 8;
            if (totalCapacityCode <= 890)
                return 9;
            if (totalCapacityCode <= 1070)
                return 10;
            if (totalCapacityCode <= 1250)
                return 12;
            return 14;
        }

        /// <summary>
        /// Determines the additional refrigerant amount that has to be added to the outdoor unit's liquid refrigerant amount. Values are in kg.
        /// </summary>
        /// <param name="capacityCodeOutdoorUnit">The total capacity code of the outdoor unit.</param>
        /// <returns>The additional amount of liquid refrigerant in kg as specified in a table within the VRF Manual.</returns>
        public static double GetAdditionalLiquidAmount_StandardMasterBCAddition(double capacityCodeOutdoorUnit)
        {
            // Inclusive upper bounds in ascending order: exactly 200 gives 2, 350 gives 4.5, and
            // anything above 700 gives 9.
            if (capacityCodeOutdoorUnit <= 200)
                return 2;
            if (capacityCodeOutdoorUnit <= 300)
                return 3;
            if (capacityCodeOutdoorUnit <= 400)
                return 4.5;
            if (capacityCodeOutdoorUnit <= 450)
                return 5;
            if (capacityCodeOutdoorUnit <= 600)
                return 6;
            if (capacityCodeOutdoorUnit <= 700)
                return 7.5;
            return 9;
        }

        /// <summary>
        /// Determines the additional refrigerant amount that has to be added to the outdoor unit's liquid refrigerant amount. Values are in kg.
        /// </summary>
        /// <returns>The additional amount of liquid refrigerant in kg as specified in a table within the VRF Manual.</returns>
        public static double GetAdditionalLiquidAmount_HABCAddition()
        {
            return 2;
        }

        /// <summary>
        /// Determines the additional refrigerant amount that has to be added to the outdoor unit's liquid refrigerant amount. Values are in kg.
        /// </summary>
        /// <param name="numSlaves">The amount of slave BCs.</param>
        /// <returns>The additional amount of liquid refrigerant in kg as specified in a table within the VRF Manual.</returns>
        public static double GetAdditionalLiquidAmount_SlaveBCAddition(uint numSlaves)
        {
            // Only one or two slaves add an amount; zero, or three and more, return 0.
            if (numSlaves == 1)
                return 1;
            if (numSlaves == 2)
                return 2;
            return 0;
        }

        public static double GetMaxLiquidConcentration()
        {
            return 0.44;
        }

        public static int GetMNetPoints(ElementSharedData data)
        {
            // Indoor units with a capacity up to 140 count 1 point and larger ones 7, e.g.
            // capacity 160 gives 7. Branch controllers count 2, and every other element 0.
            if (data is IndoorUnitData)
                return (((IndoorUnitData)data).Capacity <= 140) ? 1 : 7;

            if (data is BCData)
                return 2;

            return 0;
        }

        public static XmlNodeList GetIndoorUnitsXML()
        {
            // Returns null before the first load; otherwise each call runs the XPath query against
            // the loaded document.
            return _xmlUnits?.SelectNodes("Units/IndoorUnits/Unit");
        }

        public static XmlNode GetIndoorUnitXML(string title)
        {
            return null;
        }

        /// <summary>
        /// Explodes the full name of a unit (e.g. 'PLA-K50GAH_200') into an array of
        /// strings that contains all substrings in a strict order. For result description,
        /// see implementation.
        /// </summary>
        /// <param name="fullname">The full name of a unit.</param>
        /// <returns>Returns an array whose cells hold substrings of the full name of the unit.</returns>
        public static string[] ExplodeUnitName(string fullname)
        {
            // Reverses ImplodeUnitName as long as no part contains the configured separator.
            return fullname.Split(KlimaConfig.Settings.UnitNameSeparator);
        }

        public static string ImplodeUnitName(string unitName, string ModelName)
        {
            // With separator "_", ("A", "B") gives "A_B" and the three-part overload gives
            // "A_B_50" for capacity code "50".
            return $"{unitName}{KlimaConfig.Settings.UnitNameSeparator}{ModelName}";
        }

        public static string ImplodeUnitName(string unitName, string ModelName, string capacityCode)
        {
            return $"{unitName}{KlimaConfig.Settings.UnitNameSeparator}{ModelName}{KlimaConfig.Settings.UnitNameSeparator}{capacityCode}";
        }

        public static string GetImageSourceFromExplicitFileName(string fileName)
        {
            // Directory, file name and configured extension are joined directly, without inserting
            // a path separator.
            return KlimaConfig.IndoorUnitsImageDir + fileName + KlimaConfig.Settings.DefaultImageFileExtension;
        }

        public static string GetHiResImageSourceFromExplicitFileName(string fileName)
        {
            return KlimaConfig.IndoorUnitsHiResImageDir + fileName + KlimaConfig.Settings.DefaultImageFileExtension;
        }

        public static string GetImageSourceFromUnitName(string unitName, string ModelName)
        {
            // Used when neither model nor unit gives an image name. With separator "_", unit "A"
            // and model "B" give the image directory plus "A_B" plus the extension.
            return KlimaConfig.IndoorUnitsImageDir + ImplodeUnitName(unitName, ModelName) + KlimaConfig.Settings.DefaultImageFileExtension;
        }

        public static string GetHiResImageSourceFromUnitName(string unitName, string ModelName)
        {
            return KlimaConfig.IndoorUnitsHiResImageDir + ImplodeUnitName(unitName, ModelName) + KlimaConfig.Settings.DefaultImageFileExtension;
        }
    }
}
