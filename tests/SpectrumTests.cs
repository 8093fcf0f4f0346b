/*
 * Runs spectrum XML through Utility.SimulateSpectrumXML and compares the resulting colour per
 * component to three decimals, covering each spectrum type, gain and gamma. It then checks the
 * Physics helpers for CIE indexing, blackbody energy, Cauchy dispersion and XYZ to RGB.
 */
using System.Xml;
using Ocean.Core;
using Xunit;

namespace Ocean.Tests
{
    public class SpectrumTests
    {
        static Vec3f Simulate(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return Utility.SimulateSpectrumXML(document.DocumentElement);
        }

        static void Near(float x, float y, float z, Vec3f actual)
        {
            Assert.Equal(x, actual.x, 3);
            Assert.Equal(y, actual.y, 3);
            Assert.Equal(z, actual.z, 3);
        }

        [Fact]
        public void RgbSpectrumIsDecodedWithItsGamma()
        {
            // Gamma 2 maps 0.25 to 0.5, its square root. Without gamma the value passes through
            // unchanged.
            Near(0.5f, 1f, 0f, Simulate("<spectrum type='rgb' rgb='0.25 1 0' gamma='2'/>"));
            Near(0.25f, 1f, 0f, Simulate("<spectrum type='rgb' rgb='0.25 1 0'/>"));
        }

        [Fact]
        public void EachSpectrumTypeGivesItsColour()
        {
            Near(1f, 1f, 1f, Simulate("<spectrum type='uniform' value='3'/>"));
            // gain scales the preset, so pure green at gain 2 gives (0, 2, 0).
            Near(0f, 2f, 0f, Simulate("<spectrum type='preset' value='primaryG' gain='2'/>"));
            Near(1f, 1f, 1f, Simulate("<spectrum type='preset' value='D65'/>"));
            // An unknown preset or type falls back to the same grey, whatever the gain.
            Near(0.18f, 0.18f, 0.18f, Simulate("<spectrum type='preset' value='unknown' gain='2'/>"));
            Near(0.18f, 0.18f, 0.18f, Simulate("<spectrum type='other'/>"));
            // Blackbody output is scaled so that its length equals gain.
            Assert.Equal(2f, Simulate("<spectrum type='blackbody' temp='6500' gain='2'/>").Length, 3);
            Near(0f, 0.0415f, 1.057f, Simulate("<spectrum type='cie-xyz' xyz='0 0 1'/>"));
            var warm = Simulate("<spectrum type='blackbody' temp='2000' gain='1'/>");
            Assert.True(warm.x > warm.z);
            var red = Simulate("<spectrum type='square' min='600e-9' max='700e-9' base='0' top='1'/>");
            Assert.True(red.x > red.y && red.x > red.z);
            // The tabulated band must reproduce the square band's red component.
            Assert.Equal(red.x, Simulate("<spectrum type='tabulated'>" + Tabulated() + "</spectrum>").x, 3);
        }

        /// <summary>
        /// Builds 40 tab-separated wavelength and value pairs from every second CIE index, 0 to 78,
        /// with value 1 only above 600 nm and up to 700 nm. The R format keeps the doubles exact
        /// when parsed back.
        /// </summary>
        static string Tabulated()
        {
            var text = "";
            for (int i = 0; i < 40; ++i)
            {
                var wavelength = Physics.CIEWavelength(i * 2);
                text += wavelength.ToString("R") + "\t" + (wavelength > 600e-9 && wavelength <= 700e-9 ? "1" : "0") + "\t";
            }
            return text;
        }

        [Fact]
        public void PhysicsTablesAndLaws()
        {
            Assert.Equal(34, Physics.CIEIndex(550e-9));
            // Out-of-range wavelengths clamp to the ends of the table, 0 and 80.
            Assert.Equal(0, Physics.CIEIndex(300e-9));
            Assert.Equal(80, Physics.CIEIndex(900e-9));
            Assert.Equal(550e-9, Physics.CIEWavelength(34), 15);
            Assert.True(Physics.BlackbodyEnergy(5800, 500e-9) > Physics.BlackbodyEnergy(3000, 500e-9));
            Assert.Equal(0, Physics.BlackbodyEnergy(0, 500e-9));
            // Cauchy gives A + B / λ², here 1.5 + 0.01 / 0.25 = 1.54.
            Assert.Equal(1.5 + 0.01 / 0.25, Physics.Cauchy(1.5, 0.01, 0.5), 12);
            Near(1f, 1f, 1f, Physics.XYZToRGB(new Vec3f(0.95047f, 1f, 1.08883f)));
        }
    }
}
