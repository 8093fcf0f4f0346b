using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Linq;

namespace Ocean.IO
{
    /// <summary>
    /// Writes the same element calls as tab-indented XML with CRLF line breaks.
    /// </summary>
    public class XMLWriter : AbstractWriter
    {
        protected XmlWriter Writer;
        protected bool DummyStream = false;
        /// <summary>
        /// Tracks nesting depth so that hex blocks in AddValue can be indented to match the
        /// surrounding XML.
        /// </summary>
        private int CurrentlyOpenedElements = 0;

        public XMLWriter(Stream output, string rootname, params Attribute[] attriblist) : base(output, rootname, attriblist)
        {
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                IndentChars = "\t",
                NewLineChars = "\r\n",
                Encoding = new UTF8Encoding(),
            };
            Writer = XmlWriter.Create(output, settings);
            Writer.WriteStartDocument();
            Writer.WriteStartElement(rootname);
            if(attriblist != null) {
                foreach(var attrib in attriblist) {
                    AddAttribute(attrib.name, attrib.value);
                }
            }
            OnAdvance();
        }

        public override void Close()
        {
            if (Closed)
                return;

            if (!Headless) {
                // Headless mode leaves the root element and the document unclosed, but the
                // underlying writer is still closed.
                Writer.WriteEndElement();
                Writer.WriteEndDocument();
            }

            Writer.Close();
            Closed = true;
            OnAdvance();
        }

        public override void PushElement(string tag)
        {
            if (Closed)
                return;

            Writer.WriteStartElement(tag);
            OnAdvance();
            CurrentlyOpenedElements++;
        }

        public override void PopElement()
        {
            if (Closed)
                return;

            Writer.WriteEndElement();
            OnAdvance();
            CurrentlyOpenedElements--;
        }

        public override void AddAttribute(Attribute attribute)
        {
            if (Closed)
                return;

            var type = attribute.value.GetType();

            if (type.Equals(typeof(int[])))
            {
                // Writes a space delimited list of values.
                Writer.WriteAttributeString(attribute.name, String.Join(" ", (int[])attribute.value));
            }
            else if (type.Equals(typeof(float[])))
            {
                // Writes a space delimited list of values.
                Writer.WriteAttributeString(attribute.name, String.Join(" ", (float[])attribute.value));
            }
            else
                Writer.WriteAttributeString(attribute.name, attribute.value.ToString());

            OnAdvance();
        }

        public override void AddValue(object value)
        {
            // Does not check Closed, unlike the other calls.
            var type = value.GetType();

            if (type.Equals(typeof(int[])))
            {
                // Humanized version of setting a numerical array
                Writer.WriteValue(String.Join(" ", (int[])value) + " ");
            }
            else if (type.Equals(typeof(float[])))
            {
                // Humanized version of setting a numerical array
                Writer.WriteValue(String.Join(" ", (float[])value) + " ");
            }
            else if (type.Equals(typeof(byte[])))
            {
                // Array is in hex format, this is for acceleration structures and other compiled binaries.
                var hexstr = BitConverter.ToString(value as byte[]).Replace("-", string.Empty).ToLower();
                // Hex is split into lines of 128 characters (64 bytes). Example: 300 hex chars
                // give two full lines and a 44-char tail.
                int len = 128;

                var indentstr = String.Concat(Enumerable.Repeat(Writer.Settings.IndentChars, CurrentlyOpenedElements + 1));
                var newstr = Writer.Settings.NewLineChars;

                // We need to format this string for better indentation, like so:
                // 005030241235423625436564536432465....1325614635443462634627464\n
                // STXCCCCCCCCCEEEEEEEEECCCC
                //  S = indent string
                //  T = tag offset
                //  X = byte offset (equivalent to the number of bytes we need to write per line)
                //  C = string contents (len bytes)
                //  E = extra bytes (remainder of this entire thing)

                var extrachars = hexstr.Length % len;

                for(int i = 0; i < hexstr.Length - extrachars; i += len)
                {
                    Writer.WriteWhitespace(newstr + indentstr);
                    Writer.WriteString(hexstr.Substring(i, len));
                }

                if(extrachars != 0)
                {
                    // There are extra characters. (remember we can't just use hexstr.Substring(0, extrachars) we need to go from [length-extrachars] to [extrachars])
                    Writer.WriteWhitespace(newstr + indentstr);
                    // The tail is the last extrachars characters, taken from the end of the
                    // string.
                    Writer.WriteString(hexstr.Substring(hexstr.Length - extrachars, extrachars));
                }

                // We need to write out a Ln for the closing tag at the previous indentation level.
                Writer.WriteWhitespace(newstr + String.Concat(Enumerable.Repeat(Writer.Settings.IndentChars, CurrentlyOpenedElements)));
            }
            else
                Writer.WriteValue(value.ToString());

            OnAdvance();
        }

        public override void BeginValueArray(ValueArrayType type, int length)
        {
            // Arrays are written as space-joined text inside the current element, so the declared
            // length is not checked here.
            if (Closed || DummyStream)
                return;

            Streaming = true;
            StreamArrayType = type;
        }

        public override void AddValueArray(object value)
        {
            if (Closed || DummyStream)
                return;

            switch (StreamArrayType)
            {
                case ValueArrayType.Float: Writer.WriteValue(String.Join(" ", (float[])value) + " "); break;
                case ValueArrayType.Integer: Writer.WriteValue(String.Join(" ", (int[])value) + " "); break;
                default: Console.WriteLine("XML writer error : Type mismatch"); break;
            }

            OnAdvance();
        }

        public override void EndValueArray()
        {
            if (Closed || DummyStream)
                return;

            Streaming = false;
        }

        public override void WriteXML(XmlElement value)
        {
            if (Closed)
                return;

            value.WriteTo(Writer);
            OnAdvance();
        }
    }
}
