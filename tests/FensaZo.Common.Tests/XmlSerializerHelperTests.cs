/*
 * Tests the XML helpers: indented serialization with a declaration and without xsi or xsd
 * namespaces, a variant that lowercases element names, reading back with an error on the wrong
 * root, stripping namespaces so prefixed XML can be read, and rewriting date-time text into a form
 * the serializer accepts. AssertPlainXml holds the format checks that both serialize variants must
 * pass.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using FensaZo.Common;
using Xunit;

namespace FensaZo.Common.Tests
{
    public class XmlSerializerHelperTests
    {
        public class Order
        {
            /// <summary>
            /// Note is an attribute that holds a newline, so the round trip shows the newline
            /// survives inside an attribute.
            /// </summary>
            [XmlAttribute]
            public string Note { get; set; }
            public string Name { get; set; }
            public DateTime Time { get; set; }
        }

        private static readonly Order order = new Order { Note = "line1\nline2", Name = "Tea", Time = new DateTime(2023, 1, 12, 22, 42, 7) };

        private static void AssertPlainXml(string xml)
        {
            // The declaration must name utf-8, and the IndexOfAny check confirms the text has no
            // byte-order mark or NUL characters.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
            // A newline followed by a tab before a child element shows the output is indented with
            // tabs.
            Assert.Contains("\n\t<", xml);
            Assert.DoesNotContain("xmlns:xsi", xml);
            Assert.DoesNotContain("xmlns:xsd", xml);
            Assert.Equal(-1, xml.IndexOfAny(new[] { '\0', '\uFEFF' }));
        }

        [Fact]
        public void SerializeWritesPlainIndentedXml()
        {
            string xml = XmlSerializerHelper.Serialize(order);
            AssertPlainXml(xml);
            Assert.Contains("<Name>Tea</Name>", xml);
            // Passing UTF8 explicitly gives the same text as the default.
            Assert.Equal(xml, XmlSerializerHelper.Serialize(order, Encoding.UTF8));

            // With Latin1 the declaration names iso-8859-1 and the accented name is kept.
            string latin = XmlSerializerHelper.Serialize(new Order { Name = "Café" }, Encoding.Latin1);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"iso-8859-1\"?>", latin);
            Assert.Contains("<Name>Café</Name>", latin);
        }

        [Fact]
        public void SerializeToLowLowersElementNames()
        {
            string xml = XmlSerializerHelper.SerializeToLow(order);
            AssertPlainXml(xml);
            // The root and child element names are lowered from the type and property names, but
            // the attribute keeps its name Note.
            Assert.Contains("<order Note=", xml);
            Assert.Contains("<name>Tea</name>", xml);
            Assert.Contains("</order>", xml);
        }

        [Fact]
        public void DeserializeReadsBackOrThrowsOnOtherRoot()
        {
            var back = XmlSerializerHelper.Deserialize<Order>(XmlSerializerHelper.Serialize(order));
            Assert.Equal("Tea", back.Name);
            Assert.Equal(order.Time, back.Time);
            Assert.Equal(order.Note, back.Note);
            // A document whose root is not Order makes the serializer throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => XmlSerializerHelper.Deserialize<Order>("<Other />"));
        }

        [Fact]
        public void RemoveNamespaceLetsPrefixedXmlDeserialize()
        {
            string xml = "<p:Order xmlns:p=\"urn:shop\" xmlns=\"urn:default\"><p:Name>Tea</p:Name></p:Order>";
            // Both namespace declarations and the p prefixes must go, or Deserialize would not
            // match Order and Name.
            string plain = XmlSerializerHelper.RemoveNamespace(xml);
            Assert.DoesNotContain("xmlns", plain);
            Assert.Equal("Tea", XmlSerializerHelper.Deserialize<Order>(plain).Name);
        }

        [Theory]
        [InlineData("2023-01-12 22:42:07")]
        [InlineData("2023-01-12T22:42:07+08:00")]
        [InlineData("2023-01-12T22:42:07.200+08:00")]
        public void FixDateTimeGivesReadableDateTime(string time)
        {
            // A space-separated time, an offset time and one with milliseconds all become the same
            // T-separated form without offset or fraction; the offset is dropped, not applied, so
            // the clock time stays as written.
            string xml = XmlSerializerHelper.FixDateTime("<Order><Time>" + time + "</Time></Order>");
            Assert.Equal("<Order><Time>2023-01-12T22:42:07</Time></Order>", xml);
            Assert.Equal(order.Time, XmlSerializerHelper.Deserialize<Order>(xml).Time);
        }
    }
}
