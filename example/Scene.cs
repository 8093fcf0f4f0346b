/*
 * Builds a test document in one pass. Open sets millimetre units and then fills the material,
 * layer, object, block, light, view, layer-state and environment tables, returning the document
 * still open to the caller. Wall supplies the one hand-built mesh, with its own normals and
 * texture coordinates, while the other shapes come from the geometry constructors.
 */
using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Example
{
    /// <summary>
    /// A small model with one of each thing the exporter writes, in millimetres.
    /// </summary>
    public static class Scene
    {
        public static RhinoDoc Open(string modelPath)
        {
            // Creates the model's folder and any missing parents before the document is opened; a
            // folder that already exists is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(modelPath));
            var doc = RhinoDoc.Open(modelPath, out _);
            // Every coordinate below is in millimetres, so RhinoExtensions.Scale gives 0.001 for
            // this document and the 4000 mm wall becomes 4 m.
            doc.ModelUnitSystem = UnitSystem.Millimeters;

            // Brick goes into the plain material table and is used by index on the wall, while
            // Paint is a render material reached only through the House layer.
            var brick = doc.Materials.Add(new Material { Name = "Brick", DiffuseColor = Color.Firebrick });
            var paint = RenderMaterial.CreateBasicMaterial(new Material { Name = "Paint", DiffuseColor = Color.White, Reflectivity = 0.3 }, doc);
            doc.RenderMaterials.Add(paint);
            var house = doc.Layers.Add(new Layer { Name = "House", RenderMaterial = paint });
            // Walls nests under House by taking the Id of the layer already stored at index house,
            // so House has to be added first.
            var walls = doc.Layers.Add(new Layer { Name = "Walls", ParentLayerId = doc.Layers[house].Id });
            var garden = doc.Layers.Add(new Layer { Name = "Garden" });

            // The wall takes Brick from its own attributes through MaterialFromObject, while the
            // column and the ball keep the default layer source.
            doc.Objects.AddMesh(Wall(4000, 2500), new ObjectAttributes { Name = "wall", LayerIndex = walls, MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = brick });
            // A column 150 mm in radius and 2500 mm tall, made as one band of 16 quads around its
            // side.
            doc.Objects.AddMesh(Mesh.CreateFromCylinder(new Cylinder(new Circle(150), 2500), 1, 16), new ObjectAttributes { Name = "column", LayerIndex = house });
            // The ball is the only object that is not a mesh; its centre is 400 mm up, so with a
            // 400 mm radius it rests on the ground.
            doc.Objects.AddSphere(new Sphere(new Point3d(2000, -1500, 400), 400), new ObjectAttributes { Name = "ball", LayerIndex = garden });

            // The definition's base point is the origin, with a 1500 mm trunk and a 700 mm crown
            // centred 2000 mm up, so the crown spans 1300 to 2700 mm.
            var tree = doc.InstanceDefinitions.Add("Tree", "a trunk and its crown", Point3d.Origin, new GeometryBase[] {
                Mesh.CreateFromCylinder(new Cylinder(new Circle(100), 1500), 1, 8),
                Mesh.CreateFromSphere(new Sphere(new Point3d(0, 0, 2000), 700), 16, 8) }, null);
            // Both placements are plain translations of the same definition, so the two trees
            // share their geometry and differ only in where they stand.
            doc.Objects.AddInstanceObject(tree, Transform.Translation(-2000, -3000, 0), new ObjectAttributes { LayerIndex = garden });
            doc.Objects.AddInstanceObject(tree, Transform.Translation(5000, -2500, 0), new ObjectAttributes { LayerIndex = garden });

            doc.Lights.Add(new Light { Name = "Lamp", LightStyle = LightStyle.WorldPoint, Location = new Point3d(1000, -1000, 2400), Intensity = 5 });
            // The spot points along (0, 1, -1), 45 degrees down towards +Y, with a spot angle of
            // π/6 (30 degrees).
            doc.Lights.Add(new Light { Name = "Spot", LightStyle = LightStyle.WorldSpot, Location = new Point3d(2000, -2000, 3000), Direction = new Vector3d(0, 1, -1), SpotAngleRadians = Math.PI / 6 });
            doc.Lights.Add(new Light { Name = "Moon", LightStyle = LightStyle.WorldDirectional, Direction = new Vector3d(1, 1, -1), Diffuse = Color.LightBlue });
            doc.Lights.Sun.Enabled = true;
            doc.Lights.Sun.Azimuth = 135;

            var top = doc.Views.Add("Top", DefinedViewportProjection.Top, new Rectangle(0, 0, 600, 600), false);
            var perspective = doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, 1280, 720), false);
            // RhinoCommon takes the target first and the camera second, so the camera stands at
            // (-6000, -9000, 4000) and looks towards (1500, 0, 1000).
            perspective.ActiveViewport.SetCameraLocations(new Point3d(1500, 0, 1000), new Point3d(-6000, -9000, 4000));
            doc.Views.ActiveView = perspective;
            doc.NamedViews.Add("Plan", top.ActiveViewport.Id);

            // Each state records layer visibility at the moment it is saved: Everything with all
            // layers shown, HouseOnly with Garden hidden. Garden is then shown again, so the
            // document itself keeps everything visible.
            doc.NamedLayerStates.Save("Everything");
            doc.Layers[garden].IsVisible = false;
            doc.NamedLayerStates.Save("HouseOnly");
            doc.Layers[garden].IsVisible = true;

            var sky = RenderEnvironment.NewBasicEnvironment(new SimulatedEnvironment { BackgroundColor = Color.SkyBlue });
            sky.Name = "Sky";
            doc.RenderEnvironments.Add(sky);
            doc.RenderSettings.SetRenderEnvironment(RenderSettings.EnvironmentUsage.Background, sky);
            return doc;
        }

        /// <summary>A wall face standing on the X axis.</summary>
        static Mesh Wall(double length, double height)
        {
            var mesh = new Mesh();
            // Corners run (0,0,0), (length,0,0), (length,0,height), (0,0,height); with 4000 by
            // 2500 the far top corner is (4000, 0, 2500).
            mesh.Vertices.Add(0, 0, 0);
            mesh.Vertices.Add(length, 0, 0);
            mesh.Vertices.Add(length, 0, height);
            mesh.Vertices.Add(0, 0, height);
            // All four normals face -Y, which matches the winding: the cross product of edge 0 to
            // 1 with edge 0 to 2 is (0, -length·height, 0).
            for (int i = 0; i < 4; i++)
                mesh.Normals.Add(0, -1, 0);
            // The corners map onto the unit square in vertex order, so one copy of a bitmap
            // stretches over the whole wall.
            mesh.TextureCoordinates.Add(0, 0);
            mesh.TextureCoordinates.Add(1, 0);
            mesh.TextureCoordinates.Add(1, 1);
            mesh.TextureCoordinates.Add(0, 1);
            mesh.Faces.AddFace(0, 1, 2, 3);
            return mesh;
        }
    }
}
