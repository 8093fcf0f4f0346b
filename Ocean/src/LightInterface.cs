/*
 * Converts lights between a plain description and node XML. Reading takes the name and computes a
 * colour from the element's spectrum child through Utility.SimulateSpectrumXML. It then takes
 * power and metric from attributes, depending on the element name. Writing builds an environment
 * or emitter node from the highest-version schema, sets its multiplier and swaps its spectrum
 * child for an RGB spectrum.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Ocean
{
    /// <summary>
    /// The XML reader never sets Type, so it keeps the enum default. Power starts at 0 and Metric
    /// at Spectral.
    /// </summary>
    public class LightInterface
    {
        public string Name { get; set; } = "undefined";
        public Core.Vec3f Color { get; set; } = new Core.Vec3f();
        public double Power { get; set; } = 0;
        public LightType Type { get; set; }
        public LightMetric Metric { get; set; } = LightMetric.Spectral;
    }

    public static class LightTranslator
    {
        public static LightInterface Translate(XmlElement xml, Schema schema)
        {
            var source_spectrum = xml.SelectSingleNode("spectrum") as XmlElement;
            var light = new LightInterface
            {
                Name = xml.GetAttribute("name"),
                Color = Utility.SimulateSpectrumXML(source_spectrum)
            };
            // Environment elements ignore any metric or multiplier attribute: power is fixed at
            // 1.0 and the metric at Spectral.
            if (xml.Name == "environment")
            {
                light.Power = 1.0;
                light.Metric = LightMetric.Spectral;
            }
            else if (!xml.HasAttribute("metric") || xml.GetAttribute("metric") == "basespectrum")
            {
                light.Metric = LightMetric.Spectral;
                // Double.Parse uses the invariant culture and throws on a missing attribute.
                light.Power = Double.Parse(xml.GetAttribute("multiplier"), CultureInfo.InvariantCulture);
            }
            else
            {
                // At most one comparison can match. A missing or unrecognised quantity leaves
                // Metric at Spectral from the initializer, while Power is still read from "value".
                if (xml.GetAttribute("quantity") == "lumflux")
                    light.Metric = LightMetric.LumFlux;
                if (xml.GetAttribute("quantity") == "lumemit")
                    light.Metric = LightMetric.LumEmittance;
                if (xml.GetAttribute("quantity") == "luminance")
                    light.Metric = LightMetric.Luminance;
                if (xml.GetAttribute("quantity") == "enerflux")
                    light.Metric = LightMetric.EnerFlux;
                if (xml.GetAttribute("quantity") == "eneremit")
                    light.Metric = LightMetric.EnerEmittance;
                if (xml.GetAttribute("quantity") == "enerrad")
                    light.Metric = LightMetric.EnerRadiance;
                light.Power = Double.Parse(xml.GetAttribute("value"), CultureInfo.InvariantCulture);
            }
            return light;
        }

        public static XmlElement Translate(LightInterface light, XmlDocument document, Schema schema)
        {
            XmlElement result = null;
            // Directional lights become an environment of type disc with no multiplier, so their
            // Power is not written. Spots become softcone emitters and every other type becomes a
            // lambertian emitter. Metric is never written.
            if (light.Type == LightType.Directional)
            {
                result = SchemaManager.BestSchema.CreateNode(document, new NodeCreationInfo
                {
                    Class = "environment",
                    Name = light.Name,
                    Type = "disc"
                });
            }
            else
            {
                result = SchemaManager.BestSchema.CreateNode(document, new NodeCreationInfo
                {
                    Class = "emitter",
                    Name = light.Name,
                    Type = light.Type == LightType.Spot ? "softcone" : "lambertian"
                });
                result.SetAttribute("multiplier", light.Power.ToString(CultureInfo.InvariantCulture));
            }
            // The node comes from SchemaManager.BestSchema, but the replacement spectrum comes
            // from the schema argument. The created type must carry a spectrum child for
            // ReplaceChild to swap in the gamma-2.2 RGB spectrum.
            var result_spectrum = result.SelectSingleNode("spectrum") as XmlElement;
            var source_spectrum = schema.CreateNode(document, "spectrum", "rgb", "spectrum");
            source_spectrum.SetAttribute("rgb", light.Color.ToString());
            source_spectrum.SetAttribute("gamma", "2.2");
            result.ReplaceChild(source_spectrum, result_spectrum);
            return result;
        }

        public static XmlElement Translate(LightInterface light, Schema schema)
        {
            // The returned element belongs to this new document but is not appended to it.
            var document = new XmlDocument();
            return Translate(light, document, schema);
        }
    }
}
