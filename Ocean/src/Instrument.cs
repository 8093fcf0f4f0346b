using System.Xml;

namespace Ocean
{
    /// <summary>
    /// Resolution and sensor width of an instrument node. Each value is read from an attribute of
    /// the node or of one of its prm children, through Utility.FindAttribute.
    /// </summary>
    public class Instrument
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public double Sensor_width { get; private set; }

        /// <summary>
        /// Lengths are multiplied by scale; a missing or unreadable value gives 0.
        /// </summary>
        public void parseXml(string xml, double scale)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            var element = document.DocumentElement;
            Width = (int)Utility.parseNum(Utility.FindAttribute(element, "xresolution")?.Value);
            Height = (int)Utility.parseNum(Utility.FindAttribute(element, "yresolution")?.Value);
            Sensor_width = Utility.parseNum(Utility.FindAttribute(element, "sensor_width")?.Value) * scale;
        }
    }
}
