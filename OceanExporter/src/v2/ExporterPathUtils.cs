/*
 * Builds a default ".ocxml" save path from an optional name and a hint path, falling back to the
 * user's Personal folder when the hint is blank or neither it nor its parent directory exists.
 */
using System;

namespace OceanExporter.v2
{
    public class ExporterPathUtils
    {
        public static string getInitPath(string name = null, string hint = null)
        {
            string n = string.IsNullOrWhiteSpace(name) ? "untitled" : name;
            string initpath = null;
            if (string.IsNullOrWhiteSpace(hint))
            {
                initpath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), n + ".ocxml");
            }
            else if (System.IO.File.Exists(hint))
            {
                initpath = hint;
                // Keeps the hinted file's folder and base name and ignores the name, so
                // "C:\data\report.txt" becomes "C:\data\report.ocxml".
                initpath = System.IO.Path.ChangeExtension(initpath, "ocxml");
            }
            else if (System.IO.Directory.Exists(hint))
            {
                initpath = System.IO.Path.Combine(hint, n + ".ocxml");
            }
            else if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(hint)))
            {
                initpath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(hint), n + ".ocxml");
            }
            else
            {
                initpath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), n + ".ocxml");
            }
            return initpath;
        }
    }
}
