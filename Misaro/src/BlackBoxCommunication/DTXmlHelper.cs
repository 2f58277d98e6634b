/*
 * Reads design tool check results and unit capacities from XML nodes. ParseDTCheckValue maps the
 * attribute text "OK", "NG" and "-" to DTCheckValue. TryAddDTCheckValue stores that result in a
 * dictionary keyed by the attribute name, and GetDTCheckValue returns it directly.
 * TryAddDTCapacityValue reads a unit's ID and the three capacity attributes of its Capacity child
 * into a dictionary keyed by that ID.
 */
namespace Misaro.BlackBoxCommunication
{
    using System.Collections.Generic;
    using System.Xml;
    using BelmeVan.Xml;

    public class DTXmlHelper
    {
        /// <summary>
        /// Matching is exact and case-sensitive. "-" gives NotAvailable with true, while a missing
        /// attribute or any other text gives NotAvailable with false.
        /// </summary>
        public static bool ParseDTCheckValue(XmlNode node, string attr, out DTCheckValue result)
        {
            string value = XmlHelper.GetStringFromAttribute(node, attr);
            if (value != null)
            {
                switch (value)
                {
                    case "OK":
                        result = DTCheckValue.Ok;
                        return true;
                    case "NG":
                        result = DTCheckValue.NotGood;
                        return true;
                    case "-":
                        result = DTCheckValue.NotAvailable;
                        return true;
                }
            }

            result = DTCheckValue.NotAvailable;
            return false;
        }

        public static void TryAddDTCheckValue(XmlNode node, string attr, Dictionary<string, DTCheckValue> results)
        {
            if (ParseDTCheckValue(node, attr, out var value))
            {
                // The indexer overwrites an existing entry for the same attribute name.
                results[attr] = value;
            }
        }

        public static DTCheckValue GetDTCheckValue(XmlNode node, string attr)
        {
            if (ParseDTCheckValue(node, attr, out var value))
            {
                return value;
            }

            return DTCheckValue.NotAvailable;
        }

        public static void TryAddDTCapacityValue(XmlNode node, Dictionary<uint, DTCapacityValue> results)
        {
            // A unit without a parsable ID or without a Capacity child adds nothing.
            if (!XmlHelper.ParseUInt(node, "ID", out uint unitId))
            {
                return;
            }

            XmlNode capNode = node.SelectSingleNode("Capacity");
            if (capNode == null)
            {
                return;
            }

            // Any capacity attribute that fails to parse keeps its default of 0.
            var result = new DTCapacityValue();
            if (XmlHelper.ParseDouble(capNode, "CoolingTotalCapacity", out double value))
            {
                result.CoolingTotalCapacity = value;
            }

            if (XmlHelper.ParseDouble(capNode, "CoolingSensibleCapacity", out value))
            {
                result.CoolingSensibleCapacity = value;
            }

            if (XmlHelper.ParseDouble(capNode, "HeatingCapacity", out value))
            {
                result.HeatingCapacity = value;
            }

            // A later unit with the same ID replaces the earlier entry.
            results[unitId] = result;
        }
    }
}
