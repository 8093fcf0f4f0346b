/*
 * Checks both AbstractWriter implementations with the same kind of calls. XMLWriter output is
 * parsed back as XML, while Ocean.IO.BinaryWriter output is compared byte for byte. Elements open
 * and close with PushElement and PopElement, and value arrays are declared with a count, streamed
 * in batches and then ended.
 */
using System.IO;
using System.Text;
using System.Xml;
using Ocean.IO;
using BinaryWriter = Ocean.IO.BinaryWriter;
using Xunit;

namespace Ocean.Tests
{
    public class WriterTests
    {
        [Fact]
        public void XmlWriterWritesElementsAttributesAndValues()
        {
            var stream = new MemoryStream();
            var writer = new XMLWriter(stream, "oceanroot", new Attribute("version", "10.0.0.0"));
            writer.PushElement("geometry");
            // Integer arrays become a space-joined attribute, "1 2".
            writer.AddAttribute("ids", new[] { 1, 2 });
            // AddParameter writes a child element named prm that carries the radius attribute.
            writer.AddParameter("prm", "radius", 0.5f);
            writer.PushElement("vertices");
            // Three declared floats arrive in two batches and come out as one text run with a
            // trailing space.
            writer.BeginValueArray(AbstractWriter.ValueArrayType.Float, 3);
            writer.AddValueArray(new[] { 1f, 2.5f });
            writer.AddValueArray(new[] { 3f });
            writer.EndValueArray();
            writer.PopElement();
            writer.PushElement("blob");
            // Bytes are written as lowercase hex.
            writer.AddValue(new byte[] { 0xAB, 0x01 });
            writer.PopElement();
            writer.PopElement();
            writer.Close();
            // A second Close is tolerated.
            writer.Close();

            var document = new XmlDocument();
            document.LoadXml(Encoding.UTF8.GetString(stream.ToArray()));
            Assert.Equal("10.0.0.0", document.DocumentElement.GetAttribute("version"));
            Assert.Equal("1 2", ((XmlElement)document.SelectSingleNode("oceanroot/geometry")).GetAttribute("ids"));
            Assert.Equal("0.5", ((XmlElement)document.SelectSingleNode("oceanroot/geometry/prm")).GetAttribute("radius"));
            Assert.Equal("1 2.5 3 ", document.SelectSingleNode("oceanroot/geometry/vertices").InnerText);
            Assert.Equal("ab01", document.SelectSingleNode("oceanroot/geometry/blob").InnerText.Trim());
        }

        [Fact]
        public void BinaryWriterTagsEachElementAttributeAndValue()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream, "root");
            writer.AddAttribute("a", 5);
            writer.AddAttribute("s", "");
            writer.Close();
            // Nothing from the PushElement after Close appears in the expected bytes.
            writer.PushElement("late");

            // The array pins the exact layout, so any change to the binary format must update it.
            Assert.Equal(new byte[] { 0x01, 4, (byte)'r', (byte)'o', (byte)'o', (byte)'t', 0x04, 1, (byte)'a', 0x08, 0, 0, 0, 5, 0x04, 1, (byte)'s', 0x17, 0x03 }, stream.ToArray());
            // AddValue with a double is expected to throw ArgumentException.
            Assert.Throws<System.ArgumentException>(() => new BinaryWriter(new MemoryStream(), "root").AddValue(1.5));

            var accented = new MemoryStream();
            new BinaryWriter(accented, "r").AddAttribute("\u00e9", "");
            // The accented name must appear as its UTF-8 encoding.
            Assert.Equal(new byte[] { 0x01, 1, (byte)'r', 0x04, 2, 0xC3, 0xA9, 0x17 }, accented.ToArray());
        }

        [Fact]
        public void BinaryStreamedArraysMustMatchTheirDeclaredLength()
        {
            var writer = new BinaryWriter(new MemoryStream(), "root");
            writer.PushElement("v");
            writer.BeginValueArray(AbstractWriter.ValueArrayType.Float, 2);
            writer.AddValueArray(new[] { 1f });
            // Adding two floats after one, against a declared count of two, overflows with count
            // 3. The later underflow count of 1 shows that the rejected batch was not kept.
            var overflow = Assert.Throws<StreamException>(() => writer.AddValueArray(new[] { 2f, 3f }));
            Assert.Equal(StreamException.MismatchType.Overflow, overflow.Type);
            Assert.Equal(3, overflow.ActualCount);
            var underflow = Assert.Throws<StreamException>(() => writer.EndValueArray());
            Assert.Equal(StreamException.MismatchType.Underflow, underflow.Type);
            Assert.Equal(1, underflow.ActualCount);
        }

        [Fact]
        public void BinaryWriteXmlWritesTheElementTree()
        {
            var document = new XmlDocument();
            document.LoadXml("<a n='1'><!--c--><b>hi</b></a>");
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream, "r");
            // WriteXML copies elements, attributes and text, and the comment node has no
            // counterpart in the expected bytes.
            writer.WriteXML(document.DocumentElement);
            writer.Close();

            Assert.Equal(new byte[] { 0x01, 1, (byte)'r', 0x01, 1, (byte)'a', 0x04, 1, (byte)'n', 0x0E, 1, (byte)'1', 0x01, 1, (byte)'b', 0x0E, 2, (byte)'h', (byte)'i', 0x03, 0x03, 0x03 }, stream.ToArray());
        }
    }
}
