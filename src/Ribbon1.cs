/*
 * Supplies the custom ribbon and its callbacks, and keeps a list of pinned scripts in a JSON file
 * in the user's local application data folder. The ribbon shows a fixed set of script buttons.
 * Their visibility and label callbacks reload the file and map each button's ID to a list index,
 * so after RefreshRibbon invalidates the ribbon the buttons match the file. Run, edit and delete
 * take the index from the button's Tag. Running forwards the code to the add-in's shared Python
 * executor after checking the trial state, the executor and the open presentation, and results
 * appear in message boxes. The list is static and also written by AddRibbonPin.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using Newtonsoft.Json;

namespace CodedSlide
{
    /// <summary>
    /// Represents a pinned script with name and code
    /// </summary>
    public class RibbonPin
    {
        /// <summary>
        /// Name is the key: AddRibbonPin replaces the code of the pin whose name matches exactly,
        /// case included.
        /// </summary>
        public string Name { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// COM-visible so that Office can call GetCustomUI and the named callbacks from the ribbon
    /// markup.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon1 : Office.IRibbonExtensibility
    {
        private Office.IRibbonUI ribbon;
        /// <summary>
        /// Static and replaced by every LoadRibbonPins, so all instances and the static
        /// AddRibbonPin see the list as last loaded or changed.
        /// </summary>
        private static System.Collections.Generic.List<RibbonPin> ribbonPins;
        private const string RIBBON_PINS_FILE = "ribbon_pins.json";
        /// <summary>
        /// Checked only in OnAddRibbonPin; AddRibbonPin adds pins without checking it.
        /// </summary>
        private const int MAX_PINS = 8;

        public Ribbon1()
        {
            // Loading here guarantees a non-null list before any callback or AddRibbonPin runs.
            LoadRibbonPins();
        }

        public string GetCustomUI(string ribbonID)
        {
            // Resource names are compared ignoring case; null is returned if the markup is not
            // embedded.
            return GetResourceText("CodedSlide.Ribbon1.xml");
        }

        public void Ribbon_Load(Office.IRibbonUI ribbonUI)
        {
            // Office passes the ribbon object once on load; RefreshRibbon does nothing until this
            // has run.
            ribbon = ribbonUI;
        }

        public void RefreshRibbon()
        {
            if (ribbon != null)
            {
                // Invalidate makes Office call every getVisible and getLabel callback again, which
                // reloads the pins.
                ribbon.Invalidate();
            }
        }

        // Visibility callback for individual buttons
        public bool GetScriptVisible(Office.IRibbonControl control)
        {
            int index = GetIndexFromControlId(control.Id);
            LoadRibbonPins();
            // With 3 pins, buttons with indexes 0 to 2 are shown and 3 onward are hidden; an ID
            // that cannot be parsed gives -1 and hides the button.
            return index >= 0 && index < ribbonPins.Count;
        }

        // Label callback for individual buttons
        public string GetScriptLabel(Office.IRibbonControl control)
        {
            int index = GetIndexFromControlId(control.Id);
            LoadRibbonPins();
            if (index >= 0 && index < ribbonPins.Count)
            {
                return ribbonPins[index].Name;
            }
            // Label used for a button with no matching pin, which is hidden anyway.
            return "Script";
        }

        // Get index from control ID (e.g., "scriptBtn0" -> 0)
        private int GetIndexFromControlId(string id)
        {
            try
            {
                // 'scriptBtn3' gives 3, and anything from the first underscore on is dropped
                // before parsing.
                string numPart = id.Replace("scriptBtn", "").Split('_')[0];
                return int.Parse(numPart);
            }
            catch
            {
                return -1;
            }
        }

        // Event handlers
        public void OnOpenCodeEditor(Office.IRibbonControl control)
        {
            Globals.ThisAddIn.ShowTaskPane();
        }

        public void OnRunScript(Office.IRibbonControl control)
        {
            // The index comes from the Tag, not the ID, so each run, edit and delete button needs
            // a numeric Tag; otherwise the parse throws out of the callback.
            int index = int.Parse(control.Tag.ToString());
            // Reloading first makes the index refer to the file's current contents.
            LoadRibbonPins();
            if (index >= 0 && index < ribbonPins.Count)
            {
                ExecuteCode(ribbonPins[index].Code);
            }
        }

        public void OnEditScript(Office.IRibbonControl control)
        {
            int index = int.Parse(control.Tag.ToString());
            LoadRibbonPins();
            if (index >= 0 && index < ribbonPins.Count)
            {
                var pin = ribbonPins[index];
                Globals.ThisAddIn.LoadCodeInEditor(pin.Code);
                Globals.ThisAddIn.ShowTaskPane();
                // The stored pin stays unchanged until the user pins again under the same name,
                // since AddRibbonPin matches by name.
                MessageBox.Show($"Loaded '{pin.Name}' into editor. Edit and use 'Pin to Ribbon' to update.", "Edit Script", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public void OnDeleteScript(Office.IRibbonControl control)
        {
            int index = int.Parse(control.Tag.ToString());
            LoadRibbonPins();
            if (index >= 0 && index < ribbonPins.Count)
            {
                var pin = ribbonPins[index];
                var result = MessageBox.Show($"Delete '{pin.Name}'?", "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    // Removing a pin shifts every later pin down one index, so the refresh is
                    // needed for the labels and visibility to follow.
                    ribbonPins.RemoveAt(index);
                    SaveRibbonPins();
                    RefreshRibbon();
                }
            }
        }

        public void OnAddRibbonPin(Office.IRibbonControl control)
        {
            LoadRibbonPins();
            // Counts the freshly loaded file, so the limit reflects pins saved by any instance.
            if (ribbonPins.Count >= MAX_PINS)
            {
                MessageBox.Show($"Maximum {MAX_PINS} scripts can be pinned. Please delete one first.", "Limit Reached", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Globals.ThisAddIn.ShowTaskPane();
            Globals.ThisAddIn.TriggerPinToRibbon();
        }

        public void OnShowCapabilities(Office.IRibbonControl control)
        {
            var viewer = new CapabilitiesViewer();
            // Modal; the object model viewer below opens modeless instead.
            viewer.ShowDialog();
        }

        public void OnShowObjectModel(Office.IRibbonControl control)
        {
            var viewer = new ObjectModelViewer();
            viewer.Show();
        }

        public void OnAiSettings(Office.IRibbonControl control)
        {
            using (var dialog = new AiSettingsDialog())
            {
                dialog.ShowDialog();
            }
        }

        public void OnAbout(Office.IRibbonControl control)
        {
            using (var dialog = new AboutDialog())
            {
                dialog.ShowDialog();
            }
        }

        private static string GetRibbonPinsFilePath()
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodedSlide");
            if (!Directory.Exists(dataDir))
            {
                // The folder is created on first use, so saving never fails for lack of it.
                Directory.CreateDirectory(dataDir);
            }
            return Path.Combine(dataDir, RIBBON_PINS_FILE);
        }

        private void LoadRibbonPins()
        {
            try
            {
                // The list is reset first, so a missing, empty, 'null' or unreadable file all end
                // as an empty list; the next save then writes only what is in memory.
                ribbonPins = new System.Collections.Generic.List<RibbonPin>();
                string filePath = GetRibbonPinsFilePath();
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    ribbonPins = JsonConvert.DeserializeObject<System.Collections.Generic.List<RibbonPin>>(json);
                    if (ribbonPins == null) ribbonPins = new System.Collections.Generic.List<RibbonPin>();
                }
            }
            catch (Exception)
            {
                ribbonPins = new System.Collections.Generic.List<RibbonPin>();
            }
        }

        private static void SaveRibbonPins()
        {
            try
            {
                // The whole list is rewritten on every save, indented.
                string json = JsonConvert.SerializeObject(ribbonPins, Formatting.Indented);
                File.WriteAllText(GetRibbonPinsFilePath(), json);
            }
            catch (Exception ex)
            {
                // Errors are shown, not thrown, so callers such as OnDeleteScript still refresh
                // the ribbon.
                MessageBox.Show("Error saving pins: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void AddRibbonPin(string name, string code)
        {
            if (ribbonPins == null)
            {
                // Covers a call made before any Ribbon1 constructor has loaded the file.
                ribbonPins = new System.Collections.Generic.List<RibbonPin>();
            }
            var existingPin = ribbonPins.FirstOrDefault(p => p.Name == name);
            if (existingPin != null)
            {
                existingPin.Code = code;
            }
            else
            {
                ribbonPins.Add(new RibbonPin { Name = name, Code = code });
            }
            SaveRibbonPins();
        }

        private void ExecuteCode(string code)
        {
            try
            {
                // Checks run in order: trial state, executor, then open presentations. Each
                // failure shows its own message and runs nothing.
                if (Globals.ThisAddIn.IsTrialExpired)
                {
                    MessageBox.Show("Your Testing Period has expired. Please upgrade to the full version.", "Testing Period Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var executor = Globals.ThisAddIn.GetPythonExecutor();
                if (executor == null)
                {
                    MessageBox.Show("Python executor not available.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                var app = Globals.ThisAddIn.Application;
                if (app.Presentations.Count == 0)
                {
                    MessageBox.Show("No presentation is open.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Rebinds presentation and app in the shared scope, so the script and add_slide
                // act on the active deck.
                executor.UpdatePresentation(app.ActivePresentation);
                var result = executor.Execute(code);
                if (result.Success)
                {
                    // A successful run with no printed text shows no dialog.
                    if (!string.IsNullOrEmpty(result.Output))
                    {
                        MessageBox.Show(result.Output, "Output", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    MessageBox.Show(result.ErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside Execute's own handling, such as COM errors while
                // reading the presentations.
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static string GetResourceText(string resourceName)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            // Reached when no embedded resource matches the name.
            return null;
        }
    }
}
