/*
 * Encodes an element tree as a byte stream in which every record starts with a one-byte keyword:
 * start element with its name, end element, attribute name, or a typed value. The constructor
 * opens the root element and writes its attributes, and Close ends it. Attributes and values are
 * accepted only while the most recently pushed element is still open and no child has been pushed
 * or popped since. Numeric arrays can also stream in pieces between BeginValueArray and
 * EndValueArray, which blocks the other calls until the declared count has been written. Lengths
 * use a one-byte short form or a zero marker followed by four bytes, and four-byte numbers are
 * written big-endian.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Ocean.IO
{
    public class BinaryWriter : AbstractWriter
    {
        /// <summary>
        /// Wraps the output with UTF-8, so the character arrays written for names and strings
        /// arrive as UTF-8 bytes that match the byte counts written before them.
        /// </summary>
        protected System.IO.BinaryWriter Writer { get; set; }
        /// <summary>
        /// Set by PushElement and cleared by PopElement; intag requires it, so only the element
        /// pushed most recently and not yet closed accepts attributes and values.
        /// </summary>
        protected bool OpeningTag { get; set; }
        public bool LittleEndian { get; set; } = true;
        protected Dictionary<string, int> NameDict { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Holds the names of open elements; PopElement writes nothing once it is empty, so extra
        /// pops cannot write end records past the root.
        /// </summary>
        protected Stack<string> TagStack { get; set; } = new Stack<string>();
        /// <summary>
        /// Each record begins with one of these bytes; this writer emits StartElementNew,
        /// EndElement, AttributeNew, ValueNull and the float, int, list, UTF-8 and binary value
        /// keywords.
        /// </summary>
        protected struct Keywords
        {
            public const byte ValueFirst = 0x06;		// Values 0x06 to 0x18 reserved for data keywords
            public const byte ValueLast = 0x18;
            public const byte Null = 0x00;
            public const byte StartElementNew = 0x01;
            public const byte StartElementIndex = 0x02;
            public const byte EndElement = 0x03;
            public const byte AttributeNew = 0x04;
            public const byte AttributeIndex = 0x05;
            public const byte ValueFloat = 0x06;
            public const byte ValueDouble = 0x07;
            public const byte ValueInt32 = 0x08;
            public const byte ValueBoolTrue = 0x09;
            public const byte ValueBoolFalse = 0x0A;
            public const byte ValueFloatList = 0x0B;
            public const byte ValueDoubleList = 0x0C;
            public const byte ValueInt32List = 0x0D;
            public const byte ValueUtf8 = 0x0E;
            public const byte ValueInt16 = 0x0F;
            public const byte ValueInt8 = 0x10;
            public const byte ValueInt16List = 0x11;
            public const byte ValueInt8List = 0x12;
            public const byte ValueBinary = 0x13;
            public const byte ValueUint64 = 0x14;
            public const byte ValueUint64List = 0x15;
            public const byte ValueColor = 0x16;
            public const byte ValueNull = 0x17;
            public const byte ValueFlopFloatList = 0x18;
            public const byte Comment = 0xFB;
            public const byte IndexOffset = 0xFC;
            public const byte SwitchToBigEndian = 0xFD;
            public const byte SwitchToLittleEndian = 0xFE;
            public const byte ElementSkipOffset = 0xFF;
        };

        /// <summary>
        /// The root element is pushed and its attributes written here, so callers start inside an
        /// open root tag.
        /// </summary>
        public BinaryWriter(Stream output, string rootname, params Attribute[] attriblist) : base(output, rootname, attriblist)
        {
            Writer = new System.IO.BinaryWriter(output, new System.Text.UTF8Encoding());

            // Must run before any number is converted, because correctendian reads LittleEndian.
            writeEndiannessHeader();

            PushElement(rootname);
            if(attriblist != null)
            {
                foreach(Attribute attrib in attriblist)
                {
                    AddAttribute(attrib.name, attrib.value);
                }
            }

            OnAdvance();
        }

        public override void Close()
        {
            // Skipped while an array is still streaming; otherwise the root is ended with a single
            // EndElement, and later calls return without writing.
            if (Closed || Streaming || Headless)
                return;
            PopElement();
            Closed = true;
            OnAdvance();
        }

        /// <summary>
        /// A start record is keyword 0x01, the name's UTF-8 byte length, then the name bytes:
        /// "mesh" becomes 0x01, 0x04 and four name bytes.
        /// </summary>
        public override void PushElement(string tag)
        {
            if (!atrest())
                return;

            // At most 255 characters are kept; a non-ASCII name may still take more than 255 UTF-8
            // bytes, and writelen then uses the long form.
            tag = truncate(tag);

            // StartElementNew
            Writer.Write(Keywords.StartElementNew);

            writelen(Encoding.UTF8.GetByteCount(tag));

            Writer.Write(tag.ToCharArray());

            TagStack.Push(tag);
            
            OpeningTag = true;
            OnAdvance();
        }

        public override void PopElement()
        {
            if (!atrest() || TagStack.Count < 1)
                return;
            // The popped name is not written; an end record is the keyword alone and is matched to
            // its start by nesting.
            TagStack.Pop();

            // Because this is one flag and not one per element, clearing it also closes the parent
            // to further attributes and values.
            OpeningTag = false;

            // EndElement
            Writer.Write(Keywords.EndElement);
            OnAdvance();
        }

        public override void AddAttribute(Attribute attribute)
        {
            if (!intag())
                return;

            // AttributeNew
            newAttribute(attribute.name);
            // The value record follows the name record directly; AddValue checks intag again and
            // calls OnAdvance itself, so one attribute advances twice.
            AddValue(attribute.value);

            OnAdvance();
        }

        public override void AddValue(object value)
        {
            if (!intag())
                return;
            write(value);
            OnAdvance();
        }

        public override void BeginValueArray(ValueArrayType type, int length)
        {
            if (!intag())
                return;

            // An empty array is written as ValueNull and streaming is not entered, so the
            // following AddValueArray and EndValueArray calls return without writing.
            if (length == 0)
            {
                Writer.Write(Keywords.ValueNull);
                return;
            }

            Streaming = true;
            StreamArrayType = type;

            switch (StreamArrayType)
            {
                case ValueArrayType.Float: Writer.Write(Keywords.ValueFloatList); break;
                case ValueArrayType.Integer: Writer.Write(Keywords.ValueInt32List); break;
            }

            // The length written here is the element count, not the byte count, in the same short
            // or long form.
            writelen(length);

            StreamCountMax = length;
            StreamCount = 0;

            OnAdvance();
        }

        public override void AddValueArray(object value)
        {
            if (Closed || !OpeningTag || !Streaming)
                return;

            switch (StreamArrayType)
            {
                case ValueArrayType.Float:
                    // A value of the wrong array type is dropped without an error and without
                    // advancing.
                    if (!value.GetType().Equals(typeof(float[])))
                        return;

                    var floatlist = (float[])value;
                    // Overflow is checked before anything is written: with a declared length of 10
                    // and 6 already written, adding 5 throws with 10 and 11.
                    if ((StreamCount + floatlist.Length) > StreamCountMax)
                        throw new StreamException(StreamException.MismatchType.Overflow, StreamCountMax, (StreamCount+floatlist.Length));	// Overflow
                    Writer.Write(tobuffer(floatlist));
                    StreamCount += floatlist.Length;
                    break;

                case ValueArrayType.Integer:
                    if (!value.GetType().Equals(typeof(int[])))
                        return;

                    var intlist = (int[])value;
                    if ((StreamCount + intlist.Length) > StreamCountMax)
                        throw new StreamException(StreamException.MismatchType.Overflow, StreamCountMax, (StreamCount+intlist.Length));	// Overflow
                    Writer.Write(tobuffer(intlist));
                    StreamCount += intlist.Length;
                    break;
            }

            OnAdvance();
        }

        public override void EndValueArray()
        {
            if (Closed || !OpeningTag || !Streaming)
                return;
            // A short count throws and leaves Streaming set, so the writer stays in streaming
            // mode.
            if(StreamCount != StreamCountMax)
                throw new StreamException(StreamException.MismatchType.Underflow, StreamCountMax, StreamCount);	// Underflow
            Streaming = false;
            OnAdvance();
        }

        protected string truncate(string input)
        {
            return input.Substring(0, input.Length > 255 ? 255 : input.Length);
        }

        protected void writelen(int length)
        {
            // Lengths 1 to 255 take one byte; 0 and anything larger are written as a 0 byte
            // followed by the four-byte int, so 300 takes five bytes.
            if(length != 0 && length < 256)
            {
                Writer.Write((Byte)length);
            }
            else
            {
                Writer.Write((Byte)0);
                Writer.Write(tobuffer(length));
            }
        }

        // Polymorphic buffer conversion
        protected byte[] tobuffer<T>(T value) where T : struct
        {
            // Copies the value's unmanaged layout into a byte array of Marshal.SizeOf bytes before
            // the byte order is adjusted.
            int size = Marshal.SizeOf(value);
            byte[] arr = new byte[size];

            unsafe
            {
                fixed (byte* arrptr = arr)
                {
                    Marshal.StructureToPtr(value, new IntPtr(arrptr), true);
                }
            }
            correctendian(ref arr);
            return arr;
        }

        protected byte[] tobuffer<T>(T[] list) where T : struct
        {
            int size = list.Length * Marshal.SizeOf(typeof(T));
            byte[] arr = new byte[size];

            // The size is in bytes, so 3 floats copy 12 bytes.
            Buffer.BlockCopy(list, 0, arr, 0, size);

            correctendian(ref arr);
            return arr;
        }

        protected void correctendian(ref byte[] array)
        {
            // Every four bytes are reversed on little-endian hosts and left alone on big-endian
            // ones, so four-byte ints and floats always leave big-endian: int 1 is written as 00
            // 00 00 01.
            if (!LittleEndian)
                return;
            for(int i = 0; i < array.Length; i+=4)
            {
                Array.Reverse(array, i, 4);
            }
        }

        protected void newAttribute(string name)
        {
            name = truncate(name);
            Writer.Write(Keywords.AttributeNew);

            // As for element names, the length counts the UTF-8 bytes of the payload.
            writelen(Encoding.UTF8.GetByteCount(name));

            Writer.Write(name.ToCharArray());
        }

        protected void write(object value)
        {
            var valuetype = value.GetType();
            if (valuetype.Equals(typeof(string)))
            {
                var strvalue = (string)value;
                
                // Empty strings, int and float arrays and byte arrays are written as ValueNull
                // instead of a zero-length record.
                if (strvalue.Length == 0)
                {
                    Writer.Write(Keywords.ValueNull);
                    return;
                }

                Writer.Write(Keywords.ValueUtf8);
                writelen(Encoding.UTF8.GetByteCount(strvalue));
                Writer.Write(strvalue.ToCharArray());
            }
            else if (valuetype.Equals(typeof(int)))
            {
                var intvalue = (int)value;
                Writer.Write(Keywords.ValueInt32);
                Writer.Write(tobuffer(intvalue));
            }
            else if (valuetype.Equals(typeof(float)))
            {
                var floatvalue = (float)value;
                Writer.Write(Keywords.ValueFloat);
                Writer.Write(tobuffer(floatvalue));
            }
            else if (valuetype.Equals(typeof(int[])))
            {
                var intlist = (int[])value;

                if (intlist.Length == 0)
                {
                    Writer.Write(Keywords.ValueNull);
                    return;
                }

                Writer.Write(Keywords.ValueInt32List);
                writelen(intlist.Length);
                Writer.Write(tobuffer(intlist));
            }
            else if (valuetype.Equals(typeof(float[])))
            {
                var floatlist = (float[])value;

                if (floatlist.Length == 0)
                {
                    Writer.Write(Keywords.ValueNull);
                    return;
                }

                Writer.Write(Keywords.ValueFloatList);
                writelen(floatlist.Length);
                Writer.Write(tobuffer(floatlist));
            }
            else if (valuetype.Equals(typeof(bool)))
            {
                var boolvalue = (bool)value;
                var strvalue = boolvalue ? "true" : "false";

                Writer.Write(Keywords.ValueUtf8);
                // The byte count equals the character count here because "true" and "false" are
                // ASCII.
                writelen(strvalue.Length);
                Writer.Write(strvalue.ToCharArray());
            }
            else if (valuetype.Equals(typeof(byte[])))
            {
                var barr = value as byte[];

                if (barr.Length == 0)
                {
                    Writer.Write(Keywords.ValueNull);
                    return;
                }

                // The bytes are copied as they are, without any byte-order change.
                Writer.Write(Keywords.ValueBinary);
                writelen(barr.Length);
                Writer.Write(barr);
            }
            else
            {
                // An unsupported type has no payload to write after the attribute or keyword before
                // it, so it throws and the caller learns the stream is incomplete.
                throw new ArgumentException("Binary writer error : Type mismatch " + valuetype);
            }

        }

        // Checks if we're in a tag but haven't started streaming yet (ie. opening tag)
        protected bool intag()
        {
            return (OpeningTag && !Closed && !Streaming);
        }

        /// <summary>
        /// Element pushes and pops are allowed only when the writer is neither closed nor
        /// streaming.
        /// </summary>
        protected bool atrest()
        {
            return (!Closed && !Streaming);
        }

        protected void writeEndiannessHeader()
        {
            // Records only the host byte order; no header bytes reach the stream.
            LittleEndian = BitConverter.IsLittleEndian;
        }

        /// <summary>
        /// Mirrors the XML element recursively: its name, then its attributes, then its element
        /// children, and finally its text as one UTF-8 value.
        /// </summary>
        public override void WriteXML(XmlElement value)
        {
            if (value == null)
                return;

            PushElement(value.Name);
            foreach (XmlAttribute attrib in value.Attributes)
            {
                AddAttribute(attrib.Name, attrib.Value);
            }
            // Text, whitespace and comment children are not elements, so WriteXML skips them as
            // null. The element's text becomes its value while its tag is still open, that is
            // when it has no element children.
            foreach(XmlNode child in value.ChildNodes)
            {
                WriteXML(child as XmlElement);
            }
            if (!string.IsNullOrEmpty(value.InnerText))
            {
                AddValue(value.InnerText);
            }
            PopElement();
        }
    }
}
