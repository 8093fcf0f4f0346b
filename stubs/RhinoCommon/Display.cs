// Stand-in for Rhino's RhinoCommon SDK (Rhino.Display): Rhino is the host program and is not
// rebuilt, and this stand-in draws nothing. Only the members that the plug-in and the example
// host call.
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7 }

    public class RhinoView
    {
        internal RhinoView(RhinoViewport viewport) { ActiveViewport = viewport; }

        public RhinoViewport ActiveViewport { get; }
    }

    /// <summary>A camera: perspective for the Perspective projection, parallel for the others.</summary>
    public class RhinoViewport
    {
        internal RhinoViewport(string name, DefinedViewportProjection projection, Size size)
        {
            Name = name;
            Size = size;
            IsPerspectiveProjection = projection == DefinedViewportProjection.Perspective;
            var direction = new Vector3d(0, 0, -1);
            switch (projection)
            {
                case DefinedViewportProjection.Perspective: direction = new Vector3d(1, 1, -1); break;
                case DefinedViewportProjection.Bottom: direction = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Left: direction = Vector3d.XAxis; break;
                case DefinedViewportProjection.Right: direction = -Vector3d.XAxis; break;
                case DefinedViewportProjection.Front: direction = Vector3d.YAxis; break;
                case DefinedViewportProjection.Back: direction = -Vector3d.YAxis; break;
            }
            SetCameraLocations(Point3d.Origin, Point3d.Origin + direction * -50);
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public Size Size { get; }
        public double FrustumAspect => (double)Size.Width / Size.Height;
        public bool IsPerspectiveProjection { get; }
        public bool IsParallelProjection => !IsPerspectiveProjection;
        public Point3d CameraLocation { get; private set; }
        public Point3d CameraTarget { get; private set; }
        public Vector3d CameraDirection => CameraTarget - CameraLocation;
        public Vector3d CameraUp { get; private set; } = Vector3d.ZAxis;
        public double Camera35mmLensLength { get; set; } = 50;

        /// <summary>Keeps the up direction, unless the camera now looks along it.</summary>
        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            CameraTarget = targetLocation;
            CameraLocation = cameraLocation;
            if (Vector3d.CrossProduct(CameraDirection, CameraUp).Length == 0)
                CameraUp = Math.Abs(CameraUp.Z) > 0.5 ? Vector3d.YAxis : Vector3d.ZAxis;
        }
    }
}
