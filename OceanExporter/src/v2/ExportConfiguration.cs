using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace OceanExporter.v2
{
    /// <summary>
    /// A set of export flags that round-trips through a single filter element, with one attribute
    /// per flag. ToXml writes each flag as "True" or "False", and ParseXml reads the text back
    /// case-insensitively.
    /// </summary>
    public class ExportFilter
    {
        public bool Hidden = false;
        public bool Visible = false;
        public bool Selected = false;
        public bool AllMaterials = true;
        public bool CurrentEnvironment = false;
        public bool CurrentViewport = true;
        public bool SuffixViewport = true;
        public bool CurrentLayerstate = true;
        public bool EmbedImages = false;

        /// <summary>
        /// Copies every flag into a new instance, so changing the clone leaves the original
        /// untouched.
        /// </summary>
        public ExportFilter Clone()
        {
            return new ExportFilter
            {
                Hidden = this.Hidden,
                Visible = this.Visible,
                Selected = this.Selected,
                AllMaterials = this.AllMaterials,
                CurrentEnvironment = this.CurrentEnvironment,
                CurrentViewport = this.CurrentViewport,
                SuffixViewport = this.SuffixViewport,
                CurrentLayerstate = this.CurrentLayerstate,
                EmbedImages = this.EmbedImages,
            };
        }

        public XmlElement ToXml(XmlDocument doc)
        {
            var root = doc.CreateElement("filter");
            root.SetAttribute("hidden", Hidden.ToString());
            root.SetAttribute("visible", Visible.ToString());
            root.SetAttribute("selected", Selected.ToString());
            root.SetAttribute("allmaterials", AllMaterials.ToString());
            root.SetAttribute("currentenvironment", CurrentEnvironment.ToString());
            root.SetAttribute("currentviewport", CurrentViewport.ToString());
            root.SetAttribute("suffixviewport", SuffixViewport.ToString());
            root.SetAttribute("currentlayerstate", CurrentLayerstate.ToString());
            root.SetAttribute("embedimages", EmbedImages.ToString());
            return root;
        }

        /// <summary>
        /// Takes the enclosing configuration element rather than the filter element, and looks up
        /// its first direct child named filter. Returns null when either element is missing, and
        /// the caller then substitutes a default filter. A missing or unparsable attribute sets its
        /// flag to false, because TryParse writes false on failure. This holds even for flags whose
        /// initializer is true: a filter element without an allmaterials attribute yields
        /// AllMaterials false.
        /// </summary>
        public static ExportFilter ParseXml(XmlElement configElement)
        {
            if (configElement == null)
                return null;
            if (!(configElement.SelectSingleNode("filter") is XmlElement root))
                return null;
            var filter = new ExportFilter();
            bool.TryParse(root.GetAttribute("hidden"), out filter.Hidden);
            bool.TryParse(root.GetAttribute("visible"), out filter.Visible);
            bool.TryParse(root.GetAttribute("selected"), out filter.Selected);
            bool.TryParse(root.GetAttribute("allmaterials"), out filter.AllMaterials);
            bool.TryParse(root.GetAttribute("currentenvironment"), out filter.CurrentEnvironment);
            bool.TryParse(root.GetAttribute("currentviewport"), out filter.CurrentViewport);
            bool.TryParse(root.GetAttribute("suffixviewport"), out filter.SuffixViewport);
            bool.TryParse(root.GetAttribute("currentlayerstate"), out filter.CurrentLayerstate);
            bool.TryParse(root.GetAttribute("embedimages"), out filter.EmbedImages);
            return filter;
        }

        /// <summary>
        /// An element can only be created by a document, so a throwaway document builds it. The
        /// element's markup is returned without ever being added to that document.
        /// </summary>
        public override string ToString()
        {
            var doc = new XmlDocument();
            var elem = this.ToXml(doc);
            return elem.OuterXml;
        }
    }

    /// <summary>
    /// A named export preset. It joins a target schema, two boolean options, a filter and a
    /// ruleset, and round-trips through one configuration element that holds the filter and ruleset
    /// as children.
    /// </summary>
    public class ExportConfiguration
    {
        public string Name = null;
        public Ocean.Schema Schema = Ocean.SchemaManager.BestSchema;
        public bool InstrumentFixedGain = false;
        public bool PreferSkylight = false;
        public ExportFilter Filter = new ExportFilter();
        public ExportRuleset Ruleset = new ExportRuleset();

        /// <summary>
        /// The name is chosen in order: a non-blank newName, then a non-blank current Name, then
        /// null. For example, Clone("  ") on a preset named "Draft" gives "Draft". Filter and
        /// Ruleset are cloned, but Schema is the same object as in the source.
        /// </summary>
        public ExportConfiguration Clone(string newName = null)
        {
            return new ExportConfiguration
            {
                Name = !string.IsNullOrWhiteSpace(newName) ? newName : !string.IsNullOrWhiteSpace(Name) ? string.Copy(Name) : null,
                InstrumentFixedGain = this.InstrumentFixedGain,
                PreferSkylight = this.PreferSkylight,
                Schema = this.Schema,
                Filter = this.Filter.Clone(),
                Ruleset = this.Ruleset.Clone(),
            };
        }

        /// <summary>
        /// A blank Name is written as "unnamed", so it reads back as that literal name. The schema
        /// is stored only by its version string. Both child elements must be created by the same
        /// doc, because AppendChild rejects nodes owned by another document.
        /// </summary>
        public XmlElement ToXml(XmlDocument doc)
        {
            var root = doc.CreateElement("configuration");
            root.SetAttribute("name", string.IsNullOrWhiteSpace(Name) ? "unnamed" : Name);
            root.SetAttribute("fixedgain", InstrumentFixedGain.ToString());
            root.SetAttribute("preferskylight", PreferSkylight.ToString());
            root.SetAttribute("schema", Schema.Version.ToString());
            root.AppendChild(Filter.ToXml(doc));
            root.AppendChild(Ruleset.ToXml(doc));
            return root;
        }

        /// <summary>
        /// Returns null unless the element is named exactly "configuration". An unknown or
        /// unreadable schema version falls back to BestSchema instead of failing. A missing name
        /// attribute gives an empty string, and missing boolean attributes give false.
        /// </summary>
        public static ExportConfiguration ParseXml(XmlElement configElement)
        {
            if (configElement == null || configElement.Name != "configuration")
                return null;
            var schema = Ocean.SchemaManager.FindSchema(Ocean.Core.Version.FromString(configElement.GetAttribute("schema")));
            if (schema == null)
                schema = Ocean.SchemaManager.BestSchema;
            var config = new ExportConfiguration
            {
                Name = configElement.GetAttribute("name"),
                Schema = schema,
            };
            bool.TryParse(configElement.GetAttribute("fixedgain"), out config.InstrumentFixedGain);
            bool.TryParse(configElement.GetAttribute("preferskylight"), out config.PreferSkylight);
            // Both child parsers receive the configuration element itself and find their own child
            // element. A null result is replaced by a default instance, so Filter and Ruleset are
            // never null after parsing.
            var filter = ExportFilter.ParseXml(configElement);
            var ruleset = ExportRuleset.ParseXml(configElement);
            config.Filter = filter != null ? filter : new ExportFilter();
            config.Ruleset = ruleset != null ? ruleset : new ExportRuleset();
            return config;
        }

        public override string ToString()
        {
            var doc = new XmlDocument();
            var elem = this.ToXml(doc);
            return elem.OuterXml;
        }
    }

    public static class ExportConfigurationManager
    {
        public static ExportConfiguration LastConfiguration = null;

        /// <summary>
        /// All user presets are stored under this one settings key, as a single XML string with one
        /// root element.
        /// </summary>
        private static readonly string PluginConfigurationsKey = "ocean-custom-configurations";

        private static XmlDocument ReadConfigurations()
        {
            string configStr = null;
            OceanExporterPlugin.Instance.Settings.TryGetString(PluginConfigurationsKey, out configStr);
            // The presets are kept under one root element. Nothing stored, or only whitespace,
            // gives that root alone, so a first run has no user presets rather than an error.
            if (string.IsNullOrWhiteSpace(configStr))
                configStr = "<configurations/>";
            var doc = new XmlDocument();
            // Stored text that is not well-formed XML makes LoadXml throw, and that exception
            // reaches every caller.
            doc.LoadXml(configStr);
            return doc;
        }

        /// <summary>
        /// Overwrites the whole stored string, so Save and Remove each read the full document,
        /// change it in memory and write all of it back.
        /// </summary>
        private static void WriteConfigurations(XmlDocument doc)
        {
            var s = Ocean.Utility.Prettify(doc);
            OceanExporterPlugin.Instance.Settings.SetString(PluginConfigurationsKey, s);
        }

        /// <summary>
        /// Searches only the direct configuration children of the root. Names are compared exactly
        /// and case-sensitively, elements without a name attribute are skipped, and the first match
        /// wins.
        /// </summary>
        private static XmlElement FindConfigurationElement(XmlDocument doc, string name)
        {
            foreach (var node in doc.DocumentElement.SelectNodes("configuration"))
            {
                if (node is XmlElement elem && elem.HasAttribute("name") && elem.GetAttribute("name") == name)
                    return elem;
            }
            return null;
        }

        /// <summary>
        /// Built-in presets live only in memory and are never written to settings. This one sends
        /// every type to XML except geometry and instances, which go to a binary file suffixed
        /// "geom". FindConfiguration and Configurations hand out this same instance, so any change
        /// made to it is seen by every later caller.
        /// </summary>
        public static readonly ExportConfiguration DefaultConfiguration = new ExportConfiguration
        {
            Name = "Default",
            Ruleset = new ExportRuleset
            {
                new ExportRule
                {
                    Active = true,
                    FileSuffix = null,
                    Format = ExportFormat.Xml,
                    Types = ExportType.Light | ExportType.Material | ExportType.Instrument | ExportType.Environment | ExportType.Layerset | ExportType.Setup | ExportType.Image
                },
                new ExportRule
                {
                    Active = true,
                    FileSuffix = "geom",
                    Format = ExportFormat.Binary,
                    Types = ExportType.Geometry | ExportType.Instance
                }
            },
        };

        /// <summary>
        /// A single active rule sends every export type to XML with no file suffix.
        /// </summary>
        public static readonly ExportConfiguration AllXmlConfiguration = new ExportConfiguration
        {
            Name = "AllXml",
            Ruleset = new ExportRuleset
            {
                new ExportRule
                {
                    Active = true,
                    FileSuffix = null,
                    Format = ExportFormat.Xml,
                    Types = ExportType.All
                },
            },
        };

        /// <summary>
        /// The same as AllXml, but every type is written in binary.
        /// </summary>
        public static readonly ExportConfiguration AllBinaryConfiguration = new ExportConfiguration
        {
            Name = "AllBinary",
            Ruleset = new ExportRuleset
            {
                new ExportRule
                {
                    Active = true,
                    FileSuffix = null,
                    Format = ExportFormat.Binary,
                    Types = ExportType.All
                },
            },
        };

        /// <summary>
        /// Refuses the three built-in names and returns false without touching storage. A stored
        /// preset with the same name is replaced in place, keeping its position; otherwise the new
        /// one is appended to the end.
        /// </summary>
        public static bool SaveConfiguration(ExportConfiguration config)
        {
            var excluded = new string[] { DefaultConfiguration.Name, AllXmlConfiguration.Name, AllBinaryConfiguration.Name };
            if (excluded.Contains(config.Name))
                return false;
            var doc = ReadConfigurations();
            var existingElement = FindConfigurationElement(doc, config.Name);
            if (existingElement != null)
                doc.DocumentElement.ReplaceChild(config.ToXml(doc), existingElement);
            else
            {
                var elem = config.ToXml(doc);
                doc.DocumentElement.AppendChild(elem);
            }
            WriteConfigurations(doc);
            return true;
        }

        /// <summary>
        /// Returns false for a built-in name or a name with no stored element. Only the first
        /// matching element is removed.
        /// </summary>
        public static bool RemoveConfiguration(string name)
        {
            var excluded = new string[] { DefaultConfiguration.Name, AllXmlConfiguration.Name, AllBinaryConfiguration.Name };
            if (excluded.Contains(name))
                return false;
            var doc = ReadConfigurations();
            var existingElement = FindConfigurationElement(doc, name);
            if (existingElement == null)
                return false;
            doc.DocumentElement.RemoveChild(existingElement);
            WriteConfigurations(doc);
            return true;
        }

        /// <summary>
        /// Built-in names are checked before storage, so a stored element that carries a built-in
        /// name is never returned here. A stored preset is parsed anew on every call, so the caller
        /// gets a fresh object each time. Returns null when the name is not found.
        /// </summary>
        public static ExportConfiguration FindConfiguration(string name)
        {
            if (name == DefaultConfiguration.Name)
                return DefaultConfiguration;
            else if (name == AllXmlConfiguration.Name)
                return AllXmlConfiguration;
            else if (name == AllBinaryConfiguration.Name)
                return AllBinaryConfiguration;
            var doc = ReadConfigurations();
            if (!(FindConfigurationElement(doc, name) is XmlElement elem))
                return null;
            var config = ExportConfiguration.ParseXml(elem);
            return config;
        }

        /// <summary>
        /// The three built-ins always come first. Because this is an iterator, settings are read
        /// only when enumeration goes past the third item, and they are read again on every new
        /// enumeration. Elements that fail to parse are skipped.
        /// </summary>
        public static IEnumerable<ExportConfiguration> Configurations
        {
            get
            {
                yield return DefaultConfiguration;
                yield return AllXmlConfiguration;
                yield return AllBinaryConfiguration;
                var doc = ReadConfigurations();
                var nodes = doc.DocumentElement.SelectNodes("configuration");
                foreach (var node in nodes)
                {
                    var config = ExportConfiguration.ParseXml(node as XmlElement);
                    if (config != null)
                        yield return config;
                }
            }
        }
    }
}
