/*
 * Parses a design tool XML response into an error code and one result per refrigerant system. The
 * constructor stores the request and response text and parses at once, so a response that is not
 * well-formed XML makes the constructor throw. Each DT/Project/RefSystem element becomes a
 * RefSystemResult. Its check dictionaries are filled through DTXmlHelper, and its typed properties
 * read them back, giving NotAvailable for absent keys. Per-unit capacities are kept as
 * DTCapacityValue entries keyed by unit ID.
 */
namespace Misaro.BlackBoxCommunication {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using BelmeVan.Xml;

    public class DesignToolResponse {
        public DesignToolResponse(string requestXml, string responseXml) {
            this.RequestXml = requestXml;
            this.ResponseXml = responseXml;
            this.ReadXml(responseXml);
        }

        /// <summary>
        /// Stays 0 when there is no Result node. It is -1 when a Result node has no parsable
        /// ErrorCode, and the parsed value otherwise.
        /// </summary>
        public int ErrorCode { get; private set; }
        /// <summary>
        /// Set before parsing starts, so after construction it is never null, though it may be
        /// empty.
        /// </summary>
        public List<RefSystemResult> RefSystems { get; private set; }

        public string RequestXml { get; private set; }
        public string ResponseXml { get; private set; }

        private void ReadXml(string xml) {
            // A leading UTF-8 byte order mark character is removed, so that parsing starts at the
            // markup itself.
            var prefix = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
            if (xml.StartsWith(prefix, StringComparison.Ordinal)) {
                xml = xml.Remove(0, prefix.Length);
            }

            this.RefSystems = new List<RefSystemResult>();

            var doc = new XmlDocument();

            doc.LoadXml(xml);

            XmlNode node = doc.SelectSingleNode("DT/Project/Result");
            if (node != null) {
                if (!XmlHelper.ParseInt(node, "ErrorCode", out int errorCode)) {
                    this.ErrorCode = -1;
                    // An unparsable ErrorCode stops parsing here, so RefSystems stays empty even
                    // when RefSystem elements are present.
                    return;
                } else {
                    this.ErrorCode = errorCode;
                }
            }

            var nodes = doc.SelectNodes("DT/Project/RefSystem").OfType<XmlNode>();
            foreach (var rsNode in nodes) {
                var refSystemResult = new RefSystemResult();
                // The result is added before its fields are read. A RefSystem element with no ID
                // or children still appears, with Id 0 and empty dictionaries.
                this.RefSystems.Add(refSystemResult);

                if (XmlHelper.ParseInt(rsNode, "ID", out int value)) {
                    refSystemResult.Id = value;
                }

                XmlNode cNode = rsNode.SelectSingleNode("RefrigerantCharge");
                if (cNode != null) {
                    if (XmlHelper.ParseDouble(cNode, "AdditionalRefrigerantCharge", out double value2)) {
                        refSystemResult.AdditionalRefrigerantCharge = value2;
                    }

                    if (XmlHelper.ParseDouble(cNode, "FactoryRefrigerantCharge", out double value3)) {
                        refSystemResult.FactoryRefrigerantCharge = value3;
                    }
                }

                cNode = rsNode.SelectSingleNode("PipeLength");
                if (cNode != null) {
                    // Attributes that are missing or not "OK", "NG" or "-" leave their key absent
                    // from the dictionary.
                    DTXmlHelper.TryAddDTCheckValue(cNode, "LengthTotal", refSystemResult.PipeLength);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "LengthFarAllow", refSystemResult.PipeLength);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "LengthFarEquiv", refSystemResult.PipeLength);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "LengthFarAfterAllow", refSystemResult.PipeLength);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "LengthFarAfterEquiv", refSystemResult.PipeLength);
                }

                cNode = rsNode.SelectSingleNode("HeightLimitation");
                if (cNode != null) {
                    // HeightLimitation and ConnectionStatus both use the key "OutdoorIndoor", but
                    // they fill separate dictionaries.
                    DTXmlHelper.TryAddDTCheckValue(cNode, "OutdoorOutdoor", refSystemResult.HeightLimitation);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "OutdoorIndoor", refSystemResult.HeightLimitation);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "IndoorIndoor", refSystemResult.HeightLimitation);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "BCControllerIndoor", refSystemResult.HeightLimitation);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "BCControllerBCSlaveController", refSystemResult.HeightLimitation);

                    if (XmlHelper.ParseBool(cNode, "IntermediatePressureSensor", out bool value4)) {
                        refSystemResult.HeightLimitation_IntermediatePressureSensor = value4;
                    }
                }

                cNode = rsNode.SelectSingleNode("ConnectionStatus");
                if (cNode != null) {
                    DTXmlHelper.TryAddDTCheckValue(cNode, "OutdoorIndoor", refSystemResult.ConnectionStatus);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "Capacity", refSystemResult.ConnectionStatus);
                    DTXmlHelper.TryAddDTCheckValue(cNode, "IndoorQuantity", refSystemResult.ConnectionStatus);

                    if (XmlHelper.ParseDouble(cNode, "IndoorCapacityMin", out double value5)) {
                        refSystemResult.ConnectionStatus_IndoorCapacityMin = value5;
                    }

                    if (XmlHelper.ParseDouble(cNode, "IndoorCapacityMax", out double value6)) {
                        refSystemResult.ConnectionStatus_IndoorCapacityMax = value6;
                    }

                    // The variable that held the ID is reused here. The ID was already stored, so
                    // overwriting it has no effect on the result.
                    if (XmlHelper.ParseInt(cNode, "IndoorQuantityMin", out value)) {
                        refSystemResult.ConnectionStatus_IndoorQuantityMin = value;
                    }

                    if (XmlHelper.ParseInt(cNode, "IndoorQuantityMax", out value)) {
                        refSystemResult.ConnectionStatus_IndoorQuantityMax = value;
                    }
                }

                XmlNodeList? cNodeList = rsNode.SelectNodes("Unit");
                if (cNodeList != null) {
                    foreach (var unitNode in cNodeList.OfType<XmlNode>()) {
                        // Units without a parsable ID or a Capacity child are skipped, and a
                        // repeated ID keeps the last unit's values.
                        DTXmlHelper.TryAddDTCapacityValue(unitNode, refSystemResult.UnitCapacityValues);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The constructor creates all four dictionaries, so the parser can write into them without
    /// null checks.
    /// </summary>
    public class RefSystemResult {
        public RefSystemResult() {
            this.PipeLength = new Dictionary<string, DTCheckValue>();
            this.HeightLimitation = new Dictionary<string, DTCheckValue>();
            this.ConnectionStatus = new Dictionary<string, DTCheckValue>();
            this.UnitCapacityValues = new Dictionary<uint, DTCapacityValue>();
        }

        public int Id { get; internal set; }
        public double AdditionalRefrigerantCharge { get; internal set; }

        public double FactoryRefrigerantCharge { get; internal set; }

        public Dictionary<string, DTCheckValue> PipeLength;

        public Dictionary<string, DTCheckValue> HeightLimitation;

        /// <summary>
        /// Each typed accessor looks up its attribute name and gives NotAvailable when the response
        /// had no usable value.
        /// </summary>
        public DTCheckValue HeightLimitation_OutdoorOutdoor => this.GetDTCheckValue(this.HeightLimitation, "OutdoorOutdoor");
        public DTCheckValue HeightLimitation_OutdoorIndoor => this.GetDTCheckValue(this.HeightLimitation, "OutdoorIndoor");
        public DTCheckValue HeightLimitation_IndoorIndoor => this.GetDTCheckValue(this.HeightLimitation, "IndoorIndoor");
        public DTCheckValue HeightLimitation_BCControllerIndoor => this.GetDTCheckValue(this.HeightLimitation, "BCControllerIndoor");
        public DTCheckValue HeightLimitation_BCControllerBCSlaveController => this.GetDTCheckValue(this.HeightLimitation, "BCControllerBCSlaveController");

        public bool HeightLimitation_IntermediatePressureSensor { get; set; }

        public Dictionary<string, DTCheckValue> ConnectionStatus;

        public DTCheckValue ConnectionStatus_OutdoorIndoor => this.GetDTCheckValue(this.ConnectionStatus, "OutdoorIndoor");
        public DTCheckValue ConnectionStatus_Capacity => this.GetDTCheckValue(this.ConnectionStatus, "Capacity");
        public DTCheckValue ConnectionStatus_IndoorQuantity => this.GetDTCheckValue(this.ConnectionStatus, "IndoorQuantity");

        public double ConnectionStatus_IndoorCapacityMin { get; set; }
        public double ConnectionStatus_IndoorCapacityMax { get; set; }
        public int ConnectionStatus_IndoorQuantityMin { get; set; }
        public int ConnectionStatus_IndoorQuantityMax { get; set; }

        public Dictionary<uint, DTCapacityValue> UnitCapacityValues { get; set; }

        private DTCheckValue GetDTCheckValue(Dictionary<string, DTCheckValue> checkValues, string key) {
            if (checkValues.TryGetValue(key, out var check)) {
                return check;
            }

            return DTCheckValue.NotAvailable;
        }

        /// <summary>
        /// Copies the three capacities of the unit with the given ID and returns true. An unknown
        /// ID gives 0.0 for all three and returns false.
        /// </summary>
        public bool GetUnitCapacityValues(uint elementId, out double cooling, out double coolingSensible, out double heating) {
            if (this.UnitCapacityValues.TryGetValue(elementId, out var result)) {
                cooling = result.CoolingTotalCapacity;
                coolingSensible = result.CoolingSensibleCapacity;
                heating = result.HeatingCapacity;
                return true;
            }

            cooling = 0.0;
            coolingSensible = 0.0;
            heating = 0.0;
            return false;
        }
    }

    /// <summary>
    /// Without the constructor, every capacity defaults to 0, which is also what
    /// TryAddDTCapacityValue leaves for attributes that fail to parse.
    /// </summary>
    public struct DTCapacityValue {
        public double CoolingTotalCapacity { get; set; }
        public double CoolingSensibleCapacity { get; set; }
        public double HeatingCapacity { get; set; }

        public DTCapacityValue(double coolingTotalCapacity, double coolingSensibleCapacity, double heatingCapacity) {
            this.CoolingTotalCapacity = coolingTotalCapacity;
            this.CoolingSensibleCapacity = coolingSensibleCapacity;
            this.HeatingCapacity = heatingCapacity;
        }
    }
}
