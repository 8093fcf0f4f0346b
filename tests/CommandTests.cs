/*
 * Drives the example host end to end by feeding each test's commands and prompt answers through
 * standard input. Example.Program.Main runs them against house.3dm in the test's own folder. Each
 * test then checks the captured console text, the files written, and the state left in the
 * document or in ExportConfigurationManager. Several commands can follow one another in one
 * script, so later commands see what earlier ones stored. LastConfiguration is shared static
 * state, so tests that depend on which profile is offered reset it to null first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ocean.Core;
using OceanExporter.v2;
using Rhino;
using Xunit;
using Path = System.IO.Path;

namespace Ocean.Tests
{
    /// <summary>
    /// Runs the example host with the commands and their answers on standard input.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes into its own folder. The
        /// directory listings and file-existence checks below rely on that.
        /// </summary>
        readonly string folder = Path.Combine(SceneFixture.Folder, "commands-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The answers are joined with newlines, and a final newline ends the last answer as a full
        /// line. The console is swapped back in finally, even when Main throws or the exit-code
        /// check fails, so later tests write to the real console.
        /// </summary>
        string Run(params string[] lines)
        {
            var output = new StringWriter();
            TextReader previousIn = Console.In;
            TextWriter previousOut = Console.Out;
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            Console.SetOut(output);
            try
            {
                // Main must return 0 for the whole script, even when single commands inside it
                // fail or are cancelled, as the last test shows.
                Assert.Equal(0, Example.Program.Main(new[] { Path.Combine(folder, "house.3dm") }));
            }
            finally
            {
                Console.SetIn(previousIn);
                Console.SetOut(previousOut);
            }
            return output.ToString();
        }

        string InFolder(string name) => Path.Combine(folder, name);

        [Fact]
        public void ScriptedExportWritesTheDefaultProfileAndStoresThePath()
        {
            // The empty lines answer the prompts that follow the profile choice. The default
            // profile keeps geometry in a binary file next to the XML, and the XML imports that
            // file by a path relative to itself.
            var output = Run("-OceanExport", InFolder("house.ocxml"), "Profile=Default", "", "", "");

            Assert.Contains("OceanExport : Success", output);
            Assert.Equal("house.geom.ocbin", SceneFixture.Load(InFolder("house.ocxml")).SelectSingleNode("oceanroot/import/@path").Value);
            Assert.True(File.Exists(InFolder("house.geom.ocbin")));
            // The full export path is kept in the active document's strings under
            // Keys.OceanExportPath.
            Assert.Equal(InFolder("house.ocxml"), RhinoDoc.ActiveDoc.Strings.GetValue(Keys.OceanExportPath));
        }

        [Fact]
        public void BuiltInProfilesChooseTheFormats()
        {
            // Two exports run in one script. AllXml must put mesh data straight into the main XML,
            // and AllBinary must leave binary.ocbin as the only file whose name starts with
            // binary.
            Run("-OceanExport", InFolder("xml.ocxml"), "Profile=AllXml", "", "", "",
                "-OceanExport", InFolder("binary.ocxml"), "Profile=AllBinary", "", "", "");

            Assert.NotNull(SceneFixture.Load(InFolder("xml.ocxml")).SelectSingleNode("oceanroot/geometry[@name='Tree']/meshdata"));
            Assert.Equal(new[] { "binary.ocbin" }, Directory.GetFiles(folder, "binary*").Select(Path.GetFileName));
        }

        [Fact]
        public void CustomProfileIsEditedSavedAndOfferedAgain()
        {
            // The answers go menu by menu: filter options, rule formats, node suffixes including
            // one bad suffix, the schema version, and finally saving the profile.
            var custom = new[] { "-OceanExport", InFolder("custom.ocxml"), "Profile=Custom", "",
                "ExportOnlyCurrentLayerstate=false", "EmbedImages=true", "",
                "Light=Disabled", "Geometry=Xml", "",
                "Node=Material", "mats", "Node=Instrument", "bad-suffix", "",
                "SchemaVersion=10v0v0v0", "", "Save=true", "" };
            var output = Run(custom);

            // The bad suffix is reported, yet the export still succeeds, so a rejected answer does
            // not abort the command.
            Assert.Contains("invalid suffix", output);
            Assert.Contains("OceanExport : Success", output);
            Assert.NotNull(SceneFixture.Load(InFolder("custom.mats.ocxml")).SelectSingleNode("oceanroot/material[@name='Brick']"));
            Assert.NotNull(SceneFixture.Load(InFolder("custom.geom.ocxml")).SelectSingleNode("oceanroot/geometry[@name='Tree']"));
            var main = SceneFixture.Load(InFolder("custom.ocxml"));
            Assert.NotNull(main.SelectSingleNode("oceanroot/layer[@name='rhino-objects/layer-states/HouseOnly']"));
            Assert.NotNull(main.SelectSingleNode("oceanroot/instrument"));
            // With lights disabled, no light name may appear in any file of the folder, not only
            // in the main XML.
            Assert.DoesNotContain(Directory.GetFiles(folder).Select(File.ReadAllText), text => text.Contains("rhino-objects/lights/"));
            Assert.Equal("Custom", ExportConfigurationManager.FindConfiguration("Custom").Name);

            // Clearing the last configuration makes the second run offer Custom as read back from
            // the saved presets. The echoed options show that the saved values came back.
            ExportConfigurationManager.LastConfiguration = null;
            var again = Run("-OceanExport", InFolder("again.ocxml"), "Profile=Custom", "", "", "", "", "", "");
            Assert.Contains("ExportOnlyCurrentLayerstate=false  EmbedImages=true", again);
            Assert.Contains("Light=Disabled", again);
            Assert.True(File.Exists(InFolder("again.mats.ocxml")));
        }

        [Fact]
        public void QuickExportAsksOnceThenReusesThePathAndTheLastConfiguration()
        {
            ExportConfigurationManager.LastConfiguration = null;
            // The first quick export asks for a file because no path is known yet, and it uses the
            // default profile, hence the binary geometry file. The second quick export asks
            // nothing and repeats the path and the AllXml profile of the -OceanExport between
            // them.
            var output = Run("OceanQuickExport", InFolder("quick.ocxml"),
                "-OceanExport", InFolder("xml.ocxml"), "Profile=AllXml", "", "", "",
                "OceanQuickExport");

            // The file prompt appears exactly once across both quick exports.
            Assert.Single(Regex.Matches(output, "Ocean file"));
            Assert.True(File.Exists(InFolder("quick.geom.ocbin")));
            // There are two matches: one from -OceanExport itself and one from the final quick
            // export reusing its target.
            Assert.Equal(2, Regex.Matches(output, "Exporting All to " + Regex.Escape(InFolder("xml.ocxml"))).Count);
            Assert.Equal(2, Regex.Matches(output, "OceanQuickExport : Success").Count);
        }

        [Fact]
        public void DialogAndClipboardCommandsAreReportedAndTheNextCommandRuns()
        {
            // The dialog export and both clipboard commands fail in this host, and Cancel aborts
            // one export. The last export must still succeed, so neither a failure nor a cancel
            // ends the script.
            var output = Run("OceanExport", "", "OceanExportToClipboard", "OceanCopyViewportToClipboard",
                "-OceanExport", InFolder("house.ocxml"), "Cancel",
                "-OceanExport", InFolder("house.ocxml"), "", "", "");

            Assert.Contains("OceanExport failed : Platform instance is null", output);
            Assert.Contains("OceanExportToClipboard failed", output);
            Assert.Contains("OceanCopyViewportToClipboard failed", output);
            Assert.Contains("OceanExport : Cancel", output);
            Assert.Contains("OceanExport : Success", output);
        }
    }
}
