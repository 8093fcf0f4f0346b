/*
 * Read-only string constants: the field names that carry Ocean environment, material, instrument
 * and light IDs and the material irradiance group, plus the key for the export path.
 */
namespace Ocean.Core
{
    public static class Keys
    {
        // Article keys
        public static readonly string MaterialIrradianceGroup = "Ocean-MaterialIrradianceGroup";
        public static readonly string EnvironmentItemField = "Ocean-EnvironmentID";
        public static readonly string MaterialItemField = "Ocean-MaterialID";
        public static readonly string InstrumentItemField = "Ocean-InstrumentID";
        public static readonly string LightItemField = "Ocean-LightID";

        // Ocean Export Keys
        public static readonly string OceanExportPath = "OceanExportPath";
    }
}
