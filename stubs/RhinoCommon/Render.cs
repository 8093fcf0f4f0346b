// Stand-in for Rhino's RhinoCommon SDK (Rhino.Render): Rhino is the host program and is not
// rebuilt, and this stand-in renders nothing. Only the members that the plug-in and the example
// host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render.CustomRenderMeshes
{
    public abstract class RenderMeshProvider
    {
        [Flags]
        public enum Flags { None = 0, ObjectTemporarilyHiddenMesh = 1 }
    }

    public class Instance
    {
        internal Instance(Mesh mesh) { Mesh = mesh; }
        public Mesh Mesh { get; }
    }

    public class RenderMeshes : IEnumerable<Instance>
    {
        readonly List<Instance> instances;
        internal RenderMeshes(IEnumerable<Instance> instances) { this.instances = instances.ToList(); }
        public IEnumerator<Instance> GetEnumerator() => instances.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Render
{
    public class FieldDictionary
    {
        readonly Dictionary<string, object> fields = new Dictionary<string, object>();

        public void Set(string key, Guid value) => fields[key] = value;

        public bool TryGetValue<T>(string key, out T value)
        {
            var found = fields.TryGetValue(key, out var stored) && stored is T;
            value = found ? (T)stored : default(T);
            return found;
        }
    }

    public abstract class RenderContent
    {
        readonly Dictionary<string, RenderContent> children = new Dictionary<string, RenderContent>();

        public string Name { get; set; } = "";
        public FieldDictionary Fields { get; } = new FieldDictionary();

        /// <summary>Null: contents made in this stand-in carry no parameters.</summary>
        public object GetParameter(string parameterName) => null;

        public RenderContent FindChild(string childSlotName) => children.TryGetValue(childSlotName, out var child) ? child : null;

        public bool SetChild(RenderContent renderContent, string childSlotName)
        {
            children[childSlotName] = renderContent;
            return true;
        }
    }

    public class RenderMaterial : RenderContent
    {
        Material material;

        /// <summary>A render material made from a copy of a document material, under its name.</summary>
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc) =>
            new RenderMaterial { material = material.Duplicate(), Name = material.Name };

        public Material ToMaterial(RenderTexture.TextureGeneration tg)
        {
            var copy = material?.Duplicate() ?? new Material();
            copy.Name = Name;
            return copy;
        }
    }

    public class RenderTexture : RenderContent
    {
        public enum TextureGeneration { Allow = 0, Disallow = 1, Skip = 2 }

        public string Filename { get; internal set; }
    }

    public class SimulatedTexture
    {
        public string Filename { get; set; }
    }

    public class SimulatedEnvironment
    {
        public Color BackgroundColor { get; set; } = Color.Black;
        /// <summary>Null for a plain colour.</summary>
        public SimulatedTexture BackgroundImage { get; set; }
    }

    public class RenderEnvironment : RenderContent
    {
        SimulatedEnvironment simulation;

        public string TextureChildSlotName => "texture";

        /// <summary>A colour background, with the image, when there is one, as its texture child.</summary>
        public static RenderEnvironment NewBasicEnvironment(SimulatedEnvironment environment)
        {
            var result = new RenderEnvironment { simulation = environment };
            if (!string.IsNullOrEmpty(environment.BackgroundImage?.Filename))
                result.SetChild(new RenderTexture { Filename = environment.BackgroundImage.Filename }, result.TextureChildSlotName);
            return result;
        }

        public SimulatedEnvironment SimulateEnvironment(bool isForDataOnly) => simulation == null ? null : new SimulatedEnvironment
        {
            BackgroundColor = simulation.BackgroundColor,
            BackgroundImage = simulation.BackgroundImage
        };
    }

    public class RenderSettings
    {
        public enum EnvironmentUsage { Background = 0, Reflection = 1, Skylighting = 2 }

        public enum EnvironmentPurpose { StandardPurpose = 0, ForRendering = 1 }

        readonly Dictionary<EnvironmentUsage, RenderEnvironment> environments = new Dictionary<EnvironmentUsage, RenderEnvironment>();

        /// <summary>Null when no environment is set for that usage.</summary>
        public RenderEnvironment RenderEnvironment(EnvironmentUsage usage, EnvironmentPurpose purpose) =>
            environments.TryGetValue(usage, out var environment) ? environment : null;

        public void SetRenderEnvironment(EnvironmentUsage usage, RenderEnvironment env) => environments[usage] = env;
    }

    /// <summary>The sun, placed by its altitude above the horizon and its azimuth from north (+Y) towards east (+X), in degrees.</summary>
    public class Sun
    {
        public bool Enabled { get; set; }
        public double Altitude { get; set; } = 45;
        public double Azimuth { get; set; }

        /// <summary>The direction the sunlight travels, from the sun towards the scene.</summary>
        public Vector3d Vector
        {
            get
            {
                double altitude = Altitude * Math.PI / 180, azimuth = Azimuth * Math.PI / 180;
                return -new Vector3d(Math.Cos(altitude) * Math.Sin(azimuth), Math.Cos(altitude) * Math.Cos(azimuth), Math.Sin(altitude));
            }
        }
    }

    public class RenderContentTable<T> : IEnumerable<T> where T : RenderContent
    {
        readonly List<T> contents = new List<T>();

        public bool Add(T renderContent)
        {
            contents.Add(renderContent);
            return true;
        }

        public IEnumerator<T> GetEnumerator() => contents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
