// Stand-in for Rhino's RhinoCommon SDK (Rhino.DocObjects, Rhino.FileIO, Rhino.Collections): Rhino
// is the host program and is not rebuilt. Only the members that the plug-in and the example host
// call, doing their real work.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.CustomRenderMeshes;

namespace Rhino.FileIO
{
    public class FileReference
    {
        public string FullPath { get; private set; } = "";
        public static FileReference CreateFromFullPath(string fullPath) => new FileReference { FullPath = fullPath };
    }
}

namespace Rhino.Collections
{
    public class ArchivableDictionary
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool ContainsKey(string key) => values.ContainsKey(key);
        public void Set(string key, Guid value) => values[key] = value;

        public bool TryGetGuid(string key, out Guid value)
        {
            var found = values.TryGetValue(key, out var stored) && stored is Guid;
            value = found ? (Guid)stored : Guid.Empty;
            return found;
        }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100,
        InstanceReference = 0x1000, SubD = 0x40000, BrepLoop = 0x80000, Extrusion = 0x40000000
    }

    /// <summary>
    /// RhinoCommon also has MaterialFromParent, which this stub leaves out.
    /// </summary>
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1 }

    public class ObjectAttributes
    {
        public string Name { get; set; } = "";
        public int LayerIndex { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public int MaterialIndex { get; set; } = -1;
        public bool IsInstanceDefinitionObject { get; internal set; }
        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public class RhinoObject
    {
        bool selected;

        internal RhinoObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes, ObjectType objectType)
        {
            Document = document;
            Geometry = geometry;
            Attributes = attributes?.Duplicate() ?? new ObjectAttributes();
            ObjectType = objectType;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public ObjectType ObjectType { get; }
        public string Name => Attributes.Name;
        public bool IsHidden { get; internal set; }
        /// <summary>Nothing is deleted in this stand-in.</summary>
        public bool IsDeleted => false;
        /// <summary>Shown: neither hidden nor on a hidden layer.</summary>
        public bool Visible => !IsHidden && (Document.Layers[Attributes.LayerIndex]?.IsVisible ?? true);
        public RenderMaterial RenderMaterial { get; set; }
        public ArchivableDictionary UserDictionary { get; } = new ArchivableDictionary();

        /// <summary>Materials are per object here; no component carries its own.</summary>
        public bool HasSubobjectMaterials => false;
        public ComponentIndex[] SubobjectMaterialComponents => new ComponentIndex[0];

        /// <summary>0 when not selected, 1 when selected.</summary>
        public int IsSelected(bool checkSubObjects) => selected ? 1 : 0;

        public int Select(bool on)
        {
            selected = on;
            return on ? 1 : 0;
        }

        /// <summary>The object's own material, or its layer's, as its attributes say; null for none.</summary>
        public Material GetMaterial(ComponentIndex componentIndex)
        {
            // componentIndex is ignored here, whereas in RhinoCommon it picks the material of a
            // subobject.
            var index = Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject
                ? Attributes.MaterialIndex : Document.Layers[Attributes.LayerIndex]?.RenderMaterialIndex ?? -1;
            return Document.Materials[index];
        }

        /// <summary>Copies of the meshes the object renders with.</summary>
        public RenderMeshes RenderMeshes(MeshType mt, ViewportInfo vp, List<InstanceObject> ancestry, ref RenderMeshProvider.Flags flags)
        {
            // mt, vp, ancestry and flags are ignored, and geometry that is neither a mesh nor a
            // brep gives no meshes, whereas RhinoCommon also meshes extrusions and SubD.
            var meshes = new List<Mesh>();
            if (Geometry is Mesh mesh)
                meshes.Add(mesh.DuplicateMesh());
            else if (Geometry is Brep brep)
                meshes.AddRange(brep.Faces.Select(face => face.RenderMesh()));
            return new RenderMeshes(meshes.Select(m => new Instance(m)));
        }

        /// <summary>No object carries a texture mapping of its own in this stand-in.</summary>
        public int[] GetTextureChannels() => new int[0];
        public bool HasTextureMapping() => false;

        public TextureMapping GetTextureMapping(int channel, out Transform objectTransform)
        {
            objectTransform = Transform.Identity;
            return null;
        }

        /// <summary>
        /// Only mesh vertices and faces are counted and any other geometry reports 0, whereas
        /// RhinoCommon gives an estimate for every object.
        /// </summary>
        public uint MemoryEstimate() => Geometry is Mesh mesh ? (uint)(4 * (mesh.Vertices.Count * 8 + mesh.Faces.Count() * 4)) : 0u;
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc document, InstanceReferenceGeometry geometry, ObjectAttributes attributes)
            : base(document, geometry, attributes, ObjectType.InstanceReference) { }

        public InstanceDefinition InstanceDefinition => Document.InstanceDefinitions.FindId(((InstanceReferenceGeometry)Geometry).ParentIdefId);
        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
    }

    public class LightObject : RhinoObject
    {
        internal LightObject(RhinoDoc document, Light light, ObjectAttributes attributes)
            : base(document, light, attributes, ObjectType.Light) { }

        public Light LightGeometry => (Light)Geometry;
    }

    public class Layer
    {
        public string Name { get; set; } = "";
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public int Index { get; internal set; } = -1;
        public int SortIndex { get; internal set; } = -1;
        public bool IsVisible { get; set; } = true;
        /// <summary>Nothing is deleted in this stand-in.</summary>
        public bool IsDeleted => false;
        /// <summary>The material that objects taking their layer's material get.</summary>
        public int RenderMaterialIndex { get; set; } = -1;
        public RenderMaterial RenderMaterial { get; set; }
        internal RhinoDoc Document { get; set; }

        /// <summary>The direct children, or null for a layer without any.</summary>
        public Layer[] GetChildren()
        {
            var children = Document?.Layers.Where(layer => layer.ParentLayerId == Id && Id != Guid.Empty).ToArray();
            return children == null || children.Length == 0 ? null : children;
        }
    }

    public class InstanceDefinition
    {
        readonly RhinoObject[] objects;

        internal InstanceDefinition(string name, RhinoObject[] objects)
        {
            Name = name;
            this.objects = objects;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public RhinoObject[] GetObjects() => objects.ToArray();
    }

    public enum TextureType { None = 0, Bitmap = 1, Bump = 2, Transparency = 3 }

    public class Texture
    {
        public FileIO.FileReference FileReference { get; set; } = new FileIO.FileReference();
        public TextureType TextureType { get; set; }
        public Transform UvwTransform { get; set; } = Transform.Identity;
    }

    public class PhysicallyBasedMaterial
    {
        public double Metallic { get; set; }
    }

    public class Material
    {
        List<Texture> textures = new List<Texture>();

        public string Name { get; set; } = "";
        public Color DiffuseColor { get; set; } = Color.White;
        public Color SpecularColor { get; set; } = Color.White;
        public Color EmissionColor { get; set; } = Color.Black;
        public Color ReflectionColor { get; set; } = Color.White;
        public Color TransparentColor { get; set; } = Color.White;
        public double IndexOfRefraction { get; set; } = 1;
        public double Reflectivity { get; set; }
        public double ReflectionGlossiness { get; set; }
        public double Transparency { get; set; }
        /// <summary>Null until ToPhysicallyBased is called.</summary>
        public PhysicallyBasedMaterial PhysicallyBased { get; private set; }

        public void ToPhysicallyBased() => PhysicallyBased = PhysicallyBased ?? new PhysicallyBasedMaterial();
        public Texture[] GetTextures() => textures.ToArray();
        public bool SetBitmapTexture(string filename) => SetTexture(filename, TextureType.Bitmap);
        public bool SetBumpTexture(string filename) => SetTexture(filename, TextureType.Bump);
        public bool SetTransparencyTexture(string filename) => SetTexture(filename, TextureType.Transparency);

        bool SetTexture(string filename, TextureType type)
        {
            textures.RemoveAll(texture => texture.TextureType == type);
            textures.Add(new Texture { FileReference = FileIO.FileReference.CreateFromFullPath(filename), TextureType = type });
            return true;
        }

        internal Material Duplicate()
        {
            var copy = (Material)MemberwiseClone();
            copy.textures = new List<Texture>(textures);
            return copy;
        }
    }

    /// <summary>A snapshot of a viewport's camera.</summary>
    public class ViewportInfo
    {
        public ViewportInfo(RhinoViewport viewport)
        {
            IsParallelProjection = viewport.IsParallelProjection;
            CameraLocation = viewport.CameraLocation;
            TargetPoint = viewport.CameraTarget;
            Camera35mmLensLength = viewport.Camera35mmLensLength;
            FrustumAspect = viewport.FrustumAspect;
            var direction = viewport.CameraDirection;
            direction.Unitize();
            CameraZ = -direction;
            var up = viewport.CameraUp - direction * (viewport.CameraUp * direction);
            up.Unitize();
            CameraY = up;
            // The lens length is that of 35mm film, whose short side is 24 mm; the frustum is
            // measured at the target.
            var shortSide = 2 * (TargetPoint - CameraLocation).Length * 12 / Camera35mmLensLength;
            FrustumHeight = FrustumAspect >= 1 ? shortSide : shortSide / FrustumAspect;
            FrustumWidth = FrustumHeight * FrustumAspect;
        }

        public bool IsParallelProjection { get; }
        public Point3d CameraLocation { get; }
        public Point3d TargetPoint { get; }
        /// <summary>Points back from the target to the camera.</summary>
        public Vector3d CameraZ { get; }
        public Vector3d CameraY { get; }
        public double Camera35mmLensLength { get; }
        public double FrustumAspect { get; }
        public double FrustumWidth { get; }
        public double FrustumHeight { get; }
    }

    public class ViewInfo
    {
        internal ViewInfo(string name, ViewportInfo viewport)
        {
            Name = name;
            Viewport = viewport;
        }

        public string Name { get; }
        public ViewportInfo Viewport { get; }
    }
}
