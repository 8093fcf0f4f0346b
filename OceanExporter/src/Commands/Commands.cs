/*
 * Two Rhino commands that export the current document. The clipboard command lets the user edit
 * the last configuration, writes the export into a memory stream, and puts it on the clipboard as
 * text. The quick export writes to a file path remembered in the document's string table. It uses
 * the last configuration without prompting, falling back to the default one.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

using Ocean;
using Ocean.Core;

using OceanExporter.v2;

namespace OceanExporter.Commands
{
    [Guid("33225fc4-a6ac-4621-b233-ebefffc0e759")]
    [CommandStyle(Style.ScriptRunner)]
    public class OceanExportToClipboard : Command
    {
        public override string EnglishName => "OceanExportToClipboard";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var stream = new MemoryStream();
            // The dialog starts from the last configuration used; a null result means the user
            // cancelled, so nothing is exported.
            var configuration = ExporterDialog.PromptExportConfiguration(ExportConfigurationManager.LastConfiguration);
            if (configuration == null)
		    {
			    return Rhino.Commands.Result.Cancel;
		    }
            var export = new Exporter { Document = doc, Configuration = configuration, Stream = stream };
            try
            {
                // A failure is logged and ends the command, so the clipboard keeps its contents
                // and the command reports failure.
                export.ExportAll();
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Error when exporting to clipboard : " + ex.Message + "\n" + ex.StackTrace);
                return Result.Failure;
            }
            // Writing leaves the stream positioned at its end, so it is rewound before the whole
            // buffer is copied out.
            var bytes = new byte[stream.Length];
            stream.Position = 0;
            stream.Read(bytes, 0, bytes.Length);
            // Clipboard operations
            System.Windows.Clipboard.Clear();
            // The bytes are decoded as UTF-8 text whatever export format the configuration
            // selects.
            System.Windows.Clipboard.SetText(Encoding.UTF8.GetString(bytes));
            stream.Close();
            stream.Dispose();

            return Result.Success;
        }        
    }   
    
    [Guid("5f71e472-7655-445b-a8fc-325993940758")]
    [CommandStyle(Style.ScriptRunner)]
    public class OceanQuickExportCommand : Command
    {
        public override string EnglishName => "OceanQuickExport";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var exportPath = doc.Strings.GetValue(Keys.OceanExportPath);
            string path = null;
            // A stored path is reused only while its folder still exists, so a path saved before
            // its folder was deleted leads to the destination prompt.
            if (!string.IsNullOrWhiteSpace(exportPath) && Directory.Exists(System.IO.Path.GetDirectoryName(exportPath)))
            {
                path = exportPath;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                // The prompt is seeded with the document's name without extension and its folder.
                path = ExporterDialog.PromptExportDestination(System.IO.Path.GetFileNameWithoutExtension(doc.Name), doc.Path);
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                return Result.Cancel;
            }

            var configuration = ExportConfigurationManager.LastConfiguration == null
                ? ExportConfigurationManager.DefaultConfiguration : ExportConfigurationManager.LastConfiguration;
            var result = ExportFunctions.Export(doc, path, configuration);
            // The path is saved even when the export fails, so the next quick export reuses it.
            doc.Strings.SetString(Keys.OceanExportPath, path);
            if (result)
            {
                return Result.Success;
            }

            Rhino.RhinoApp.WriteLine("Export aborted.");
            return Result.Failure;
        }
    }
}
