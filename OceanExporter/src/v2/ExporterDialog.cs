/*
 * Runs an Eto dialog that edits a private clone of an export configuration and hands that clone
 * back only when Export is pressed. The constructor clones the given or default configuration and
 * builds four control groups. Every control's change handler writes straight into Configuration
 * and switches the preset dropdown to "Custom". Picking a saved preset calls SetConfiguration,
 * which copies it and pushes its values into every control. While it does so, BlockChanges is
 * raised so those handlers do not write back. The dialog closes itself when it loses focus unless
 * KeepFocus is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

using Ocean;

namespace OceanExporter.v2 {
	public class ExporterDialog : Dialog {

		public ExportConfiguration Configuration;

		DropDown ConfigurationSelectionDropdown;
		GroupBox ConfigurationOptionsGroup;
		GroupBox ElementsGroup;
		GroupBox SchemaSelectionGroup;

		CheckBox InstrumentFixedGain;
		CheckBox PreferSkylightCheckBox;
		CheckBox HiddenCheckBox;
		CheckBox VisibleCheckBox;
		CheckBox SelectedCheckBox;
		CheckBox AllMaterialsCheckBox;
		CheckBox CurrentEnvironmentCheckBox;
		CheckBox CurrentViewportCheckBox;
		CheckBox CurrentLayerstateCheckBox;
		CheckBox EmbedImagesCheckBox;

		/// <summary>
		/// One row per exportable type, in enum order with All and None skipped, holding the suffix
		/// box, the format dropdown and the active checkbox. A final entry holds nulls plus
		/// AllElementsCheckbox, so loops that need a real row test Item1 for null.
		/// </summary>
		List<Tuple<TextBox, DropDown, CheckBox>> Elements;
		CheckBox AllElementsCheckbox;

		DropDown SchemaList;

		/// <summary>
		/// Raised only while the nested name prompt is open, so the focus it takes does not trigger
		/// the close-on-lost-focus handler.
		/// </summary>
		bool KeepFocus;
		/// <summary>
		/// Reentrancy guard: while true, every change handler returns at once, so programmatic
		/// updates of controls are not written back into Configuration.
		/// </summary>
		bool BlockChanges;

		/// <summary>
		/// Returns the chosen path, or null when the user cancels. The start directory is taken
		/// from the initial path that ExporterPathUtils builds from the name and hint.
		/// </summary>
		public static string PromptExportDestination(string name = null, string hint = null) {

			string initialPath = ExporterPathUtils.getInitPath(name, hint);

			Rhino.UI.SaveFileDialog dialog = new Rhino.UI.SaveFileDialog() {
				Title = "Ocean file",
				FileName = initialPath,
				InitialDirectory = Path.GetDirectoryName(initialPath),
			};
			dialog.Filter = $"Ocean XML file (*.ocxml)|*.ocxml";

			if (!dialog.ShowSaveDialog()) {
				return null;
			}

			return dialog.FileName;
		}

		/// <summary>
		/// Returns null unless the Export button closed the dialog. Cancel, Escape and a focus-loss
		/// close all leave canExport false. On success the result is the dialog's working clone,
		/// not an entry stored in ExportConfigurationManager.
		/// </summary>
		public static ExportConfiguration PromptExportConfiguration(ExportConfiguration hint = null) {

			bool canExport = false;

			ExporterDialog dialog = new ExporterDialog(hint);
			foreach (var button in dialog.PositiveButtons) {
				button.Click += (e, g) => { canExport = true; dialog.Close(); };
			}
			foreach (var button in dialog.NegativeButtons) {
				button.Click += (e, g) => { dialog.Close(); };
			}

			dialog.ShowModal();

			if (!canExport) {
				return null;
			}

			return dialog.Configuration;
		}

		/// <summary>
		/// Loads a preset into the controls. The guard makes a call that arrives during another
		/// guarded update do nothing.
		/// </summary>
		private void SetConfiguration(ExportConfiguration cfg) {

			if (BlockChanges) {
				return;
			}

			BlockChanges = true;

			// Cloned so later edits in the dialog do not alter the stored preset.
			Configuration = cfg.Clone();
			InstrumentFixedGain.Checked = Configuration.InstrumentFixedGain;
			PreferSkylightCheckBox.Checked = Configuration.PreferSkylight;

			HiddenCheckBox.Checked = Configuration.Filter.Hidden;
			VisibleCheckBox.Checked = Configuration.Filter.Visible;
			SelectedCheckBox.Checked = Configuration.Filter.Selected;
			AllMaterialsCheckBox.Checked = Configuration.Filter.AllMaterials;
			CurrentEnvironmentCheckBox.Checked = Configuration.Filter.CurrentEnvironment;
			CurrentViewportCheckBox.Checked = Configuration.Filter.CurrentViewport;
			CurrentLayerstateCheckBox.Checked = Configuration.Filter.CurrentLayerstate;
			EmbedImagesCheckBox.Checked = Configuration.Filter.EmbedImages;

			// Walks the enum exactly as MakeElementsGroup did, so elemIndex lines up with the row
			// built for the same type. A type with no rule shows a fresh ExportRule for that type.
			int elemIndex = 0;
			foreach (var type in (ExportType[])Enum.GetValues(typeof(ExportType))) {
				if (new ExportType[] { ExportType.All, ExportType.None }.Contains(type)) {
					continue;
				}
				var rule = Configuration.Ruleset.FindRule(type);
				if (rule == null) { rule = new ExportRule() { Types = type }; }

				Elements[elemIndex].Item1.Text = rule.FileSuffix;
				// The format value doubles as the dropdown index, with Binary at 0 and Xml at 1.
				Elements[elemIndex].Item2.SelectedIndex = (int)rule.Format;
				Elements[elemIndex].Item3.Checked = rule.Active;
				elemIndex++;
			}

			// Tri-state summary: true when every rule is active, false when none are, null
			// (indeterminate) when mixed.
			if (Configuration.Ruleset.AllActive) {
				AllElementsCheckbox.Checked = true;
			} else if (Configuration.Ruleset.AllInactive) {
				AllElementsCheckbox.Checked = false;
			} else {
				AllElementsCheckbox.Checked = null;
			}

			// IndexOf yields -1 when the configuration's schema is not in the manager's list.
			SchemaList.SelectedIndex = SchemaManager.Schemas.IndexOf(Configuration.Schema);

			BlockChanges = false;
		}

		public ExporterDialog(ExportConfiguration configuration = null) {
			// Closes the dialog whenever it loses focus. The Closing handler unsubscribes it so
			// focus loss during or after closing does not call Close again.
			EventHandler<EventArgs> lostdel = (e, g) => {
				if (!KeepFocus) {
					Close();
				}
			};

			Closing += (s, e) => {
				LostFocus -= lostdel;
			};

			LostFocus += lostdel;

			if (configuration != null) {
				Configuration = configuration.Clone();
			} else {
				Configuration = ExportConfigurationManager.DefaultConfiguration.Clone();
			}

			// The preset dropdown must exist before MakeConfigurationOptionsGroup runs, because
			// that method places it in its layout and subscribes to its SelectedKeyChanged.
			ConfigurationSelectionDropdown = MakeConfigurationSelectionDropdown();
			ConfigurationOptionsGroup = MakeConfigurationOptionsGroup();
			ElementsGroup = MakeElementsGroup();
			SchemaSelectionGroup = MakeSchemaSelectionGroup();

			DisplayMode = DialogDisplayMode.Attached;

			Padding = 5;

			Content = TableLayout.Horizontal(5,
				new TableLayout() {
					Spacing = new Size(5, 5),
					Rows = {
						ConfigurationOptionsGroup,
						SchemaSelectionGroup,
						null,
					}
				},
				ElementsGroup
			);

			PositiveButtons.Add(new Button() { Text = "Export" });
			NegativeButtons.Add(new Button() { Text = "Cancel" });
			// Enter activates Export and Escape activates Cancel.
			DefaultButton = PositiveButtons[0];
			AbortButton = NegativeButtons[0];
		}

		private DropDown MakeConfigurationSelectionDropdown() {
			// Item 0 is always "Custom", and saved presets follow from index 1, so preset i sits
			// at dropdown index i + 1.
			var selection = new DropDown();
			selection.Items.Add("Custom");
			selection.SelectedIndex = 0;
			selection.Items.AddRange(ExportConfigurationManager.Configurations.Where(cfg => cfg != null).Select(cfg => new ListItem() { Text = cfg.Name }));

			selection.SelectedIndexChanged += (e, g) => {
				// Index 0 (Custom) and out-of-range indices are ignored. Otherwise the dropdown
				// index minus one picks the preset, e.g. index 2 loads Configurations[1].
				if (selection.SelectedIndex < 1 || selection.SelectedIndex >= ExportConfigurationManager.Configurations.Count() + 1 || BlockChanges) {
					return;
				}
				SetConfiguration(ExportConfigurationManager.Configurations.ToArray()[selection.SelectedIndex - 1]);
			};

			return selection;
		}

		private GroupBox MakeConfigurationOptionsGroup() {
			var saveConfiguration = new Button() { Text = "Save current configuration" };

			saveConfiguration.Click += (e, g) => {
				// Set before the nested modal prompt opens and cleared after it returns, so the
				// exporter dialog stays open while the prompt has focus.
				KeepFocus = true;

				var configurationNameDialog = new Dialog();
				configurationNameDialog.Content = new TextBox() {
					PlaceholderText = "Configuration name",
					Width = 300,
				};
				configurationNameDialog.PositiveButtons.Add(new Button() { Text = "Ok" });
				configurationNameDialog.NegativeButtons.Add(new Button() { Text = "Cancel" });

				configurationNameDialog.DefaultButton = configurationNameDialog.PositiveButtons[0];
				configurationNameDialog.AbortButton = configurationNameDialog.NegativeButtons[0];

				configurationNameDialog.NegativeButtons[0].Click += (h, i) => {
					configurationNameDialog.Close();
				};

				configurationNameDialog.PositiveButtons[0].Click += (o, r) => {
					var tb = configurationNameDialog.Content as TextBox;
					// An empty name saves nothing. A non-empty one renames the working copy, saves
					// it, and adds a dropdown entry only if no entry already has that text.
					if (!string.IsNullOrEmpty(tb.Text)) {
						Configuration.Name = tb.Text;
						ExportConfigurationManager.SaveConfiguration(Configuration);

						if (!ConfigurationSelectionDropdown.Items.Any(entry => entry.Text == tb.Text)) {
							ConfigurationSelectionDropdown.Items.Add(tb.Text);
						}

						// Selecting the saved name fires the dropdown's change handlers, which
						// also enable the remove button.
						ConfigurationSelectionDropdown.SelectedKey = tb.Text;
					}

					configurationNameDialog.Close();
				};

				configurationNameDialog.ShowModal();
				KeepFocus = false;
			};

			// Starts disabled because the dropdown starts on "Custom".
			var removeCurrentConfiguration = new Button() {
				Text = "Remove current configuration",
				Enabled = false,
			};

			removeCurrentConfiguration.Click += (e, g) => {
				// Removes the stored preset if one has the selected name. The selection is moved
				// to "Custom" before the item is dropped, so the removed entry is no longer
				// selected.
				string name = ConfigurationSelectionDropdown.SelectedKey;
				if (ExportConfigurationManager.Configurations.FirstOrDefault(cfg => cfg.Name == name) != null) {
					ExportConfigurationManager.RemoveConfiguration(name);
				}
				var controlToRemove = ConfigurationSelectionDropdown.Items.FirstOrDefault(i => i.Key == name);
				if (controlToRemove != null) {
					ConfigurationSelectionDropdown.SelectedKey = "Custom";
					ConfigurationSelectionDropdown.Items.Remove(controlToRemove);
				}
			};


			ConfigurationSelectionDropdown.SelectedKeyChanged += (e, g) => {
				// Reserved names cannot be removed. Selecting any other entry enables the button.
				bool isReserved = new string[] { "Custom", "Default", "AllXml", "AllBinary" }.Contains(ConfigurationSelectionDropdown.SelectedKey);
				removeCurrentConfiguration.Enabled = !isReserved;
			};

			InstrumentFixedGain = new CheckBox() {
				ThreeState = false,
				Checked = Configuration.InstrumentFixedGain,
			};
			PreferSkylightCheckBox = new CheckBox() {
				ThreeState = false,
				Checked = Configuration.PreferSkylight,
			};
			// Each option handler reads Checked with .Value, relying on these two-state boxes
			// never reporting null. It then marks the configuration as "Custom", since it may no
			// longer match a named preset.
			InstrumentFixedGain.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.InstrumentFixedGain = InstrumentFixedGain.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};
			PreferSkylightCheckBox.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.PreferSkylight = PreferSkylightCheckBox.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};
			var cfgOptionsMainGroup = new TableLayout() {
				Spacing = new Size(10, 2),
				Rows = {
					new TableRow("Instrument fixed gain", InstrumentFixedGain),
					new TableRow("Prefer skylight", PreferSkylightCheckBox),
					null,
				}
			};

			HiddenCheckBox = new CheckBox() {
				ThreeState = false,
			};
			VisibleCheckBox = new CheckBox() {
				ThreeState = false,
			};
			SelectedCheckBox = new CheckBox() {
				ThreeState = false,
			};
			AllMaterialsCheckBox = new CheckBox() {
				ThreeState = false,
			};
			CurrentEnvironmentCheckBox = new CheckBox() {
				ThreeState = false,
			};
			CurrentViewportCheckBox = new CheckBox() {
				ThreeState = false,
			};
			CurrentLayerstateCheckBox = new CheckBox() {
				ThreeState = false,
			};
			EmbedImagesCheckBox = new CheckBox() {
				ThreeState = false,
			};

			// Initial states come from the working copy. The handlers are attached after this, so
			// these assignments do not write back or reset the preset selection.
			HiddenCheckBox.Checked = Configuration.Filter.Hidden;
			VisibleCheckBox.Checked = Configuration.Filter.Visible;
			SelectedCheckBox.Checked = Configuration.Filter.Selected;
			AllMaterialsCheckBox.Checked = Configuration.Filter.AllMaterials;
			CurrentEnvironmentCheckBox.Checked = Configuration.Filter.CurrentEnvironment;
			CurrentViewportCheckBox.Checked = Configuration.Filter.CurrentViewport;
			CurrentLayerstateCheckBox.Checked = Configuration.Filter.CurrentLayerstate;
			EmbedImagesCheckBox.Checked = Configuration.Filter.EmbedImages;

			HiddenCheckBox.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.Filter.Hidden = HiddenCheckBox.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};
			VisibleCheckBox.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.Filter.Visible = VisibleCheckBox.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};
			SelectedCheckBox.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.Filter.Selected = SelectedCheckBox.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};
			AllMaterialsCheckBox.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.Filter.AllMaterials = AllMaterialsCheckBox.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};
			CurrentEnvironmentCheckBox.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.Filter.CurrentEnvironment = CurrentEnvironmentCheckBox.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};
			CurrentViewportCheckBox.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.Filter.CurrentViewport = CurrentViewportCheckBox.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};
			CurrentLayerstateCheckBox.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.Filter.CurrentLayerstate = CurrentLayerstateCheckBox.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};
			EmbedImagesCheckBox.CheckedChanged += (e, g) => {
				if (BlockChanges) {
					return;
				}
				Configuration.Filter.EmbedImages = EmbedImagesCheckBox.Checked.Value;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};

			var cfgFilterOptionsMainGroup = new TableLayout() {
				Spacing = new Size(10, 2),
				Rows = {
					new TableRow("Export hidden", HiddenCheckBox),
					new TableRow("Export only visible", VisibleCheckBox),
					new TableRow("Export only selected", SelectedCheckBox),
					new TableRow("Export unused materials", AllMaterialsCheckBox),
					new TableRow("Export only current environment", CurrentEnvironmentCheckBox),
					new TableRow("Export only current viewport", CurrentViewportCheckBox),
					new TableRow("Export only current layer state", CurrentLayerstateCheckBox),
					new TableRow("Embed images", EmbedImagesCheckBox),
					null,
				}
			};

			var group = new GroupBox { Padding = 10, Text = "Export configuration" };

			group.Content = new TableLayout {
				Spacing = new Size(5, 5),
				Rows = {
				new TableRow("Configuration", ConfigurationSelectionDropdown),
				new TableRow(removeCurrentConfiguration, saveConfiguration),
				new TableRow(cfgOptionsMainGroup, cfgFilterOptionsMainGroup),
				null,
			}
			};

			return group;
		}

		private GroupBox MakeElementsGroup() {
			Elements = new List<Tuple<TextBox, DropDown, CheckBox>>();

			// Rebuilds the rule for one row from its three controls and applies it. The row
			// position becomes the type through 1 << index, so the third row (index 2) is written
			// as type value 4.
			Action<int> onElementChanged = (index) => {
				if (BlockChanges)
					return;
				var ruleset = Configuration.Ruleset;
				ruleset.ApplyRule(new ExportRule() {
					Active = Elements[index].Item3.Checked.Value,
					Types = (ExportType)(1 << index),
					FileSuffix = Elements[index].Item1.Text,
					Format = (ExportFormat)Elements[index].Item2.SelectedIndex,
				});
				// Guarded so that setting the All checkbox does not run its handler, which would
				// overwrite every row.
				BlockChanges = true;
				if (Configuration.Ruleset.AllActive) {
					AllElementsCheckbox.Checked = true;
				} else if (Configuration.Ruleset.AllInactive) {
					AllElementsCheckbox.Checked = false;
				} else {
					AllElementsCheckbox.Checked = null;
				}
				BlockChanges = false;
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};

			int elemIndex = 0;
			foreach (var type in (ExportType[])Enum.GetValues(typeof(ExportType))) {
				if (new ExportType[] { ExportType.All, ExportType.None }.Contains(type)) {
					continue;
				}
				var rule = Configuration.Ruleset.FindRule(type);
				// A type without a rule gets a default rule, so every type still shows a row.
				if (rule == null) { rule = new ExportRule() { Types = type }; }

				var checkbox = new CheckBox() { Text = type.ToString(), Checked = rule.Active, ThreeState = false };
				var dropdown = new DropDown();
				dropdown.Items.Add("Binary");
				dropdown.Items.Add("Xml");
				dropdown.SelectedIndex = (int)rule.Format;

				var textbox = new TextBox() { PlaceholderText = "File suffix" };
				textbox.Text = rule.FileSuffix;

				Elements.Add(new Tuple<TextBox, DropDown, CheckBox>(textbox, dropdown, checkbox));

				// Copied into a fresh local so each lambda captures its own row number. Capturing
				// elemIndex would give every handler the final count.
				var index = elemIndex++;
				checkbox.CheckedChanged += (e, g) => { onElementChanged(index); };
				dropdown.SelectedIndexChanged += (e, g) => { onElementChanged(index); };
				textbox.TextChanged += (e, g) => { onElementChanged(index); };
			}

			// Three-state so it can show a mixed selection. Its initial state follows the same
			// all, none or mixed rule as elsewhere.
			AllElementsCheckbox = new CheckBox() { Text = "All", ThreeState = true };

			if (Configuration.Ruleset.AllActive) {
				AllElementsCheckbox.Checked = true;
			} else if (Configuration.Ruleset.AllInactive) {
				AllElementsCheckbox.Checked = false;
			} else {
				AllElementsCheckbox.Checked = null;
			}

			Elements.Add(new Tuple<TextBox, DropDown, CheckBox>(null, null, AllElementsCheckbox));

			// Clicking the All box may cycle it to indeterminate, which is turned into false.
			// Every real row is then set and its rule applied directly, because the raised guard
			// makes the row handlers return.
			AllElementsCheckbox.CheckedChanged += (e, g) => {
				if (BlockChanges)
					return;

				BlockChanges = true;

				if (AllElementsCheckbox.Checked == null) {
					AllElementsCheckbox.Checked = false;
				}

				int typeIndex = 0;
				foreach (var e2 in Elements) {
					// Skips the All entry itself. typeIndex advances only for real rows, so it
					// matches the row numbering used in onElementChanged.
					if (e2.Item1 != null) {
						e2.Item3.Checked = AllElementsCheckbox.Checked.Value;
						Configuration.Ruleset.ApplyRule(new ExportRule() {
							Active = AllElementsCheckbox.Checked.Value,
							Types = (ExportType)(1 << typeIndex++),
							FileSuffix = e2.Item1.Text,
							Format = (ExportFormat)e2.Item2.SelectedIndex,
						});
					}
				}

				ConfigurationSelectionDropdown.SelectedKey = "Custom";
				BlockChanges = false;
			};

			var layout = new TableLayout();

			// Rows show checkbox, format, suffix. For the All entry the null format and suffix
			// leave those cells empty.
			foreach (var e in Elements) {
				layout.Rows.Add(new TableRow(e.Item3, e.Item2, e.Item1));
			}

			layout.Rows.Add(null);

			var group = new GroupBox();
			group.Text = "Exported elements";
			group.Content = layout;

			return group;
		}

		private GroupBox MakeSchemaSelectionGroup() {
			SchemaList = new DropDown();
			// Items are added in SchemaManager.Schemas order, so a dropdown index is also an index
			// into that list, which the change handler relies on.
			SchemaList.Items.AddRange(SchemaManager.Schemas.Select(s => new ListItem() { Text = s.Version.ToPrettyString() }));
			SchemaList.SelectedIndex = SchemaManager.Schemas.IndexOf(Configuration.Schema);

			SchemaList.SelectedIndexChanged += (e, g) => {
				if (BlockChanges) { return; }
				Configuration.Schema = SchemaManager.Schemas[SchemaList.SelectedIndex];
				ConfigurationSelectionDropdown.SelectedKey = "Custom";
			};

			var group = new GroupBox();
			group.Padding = 10;
			group.Text = "Schema";
			group.Content = SchemaList;

			return group;
		}
	}

}
