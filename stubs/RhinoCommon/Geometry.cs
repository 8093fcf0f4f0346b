// Stand-in for Rhino's RhinoCommon SDK (Rhino.Geometry): Rhino is the host program and is not
// rebuilt. Only the members that the plug-in and the example host call, doing their real work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Scales the vector to length 1; a zero vector stays as it is and gives false.</summary>
        public bool Unitize()
        {
            var length = Length;
            if (length == 0)
                return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static explicit operator Vector3d(Point3d point) => new Vector3d(point.X, point.Y, point.Z);
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    /// <summary>A 4x4 matrix acting on column vectors; the translation is the last column.</summary>
    public struct Transform : IEquatable<Transform>
    {
        // Row-major; never changed after construction, so copies may share it.
        readonly double[] values;

        Transform(double[] values) { this.values = values; }

        public double this[int row, int column] => values == null ? 0 : values[row * 4 + column];
        public double M00 => this[0, 0];
        public double M01 => this[0, 1];
        public double M02 => this[0, 2];
        public double M03 => this[0, 3];
        public double M10 => this[1, 0];
        public double M11 => this[1, 1];
        public double M12 => this[1, 2];
        public double M13 => this[1, 3];
        public double M20 => this[2, 0];
        public double M21 => this[2, 1];
        public double M22 => this[2, 2];
        public double M23 => this[2, 3];

        public static Transform Identity => new Transform(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Transform Translation(double dx, double dy, double dz) => new Transform(new double[] { 1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1 });

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        /// <summary>Rotation by angleRadians about an axis through center, counter-clockwise seen from the axis tip.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var rotation = new Transform(new double[] {
                c + t * a.X * a.X, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y, 0,
                t * a.X * a.Y + s * a.Z, c + t * a.Y * a.Y, t * a.Y * a.Z - s * a.X, 0,
                t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, c + t * a.Z * a.Z, 0,
                0, 0, 0, 1 });
            var center = (Vector3d)rotationCenter;
            return Translation(center) * rotation * Translation(-center);
        }

        /// <summary>The rotation about center that turns startDirection onto endDirection.</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            startDirection.Unitize();
            endDirection.Unitize();
            var axis = Vector3d.CrossProduct(startDirection, endDirection);
            var sin = axis.Length;
            var cos = startDirection * endDirection;
            if (sin < 1e-12)
            {
                if (cos > 0)
                    return Identity;
                // Opposite directions: half a turn about any axis perpendicular to the start.
                axis = Vector3d.CrossProduct(startDirection, Math.Abs(startDirection.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis);
            }
            return Rotation(Math.Atan2(sin, cos), axis, rotationCenter);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var product = new double[16];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    for (int k = 0; k < 4; k++)
                        product[row * 4 + column] += a[row, k] * b[k, column];
            return new Transform(product);
        }

        public static Vector3d operator *(Transform t, Vector3d v) => new Vector3d(
            t.M00 * v.X + t.M01 * v.Y + t.M02 * v.Z,
            t.M10 * v.X + t.M11 * v.Y + t.M12 * v.Z,
            t.M20 * v.X + t.M21 * v.Y + t.M22 * v.Z);

        /// <summary>
        /// The bottom row is ignored and nothing is divided by w, whereas RhinoCommon divides by w;
        /// the results differ only for projective transforms.
        /// </summary>
        public static Point3d operator *(Transform t, Point3d p) => Point3d.Origin + t * (Vector3d)p + new Vector3d(t.M03, t.M13, t.M23);

        public bool Equals(Transform other)
        {
            for (int i = 0; i < 16; i++)
                if (this[i / 4, i % 4] != other[i / 4, i % 4])
                    return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Transform other && Equals(other);
        public override int GetHashCode() => M03.GetHashCode() ^ M13.GetHashCode() ^ M23.GetHashCode();
        public static bool operator ==(Transform a, Transform b) => a.Equals(b);
        public static bool operator !=(Transform a, Transform b) => !a.Equals(b);
    }

    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
    }

    /// <summary>A circle in the world XY plane, centred on the origin.</summary>
    public struct Circle
    {
        public Circle(double radius) { Radius = radius; }
        public double Radius { get; set; }
    }

    /// <summary>A cylinder standing on its base circle, along +Z.</summary>
    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; Height = height; }
        public Circle BaseCircle { get; set; }
        public double Height { get; set; }
    }

    public enum ComponentIndexType { InvalidType = 0 }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
    }

    public enum MeshType { Default = 0, Render = 1 }

    public abstract class GeometryBase
    {
        /// <summary>Moves the geometry; false where this kind of geometry cannot be moved.</summary>
        public abstract bool Transform(Transform xform);

        internal abstract GeometryBase Duplicate();
    }

    public class TextureMapping
    {
        TextureMapping() { }

        /// <summary>Texture coordinates taken from the surface parameters the mesh was made from.</summary>
        public static TextureMapping CreateSurfaceParameterMapping() => new TextureMapping();
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshVertexNormalList Normals { get; } = new MeshVertexNormalList();
        public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();
        public MeshFaceList Faces { get; } = new MeshFaceList();

        // The (u, v) of each vertex on the surface the mesh was made from, normalised to 0..1.
        internal List<float> SurfaceParameters { get; } = new List<float>();

        /// <summary>
        /// Fills the texture coordinates from the mapping; a mesh that was not made from a
        /// surface has no surface parameters and keeps its own coordinates.
        /// </summary>
        public bool SetTextureCoordinates(TextureMapping tm, Transform xf, bool lazy)
        {
            // lazy is ignored, so the coordinates are always rebuilt, whereas RhinoCommon may keep
            // coordinates that the same mapping has already set.
            if (tm == null || SurfaceParameters.Count == 0)
                return false;
            TextureCoordinates.Clear();
            for (int i = 0; i + 1 < SurfaceParameters.Count; i += 2)
            {
                var uv = xf * new Point3d(SurfaceParameters[i], SurfaceParameters[i + 1], 0);
                TextureCoordinates.Add(uv.X, uv.Y);
            }
            return true;
        }

        /// <summary>The side of a cylinder: vertical + 1 rings of around vertices, quads between them.</summary>
        public static Mesh CreateFromCylinder(Cylinder cylinder, int vertical, int around)
        {
            var mesh = new Mesh();
            var radius = cylinder.BaseCircle.Radius;
            for (int j = 0; j <= vertical; j++)
                for (int i = 0; i < around; i++)
                {
                    var angle = 2 * Math.PI * i / around;
                    mesh.Vertices.Add(radius * Math.Cos(angle), radius * Math.Sin(angle), cylinder.Height * j / vertical);
                    mesh.Normals.Add(Math.Cos(angle), Math.Sin(angle), 0);
                    mesh.SurfaceParameters.Add((float)i / around);
                    mesh.SurfaceParameters.Add((float)j / vertical);
                }
            for (int j = 0; j < vertical; j++)
                for (int i = 0; i < around; i++)
                {
                    int next = (i + 1) % around;
                    mesh.Faces.AddFace(j * around + i, j * around + next, (j + 1) * around + next, (j + 1) * around + i);
                }
            return mesh;
        }

        /// <summary>A latitude-longitude sphere with a seam column, triangles at the poles.</summary>
        public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
        {
            var mesh = new Mesh();
            for (int j = 0; j <= yCount; j++)
                for (int i = 0; i <= xCount; i++)
                {
                    double longitude = 2 * Math.PI * i / xCount, latitude = Math.PI * j / yCount - Math.PI / 2;
                    var normal = new Vector3d(Math.Cos(latitude) * Math.Cos(longitude), Math.Cos(latitude) * Math.Sin(longitude), Math.Sin(latitude));
                    var position = sphere.Center + normal * sphere.Radius;
                    mesh.Vertices.Add(position.X, position.Y, position.Z);
                    mesh.Normals.Add(normal.X, normal.Y, normal.Z);
                    mesh.SurfaceParameters.Add((float)i / xCount);
                    mesh.SurfaceParameters.Add((float)j / yCount);
                }
            for (int j = 0; j < yCount; j++)
                for (int i = 0; i < xCount; i++)
                {
                    int a = j * (xCount + 1) + i, b = a + 1, c = b + xCount + 1, d = a + xCount + 1;
                    if (j == 0)
                        mesh.Faces.AddFace(a, c, d);
                    else if (j == yCount - 1)
                        mesh.Faces.AddFace(a, b, d);
                    else
                        mesh.Faces.AddFace(a, b, c, d);
                }
            return mesh;
        }

        public override bool Transform(Transform xform)
        {
            Vertices.Transform(xform, true);
            Normals.Transform(xform, false);
            return true;
        }

        internal override GeometryBase Duplicate() => DuplicateMesh();

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Vertices.AddRange(Vertices.ToFloatArray());
            copy.Normals.AddRange(Normals.ToFloatArray());
            copy.TextureCoordinates.AddRange(TextureCoordinates.ToFloatArray());
            copy.SurfaceParameters.AddRange(SurfaceParameters);
            foreach (var face in Faces)
                copy.Faces.AddFace(face.A, face.B, face.C, face.D);
            return copy;
        }
    }

    /// <summary>A flat list of float tuples, the storage of the mesh lists.</summary>
    public abstract class MeshFloatList
    {
        readonly int width;
        internal readonly List<float> Values = new List<float>();

        internal MeshFloatList(int width) { this.width = width; }

        public int Count => Values.Count / width;
        public float[] ToFloatArray() => Values.ToArray();
        internal void Clear() => Values.Clear();
        internal void AddRange(IEnumerable<float> values) => Values.AddRange(values);

        internal int AddTuple(params double[] tuple)
        {
            Values.AddRange(tuple.Select(value => (float)value));
            return Count - 1;
        }

        /// <summary>Moves points, or turns directions and keeps them unit length.</summary>

        internal void Transform(Transform xform, bool translate)
        {
            for (int i = 0; i < Values.Count; i += 3)
            {
                var v = xform * new Vector3d(Values[i], Values[i + 1], Values[i + 2]);
                if (translate)
                    v += new Vector3d(xform.M03, xform.M13, xform.M23);
                else
                    v.Unitize();
                Values[i] = (float)v.X; Values[i + 1] = (float)v.Y; Values[i + 2] = (float)v.Z;
            }
        }
    }

    public class MeshVertexList : MeshFloatList
    {
        internal MeshVertexList() : base(3) { }
        public int Add(double x, double y, double z) => AddTuple(x, y, z);
    }

    public class MeshVertexNormalList : MeshFloatList
    {
        internal MeshVertexNormalList() : base(3) { }
        public Vector3f this[int index] => new Vector3f(Values[3 * index], Values[3 * index + 1], Values[3 * index + 2]);
        public int Add(double x, double y, double z) => AddTuple(x, y, z);
    }

    public class MeshTextureCoordinateList : MeshFloatList
    {
        internal MeshTextureCoordinateList() : base(2) { }
        public int Add(double s, double t) => AddTuple(s, t);
    }

    /// <summary>A triangle repeats its third index as the fourth.</summary>
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        public bool IsTriangle => C == D;
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        List<MeshFace> faces = new List<MeshFace>();

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            faces.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
            return faces.Count - 1;
        }

        /// <summary>Splits each quad ABCD into ABC and ACD, in place; false when there was none.</summary>
        public bool ConvertQuadsToTriangles()
        {
            if (faces.All(face => face.IsTriangle))
                return false;
            // The split is always along AC, whereas RhinoCommon splits each quad along its shorter
            // diagonal, so the triangles can differ.
            faces = faces.SelectMany(face => face.IsTriangle ? new[] { face } : new[] { new MeshFace(face.A, face.B, face.C), new MeshFace(face.A, face.C, face.D) }).ToList();
            return true;
        }

        /// <summary>Three indices a triangle; quads give two triangles, or four indices each when asTriangles is false.</summary>
        public int[] ToIntArray(bool asTriangles) => faces.SelectMany(face => !asTriangles ? new[] { face.A, face.B, face.C, face.D }
            : face.IsTriangle ? new[] { face.A, face.B, face.C } : new[] { face.A, face.B, face.C, face.A, face.C, face.D }).ToArray();

        public IEnumerator<MeshFace> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Surface : GeometryBase
    {
        /// <summary>True, with the sphere, when the surface is a sphere.</summary>
        public abstract bool TryGetSphere(out Sphere sphere);
    }

    /// <summary>The stand-in's breps hold one face: the sphere that made them.</summary>
    public class Brep : GeometryBase
    {
        public BrepFaceList Faces { get; } = new BrepFaceList();

        public static Brep CreateFromSphere(Sphere sphere)
        {
            var brep = new Brep();
            brep.Faces.Add(new BrepFace(sphere));
            return brep;
        }

        public override bool Transform(Transform xform) => Faces.All(face => face.Transform(xform));

        internal override GeometryBase Duplicate()
        {
            var copy = new Brep();
            foreach (var face in Faces)
                copy.Faces.Add((BrepFace)face.Duplicate());
            return copy;
        }
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly List<BrepFace> faces = new List<BrepFace>();
        public int Count => faces.Count;
        public BrepFace this[int index] => faces[index];
        internal void Add(BrepFace face) => faces.Add(face);
        public IEnumerator<BrepFace> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepFace : Surface
    {
        Sphere sphere;

        internal BrepFace(Sphere sphere) { this.sphere = sphere; }

        public override bool TryGetSphere(out Sphere sphere)
        {
            sphere = this.sphere;
            return true;
        }

        /// <summary>Moves the centre; a scaling transform would need a new radius and is refused.</summary>
        public override bool Transform(Transform xform)
        {
            // RhinoCommon's Brep.Transform also accepts scaling, which this stub turns down.
            if (Math.Abs((xform * Vector3d.XAxis).Length - 1) > 1e-9)
                return false;
            sphere.Center = xform * sphere.Center;
            return true;
        }

        internal override GeometryBase Duplicate() => new BrepFace(sphere);

        /// <summary>
        /// The density is fixed at 32 by 16, whereas RhinoCommon's render meshes follow the
        /// document's meshing settings.
        /// </summary>
        internal Mesh RenderMesh() => Mesh.CreateFromSphere(sphere, 32, 16);
    }

    /// <summary>Placement of an instance definition inside another definition.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        internal override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);
    }

    public enum LightStyle
    {
        None = 0, CameraDirectional = 4, CameraPoint = 5, CameraSpot = 6, WorldDirectional = 7,
        WorldPoint = 8, WorldSpot = 9, Ambient = 10, WorldLinear = 11, WorldRectangular = 12
    }

    public class Light : GeometryBase
    {
        public string Name { get; set; } = "";
        public LightStyle LightStyle { get; set; } = LightStyle.WorldPoint;
        public Point3d Location { get; set; }
        public Vector3d Direction { get; set; } = new Vector3d(0, 0, -1);
        /// <summary>For a linear light its extent; for a rectangular light one of its sides.</summary>
        public Vector3d Length { get; set; }
        /// <summary>The other side of a rectangular light.</summary>
        public Vector3d Width { get; set; }
        public Color Diffuse { get; set; } = Color.White;
        public double Intensity { get; set; } = 1;
        public double SpotAngleRadians { get; set; } = Math.PI / 4;
        /// <summary>The fully lit part of a spot's cone, as a fraction of its angle.</summary>
        public double HotSpot { get; set; } = 0.5;

        public bool IsPointLight => LightStyle == LightStyle.CameraPoint || LightStyle == LightStyle.WorldPoint;
        public bool IsSpotLight => LightStyle == LightStyle.CameraSpot || LightStyle == LightStyle.WorldSpot;
        public bool IsDirectionalLight => LightStyle == LightStyle.CameraDirectional || LightStyle == LightStyle.WorldDirectional;
        public bool IsLinearLight => LightStyle == LightStyle.WorldLinear;
        public bool IsRectangularLight => LightStyle == LightStyle.WorldRectangular;
        /// <summary>The sun is the document's Sun here, never a light of the table.</summary>
        public bool IsSunLight => false;

        /// <summary>A unit vector across the direction: the width of a rectangle, else any.</summary>
        public Vector3d PerpendicularDirection
        {
            get
            {
                var perpendicular = Width.Length > 0 ? Width : Vector3d.CrossProduct(Direction, Math.Abs(Direction.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis);
                perpendicular.Unitize();
                return perpendicular;
            }
        }

        public override bool Transform(Transform xform)
        {
            Location = xform * Location;
            Direction = xform * Direction;
            Length = xform * Length;
            Width = xform * Width;
            return true;
        }

        internal override GeometryBase Duplicate() => (Light)MemberwiseClone();
    }
}
