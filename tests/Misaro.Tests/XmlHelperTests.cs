/*
 * Tests the BelmeVan.Xml extension methods that read typed attribute values, attribute strings and
 * child element text from an XmlNode. Node parses a snippet and returns its root element, so each
 * test can read its attributes and children.
 */
using System.Xml;
using BelmeVan.Xml;
using Xunit;

namespace Misaro.Tests
{
    public class XmlHelperTests
    {
        private static XmlNode Node(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void Parsers_ReadAttributes_AndGiveFalseAndZeroWhenMissingOrInvalid()
        {
            var node = Node("<u i=\"-3\" n=\"12\" d=\"2.5\" b=\"True\" bad=\"x\"/>");

            Assert.True(node.ParseInt("i", out int i));
            Assert.Equal(-3, i);
            Assert.True(node.ParseUInt("n", out uint n));
            Assert.Equal(12u, n);
            Assert.True(node.ParseDouble("d", out double d));
            Assert.Equal(2.5, d);
            Assert.True(node.ParseBool("b", out bool b));
            Assert.True(b);

            // On failure the out value is reset to 0 or false. Here i held -3 from the call above.
            Assert.False(node.ParseInt("bad", out i));
            Assert.Equal(0, i);
            // "-3" is a valid int but not a valid uint.
            Assert.False(node.ParseUInt("i", out n));
            Assert.False(node.ParseDouble("missing", out d));
            Assert.Equal(0, d);
            // "12" is not read as a boolean, so the result is false with b set to false.
            Assert.False(node.ParseBool("n", out b));
            Assert.False(b);
        }

        [Fact]
        public void GetStringFromAttribute_TrimsByDefault_AndIsNullOnlyWhenAbsent()
        {
            var node = Node("<u name=\"  PLFY \" empty=\"\"/>");

            Assert.Equal("PLFY", node.GetStringFromAttribute("name"));
            Assert.Equal("  PLFY ", node.GetStringFromAttribute("name", false));
            // An empty attribute gives "", and only a missing one gives null.
            Assert.Equal("", node.GetStringFromAttribute("empty"));
            Assert.Null(node.GetStringFromAttribute("missing"));
        }

        [Fact]
        public void GetChildText_ReadsTheFirstMatch_AndIsNullForNoNodeOrNoChild()
        {
            var node = Node("<Item><short>TS</short><short>XX</short></Item>");

            // With two matching children, the first one's text is returned.
            Assert.Equal("TS", node.GetChildText("short"));
            Assert.Null(node.GetChildText("text"));
            // Called on a null node, it returns null instead of throwing.
            Assert.Null(XmlHelper.GetChildText(null, "short"));
        }
    }
}
