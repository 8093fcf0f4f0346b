// Stand-in for Rhino's RhinoCommon SDK (Rhino): Rhino is the host program and is not rebuilt. A
// document lives in memory only; the command line is standard input and output.
using System;
using System.IO;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Render;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9, Miles = 10 }

    public class RhinoDoc
    {
        RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Lights = new LightTable(this);
            NamedViews = new NamedViewTable(this);
            NamedLayerStates = new NamedLayerStateTable(this);
            Layers.Add(new Layer { Name = "Default" });
        }

        public static RhinoDoc ActiveDoc { get; private set; }

        /// <summary>
        /// Opens a document under the name and path of a model file, and makes it the active one.
        /// This stand-in cannot read the model format: the document starts empty, with its
        /// Default layer, and is filled through its tables.
        /// </summary>
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            wasAlreadyOpen = false;
            return ActiveDoc = new RhinoDoc { Path = System.IO.Path.GetFullPath(filePath), Name = System.IO.Path.GetFileName(filePath) };
        }

        public string Name { get; private set; }
        public string Path { get; private set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; } = new MaterialTable();
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public LightTable Lights { get; }
        public ViewTable Views { get; } = new ViewTable();
        public NamedViewTable NamedViews { get; }
        public NamedLayerStateTable NamedLayerStates { get; }
        public RenderContentTable<RenderMaterial> RenderMaterials { get; } = new RenderContentTable<RenderMaterial>();
        public RenderContentTable<RenderEnvironment> RenderEnvironments { get; } = new RenderContentTable<RenderEnvironment>();
        public RenderSettings RenderSettings { get; } = new RenderSettings();
        public StringTable Strings { get; } = new StringTable();

        /// <summary>The file of that name beside the model's file, or null.</summary>
        public string FindFile(string filename)
        {
            if (string.IsNullOrEmpty(Path) || string.IsNullOrEmpty(filename))
                return null;
            var candidate = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), filename);
            return File.Exists(candidate) ? candidate : null;
        }
    }

    public static class RhinoApp
    {
        public static void Write(string message) => Console.Out.Write(message);
        public static void WriteLine(string message) => Console.Out.WriteLine(message);

        /// <summary>
        /// Runs a loaded command by its English name in the active document: Interactive, or
        /// Scripted with a leading '-'. Its prompts read their answers from standard input. False
        /// when no loaded command has that name.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = script.Trim();
            var mode = name.StartsWith("-") ? RunMode.Scripted : RunMode.Interactive;
            var command = Command.Find(name.TrimStart('-'));
            if (command == null)
            {
                WriteLine($"Unknown command: {name}");
                return false;
            }
            if (echo)
                WriteLine($"Command: {name}");
            Command.Run(command, RhinoDoc.ActiveDoc, mode);
            return true;
        }
    }
}
