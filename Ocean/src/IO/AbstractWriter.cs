/*
 * Defines the base for writers that emit a tree of tagged elements, attributes and values to a
 * Stream, along with a name/value Attribute pair and an exception that carries a required and an
 * actual count. Concrete writers supply the element, attribute, value and value-array primitives,
 * and the base builds helpers on them: AddParameter wraps attributes in one PushElement/PopElement
 * pair, and null values become empty strings. OnAdvance raises Advance with how far Output has
 * moved since its previous call, and keeps that mark in private state.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;

namespace Ocean.IO
{
    public struct Attribute
    {
        /* simple primitive... define in it's source for readability */
        public string name; public object value;
        public Attribute(string name = "undefined", object value = null) { this.name = name; this.value = value; }
    }

    /// <summary>
    /// Message joins the fields, so Overflow with MaxCount 4 and ActualCount 5 reads "Writer value
    /// streaming overflow required / actual : 4 5". Any Type other than Overflow prints underflow.
    /// </summary>
    public class StreamException : Exception
    {
        /* type flag to send as argument of exception */
        public enum MismatchType { Underflow, Overflow };

        /* Hold information of exception type, maximum request count and actual count */
        public MismatchType Type { get; } public long MaxCount { get; } public long ActualCount { get; }

        /* constructor to hand them over to event arguments */
        public StreamException(MismatchType type, long maxCount, long actualCount)
        {
            Type = type; MaxCount = maxCount; ActualCount = actualCount;
        }

        /* override message to display at , ex. DefaultExceptionHandler */
        public override string Message => @"Writer value streaming " + (Type == MismatchType.Overflow ? @"overflow" : @"underflow") + @" required / actual : " + MaxCount.ToString() + @" " + ActualCount.ToString();
    }

    abstract public class AbstractWriter
    {
        #region Events

        /// <summary>
        /// Occurs on Advance.
        /// </summary>
        public event EventHandler<long> Advance;
        private long LastAdvancePosition { get; set; }

        protected void OnAdvance()
        {
            // The delta comes from Output.Position, so Output must support Position. The first
            // call measures from 0, so positions 120 then 300 raise 120 and then 180.
            Advance?.Invoke(this, Output.Position - LastAdvancePosition);
            LastAdvancePosition = Output.Position;
        }
        #endregion

        #region Properties
        public string RootName { get; protected set; } = "";
        public Stream Output { get; set; }
        #endregion

        #region Fields
        protected bool Closed { get; set; } = false;
        protected bool Headless { get; set; } = false;

        public Encoding InputEncoding = Encoding.Default;
        public Encoding OutputEncoding = Encoding.UTF8;

        protected long CurrentPosition { get; set; } = 0;

        protected long StreamCount { get; set; } = 0;
        protected long StreamCountMax { get; set; } = 0;

        protected bool Streaming { get; set; }

        protected ValueArrayType StreamArrayType { get; set; } = ValueArrayType.Integer;
        #endregion

        public AbstractWriter(Stream output, string rootname, params Attribute[] attriblist)
        {
            Output = output;
            RootName = rootname;
        }

        /// <summary>
        /// Stream-only construction marks the writer Headless and leaves RootName empty.
        /// </summary>
        public AbstractWriter(Stream output) { Output = output; Headless = true; }

        public abstract void Close();
        public abstract void PushElement(string tag);
        public abstract void PopElement();
        public abstract void AddAttribute(Attribute attribute);
        /// <summary>
        /// Null becomes an empty string before the abstract AddAttribute runs, and the AddParameter
        /// helpers below do the same.
        /// </summary>
        public void AddAttribute(string name, object value) { AddAttribute(new Attribute(name, value == null ? @"" : value)); }
        public void AddParameter(string tag, string name, object value) { AddParameter(tag, new Attribute(name, value == null ? @"" : value)); }
        public void AddParameter(string tag, Attribute attribute) { PushElement(tag); AddAttribute(attribute.name, attribute.value == null ? @"" : attribute.value); PopElement(); }
        /// <summary>
        /// All attributes share one element: a and b under tag prm give PushElement("prm"), two
        /// AddAttribute calls, then PopElement.
        /// </summary>
        public void AddParameter(string tag, params Attribute[] attributes) { PushElement(tag); foreach (var i in attributes) AddAttribute(i.name, i.value == null ? @"" : i.value); PopElement(); }
        public abstract void AddValue(object value);
        
        public enum ValueArrayType { Float, Integer };

        public abstract void BeginValueArray(ValueArrayType type, int length);
        public abstract void AddValueArray(object value);
        public abstract void EndValueArray();
        public abstract void WriteXML(XmlElement value);
    }
}
