/*
 * Loading the exporter must register its four commands and save its settings, holding the assembly
 * version, under the fixture's own config folder.
 */
using System.IO;
using System.Linq;
using OceanExporter;
using Rhino.PlugIns;
using Xunit;

namespace Ocean.Tests
{
    public class PlugInTests
    {
        [Fact]
        public void PlugInLoadsItsCommandsAndKeepsItsSettings()
        {
            // Reading LoadResult runs SceneFixture's static constructor, which loads the plug-in
            // once.
            Assert.Equal(LoadPlugInResult.Success, SceneFixture.LoadResult);
            Assert.Equal(new[] { "OceanCopyViewportToClipboard", "OceanExport", "OceanExportToClipboard", "OceanQuickExport" },
                PlugIn.GetEnglishCommandNames(SceneFixture.PlugInId).OrderBy(name => name));
            Assert.True(Global.IsExporterPluginLoaded);
            var version = typeof(Global).Assembly.GetName().Version.ToString();
            Assert.Equal(version, OceanExporterPlugin.Instance.Settings.GetString("version", null));
            // The file lands here because the fixture points XDG_CONFIG_HOME at its config folder
            // before loading.
            var file = Path.Combine(SceneFixture.Folder, "config", "Rhinoceros", "Plug-ins", "OceanExporter", "settings.xml");
            Assert.Contains(version, File.ReadAllText(file));
        }
    }
}
