/*
 * NewDocument gives a bare document with one perspective view; Quad gives a unit mesh. FullScene
 * fills a document with materials, layers, blocks, lights, views, layer states and environments.
 * Export writes beside the document's file and Load reads the result back.
 */
using System;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Xml;
using OceanExporter;
using OceanExporter.v2;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;

namespace Ocean.Tests
{
    /// <summary>
    /// Loads the plug-in once, with the host's settings in a folder of the test's own, and builds
    /// documents through the Rhino stand-in.
    /// </summary>
    public static class SceneFixture
    {
        /// <summary>
        /// A fresh GUID in the name keeps each run's files apart.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ocean-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly Guid PlugInId;
        public static readonly LoadPlugInResult LoadResult;

        static SceneFixture()
        {
            // The folder is created first and the config variable set before LoadPlugIn, since the
            // plug-in's settings file is written beneath it.
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            LoadResult = PlugIn.LoadPlugIn(typeof(OceanExporterPlugin).Assembly.Location, out PlugInId);
        }

        /// <summary>A new folder holding a document file path "scene.3dm".</summary>
        public static RhinoDoc NewDocument()
        {
            // Each document gets its own folder, so out.ocxml and other files beside scene.3dm
            // never collide between documents.
            var folder = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var doc = RhinoDoc.Open(Path.Combine(folder, "scene.3dm"), out _);
            doc.ModelUnitSystem = UnitSystem.Meters;
            var view = doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, 800, 600), false);
            // Puts the camera at (0, -10, 0), looking at the origin.
            view.ActiveViewport.SetCameraLocations(Point3d.Origin, new Point3d(0, -10, 0));
            return doc;
        }

        public static Mesh Quad()
        {
            // A unit square at z = 0 with four +z normals and one quad face.
            var mesh = new Mesh();
            mesh.Vertices.Add(0, 0, 0);
            mesh.Vertices.Add(1, 0, 0);
            mesh.Vertices.Add(1, 1, 0);
            mesh.Vertices.Add(0, 1, 0);
            for (int i = 0; i < 4; i++)
                mesh.Normals.Add(0, 0, 1);
            mesh.Faces.AddFace(0, 1, 2, 3);
            return mesh;
        }

        /// <summary>
        /// Nested layers, meshes with their own and their layer's materials, a sphere, a block
        /// placed twice that holds another block, every kind of light with one stored emitter,
        /// the sun, two views with named and stored views, two layer states, an environment with
        /// an image and one with a colour, render and stored materials.
        /// </summary>
        public static RhinoDoc FullScene()
        {
            // A new Storage is installed first, so the stored material, emitter and instrument
            // below go into this scene's store.
            Storage.CurrentStorage = new Storage();
            var doc = NewDocument();
            doc.ModelUnitSystem = UnitSystem.Millimeters;
            var image = Path.Combine(Path.GetDirectoryName(doc.Path), "wood.png");
            // Writes a two-byte file at the image path; the Red texture and the Sky background
            // both point to it.
            File.WriteAllBytes(image, new byte[] { 0xCA, 0xFE });
            // Materials are added in order: Red 0, Blue 1, Metal 2, Glass 3, Unused 4. The quad
            // uses 0, Child uses 1 and Leaf uses 2 and 3; Unused is never referenced.
            var red = new Material { Name = "Red", DiffuseColor = Color.Red };
            red.SetBitmapTexture(image);
            doc.Materials.Add(red);
            var blue = doc.Materials.Add(new Material { Name = "Blue", DiffuseColor = Color.Blue, Reflectivity = 0.5 });
            var metal = new Material { Name = "Metal", Reflectivity = 1, ReflectionColor = Color.Gold };
            metal.ToPhysicallyBased();
            metal.PhysicallyBased.Metallic = 1;
            doc.Materials.Add(metal);
            doc.Materials.Add(new Material { Name = "Glass", Reflectivity = 1, Transparency = 1, IndexOfRefraction = 1.5 });
            doc.Materials.Add(new Material { Name = "Unused" });
            var layerMaterial = RenderMaterial.CreateBasicMaterial(new Material { Name = "Paint" }, doc);
            doc.RenderMaterials.Add(layerMaterial);
            var stored = RenderMaterial.CreateBasicMaterial(new Material(), doc);
            stored.Name = "Stored";
            // The field holds what Storage.Add returns for the stored XML.
            stored.Fields.Set(Core.Keys.MaterialItemField, Storage.Add("<?xml version='1.0'?><material name='Stored' type='generic'><bsdf name='bsdf' type='black'/></material>"));
            doc.RenderMaterials.Add(stored);

            var parent = doc.Layers.Add(new Layer { Name = "Parent", RenderMaterial = stored });
            // Child sits under Parent and carries both a material index (Blue) and a render
            // material (Paint).
            var child = doc.Layers.Add(new Layer { Name = "Child", ParentLayerId = doc.Layers[parent].Id, RenderMaterialIndex = blue, RenderMaterial = layerMaterial });
            doc.Objects.AddMesh(Quad(), new ObjectAttributes { Name = "quad", LayerIndex = child, MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = 0 });
            // The cylinder has no object material, unlike the quad above.
            doc.Objects.AddMesh(Mesh.CreateFromCylinder(new Cylinder(new Circle(1), 2), 1, 6), new ObjectAttributes { LayerIndex = child });
            doc.Objects.AddSphere(new Sphere(new Point3d(1, 2, 3), 0.5));
            var leaf = doc.InstanceDefinitions.Add("Leaf", "", new Point3d(0, 0, 1), new GeometryBase[] { Quad(), Quad() },
                new[] { new ObjectAttributes { MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = 2 }, new ObjectAttributes { MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = 3 } });
            // Tree nests Leaf raised 10 units, so each Tree placement holds a block within a
            // block.
            var tree = doc.InstanceDefinitions.Add("Tree", "", Point3d.Origin, new GeometryBase[] { Quad(), new InstanceReferenceGeometry(doc.InstanceDefinitions[leaf].Id, Transform.Translation(0, 0, 10)) }, null);
            // Tree is placed twice on Parent: shifted 5 along x, and turned 90° about z through
            // the origin.
            doc.Objects.AddInstanceObject(tree, Transform.Translation(5, 0, 0), new ObjectAttributes { LayerIndex = parent });
            doc.Objects.AddInstanceObject(tree, Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin), new ObjectAttributes { LayerIndex = parent });

            doc.Lights.Add(new Light { Name = "Bulb", LightStyle = LightStyle.WorldPoint, Location = new Point3d(0, 0, 3), Intensity = 2 });
            doc.Lights.Add(new Light { Name = "Spot", LightStyle = LightStyle.WorldSpot, Location = new Point3d(0, 0, 5), SpotAngleRadians = Math.PI / 4, HotSpot = 0.5 });
            doc.Lights.Add(new Light { LightStyle = LightStyle.WorldLinear, Length = new Vector3d(0, 3, 0) });
            doc.Lights.Add(new Light { LightStyle = LightStyle.WorldRectangular, Width = new Vector3d(2, 0, 0), Length = new Vector3d(0, 1, 0) });
            doc.Lights.Add(new Light { Name = "Kept", LightStyle = LightStyle.WorldSpot, SpotAngleRadians = Math.PI / 4 });
            doc.Lights.Add(new Light { Name = "North", LightStyle = LightStyle.WorldDirectional, Direction = new Vector3d(0, -1, 0) });
            doc.Lights.Add(new Light { LightStyle = LightStyle.WorldDirectional });
            var emitter = Storage.Add("<emitter name='e' type='softcone'><scalarshader name='tanfull' type='uniform' value='0'/><scalarshader name='tanfalloff' type='uniform' value='0'/></emitter>");
            // Only Kept gets the stored emitter, through its user dictionary.
            doc.Lights.First(l => l.Name == "Kept").UserDictionary.Set(Core.Keys.LightItemField, emitter);
            doc.Lights.Sun.Enabled = true;

            var top = doc.Views.Add("Top", DefinedViewportProjection.Top, new Rectangle(0, 0, 400, 200), false);
            doc.NamedViews.Add("Above", top.ActiveViewport.Id);
            // The instrument stored next shares the name Saved and adds resolution and sensor
            // width.
            doc.NamedViews.Add("Saved", doc.Views.ActiveView.ActiveViewport.Id);
            Storage.Add("<instrument name='Saved' type='view' xresolution='320'><prm yresolution='240'/><prm sensor_width='0.05'/></instrument>");
            // All is saved with every layer visible and NoChild with Child hidden. Child is then
            // shown again.
            doc.NamedLayerStates.Save("All");
            doc.Layers[child].IsVisible = false;
            doc.NamedLayerStates.Save("NoChild");
            doc.Layers[child].IsVisible = true;

            var sky = RenderEnvironment.NewBasicEnvironment(new SimulatedEnvironment { BackgroundImage = new SimulatedTexture { Filename = image } });
            sky.Name = "Sky";
            doc.RenderEnvironments.Add(sky);
            var plain = RenderEnvironment.NewBasicEnvironment(new SimulatedEnvironment { BackgroundColor = Color.Blue });
            plain.Name = "Plain";
            doc.RenderEnvironments.Add(plain);
            // Only Sky, which has the image, is set as background; Plain stays in the table.
            doc.RenderSettings.SetRenderEnvironment(RenderSettings.EnvironmentUsage.Background, sky);
            return doc;
        }

        /// <summary>Everything as XML, each view, layer state and environment, used materials only.</summary>
        public static ExportConfiguration Everything()
        {
            var configuration = ExportConfigurationManager.AllXmlConfiguration.Clone("Everything");
            configuration.Filter.CurrentViewport = false;
            configuration.Filter.CurrentLayerstate = false;
            configuration.Filter.AllMaterials = false;
            return configuration;
        }

        public static string Export(RhinoDoc doc, ExportConfiguration configuration)
        {
            var path = Path.Combine(Path.GetDirectoryName(doc.Path), "out.ocxml");
            // A false return becomes an exception, so a test stops at the export rather than at a
            // later load.
            if (!ExportFunctions.Export(doc, path, configuration))
                throw new InvalidOperationException("export failed");
            return path;
        }

        public static XmlDocument Load(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            return document;
        }
    }
}
