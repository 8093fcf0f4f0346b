// Stand-in for Rhino's RhinoCommon SDK (Rhino.DocObjects.Tables): Rhino is the host program and is
// not rebuilt. Only the members that the plug-in and the example host call, doing their real work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects.Tables
{
    /// <summary>Indexed entries; an index out of range gives null.</summary>
    public abstract class StandInTable<T> : IEnumerable<T> where T : class
    {
        internal readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        public T this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : StandInTable<Layer>
    {
        readonly RhinoDoc document;

        internal LayerTable(RhinoDoc document) { this.document = document; }

        public int Add(Layer layer)
        {
            layer.Index = layer.SortIndex = Items.Count;
            layer.Document = document;
            Items.Add(layer);
            return layer.Index;
        }

        public Layer FindId(Guid id) => Items.FirstOrDefault(layer => layer.Id == id && id != Guid.Empty);
    }

    public class MaterialTable : StandInTable<Material>
    {
        public int Add(Material material)
        {
            Items.Add(material);
            return Items.Count - 1;
        }
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc document;
        // Every object, those inside instance definitions included.
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc document) { this.document = document; }

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(Create(mesh.DuplicateMesh(), attributes));

        /// <summary>A sphere is added as a brep, as Rhino does.</summary>
        public Guid AddSphere(Sphere sphere, ObjectAttributes attributes = null) => Add(Create(Brep.CreateFromSphere(sphere), attributes));

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null)
        {
            var definition = document.InstanceDefinitions[instanceDefinitionIndex];
            return definition == null ? Guid.Empty : Add(Create(new InstanceReferenceGeometry(definition.Id, instanceXform), attributes));
        }

        internal Guid Add(RhinoObject rhinoObject)
        {
            objects.Add(rhinoObject);
            return rhinoObject.Id;
        }

        internal RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes)
        {
            switch (geometry)
            {
                case Mesh mesh: return new RhinoObject(document, mesh, attributes, ObjectType.Mesh);
                case Brep brep: return new RhinoObject(document, brep, attributes, ObjectType.Brep);
                case Light light: return new LightObject(document, light, attributes);
                case InstanceReferenceGeometry reference: return new InstanceObject(document, reference, attributes);
                default: throw new ArgumentException("This stand-in does not hold " + geometry?.GetType().Name);
            }
        }

        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);

        /// <summary>
        /// ignoreLayerMode is ignored in this stub, which hides any object it finds. In Rhino the
        /// flag decides whether an object on a layer that is off or locked is hidden as well.
        /// </summary>
        public bool Hide(Guid objectId, bool ignoreLayerMode) => Set(objectId, o => o.IsHidden = true);
        public bool Select(Guid objectId) => Set(objectId, o => o.Select(true));

        bool Set(Guid id, Action<RhinoObject> change)
        {
            var found = FindId(id);
            if (found != null)
                change(found);
            return found != null;
        }

        public RhinoObject[] FindByLayer(Layer layer) => this.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            this.Where(o => o.IsSelected(false) != 0 && (includeLights || !(o is LightObject)));

        /// <summary>The document's objects, not those inside instance definitions.</summary>
        public IEnumerator<RhinoObject> GetEnumerator() => objects.Where(o => !o.Attributes.IsInstanceDefinitionObject).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : StandInTable<InstanceDefinition>
    {
        readonly RhinoDoc document;

        internal InstanceDefinitionTable(RhinoDoc document) { this.document = document; }

        /// <summary>Defines a block from copies of the geometry, moved so that basePoint is its origin.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var attributeList = attributes?.ToList() ?? new List<ObjectAttributes>();
            var objects = geometry.Select((g, i) =>
            {
                var copy = g.Duplicate();
                copy.Transform(Transform.Translation(Point3d.Origin - basePoint));
                var rhinoObject = document.Objects.Create(copy, i < attributeList.Count ? attributeList[i] : null);
                rhinoObject.Attributes.IsInstanceDefinitionObject = true;
                document.Objects.Add(rhinoObject);
                return rhinoObject;
            }).ToArray();
            Items.Add(new InstanceDefinition(name, objects));
            return Items.Count - 1;
        }

        public InstanceDefinition FindId(Guid id) => Items.FirstOrDefault(definition => definition.Id == id);
    }

    public class LightTable : IEnumerable<LightObject>
    {
        readonly RhinoDoc document;

        internal LightTable(RhinoDoc document) { this.document = document; }

        public Sun Sun { get; } = new Sun();

        /// <summary>Adds a light object named after the light; gives its index among the lights.</summary>
        public int Add(Light light, ObjectAttributes attributes = null)
        {
            var lightObject = new LightObject(document, light, attributes);
            if (string.IsNullOrEmpty(lightObject.Attributes.Name))
                lightObject.Attributes.Name = light.Name;
            document.Objects.Add(lightObject);
            return this.Count() - 1;
        }

        public IEnumerator<LightObject> GetEnumerator() => document.Objects.OfType<LightObject>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable : StandInTable<RhinoView>
    {
        /// <summary>The first view added is active until another is set.</summary>
        public RhinoView ActiveView { get; set; }

        /// <summary>
        /// This stub keeps only the size of position and ignores floating. Rhino places the new
        /// view at that rectangle and opens it as a floating window when floating is true.
        /// </summary>
        public RhinoView Add(string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            var view = new RhinoView(new RhinoViewport(title, projection, position.Size));
            Items.Add(view);
            ActiveView = ActiveView ?? view;
            return view;
        }
    }

    public class NamedViewTable : StandInTable<ViewInfo>
    {
        readonly RhinoDoc document;

        internal NamedViewTable(RhinoDoc document) { this.document = document; }

        /// <summary>Saves the camera of a view's viewport under a name; -1 when no viewport has that id.</summary>
        public int Add(string name, Guid viewportId)
        {
            var viewport = document.Views.Select(view => view.ActiveViewport).FirstOrDefault(v => v.Id == viewportId);
            if (viewport == null)
                return -1;
            Items.Add(new ViewInfo(name, new ViewportInfo(viewport)));
            return Items.Count - 1;
        }
    }

    [Flags]
    public enum RestoreLayerProperties : uint { None = 0, Current = 1, Visible = 2, Locked = 4, Color = 8, All = 0xFFFFFFFF }

    /// <summary>Named layer states remember each layer's visibility.</summary>
    public class NamedLayerStateTable
    {
        readonly RhinoDoc document;
        readonly List<KeyValuePair<string, Dictionary<Guid, bool>>> states = new List<KeyValuePair<string, Dictionary<Guid, bool>>>();

        internal NamedLayerStateTable(RhinoDoc document) { this.document = document; }

        public string[] Names => states.Select(state => state.Key).ToArray();

        public int Save(string name)
        {
            Delete(name);
            states.Add(new KeyValuePair<string, Dictionary<Guid, bool>>(name, document.Layers.ToDictionary(layer => layer.Id, layer => layer.IsVisible)));
            return states.Count - 1;
        }

        /// <summary>
        /// Only the Visible flag has an effect in this stub, which stores nothing else per layer.
        /// Rhino also restores the other layer properties the flags select, such as the current
        /// layer, locked state and color.
        /// </summary>
        public bool Restore(string name, RestoreLayerProperties properties)
        {
            var state = states.FirstOrDefault(s => s.Key == name).Value;
            if (state == null)
                return false;
            if (properties.HasFlag(RestoreLayerProperties.Visible))
                foreach (var layer in document.Layers.Where(layer => state.ContainsKey(layer.Id)))
                    layer.IsVisible = state[layer.Id];
            return true;
        }

        public bool Delete(string name) => states.RemoveAll(state => state.Key == name) > 0;
    }

    /// <summary>The document's user strings.</summary>
    public class StringTable
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>Null for a key that holds nothing.</summary>
        public string GetValue(string key) => values.TryGetValue(key, out var value) ? value : null;

        /// <summary>Gives the value the key held before.</summary>
        public string SetString(string key, string value)
        {
            var previous = GetValue(key);
            values[key] = value;
            return previous;
        }
    }
}
