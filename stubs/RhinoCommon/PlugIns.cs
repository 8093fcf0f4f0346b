// Stand-in for Rhino's RhinoCommon SDK (Rhino.PlugIns, Rhino.UI): Rhino is the host program and is
// not rebuilt. Loading a plug-in, its settings file and the save dialog, asked on the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Rhino.Commands;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { ErrorShowDialog = 0, Success = 1, ErrorNoDialog = -1 }

    public enum LoadPlugInResult { Success = 0, SuccessAlreadyLoaded = 1, ErrorUnknown = 2 }

    /// <summary>
    /// A plug-in's settings, kept for the next run in settings.xml under the user's
    /// application-data folder, as the host keeps them; written on each change.
    /// </summary>
    public class PersistentSettings
    {
        readonly string file;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal PersistentSettings(string file)
        {
            this.file = file;
            if (!File.Exists(file))
                return;
            var document = new XmlDocument();
            document.Load(file);
            foreach (XmlElement entry in document.DocumentElement.SelectNodes("entry"))
                values[entry.GetAttribute("key")] = entry.InnerText;
        }

        public string GetString(string key, string defaultValue) => values.TryGetValue(key, out var value) ? value : defaultValue;

        public bool TryGetString(string key, out string value) => values.TryGetValue(key, out value);

        public void SetString(string key, string value)
        {
            values[key] = value;
            var document = new XmlDocument();
            var root = document.AppendChild(document.CreateElement("settings"));
            foreach (var pair in values)
            {
                var entry = document.CreateElement("entry");
                entry.SetAttribute("key", pair.Key);
                entry.InnerText = pair.Value;
                root.AppendChild(entry);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            document.Save(file);
        }
    }

    public abstract class PlugIn
    {
        static readonly Dictionary<Guid, string[]> loaded = new Dictionary<Guid, string[]>();
        PersistentSettings settings;

        public Guid Id => GetType().GUID;
        public string Name => GetType().Assembly.GetName().Name;

        public PersistentSettings Settings => settings ?? (settings = new PersistentSettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rhinoceros", "Plug-ins", Name, "settings.xml")));

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>
        /// Loads the plug-in assembly at path as the host does: creates its PlugIn, runs OnLoad,
        /// then creates its commands.
        /// </summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            plugInId = Guid.Empty;
            var assembly = Assembly.LoadFrom(path);
            var type = assembly.GetTypes().FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
                return LoadPlugInResult.ErrorUnknown;
            if (loaded.ContainsKey(type.GUID))
            {
                plugInId = type.GUID;
                return LoadPlugInResult.SuccessAlreadyLoaded;
            }
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            string errorMessage = null;
            if (plugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"{plugIn.Name} did not load: {errorMessage}");
                return LoadPlugInResult.ErrorUnknown;
            }
            var commands = assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => ((Command)Activator.CreateInstance(t)).EnglishName).ToArray();
            loaded[plugIn.Id] = commands;
            plugInId = plugIn.Id;
            return LoadPlugInResult.Success;
        }

        /// <summary>The English names of a loaded plug-in's commands; empty for any other id.</summary>
        public static string[] GetEnglishCommandNames(Guid pluginId) => loaded.TryGetValue(pluginId, out var names) ? names : new string[0];
    }
}

namespace Rhino.UI
{
    /// <summary>Asks for the file name on the command line; Enter keeps FileName.</summary>
    public class SaveFileDialog
    {
        public string Title { get; set; } = "Save";
        public string FileName { get; set; } = "";
        public string InitialDirectory { get; set; }
        public string Filter { get; set; }

        /// <summary>False when cancelled; a relative name is taken in InitialDirectory.</summary>
        public bool ShowSaveDialog()
        {
            var answer = Input.Custom.CommandLine.Ask($"{Title} <{FileName}>");
            if (answer == null)
                return false;
            if (answer.Length > 0)
                FileName = Path.Combine(InitialDirectory ?? "", answer);
            return true;
        }
    }
}
