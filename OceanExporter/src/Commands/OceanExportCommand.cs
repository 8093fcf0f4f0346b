/*
 * Exports the Rhino document to Ocean by choosing a destination path and an ExportConfiguration,
 * then handing both to ExportFunctions.Export. The starting file name and folder come from the
 * path stored in the document strings under Keys.OceanExportPath, with the document's own name and
 * path as fallbacks. Interactive runs get both values from ExporterDialog. Scripted runs prompt on
 * the command line for the path, a profile, custom settings through the local function
 * customizeConfig, a schema version and whether to save the configuration. The path is written
 * back to the document strings after every export attempt, successful or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Ocean;
using Ocean.Core;
using OceanExporter;
using OceanExporter.v2;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using ExportFormat = OceanExporter.v2.ExportFormat;
using Path = System.IO.Path;

namespace OceanExporter.Commands
{
	/// <summary>
	/// Main command to export into Ocean from Rhino.
	/// </summary>
	[Guid("318f3a13-f38a-4f97-83a7-26681ee1907e")]
	[CommandStyle(Style.ScriptRunner)]
	public class OceanExportCommand : Command
	{
		#region Properties

		/// <inheritdoc/>
		public override string EnglishName => "OceanExport";

		#endregion

		#region Main

		/// <summary>
		/// Any prompt cancelled along the way returns Result.Cancel before anything is exported or
		/// stored, so the saved path stays as it was.
		/// </summary>
		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
            // final config variables
            string path = null;
            // Both stay null until one of the two mode branches fills them; the export call at the
            // end uses whatever they hold.
            ExportConfiguration configuration = null;

            // valid names
            string potentialName = doc.Strings.GetValue(Keys.OceanExportPath);
            // For a stored path such as "C:\exports\car.xml", GetFileNameWithoutExtension gives
            // "car". If nothing is stored, the document name is used instead.
            string exportFileName;
            if (string.IsNullOrWhiteSpace(potentialName))
                exportFileName = doc.Name;
            else
                exportFileName = Path.GetFileNameWithoutExtension(potentialName);

            // last oem export location
            bool IsInitExportFile = !string.IsNullOrWhiteSpace(potentialName) && File.Exists(potentialName);
            // The four checks run in order of preference: an existing earlier export file, then
            // its folder, then the Rhino file, then the Rhino file's folder.
            bool IsInitExportDirectory = !string.IsNullOrWhiteSpace(potentialName) && Directory.Exists(Path.GetDirectoryName(potentialName));
            bool IsRhinoFile = !string.IsNullOrWhiteSpace(doc.Path) && File.Exists(doc.Path);
            bool IsRhinoDirectory = !string.IsNullOrWhiteSpace(doc.Path) && Directory.Exists(Path.GetDirectoryName(doc.Path));

            // In the two file cases this holds the full file path rather than its folder. It stays
            // null when none of the four checks pass.
            string parentDirectory = null;
            if (IsInitExportFile)
                parentDirectory = potentialName;
            else if (IsInitExportDirectory)
                parentDirectory = Path.GetDirectoryName(potentialName);
            else if (IsRhinoFile)
                parentDirectory = doc.Path;
            else if (IsRhinoDirectory)
                parentDirectory = Path.GetDirectoryName(doc.Path);

            // old menu if in default mode
            if (mode == RunMode.Interactive)
            {
                // prompt path
                path = ExporterDialog.PromptExportDestination(exportFileName, parentDirectory);
                // An empty or whitespace path is treated as a cancelled dialog.
                if (string.IsNullOrWhiteSpace(path))
                {
                    RhinoApp.WriteLine("Command was canceled : not a valid file path.");
                    return Result.Cancel;
                }

                // prompt configuration
                configuration = ExporterDialog.PromptExportConfiguration(ExportConfigurationManager.LastConfiguration);
                // The dialog starts from the last used configuration, and a null result means no
                // usable configuration was chosen.
                if (configuration is null)
                {
                    RhinoApp.WriteLine("Command was canceled : not a valid configuration.");
                    return Result.Cancel;
                }
            }

            // new menu in scripting mode
            if (mode == RunMode.Scripted)
            {

                // =============================================================
                // Main menu interface
                // =============================================================

                // get output directory/file path
                var getFilePath = new GetString();
                getFilePath.SetCommandPrompt("Enter file path");
                getFilePath.SetDefaultString(ExporterPathUtils.getInitPath(exportFileName, parentDirectory));
                GetResult getFilePathResult = getFilePath.Get();
                // A non-success command result, such as an escape, is returned before the
                // GetResult is looked at.
                if (getFilePath.CommandResult() != Result.Success)
                    return getFilePath.CommandResult();
                else if (getFilePathResult == GetResult.Cancel)
                    return Result.Cancel;
                else if (getFilePathResult == GetResult.String)
                {
                    // Surrounding whitespace is trimmed, so input made only of spaces becomes
                    // empty and is rejected just below.
                    path = getFilePath.StringResult().Trim();
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        RhinoApp.WriteLine("Command was canceled : not a valid file path.");
                        return Result.Cancel;
                    }
                }

                // profiles and config selector
                string selProfile = null;
                // "Custom" is filtered out and duplicate names are dropped through the HashSet,
                // then "Custom" is appended, so it appears exactly once and always last.
                var profilesName = ExportConfigurationManager.Configurations
                    .Where((i) => i.Name != "Custom")
                    .Select((i) => i.Name)
                    .ToHashSet()
                    .ToList();
                profilesName.Add("Custom");
                // Uses the last configuration's name, or the default's name when there is no last
                // one. A name missing from the list gives -1, which falls back to "Custom".
                int idxDef = profilesName.IndexOf(ExportConfigurationManager.LastConfiguration?.Name
                    ?? ExportConfigurationManager.DefaultConfiguration.Name);
                if (idxDef < 0)
                    selProfile = "Custom";
                else
                    selProfile = profilesName[idxDef];

                // get export profile
                var getProfile = new GetOption();
                getProfile.SetCommandPrompt("Configuration profile");
                getProfile.AcceptNothing(true);
                // Each pick updates selProfile and shows the prompt again with that entry
                // preselected. Pressing Enter (GetResult.Nothing, allowed by AcceptNothing) leaves
                // the loop.
                while (true)
                {
                    // Options are cleared before being added again, so the list does not pile up
                    // and its default index reflects the latest pick.
                    getProfile.ClearCommandOptions();
                    getProfile.AddOptionList("Profile", profilesName, profilesName.IndexOf(selProfile));
                    var getResult = getProfile.Get();
                    if (getResult == GetResult.Cancel)
                        return Result.Cancel;
                    else if (getResult == GetResult.Option)
                    {
                        CommandLineOption option = getProfile.Option();
                        if (!(option is null))
                            selProfile = profilesName[option.CurrentListOptionIndex];
                    }
                    else
                        break;
                }
                // Acts only as a guard, since every entry in profilesName is a non-empty name.
                if (string.IsNullOrWhiteSpace(selProfile))
                {
                    RhinoApp.WriteLine("Command was canceled : not a valid configuration profile.");
                    return Result.Cancel;
                }

                // get profile
                configuration = ExportConfigurationManager.FindConfiguration(selProfile)?.Clone(null)
                    ?? ExportConfigurationManager.DefaultConfiguration.Clone(selProfile);
                // The three built-in profile names are used unchanged. Any other name, including
                // "Custom", goes through the settings prompts, which return null if cancelled.
                switch (configuration.Name)
                {
                    case "Default":
                    case "AllXml":
                    case "AllBinary":
                        break;
                    default:
                        configuration = customizeConfig(configuration);
                        break;
                }
                if (configuration == null)
                {
                    RhinoApp.WriteLine("Command was canceled : not a valid configuration.");
                    return Result.Cancel;
                }

                // get output schema version
                Dictionary<string, Schema> schemas = new Dictionary<string, Schema>();
                // Keys are version strings with dots replaced by "v", so a version that prints as
                // "2.1" becomes "2v1". A later schema with the same key replaces the earlier one.
                foreach (var schema in SchemaManager.Schemas)
                    schemas[schema.Version.ToString().Replace(".", "v")] = schema;
                var vlist = schemas.Keys.ToList();
                // Picks the key whose schema is the configuration's current one. First throws
                // InvalidOperationException when no listed schema matches.
                string vers = schemas.Where((i) => i.Value == configuration.Schema).ToDictionary((i) => i.Key, (i) => i.Value).First().Key;

                var getSchemaVersion = new GetOption();
                getSchemaVersion.SetCommandPrompt("Export schema");
                getSchemaVersion.AcceptNothing(true);
                while (true)
                {
                    getSchemaVersion.ClearCommandOptions();
                    // Keeps the returned option index so that only picks from this list change
                    // vers.
                    var idxVers = getSchemaVersion.AddOptionList("SchemaVersion", vlist, vlist.IndexOf(vers));
                    var getResult = getSchemaVersion.Get();
                    if (getResult == GetResult.Cancel)
                        return Result.Cancel;
                    else if (getResult == GetResult.Option)
                    {
                        CommandLineOption option = getSchemaVersion.Option();
                        if (option is null)
                        {
                            RhinoApp.WriteLine("Warning : not a valid option.");
                            continue;
                        }
                        else if (option.Index == idxVers)
                            vers = vlist[option.CurrentListOptionIndex];
                        continue;
                    }
                    break;
                }
                // The chosen schema is applied only after the user confirms with Enter.
                configuration.Schema = schemas[vers];

                // get saving mode
                bool save = false;
                // Starts at false. The toggle's CurrentValue is copied into save each time it is
                // clicked.
                OptionToggle saveToggle = new OptionToggle(save, "false", "true");
                var getSave = new GetOption();
                getSave.SetCommandPrompt("Save configuration");
                getSave.AcceptNothing(true);
                while (true)
                {
                    getSave.ClearCommandOptions();
                    getSave.AddOptionToggle("Save", ref saveToggle);
                    var getResult = getSave.Get();
                    if (getResult == GetResult.Cancel)
                        return Result.Cancel;
                    else if (getResult == GetResult.Option)
                    {
                        CommandLineOption option = getSave.Option();
                        if (option is null)
                        {
                            RhinoApp.WriteLine("Warning : not a valid option.");
                            continue;
                        }
                        else
                            save = saveToggle.CurrentValue;

                        continue;
                    }
                    break;
                }

                // save
                if (save)
                {
                    // Stores the configuration only when the toggle was set to true. The export
                    // below runs either way.
                    ExportConfigurationManager.SaveConfiguration(configuration);
                }
            }

            // save doc
            bool saved = ExportFunctions.Export(doc, path, configuration);
            // Stored even when the export fails, so the next run offers this path again.
            doc.Strings.SetString(Keys.OceanExportPath, path);
            if (saved)
            {
                return Result.Success;
            }
            else
            {
                RhinoApp.WriteLine("Export aborted.");
                return Result.Failure;
            }

            // Edits customConfig in place: its InstrumentFixedGain, its Filter and its Ruleset.
            // Returns it, or null on cancel or when some export type ends up without a rule. It
            // runs four prompt stages in order: settings toggles, a format for each type,
            // validation, and file suffixes.
            ExportConfiguration customizeConfig(ExportConfiguration customConfig)
            {
                ExportFilter filter = customConfig.Filter;
                // Each toggle starts from the configuration's current value so the prompt shows
                // what is already set.
                OptionToggle instrumentFixedGain = new OptionToggle(customConfig.InstrumentFixedGain, "false", "true");
                OptionToggle hidden = new OptionToggle(filter.Hidden, "false", "true");
                OptionToggle visible = new OptionToggle(filter.Visible, "false", "true");
                OptionToggle selected = new OptionToggle(filter.Selected, "false", "true");
                OptionToggle allMaterials = new OptionToggle(filter.AllMaterials, "false", "true");
                OptionToggle currentEnvironment = new OptionToggle(filter.CurrentEnvironment, "false", "true");
                OptionToggle currentViewport = new OptionToggle(filter.CurrentViewport, "false", "true");
                OptionToggle currentLayerstate = new OptionToggle(filter.CurrentLayerstate, "false", "true");
                OptionToggle embedImages = new OptionToggle(filter.EmbedImages, "false", "true");
                var getSettings = new GetOption();
                getSettings.SetCommandPrompt("Export settings");
                getSettings.AcceptNothing(true);
                // Each AddOptionToggle returns that option's index. The clicked option's Index
                // picks which field receives its toggle's new CurrentValue.
                while (true)
                {
                    getSettings.ClearCommandOptions();
                    int idxInstrFixGain = getSettings.AddOptionToggle("InstrumentFixedGain", ref instrumentFixedGain);
                    int idxHidden = getSettings.AddOptionToggle("ExportHidden", ref hidden);
                    int idxVisible = getSettings.AddOptionToggle("ExportOnlyVisible", ref visible);
                    int idxSelected = getSettings.AddOptionToggle("ExportOnlySelected", ref selected);
                    int idxAllMats = getSettings.AddOptionToggle("ExportUnusedMaterials", ref allMaterials);
                    int idxCurrentEnv = getSettings.AddOptionToggle("ExportOnlyCurrentEnvironment", ref currentEnvironment);
                    int idxCurrentVPort = getSettings.AddOptionToggle("ExportOnlyCurrentViewport", ref currentViewport);
                    int idxCurrentLayer = getSettings.AddOptionToggle("ExportOnlyCurrentLayerstate", ref currentLayerstate);
                    int idxEmbed = getSettings.AddOptionToggle("EmbedImages", ref embedImages);
                    var getResult = getSettings.Get();
                    if (getResult == GetResult.Cancel)
                        return null;
                    else if (getResult == GetResult.Option)
                    {
                        CommandLineOption option = getSettings.Option();
                        if (option is null)
                        {
                            RhinoApp.WriteLine("Warning : not a valid option.");
                            continue;
                        }
                        else if (option.Index == idxInstrFixGain)
                            customConfig.InstrumentFixedGain = instrumentFixedGain.CurrentValue;
                        else if (option.Index == idxHidden)
                            filter.Hidden = hidden.CurrentValue;
                        else if (option.Index == idxVisible)
                            filter.Visible = visible.CurrentValue;
                        else if (option.Index == idxSelected)
                            filter.Selected = selected.CurrentValue;
                        else if (option.Index == idxAllMats)
                            filter.AllMaterials = allMaterials.CurrentValue;
                        else if (option.Index == idxCurrentEnv)
                            filter.CurrentEnvironment = currentEnvironment.CurrentValue;
                        else if (option.Index == idxCurrentVPort)
                            filter.CurrentViewport = currentViewport.CurrentValue;
                        else if (option.Index == idxCurrentLayer)
                            filter.CurrentLayerstate = currentLayerstate.CurrentValue;
                        else if (option.Index == idxEmbed)
                            filter.EmbedImages = embedImages.CurrentValue;
                        continue;
                    }
                    break;
                }

                // convert ruleset
                var nodeTypes = new List<string>(Enum.GetValues(typeof(ExportType))
                    .Cast<ExportType>()
                    .Select((value) => value.ToString()));
                nodeTypes.Remove(ExportType.None.ToString());
                nodeTypes.Remove(ExportType.All.ToString());
                var formats = new List<string>(Enum.GetValues(typeof(ExportFormat))
                    .Cast<ExportFormat>()
                    .Select((value) => value.ToString()));
                // "Disabled" is not an ExportFormat value. It stands for an inactive rule in the
                // list and is handled separately when the rules are applied.
                formats.Add("Disabled");
                var ruleset = customConfig.Ruleset;
                var rulesetBase = new Dictionary<string, string>();
                // FindRule returns a clone of the first rule whose Types include the flag. Types
                // with no rule, or whose rule is inactive, start as "Disabled".
                foreach (var nodeType in nodeTypes)
                {
                    var r = ruleset?.FindRule((ExportType)Enum.Parse(typeof(ExportType), nodeType));
                    if (r != null && r.Active)
                        rulesetBase[nodeType] = r.Format.ToString();
                    else
                        rulesetBase[nodeType] = "Disabled";
                }

                // format and export options
                var getNodesExport = new GetOption();
                getNodesExport.SetCommandPrompt("Nodes export filter");
                getNodesExport.AcceptNothing(true);
                while (true)
                {
                    getNodesExport.ClearCommandOptions();
                    foreach (var rule in rulesetBase)
                        getNodesExport.AddOptionList(rule.Key, formats, formats.IndexOf(rule.Value));
                    var getResult = getNodesExport.Get();
                    if (getResult == GetResult.Cancel)
                        return null;
                    else if (getResult == GetResult.Option)
                    {
                        CommandLineOption option = getNodesExport.Option();
                        if (option is null)
                            continue;
                        // Each option was added under its type name, so EnglishName is the key of
                        // the entry to update.
                        rulesetBase[option.EnglishName] = formats[option.CurrentListOptionIndex];
                        continue;
                    }
                    break;
                }

                // apply export rules
                foreach (var entry in rulesetBase)
                {
                    var key = entry.Key;
                    var value = entry.Value;
                    var type = (ExportType)Enum.Parse(typeof(ExportType), key);
                    var rule = ruleset?.FindRule(type) ?? new ExportRule();
                    rule.Types = type;
                    if(value == "Disabled")
                        rule.Active = false;
                    else
                    {
                        var formatType = (ExportFormat)Enum.Parse(typeof(ExportFormat), value);
                        rule.Active = true;
                        rule.Format = formatType;
                    }
                    ruleset.ApplyRule(rule);
                }

                // validate export rule
                foreach (var nodeType in nodeTypes)
                {
                    var type = (ExportType)Enum.Parse(typeof(ExportType), nodeType);
                    if (ruleset?.FindRule(type) == null)
                    {
                        RhinoApp.WriteLine("Command was canceled : not valid export rules.");
                        return null;
                    }
                }

                // gather suffix to export
                var suffixesBase = new Dictionary<string, string>();
                // Only active types get an entry. If none are active there is nothing to add a
                // suffix to, and the configuration is returned without the suffix prompt.
                foreach (var nodeType in nodeTypes)
                {
                    var r = ruleset?.FindRule((ExportType)Enum.Parse(typeof(ExportType), nodeType));
                    if (r != null && r.Active)
                        suffixesBase[nodeType] = r.FileSuffix?.ToString() ?? string.Empty;
                }
                if (suffixesBase.Count == 0) return customConfig;


                // format and export options
                string nodeKey = suffixesBase.First().Key;
                var getRulesetSuffix = new GetOption();
                getRulesetSuffix.SetCommandPrompt("Export suffixes");
                getRulesetSuffix.AcceptNothing(true);
                while (true)
                {
                    getRulesetSuffix.ClearCommandOptions();
                    getRulesetSuffix.AddOptionList("Node", suffixesBase.Keys, suffixesBase.Keys.ToList().IndexOf(nodeKey));
                    var getResult = getRulesetSuffix.Get();
                    if (getResult == GetResult.Cancel)
                        return null;
                    else if (getResult == GetResult.Option)
                    {
                        CommandLineOption option = getRulesetSuffix.Option();
                        if (option is null) continue;

                        // Choosing a node at once asks for its suffix. The prompt shows "NULL"
                        // when the type has no suffix, so an empty default is never offered.
                        nodeKey = suffixesBase.Keys.ToList()[option.CurrentListOptionIndex];
                        var getSuffix = new GetString();
                        getSuffix.SetCommandPrompt("Enter file suffix or 'NULL' to erase it");
                        getSuffix.SetDefaultString(string.IsNullOrWhiteSpace(suffixesBase[nodeKey]) ? "NULL" : suffixesBase[nodeKey]);
                        getSuffix.AcceptNothing(true);

                        var getSuffixResult = getSuffix.Get();
                        if (getSuffixResult == GetResult.Cancel)
                            return null;
                        if (getSuffixResult == GetResult.String)
                        {
                            var suffix = getSuffix.StringResult().Trim();
                            // An empty entry or "NULL" clears the suffix. The empty string also
                            // passes the pattern check below because the pattern uses "*".
                            if (string.IsNullOrWhiteSpace(suffix) || suffix == "NULL")
                                suffix = string.Empty;
                            // More than 20 characters, or anything other than ASCII letters and
                            // digits, is refused and the old suffix is kept. For example "v2" is
                            // accepted, while "front-left" is refused because of the hyphen.
                            if (suffix.Length > 20 || !System.Text.RegularExpressions.Regex.IsMatch(suffix, "^[a-zA-Z0-9]*$"))
                                RhinoApp.WriteLine("Warning : invalid suffix because of length or special characters, it has not been registered.");
                            else
                                suffixesBase[nodeKey] = suffix;
                        }
                        continue;
                    }
                    break;
                }

                // validate export suffixes
                foreach (var entry in suffixesBase)
                {
                    var nodeName = entry.Key;
                    var suffix = entry.Value;
                    var type = (ExportType)Enum.Parse(typeof(ExportType), nodeName);
                    var rule = ruleset.FindRule(type);
                    rule.Types = type;
                    rule.FileSuffix = suffix;
                    ruleset.ApplyRule(rule);
                }

                // return
                return customConfig;
            }
		}
		#endregion
	}
}
