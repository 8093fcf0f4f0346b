using Ocean;
using Rhino.PlugIns;

namespace OceanExporter
{
    /// <summary>
    /// The plug-in the host creates when it loads this assembly.
    /// </summary>
    public class OceanExporterPlugin : PlugIn
    {
        public static OceanExporterPlugin Instance { get; private set; }

        public OceanExporterPlugin()
        {
            Instance = this;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            Global.IsExporterPluginLoaded = true;
            Global.ReloadRUI(Settings.GetString, Settings.SetString);
            return LoadReturnCode.Success;
        }
    }
}
