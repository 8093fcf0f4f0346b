/*
 * Keeps process-wide plugin state: four static flags about the interface and exporter plugins, and
 * a version check that deletes the plugin's .rui and .rui_bak files from the Rhino 8 plug-in UI
 * folder when the assembly version changes. It also resolves a work directory once from the
 * current user's registry and maps node type names to embedded icon resource names. The settings
 * are read and written only through the delegates passed to ReloadRUI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Ocean
{
    public static class Global
    {
        public static bool IsInterfacePluginLoaded { get; set; } = false;
        public static bool IsExporterPluginLoaded { get; set; } = false;
        public static bool InterfacePluginShouldWrite { get; set; } = false;
        public static bool ExporterPluginShouldWrite { get; set; } = false;

        public static void ReloadRUI(Func<string, string, string> getSettingsStringFunc, Action<string, string> setSettingsStringFunc)
        {
            var pluginVersion = Assembly.GetExecutingAssembly().GetName().Version;
            var lastLoadedVersion = new System.Version();
            Version.TryParse(getSettingsStringFunc("version", "0.0.0.0"), out lastLoadedVersion);
            if (pluginVersion != lastLoadedVersion)
            {
                // The new version is stored before the deletes, so a delete that fails is not
                // retried on a later load with the same version.
                setSettingsStringFunc("version", pluginVersion.ToString());
                var rhinoceanRUIPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"McNeel\Rhinoceros\8.0\UI\Plug-ins"), "rhinocean.rui");
                var rhinoceanRUIBakPath = Path.ChangeExtension(rhinoceanRUIPath, ".rui_bak");
                // File.Delete does not throw for a missing file. Any other exception is swallowed
                // so that the backup delete below still runs.
                try
                {
                    File.Delete(rhinoceanRUIPath);
                }
                catch (Exception)
                {

                }
                try
                {
                    File.Delete(rhinoceanRUIBakPath);
                }
                catch (Exception)
                {

                }
            }
        }

        private static string _workDirectory = null;
        public static string WorkDirectory
        {
            get
            {
                // Once a non-empty value is cached, later reads skip the registry.
                if (string.IsNullOrEmpty(_workDirectory))
                {
                    var key = @"Software\Zaltevio-Digital Research\Ocean\";
                    using (var ocean_key = Registry.CurrentUser.OpenSubKey(key))
                    {
                        // Picks the largest subkey name that parses as an integer, compared as
                        // numbers: subkeys "3", "10" and "beta" give 10. With no numeric subkey,
                        // or no key at all, 0 is used and "0\folders" is read.
                        var max_version = 0;
                        foreach (var subkey in ocean_key?.GetSubKeyNames() ?? new string[0])
                        {
                            var number = 0;
                            if (Int32.TryParse(subkey, out number))
                            {
                                if (number > max_version)
                                    max_version = number;
                            }
                        }
                        var path = key + max_version.ToString() + @"\folders";
                        using (var wd_key = Registry.CurrentUser.OpenSubKey(path))
                        {
                            // A missing key or a non-string value gives null, which falls through
                            // to the user profile folder.
                            _workDirectory = wd_key?.GetValue("workdir") as string;
                        }
                        if (string.IsNullOrEmpty(_workDirectory))
                        {
                            _workDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        }
                    }
                    // For example, "C:/work" becomes "C:\work".
                    _workDirectory = _workDirectory.Replace('/', '\\');
                }
                return _workDirectory;
            }
        }

        public static string IconResourcePrefix { get => "Ocean.Resources.Icons."; }

        private readonly static Dictionary<string, string> _nodeIconNames = new Dictionary<string, string>
        {
            {"emitter", "emission" },
            {"text", "copy" },
            {"table2d", "table" },
            {"postprocessing", "filter" },
            {"output", "filter" },
            {"avspectrum", "spectrum" },
            {"distribution", "cone" },
            {"normalshader", "bump" },
            {"scalarshader", "scalar" },
            {"filtershader", "color" }
        };

        /// <summary>
        /// Types listed in _nodeIconNames borrow another icon, so "output" gives
        /// "Ocean.Resources.Icons.filter". Any other type uses its own name, so "image" gives
        /// "Ocean.Resources.Icons.image". A null nodeType throws from ContainsKey.
        /// </summary>
        public static string GetIconName(string nodeType)
        {
            if (_nodeIconNames.ContainsKey(nodeType))
                return IconResourcePrefix + _nodeIconNames[nodeType];
            else
                return IconResourcePrefix + nodeType;
        }
    }
}
