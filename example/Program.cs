using System;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Example
{
    /// <summary>
    /// Does the host's part and no more: loads the plug-in, opens a document holding a small
    /// scene, then runs the commands typed on standard input, a plain name Interactive and a
    /// leading '-' Scripted; the lines after a command answer its prompts.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var modelPath = Path.GetFullPath(args.Length > 0 ? args[0] : "house.3dm");
            var plugIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OceanExporter.dll");
            if (PlugIn.LoadPlugIn(plugIn, out var id) == LoadPlugInResult.ErrorUnknown)
            {
                RhinoApp.WriteLine($"Could not load {plugIn}");
                return 1;
            }
            RhinoApp.WriteLine("Commands: " + string.Join(", ", PlugIn.GetEnglishCommandNames(id)));
            Scene.Open(modelPath);
            RhinoApp.WriteLine($"Opened {modelPath}");

            EventHandler<CommandEventArgs> report = (sender, e) => RhinoApp.WriteLine($"{e.CommandEnglishName} : {e.CommandResult}");
            Command.EndCommand += report;
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    try
                    {
                        RhinoApp.RunScript(line, true);
                    }
                    catch (Exception e)
                    {
                        // Rhino draws the Eto dialog and the clipboard through WPF, which this
                        // machine lacks.
                        RhinoApp.WriteLine($"{line.Trim()} failed : {e.GetBaseException().Message}");
                    }
                }
            }
            finally
            {
                Command.EndCommand -= report;
            }
            return 0;
        }
    }
}
