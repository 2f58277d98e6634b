/*
 * Extension methods on XmlNode that read an attribute or child element as typed values. The Parse
 * methods return true only when the attribute exists and parses; otherwise they return false with
 * the result set to zero or false. Missing text values come back as null.
 */
using System;
using System.Xml;
using BelmeVan.Core;

namespace BelmeVan.Xml
{
    public static class XmlHelper
    {
        public static bool ParseInt(this XmlNode node, string attr, out int result)
        {
            // node.Attributes is null for nodes other than elements, and a null node also throws
            // here, so callers must pass an element.
            if (node.Attributes[attr] != null)
            {
                if (SxInt32.TryParseInvariant(node.Attributes[attr].Value, out result))
                {
                    return true;
                }
            }

            result = 0;
            return false;
        }

        public static bool ParseUInt(this XmlNode node, string attr, out UInt32 result)
        {
            if (node.Attributes[attr] != null)
            {
                if (SxUInt32.TryParseInvariant(node.Attributes[attr].Value, out result))
                {
                    return true;
                }
            }

            result = 0;
            return false;
        }

        public static bool ParseDouble(this XmlNode node, string attr, out double result)
        {
            if (node.Attributes[attr] != null)
            {
                if (SxDouble.TryParseInvariant(node.Attributes[attr].Value, out result))
                {
                    return true;
                }
            }

            result = 0;
            return false;
        }

        public static bool ParseBool(this XmlNode node, string attr, out bool result)
        {
            if (node.Attributes[attr] != null)
            {
                // bool.TryParse accepts only "true" or "false", ignoring case and surrounding
                // whitespace, so "1" or "yes" yields false.
                if (bool.TryParse(node.Attributes[attr].Value, out result))
                {
                    return true;
                }
            }

            result = false;
            return false;
        }

        public static string GetStringFromAttribute(this XmlNode node, string attr)
        {
            // Trimming is the default; pass false to keep leading and trailing whitespace.
            return GetStringFromAttribute(node, attr, true);
        }

        public static string GetStringFromAttribute(this XmlNode node, string attr, bool trim)
        {
            if (node.Attributes[attr] != null)
            {
                if (trim && node.Attributes[attr].Value != null)
                {
                    return node.Attributes[attr].Value.Trim();
                }

                return node.Attributes[attr].Value;
            }

            return null;
        }

        public static string GetChildText(this XmlNode node, string childNodeName)
        {
            if (node != null)
            {
                // childNodeName is evaluated as an XPath relative to node, so only the first match
                // is used, and InnerText joins the text of all its descendants.
                XmlNode child = node.SelectSingleNode(childNodeName);
                if (child != null)
                {
                    return child.InnerText;
                }
            }

            return null;
        }
    }
}
