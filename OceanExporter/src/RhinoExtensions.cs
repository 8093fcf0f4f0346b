/*
 * Converts Rhino values for the Ocean.Core side of the exporter: Scale turns a document's unit
 * system into a factor of metres per model unit, and ToVec3f copies a vector's three components
 * into a Vec3f.
 */
using Ocean.Core;
using Rhino;
using Rhino.Geometry;

namespace OceanExporter
{
    public static class RhinoExtensions
    {
        /// <summary>
        /// Metres per model unit; a unit system without a length counts as metres.
        /// </summary>
        public static double Scale(UnitSystem unitSystem)
        {
            switch (unitSystem)
            {
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 0.001;
                case UnitSystem.Centimeters: return 0.01;
                case UnitSystem.Kilometers: return 1000;
                case UnitSystem.Inches: return Units.Inches;
                case UnitSystem.Feet: return Units.Feet;
                case UnitSystem.Miles: return Units.Miles;
                // UnitSystem.Meters has no case of its own and also ends here, giving 1.
                default: return 1;
            }
        }

        public static Vec3f ToVec3f(this Vector3d vector) => new Vec3f(vector.X, vector.Y, vector.Z);
    }
}
