using System;
using System.IO;
using System.Text;
using OceanExporter.v2;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace OceanExporter.Commands
{
	/// <summary>
	/// Command to copy the current viewport export to the clipboard.
	/// </summary>
	[System.Runtime.InteropServices.Guid("755bd6d0-7ad6-4662-873c-eb575d736542")]
	[CommandStyle(Style.ScriptRunner)]
	public class OceanCopyViewportToClipboard : Command
    {
		#region Properties

		/// <inheritdoc/>
		public override string EnglishName => "OceanCopyViewportToClipboard";

		#endregion

		#region Main

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
            // prepare stream
            MemoryStream stream = new MemoryStream();

            // prepare configuration
            var config = new ExportConfiguration();
            // Only the current viewport is exported, and it gets no suffix. The single rule, Xml
            // by default, exports only instruments.
            config.Filter.CurrentViewport = true;
            config.Filter.SuffixViewport = false;
            config.Ruleset.Add(new ExportRule()
            {
                Types = ExportType.Instrument,
            });

            // prepare exporter
            var exporter = new Exporter();
            exporter.Document = doc;
            exporter.Configuration = config;
            exporter.Stream = stream;

            // export
            try
            {
                // A failed export is logged and ends the command, so the clipboard keeps its
                // contents and the command reports failure.
                exporter.ExportAll();
            }
            catch(Exception e)
            {
                RhinoApp.WriteLine($"Error when exporting to clipboard : {e.Message}\n{e.StackTrace}");
                return Result.Failure;
            }

            // get streamed XML as UTF8
            byte[] content = new byte[stream.Length];
            // The exporter leaves the stream positioned at its end, so it has to be rewound before
            // reading.
            stream.Position = 0;
            stream.Read(content, 0, content.Length);

            // copy to clipboard
            System.Windows.Clipboard.Clear();
            // System.Windows.Clipboard needs an STA thread. The bytes are decoded as UTF-8, so a
            // byte-order mark, if one was written, ends up in the text.
            System.Windows.Clipboard.SetText(Encoding.UTF8.GetString(content));

            // dispose stream
            stream.Close();
            stream.Dispose();

            // done
			return Result.Success;
		}
		#endregion
	}
}
