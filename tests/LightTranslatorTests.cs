/*
 * Tests translate a light description into an emitter or environment node and back with
 * LightTranslator. They check which node and type each light kind maps to, and which values
 * survive the round trip.
 */
using System.Xml;
using Ocean.Core;
using Xunit;

namespace Ocean.Tests
{
    public class LightTranslatorTests
    {
        [Fact]
        public void LightGoesToAnEmitterNodeAndBack()
        {
            // Inside DecimalComma.Run, numbers written to attributes are still expected with a
            // point, as the 2.5 and rgb checks show.
            DecimalComma.Run(() =>
            {
                var schema = SchemaManager.BestSchema;
                var node = LightTranslator.Translate(new LightInterface { Name = "lamp", Color = new Vec3f(1f, 0.5f, 0f), Power = 2.5, Type = LightType.Point }, schema);
                Assert.Equal("emitter", node.Name);
                Assert.Equal("lambertian", node.GetAttribute("type"));
                Assert.Equal("2.5", node.GetAttribute("multiplier"));
                Assert.Equal("1 0.5 0", ((XmlElement)node.SelectSingleNode("spectrum")).GetAttribute("rgb"));

                var light = LightTranslator.Translate(node, schema);
                Assert.Equal("lamp", light.Name);
                Assert.Equal(2.5, light.Power);
                Assert.Equal(LightMetric.Spectral, light.Metric);
                // Green comes back as about 0.7297, not the 0.5 written, so it is compared to
                // three places.
                Assert.Equal(0.7297f, light.Color.y, 3);
            });
        }

        [Fact]
        public void LightTypesAndMetricsMapToTheirNodes()
        {
            var schema = SchemaManager.BestSchema;
            Assert.Equal("softcone", LightTranslator.Translate(new LightInterface { Type = LightType.Spot }, schema).GetAttribute("type"));
            // A directional light becomes a disc environment with no multiplier, so its power of 5
            // comes back as 1.
            var sun = LightTranslator.Translate(new LightInterface { Type = LightType.Directional, Power = 5 }, schema);
            Assert.Equal("environment", sun.Name);
            Assert.Equal("disc", sun.GetAttribute("type"));
            Assert.False(sun.HasAttribute("multiplier"));
            Assert.Equal(1, LightTranslator.Translate(sun, schema).Power);

            var document = new XmlDocument();
            document.LoadXml("<emitter name='e' metric='custom' quantity='enerflux' value='12'><spectrum type='uniform' value='1'/></emitter>");
            // A custom metric takes its kind from quantity and its power from value.
            var custom = LightTranslator.Translate(document.DocumentElement, schema);
            Assert.Equal(LightMetric.EnerFlux, custom.Metric);
            Assert.Equal(12, custom.Power);
        }
    }
}
