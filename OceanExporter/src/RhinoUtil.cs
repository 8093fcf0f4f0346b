using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace OceanExporter
{
    public static class RhinoUtil
    {
        public static bool IsSphere(RhinoObject obj) => TryGetSphere(obj, out _);

        public static Sphere GetSphere(RhinoObject obj)
        {
            TryGetSphere(obj, out var sphere);
            return sphere;
        }

        /// <summary>
        /// True when the object's geometry is a single-faced brep whose face is a sphere.
        /// </summary>
        static bool TryGetSphere(RhinoObject obj, out Sphere sphere)
        {
            sphere = new Sphere();
            var brep = obj.Geometry as Brep;
            return brep != null && brep.Faces.Count == 1 && brep.Faces[0].TryGetSphere(out sphere);
        }

        /// <summary>
        /// The layer names from the root layer down to the given layer; empty for no layer.
        /// </summary>
        public static List<string> MakePath(RhinoDoc doc, int layerIndex)
        {
            var names = new List<string>();
            for (var layer = doc.Layers[layerIndex]; layer != null; layer = doc.Layers.FindId(layer.ParentLayerId))
                names.Insert(0, layer.Name);
            return names;
        }
    }
}
