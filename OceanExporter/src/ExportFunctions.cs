using System;
using OceanExporter.v2;
using Rhino;
using Path = System.IO.Path;

namespace OceanExporter
{
    public static class ExportFunctions
    {
        /// <summary>
        /// Exports the document into the folder of path, its files named after path's file name.
        /// The configuration becomes the last one used; false when the export fails.
        /// </summary>
        public static bool Export(RhinoDoc doc, string path, ExportConfiguration configuration)
        {
            var exporter = new Exporter
            {
                Document = doc,
                Configuration = configuration,
                OutputDirectory = Path.GetDirectoryName(path),
                Name = Path.GetFileNameWithoutExtension(path),
            };
            exporter.Log += (sender, line) => RhinoApp.WriteLine(line);
            ExportConfigurationManager.LastConfiguration = configuration;
            try
            {
                exporter.ExportAll();
                return true;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("Error when exporting : " + e.Message);
                return false;
            }
        }
    }
}
