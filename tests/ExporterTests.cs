/*
 * Exports scenes built by SceneFixture and checks the written files node by node with XPath. The
 * tests cover the split between main XML and binary or suffixed files, and how geometry,
 * instances, layers, views, layer states, lights, materials, images and environments are
 * translated. They also cover which objects the filter picks, stream output, and failure
 * reporting. Most tests go through SceneFixture.Export with a cloned built-in profile or
 * SceneFixture.Everything, so the shared profiles are never changed. A few drive Exporter directly
 * to set the name, run twice or write to a stream. Exported Rhino items are named under a
 * rhino-objects prefix per kind.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using OceanExporter;
using OceanExporter.v2;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Ocean.Tests
{
    public class ExporterTests
    {
        /// <summary>
        /// Exports the full scene with the Everything profile after an optional change, and returns
        /// the parsed main XML.
        /// </summary>
        static XmlDocument ExportEverything(Action<ExportConfiguration> change = null)
        {
            var configuration = SceneFixture.Everything();
            change?.Invoke(configuration);
            return SceneFixture.Load(SceneFixture.Export(SceneFixture.FullScene(), configuration));
        }

        /// <summary>
        /// Gives null when the XPath matches nothing, so a missing node fails as a value mismatch
        /// instead of throwing.
        /// </summary>
        static string Value(XmlNode root, string xpath) => root.SelectSingleNode(xpath)?.Value;

        [Fact]
        public void DefaultProfileWritesXmlImportingTheBinaryGeometry()
        {
            var doc = SceneFixture.FullScene();
            // A clone keeps the shared default profile untouched, and the export stores that very
            // object as the last configuration.
            var configuration = ExportConfigurationManager.DefaultConfiguration.Clone();
            var path = SceneFixture.Export(doc, configuration);

            var xml = SceneFixture.Load(path);
            Assert.Same(configuration, ExportConfigurationManager.LastConfiguration);
            Assert.Equal("10.0.0.0", Value(xml, "oceanroot/@version"));
            // The main file imports the geometry file by a name relative to itself, so Leaf's mesh
            // is absent from the XML.
            Assert.Equal("out.geom.ocbin", Value(xml, "oceanroot/import/@path"));
            Assert.Null(xml.SelectSingleNode("oceanroot/geometry[@name='Leaf']"));
            Assert.Single(xml.SelectNodes("oceanroot/instrument"));
            // The default profile also writes unused materials, unlike Everything below, plus a
            // setup named default.
            Assert.NotNull(xml.SelectSingleNode("oceanroot/material[@name='Unused']"));
            Assert.NotNull(xml.SelectSingleNode("oceanroot/setup[@name='default']"));

            var binary = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path), "out.geom.ocbin"));
            // The first 11 bytes are two header bytes followed by the nine ASCII letters of
            // oceanroot.
            Assert.Equal(new byte[] { 0x01, 9 }.Concat(Encoding.ASCII.GetBytes("oceanroot")), binary.Take(11));
            // Reading the bytes as ASCII exposes element names: mesh data and groups are in the
            // binary file, while the setup stays in the XML.
            var text = Encoding.ASCII.GetString(binary);
            Assert.Contains("meshdata", text);
            Assert.Contains("group", text);
            Assert.DoesNotContain("setup", text);
        }

        [Fact]
        public void ImportsGoToTheFirstActiveRulesFile()
        {
            var configuration = ExportConfigurationManager.AllXmlConfiguration.Clone();
            // The added rule is inactive, and reversing the list puts it first. The setup must
            // still reach the main XML, so the inactive rule is passed over.
            configuration.Ruleset.ApplyRule(new ExportRule { Types = ExportType.Light, Format = ExportFormat.Xml, FileSuffix = "lights", Active = false });
            configuration.Ruleset.Reverse();
            var xml = SceneFixture.Load(SceneFixture.Export(SceneFixture.NewDocument(), configuration));
            Assert.NotNull(xml.SelectSingleNode("oceanroot/setup"));

            // With every rule inactive, nothing is routed to any file, yet Export must still
            // report success.
            configuration.Ruleset.SetAllActive(false);
            Assert.True(ExportFunctions.Export(SceneFixture.NewDocument(), Path.Combine(SceneFixture.Folder, "none.ocxml"), configuration));
        }

        [Fact]
        public void GeometryIsWrittenOnceAndPlacedByInstancesInLayerGroups()
        {
            var xml = ExportEverything();
            // The quad is found by its material. The attributes of its layer element after the
            // first one give the layer path from the root: Parent, then Child.
            var quad = xml.SelectSingleNode("oceanroot/geometry[material/@target='Red']");
            Assert.Equal("Parent Child", string.Join(" ", quad.SelectSingleNode("layer").Attributes.Cast<XmlAttribute>().Skip(1).Select(a => a.Value)));
            // The quad has four vertices, each with normal 0 0 1. Each triangle is three vertex
            // indices followed by a material slot, here 0 1 2 and 0 2 3 in slot 0.
            Assert.Equal("0 0 1 0 0 1 0 0 1 0 0 1 ", quad.SelectSingleNode("meshdata/normals").InnerText);
            Assert.Equal("0 1 2 0 0 2 3 0 ", quad.SelectSingleNode("meshdata/tris").InnerText);
            Assert.NotNull(xml.SelectSingleNode("oceanroot/geometry[material/@target='Blue']/meshdata/uvs"));
            Assert.Equal("0.5", Value(xml, "oceanroot/geometry[@type='sphere']/@radius"));

            var leaf = xml.SelectSingleNode("oceanroot/geometry[@name='Leaf']");
            Assert.Equal("multi", Value(leaf, "material/@type"));
            // Leaf's materials are written as a multi material, in slot order.
            Assert.Equal(new[] { "Metal", "Glass" }, leaf.SelectNodes("material/material/@target").Cast<XmlNode>().Select(n => n.Value));
            Assert.StartsWith("0 0 -1 ", leaf.SelectSingleNode("meshdata/vertices").InnerText);
            // Leaf's second part uses vertex indices shifted by the four vertices of the first
            // part, and slot 1, which is Glass.
            Assert.Equal("4 5 6 1 4 6 7 1 ", leaf.SelectNodes("meshdata/tris")[1].InnerText);
            Assert.Equal("linked", Value(xml, "oceanroot/geometry[@name='Tree']/material/@type"));

            var parent = xml.SelectSingleNode("oceanroot/group[@l0='Parent']");
            // Instances are grouped by layer. The Parent group holds Tree and Leaf twice in order,
            // and a nested Child group holds two more instances.
            Assert.Equal(new[] { "Tree", "Leaf", "Tree", "Leaf" }, parent.SelectNodes("instance/@geometry").Cast<XmlNode>().Select(n => n.Value));
            Assert.Equal("5 0 10", Value(parent, "instance[2]/transform[@type='translate']/@values"));
            Assert.Equal(2, parent.SelectNodes("group[@l0='Parent' and @l1='Child']/instance").Count);
            // An instance on the Default layer carries both a translate and a scale transform.
            Assert.Equal("1 2 3", Value(xml, "oceanroot/group[@l0='Default']/instance/transform[@type='translate']/@values"));
            Assert.Equal("0.001", Value(xml, "oceanroot/group[@l0='Default']/instance/transform[@type='scale']/@values"));
        }

        [Fact]
        public void AnObjectWithoutMeshesKeepsItsMaterialSlot()
        {
            var doc = SceneFixture.NewDocument();
            // The block has an empty brep with no mesh as its first part and a quad as its second.
            var mixed = doc.InstanceDefinitions.Add("Mixed", "", Point3d.Origin, new GeometryBase[] { new Brep(), SceneFixture.Quad() }, null);
            doc.Objects.AddInstanceObject(mixed, Transform.Identity, new ObjectAttributes());
            var xml = SceneFixture.Load(SceneFixture.Export(doc, ExportConfigurationManager.AllXmlConfiguration.Clone()));
            // The quad's triangles use slot 1, because the brep keeps slot 0 even though it gives
            // no mesh.
            Assert.Equal("0 1 2 1 0 2 3 1 ", xml.SelectSingleNode("oceanroot/geometry[@name='Mixed']/meshdata/tris").InnerText);
        }

        [Fact]
        public void ViewsNamedViewsAndLayerStatesBecomeInstrumentsAndLayerSets()
        {
            var doc = SceneFixture.FullScene();
            var xml = SceneFixture.Load(SceneFixture.Export(doc, SceneFixture.Everything()));
            // A perspective view becomes an idealrectcam and the parallel Top view an orthocam,
            // each named under rhino-objects/views.
            Assert.Equal("idealrectcam", Value(xml, "oceanroot/instrument[@name='rhino-objects/views/Perspective']/@type"));
            var top = xml.SelectSingleNode("oceanroot/instrument[@name='rhino-objects/views/Top']");
            Assert.Equal("orthocam", Value(top, "@type"));
            // For Top, the width must be twice the height to three decimals.
            Assert.Equal(2 * float.Parse(Value(top, "prm/@height")), float.Parse(Value(top, "prm/@width")), 3);
            // Named views and saved ocean-views instruments keep their own resolution and sensor
            // settings.
            Assert.Equal("512", Value(xml, "oceanroot/instrument[@name='rhino-objects/named-views/Above']/prm/@yresolution"));
            var saved = xml.SelectSingleNode("oceanroot/instrument[@name='rhino-objects/ocean-views/Saved']");
            Assert.Equal("240", Value(saved, "prm/@yresolution"));
            Assert.Equal("0.05", Value(saved, "prm/@sensor_width"));

            // Each named layer state becomes a layer set; in NoChild, the Child layer under Parent
            // is invisible.
            Assert.Equal("true", Value(xml, "oceanroot/layer[@name='rhino-objects/layer-states/All']/layer[@name='Parent']/layer/@visible"));
            Assert.Equal("false", Value(xml, "oceanroot/layer[@name='rhino-objects/layer-states/NoChild']/layer[@name='Parent']/layer/@visible"));
            // Writing the layer states must leave the document's layers visible and its named
            // states unchanged afterwards.
            Assert.True(doc.Layers[2].IsVisible);
            Assert.Equal(new[] { "All", "NoChild" }, doc.NamedLayerStates.Names);
        }

        [Fact]
        public void EachLightGetsGeometryAnInstanceAndAnEmitterMaterial()
        {
            var xml = ExportEverything();
            // The omni light Bulb gets sphere geometry named Bulb-omni, an instance at the light's
            // position, and an emitter material under the light's name.
            Assert.Equal("sphere", Value(xml, "oceanroot/geometry[@name='rhino-objects/lights/Bulb-omni']/@type"));
            Assert.Equal("0 0 3", Value(xml, "oceanroot/instance[@geometry='rhino-objects/lights/Bulb-omni']/transform[@type='translate']/@values"));
            Assert.Equal("20", Value(xml, "oceanroot/material[@name='rhino-objects/lights/Bulb']/emitter/@value"));
            var spot = xml.SelectSingleNode("oceanroot/material[@name='rhino-objects/lights/Spot']/emitter");
            Assert.Equal("softcone", Value(spot, "@type"));
            // The spot's tanfull shader holds tan(pi/8), checked to six decimals.
            Assert.Equal(Math.Tan(Math.PI / 8), double.Parse(Value(spot, "scalarshader[@name='tanfull']/@value")), 6);
            // Lights without a name are named from their index among the lights and a kind word,
            // such as light-0-linear.
            Assert.NotNull(xml.SelectSingleNode("oceanroot/geometry[@name='rhino-objects/lights/light-0-linear']/meshdata"));
            // The area light's mesh is a 2 by 1 rectangle from the origin, listed corner by
            // corner.
            Assert.Equal("0 0 0 2 0 0 2 1 0 0 1 0 ", xml.SelectSingleNode("oceanroot/geometry[@name='rhino-objects/lights/light-1-area']/meshdata/vertices").InnerText);

            var kept = xml.SelectSingleNode("oceanroot/material[@name='rhino-objects/lights/Kept']/emitter");
            Assert.Equal("emitter", Value(kept, "@name"));
            Assert.Equal("1", Value(kept, "scalarshader[@name='tanfalloff']/@value"));
            Assert.Equal("0 0 -1", Value(kept, "@forward"));
            // North gets no light material.
            Assert.Null(xml.SelectSingleNode("oceanroot/material[@name='rhino-objects/lights/North']"));
        }

        [Fact]
        public void MaterialsBecomeBsdfGraphs()
        {
            var xml = ExportEverything();
            // Each material becomes a bsdf graph whose type follows the material. Red is
            // oren_nayar with a wood.png texture, Blue is glossy, Metal is reflective with its k
            // spectrum, and Glass is refractive with an n spectrum in its medium.
            Assert.Equal("oren_nayar", Value(xml, "oceanroot/material[@name='Red']/bsdf/@type"));
            Assert.Equal("wood.png", Value(xml, "oceanroot/material[@name='Red']/bsdf/filtershader[@type='texture']/image/@path"));
            Assert.Equal("glossy", Value(xml, "oceanroot/material[@name='Blue']/bsdf/@type"));
            Assert.Equal("1 0.8431373 0", Value(xml, "oceanroot/material[@name='Metal']/bsdf[@type='reflective']/intlaw/dielectricfunc/spectrum[@name='k']/@rgb"));
            Assert.Equal("1.5", Value(xml, "oceanroot/material[@name='Glass']/medium/dielectricfunc/spectrum[@name='n']/@b"));
            Assert.Equal("refractive", Value(xml, "oceanroot/material[@name='Glass']/bsdf/@type"));
            Assert.NotNull(xml.SelectSingleNode("oceanroot/material[@name='Paint']/bsdf"));
            // Stored gives a black bsdf, and Everything leaves the unused material out.
            Assert.Equal("black", Value(xml, "oceanroot/material[@name='Stored']/bsdf/@type"));
            Assert.Null(xml.SelectSingleNode("oceanroot/material[@name='Unused']"));
        }

        [Fact]
        public void ImagesAreEmbeddedWhenAsked()
        {
            // With EmbedImages on, materials refer to an image node by target, and that node holds
            // the data as text, trimmed before comparing.
            var xml = ExportEverything(configuration => configuration.Filter.EmbedImages = true);
            Assert.Equal("rhino-objects/images/wood", Value(xml, "oceanroot/material[@name='Red']//image/@target"));
            Assert.Equal("cafe", xml.SelectSingleNode("oceanroot/image[@type='embedded' and @name='rhino-objects/images/wood']").InnerText.Trim());
        }

        [Fact]
        public void EnvironmentsAndTheSetupFollowTheRenderSettings()
        {
            var xml = ExportEverything();
            // The environments are a hosek sky with a sun position, a directional one with a
            // direction, an aggregate of two linked environments, an image map and a plain color.
            Assert.Equal("0 0.7071068 0.7071068", Value(xml, "oceanroot/environment[@type='hosek']/prm/@sunpos"));
            Assert.Equal("0 1 0", Value(xml, "oceanroot/environment[@name='rhino-objects/environments/North']/@direction"));
            Assert.Equal(2, xml.SelectNodes("oceanroot/environment[@name='rhino-objects/environments/aggregated-env']/environment[@type='linked']").Count);
            Assert.Equal("wood.png", Value(xml, "oceanroot/environment[@type='envmap']/image/@path"));
            Assert.Equal("0 0 1", Value(xml, "oceanroot/environment[@name='rhino-objects/environments/Plain']/spectrum/@rgb"));
            var setup = xml.SelectSingleNode("oceanroot/setup");
            // The setup targets the Sky environment and the Perspective view, and it is the
            // default setup.
            Assert.Equal("rhino-objects/environments/Sky", Value(setup, "environment/@target"));
            Assert.Equal("rhino-objects/views/Perspective", Value(setup, "instrument/@target"));
            Assert.Equal("default", Value(xml, "oceanroot/prm/@defaultsetup"));
            // With CurrentViewport on and SuffixViewport off, the view keeps its bare name, both
            // on the instrument and in the setup.
            var bare = ExportEverything(configuration => { configuration.Filter.CurrentViewport = true; configuration.Filter.SuffixViewport = false; });
            Assert.Equal("Perspective", Value(bare, "oceanroot/setup/instrument/@target"));
            Assert.NotNull(bare.SelectSingleNode("oceanroot/instrument[@name='Perspective']"));

            // CurrentEnvironment leaves only the current environment, Sky.
            var current = ExportEverything(configuration => configuration.Filter.CurrentEnvironment = true);
            Assert.Equal(new[] { "rhino-objects/environments/Sky" }, current.SelectNodes("oceanroot/environment/@name").Cast<XmlNode>().Select(n => n.Value));

            // A new document has no environment, so with CurrentEnvironment a black environment
            // named default is written and used by the setup.
            var empty = SceneFixture.NewDocument();
            var configurationWithoutEnvironment = SceneFixture.Everything();
            configurationWithoutEnvironment.Filter.CurrentEnvironment = true;
            var black = SceneFixture.Load(SceneFixture.Export(empty, configurationWithoutEnvironment));
            Assert.Equal("black", Value(black, "oceanroot/environment[@name='rhino-objects/environments/default']/@type"));
            Assert.Equal("rhino-objects/environments/default", Value(black, "oceanroot/setup/environment/@target"));
        }

        [Fact]
        public void TheCurrentEnvironmentIsLinkedOnASecondRunAndStandsInWhenUnnamed()
        {
            var doc = SceneFixture.FullScene();
            var configuration = SceneFixture.Everything();
            configuration.Filter.CurrentEnvironment = true;
            // Exporter is driven directly to export twice under one name into the document's
            // folder. The file left by the second run must still name Sky and point the setup at
            // it.
            var exporter = new Exporter { Document = doc, Configuration = configuration, OutputDirectory = Path.GetDirectoryName(doc.Path), Name = "twice" };
            exporter.ExportAll();
            exporter.ExportAll();
            var xml = SceneFixture.Load(Path.Combine(Path.GetDirectoryName(doc.Path), "twice.ocxml"));
            Assert.Equal("rhino-objects/environments/Sky", Value(xml, "oceanroot/environment/@name"));
            Assert.Equal("rhino-objects/environments/Sky", Value(xml, "oceanroot/setup/environment/@target"));

            var unnamed = SceneFixture.NewDocument();
            // An environment made without a name is set as the background, so the setup must
            // target the default environment instead.
            unnamed.RenderSettings.SetRenderEnvironment(Rhino.Render.RenderSettings.EnvironmentUsage.Background, Rhino.Render.RenderEnvironment.NewBasicEnvironment(new Rhino.Render.SimulatedEnvironment()));
            var standIn = SceneFixture.Load(SceneFixture.Export(unnamed, configuration));
            Assert.Equal("rhino-objects/environments/default", Value(standIn, "oceanroot/setup/environment/@target"));
        }

        [Fact]
        public void HiddenVisibleAndSelectedFiltersChooseTheObjects()
        {
            var doc = SceneFixture.NewDocument();
            // The scene has a shown mesh, a hidden mesh, and a selected mesh on a layer that is
            // off.
            var hiddenLayer = doc.Layers.Add(new Layer { Name = "Off", IsVisible = false });
            var shown = doc.Objects.AddMesh(SceneFixture.Quad());
            var hidden = doc.Objects.AddMesh(SceneFixture.Quad());
            var offLayer = doc.Objects.AddMesh(SceneFixture.Quad(), new ObjectAttributes { LayerIndex = hiddenLayer });
            doc.Objects.Hide(hidden, true);
            doc.Objects.Select(offLayer);

            // Exports with AllXml after changing the filter, and returns the geometry names, which
            // are object ids, sorted so order does not matter.
            string[] Exported(Action<ExportFilter> change)
            {
                var configuration = ExportConfigurationManager.AllXmlConfiguration.Clone();
                change(configuration.Filter);
                var xml = SceneFixture.Load(SceneFixture.Export(doc, configuration));
                return xml.SelectNodes("oceanroot/geometry/@name").Cast<XmlNode>().Select(n => n.Value).OrderBy(n => n).ToArray();
            }

            // By default, hidden objects are left out while objects on an off layer stay in.
            // Hidden adds the hidden mesh, Visible also drops the one on the off layer, and
            // Selected keeps only the selected object.
            Assert.Equal(new[] { shown, offLayer }.Select(id => id.ToString()).OrderBy(n => n), Exported(filter => { }));
            Assert.Equal(new[] { shown, hidden, offLayer }.Select(id => id.ToString()).OrderBy(n => n), Exported(filter => filter.Hidden = true));
            Assert.Equal(new[] { shown.ToString() }, Exported(filter => filter.Visible = true));
            Assert.Equal(new[] { offLayer.ToString() }, Exported(filter => filter.Selected = true));
        }

        [Fact]
        public void StreamModeWritesEverythingAsOneXmlDocument()
        {
            var doc = SceneFixture.FullScene();
            var stream = new MemoryStream();
            // With Stream set, the whole export is one XML document in the stream: mesh data
            // inline, a setup, and no import element.
            new Exporter { Document = doc, Configuration = ExportConfigurationManager.DefaultConfiguration.Clone(), Stream = stream }.ExportAll();

            var xml = new XmlDocument();
            xml.LoadXml(Encoding.UTF8.GetString(stream.ToArray()));
            Assert.NotNull(xml.SelectSingleNode("oceanroot/geometry/meshdata"));
            Assert.NotNull(xml.SelectSingleNode("oceanroot/setup"));
            Assert.Null(xml.SelectSingleNode("oceanroot/import"));
            // Nothing is written to disk, so the document's folder still holds only wood.png.
            Assert.Equal(new[] { "wood.png" }, Directory.GetFiles(Path.GetDirectoryName(doc.Path)).Select(Path.GetFileName));
        }

        [Fact]
        public void AFailedExportIsReportedAndGivesFalse()
        {
            // The document lies in a folder named noview, which is created here so the export
            // cannot fail because the directory is missing.
            var doc = Rhino.RhinoDoc.Open(Path.Combine(SceneFixture.Folder, "noview", "scene.3dm"), out _);
            Directory.CreateDirectory(Path.GetDirectoryName(doc.Path));
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                // Export catches the error, prints a message to the console and returns false
                // instead of throwing.
                Assert.False(ExportFunctions.Export(doc, Path.Combine(Path.GetDirectoryName(doc.Path), "out.ocxml"), ExportConfigurationManager.AllXmlConfiguration.Clone()));
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Contains("Error when exporting", output.ToString());
        }
    }
}
