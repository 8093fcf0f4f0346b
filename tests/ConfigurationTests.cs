/*
 * Checks the export configuration model without exporting. It covers presets kept in the plug-in's
 * settings by ExportConfigurationManager, and the XML form of a configuration with its fallbacks
 * for missing or bad parts. It also covers the rule set, which routes each export type to exactly
 * one format and file suffix. The preset test shares the manager's static state and the plug-in
 * settings with other tests, so it clears the stored presets before it starts.
 */
using System.Linq;
using System.Xml;
using OceanExporter;
using OceanExporter.v2;
using Xunit;

namespace Ocean.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Builds a rule in one call; suffix stays null and the rule stays active unless given.
        /// </summary>
        static ExportRule Rule(ExportType types, ExportFormat format, string suffix = null, bool active = true) =>
            new ExportRule { Types = types, Format = format, FileSuffix = suffix, Active = active };

        [Fact]
        public void PresetsAreSavedFoundListedAndRemoved()
        {
            // The presets live in the plug-in's settings; the test starts with none.
            _ = SceneFixture.LoadResult;
            // The read of SceneFixture.LoadResult above is kept only for its side effect and
            // happens before the plug-in instance is used.
            OceanExporterPlugin.Instance.Settings.SetString("ocean-custom-configurations", "");
            // A clone of Default carries every setting. The filter changes and the light rule make
            // it differ from Default in ways the asserts can check.
            var mine = ExportConfigurationManager.DefaultConfiguration.Clone("Mine");
            mine.Filter.EmbedImages = true;
            mine.Filter.SuffixViewport = false;
            mine.Ruleset.ApplyRule(Rule(ExportType.Light, ExportFormat.Binary, "lights"));

            Assert.True(ExportConfigurationManager.SaveConfiguration(mine));
            Assert.True(ExportConfigurationManager.SaveConfiguration(new ExportConfiguration { Name = "Other" }));
            // Saving Mine a second time must replace the stored copy, not add one. The list below
            // holds Mine once, and the found preset has the later flags.
            mine.InstrumentFixedGain = true;
            mine.PreferSkylight = true;
            Assert.True(ExportConfigurationManager.SaveConfiguration(mine));
            // Built-in profiles always come first, then saved presets in the order they were first
            // saved.
            Assert.Equal(new[] { "Default", "AllXml", "AllBinary", "Mine", "Other" }, ExportConfigurationManager.Configurations.Select(c => c.Name));
            var found = ExportConfigurationManager.FindConfiguration("Mine");
            Assert.True(found.InstrumentFixedGain);
            // Clone(null) must keep every setting, including those nested in the filter.
            Assert.True(found.Clone(null).PreferSkylight);
            Assert.True(found.Filter.EmbedImages);
            Assert.False(found.Filter.SuffixViewport);
            Assert.False(found.Clone(null).Filter.SuffixViewport);
            Assert.Equal("lights", found.Ruleset.FindRule(ExportType.Light).FileSuffix);
            // Built-ins are found as the same instances, not as copies.
            Assert.Same(ExportConfigurationManager.AllXmlConfiguration, ExportConfigurationManager.FindConfiguration("AllXml"));

            // Saving a clone of Default is refused, and removing a built-in is refused too.
            // Removing a preset that is already gone gives false.
            Assert.False(ExportConfigurationManager.SaveConfiguration(ExportConfigurationManager.DefaultConfiguration.Clone()));
            Assert.False(ExportConfigurationManager.RemoveConfiguration("AllBinary"));
            Assert.True(ExportConfigurationManager.RemoveConfiguration("Mine"));
            Assert.False(ExportConfigurationManager.RemoveConfiguration("Mine"));
            Assert.Null(ExportConfigurationManager.FindConfiguration("Mine"));
            Assert.Equal("Other", ExportConfigurationManager.Configurations.Last().Name);
        }

        [Fact]
        public void ConfigurationsRoundTripThroughXml()
        {
            var configuration = ExportConfigurationManager.DefaultConfiguration.Clone();
            // A blank name must come back as unnamed after parsing.
            configuration.Name = " ";
            configuration.PreferSkylight = true;
            configuration.Filter.Selected = true;
            var element = configuration.ToXml(new XmlDocument());
            var parsed = ExportConfiguration.ParseXml(element);

            Assert.Equal("unnamed", parsed.Name);
            Assert.True(parsed.PreferSkylight);
            Assert.True(parsed.Filter.Selected);
            Assert.True(parsed.Filter.AllMaterials);
            // The schema is resolved to the shared instance rather than copied.
            Assert.Same(configuration.Schema, parsed.Schema);
            Assert.Equal(configuration.Ruleset.ToString(), parsed.Ruleset.ToString());

            // Damaging the element tests each fallback. An unknown schema version gives
            // SchemaManager.BestSchema, and a missing filter gives a default filter with
            // AllMaterials on. An active value that is not a boolean reads as false.
            element.SetAttribute("schema", "3.0.0.0");
            element.RemoveChild(element.SelectSingleNode("filter"));
            ((XmlElement)element.SelectSingleNode("ruleset/rule")).SetAttribute("active", "maybe");
            var fallback = ExportConfiguration.ParseXml(element);
            Assert.Same(Ocean.SchemaManager.BestSchema, fallback.Schema);
            Assert.True(fallback.Filter.AllMaterials);
            Assert.False(fallback.Ruleset[0].Active);
            // An element with the wrong name parses to null instead of throwing, for
            // configurations and filters alike.
            Assert.Null(ExportConfiguration.ParseXml(element.OwnerDocument.CreateElement("preset")));
            Assert.Null(ExportFilter.ParseXml(element.OwnerDocument.CreateElement("configuration")));
        }

        [Fact]
        public void RulesetKeepsEachTypeInOneRulePerTarget()
        {
            // Start: rule 0 sends Geometry and Light to XML with no suffix; rule 1 sends Instance
            // to binary under geom.
            var ruleset = new ExportRuleset { Rule(ExportType.Geometry | ExportType.Light, ExportFormat.Xml), Rule(ExportType.Instance, ExportFormat.Binary, "geom") };

            // Applying Light to binary under geom takes Light out of rule 0 and adds it to rule 1,
            // which already has that target. That leaves two rules: Geometry alone, and Instance
            // plus Light.
            ruleset.ApplyRule(Rule(ExportType.Light, ExportFormat.Binary, "geom"));
            Assert.Equal(2, ruleset.Count);
            Assert.Equal(ExportType.Geometry, ruleset[0].Types);
            Assert.Equal(ExportType.Instance | ExportType.Light, ruleset[1].Types);

            // Moving Geometry as well empties rule 0, which is dropped, leaving a single rule.
            ruleset.ApplyRule(Rule(ExportType.Geometry, ExportFormat.Binary, "geom"));
            Assert.Single(ruleset);

            // Material with an empty suffix and Setup with a null suffix land in one rule, so
            // empty and null count as the same target.
            ruleset.ApplyRule(Rule(ExportType.Material, ExportFormat.Xml, ""));
            ruleset.ApplyRule(Rule(ExportType.Setup, ExportFormat.Xml, null));
            Assert.Equal(ExportType.Material | ExportType.Setup, ruleset.FindRule(ExportType.Setup).Types);
            ruleset.ApplyRule(Rule(ExportType.Image, ExportFormat.Xml, null, false));
            Assert.False(ruleset.FindRule(ExportType.Image).Active);
            Assert.Null(ruleset.FindRule(ExportType.Environment));

            // FindRule gives a copy, so clearing its types leaves the stored rule unchanged.
            var found = ruleset.FindRule(ExportType.Setup);
            found.Types = ExportType.None;
            Assert.Equal(ExportType.Material | ExportType.Setup, ruleset.FindRule(ExportType.Setup).Types);
            // The two remaining rules differ in format and suffix, so Merge refuses them and gives
            // null.
            Assert.Null(ExportRule.Merge(ruleset[0], ruleset[1]));
            // ParseXml gives null for an element that is not a rule.
            Assert.Null(ExportRule.ParseXml(new XmlDocument().CreateElement("filter")));
        }
    }
}
