/*
 * Builds a docked panel with four tabs: a Python editor with painted line numbers and a colored
 * console, a list of saved snippets, an AI generator, and a history of past generations. The
 * editor text is the hub. Pins, the AI preview and history rows are copied into it or run from it.
 * Running points the single PythonExecutor at the active presentation and then executes the code.
 * Pins are kept in memory in `pins` and rewritten as indented JSON after each change. History is
 * reloaded from HistoryManager each time it changes. One shared `rowContextMenu` field serves
 * right-clicks on both lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace CodedSlide
{
    /// <summary>
    /// Outside code can reach the editor through three public members: GetPythonExecutor,
    /// SetEditorCode and PinToRibbon. Everything else is wired to the controls built in
    /// InitializeComponent and the two tab initializers.
    /// </summary>
    public class CodeEditorTaskPane : UserControl
    {
        /// <summary>
        /// Holds the script that RunCode executes. Pins, the AI tab's copy button and SetEditorCode
        /// all replace its whole text rather than inserting at the caret.
        /// </summary>
        private RichTextBox editorTextBox;
        /// <summary>
        /// Holds no image. Its numbers are drawn entirely in LineNumbersBox_Paint, and every edit,
        /// scroll, resize or wrap change only invalidates it to force a redraw.
        /// </summary>
        private PictureBox lineNumbersBox;
        /// <summary>
        /// Read-only output area. Apart from the Clear button, AddConsoleMessage is its only
        /// writer, so every message gets a color.
        /// </summary>
        private RichTextBox consoleTextBox;
        private Panel toolbar;
        private Button runButton;
        private Button clearButton;
        /// <summary>
        /// Saves the editor text into the local pinned-snippet list. pinRibbonButton instead goes
        /// through PinToRibbon.
        /// </summary>
        private Button pinButton;
        private Button pinRibbonButton;
        private CheckBox wordWrapCheckBox;
        /// <summary>
        /// Created once at construction. If construction or Initialize throws, the field is left as
        /// it was and the failure is only reported in the console.
        /// </summary>
        private PythonExecutor pythonExecutor;

        // Pinned snippets panel
        private Panel pinsPanel;
        private ListBox pinsList;
        /// <summary>
        /// Kept in step with pinsList.Items by position: row i of the list box shows pins[i].Name.
        /// The draw, double-click and context-menu handlers index this list with the row number, so
        /// RefreshPinsList must follow every add, rename or delete.
        /// </summary>
        private List<CodePin> pins;
        /// <summary>
        /// A bare file name. GetPinsFilePath joins it to the per-user application-data folder.
        /// </summary>
        private const string PINS_FILE = "pins.json";

        // AI Tab Components
        private TabPage aiTab;
        private RichTextBox promptBox;
        private RichTextBox previewBox;
        private AiService aiService;
        private Button uploadButton;
        private Button removeImageButton;
        private PictureBox imagePreview;
        /// <summary>
        /// Null means no reference image. UploadButton_Click sets it, RemoveImageButton_Click
        /// clears it, and GenerateButton_Click passes it on to the generator.
        /// </summary>
        private string selectedImagePath = null;
        private Button generateButton;
        private Button runPreviewButton;
        /// <summary>
        /// Set just before the generator call is awaited and cleared by ResetGenerateButton. It
        /// makes a second click during a pending request return without starting another.
        /// </summary>
        private bool isGenerating = false;
        /// <summary>
        /// A Windows Forms timer, so its ticks run on the UI thread and may change button colors
        /// directly. It runs only while a generation is pending.
        /// </summary>
        private Timer brewingTimer;

        // History Tab Components
        private TabPage historyTab;
        private ListBox historyList;
        /// <summary>
        /// Shows the number of history entries. RefreshHistoryList rewrites it on every reload.
        /// </summary>
        private Label historyCountLabel;

        // Tab Control to switch between Code Editor and Pins
        private TabControl mainTabs;

        // The menu of the last right-click on a pin or history row
        private ContextMenuStrip rowContextMenu;

        /// <summary>
        /// The order of steps matters. The executor setup can write to the console, and LoadPins
        /// fills pinsList, so both need the controls that InitializeComponent creates first.
        /// </summary>
        public CodeEditorTaskPane()
        {
            // Creates every control, including the AI and history tabs, and prints the two startup
            // console messages.
            InitializeComponent();
            // A failure here does not stop construction. It is reported in the console, which
            // already exists at this point.
            InitializePythonExecutor();
            InitializeBrewingTimer();
            // Runs last because RefreshPinsList writes into pinsList.
            LoadPins();
        }

        /// <summary>
        /// Builds the tabs in a fixed order: editor at index 0, pins at 1, AI at 2 and history at
        /// 3. Other handlers switch tabs with these indexes (0 for the editor, 2 for AI), so the
        /// order of the TabPages.Add calls has to stay in step with them.
        /// </summary>
        private void InitializeComponent()
        {
            this.Size = new Size(600, 600);
            this.BackColor = Color.White;

            // Main Tab Control
            mainTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };

            // ============================================================
            // TAB 1: CODE EDITOR
            // ============================================================
            TabPage editorTab = new TabPage(" Code Editor");

            // Toolbar
            toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.FromArgb(243, 242, 241),
                Padding = new Padding(10)
            };

            runButton = new Button
            {
                Text = " Run Code",
                BackColor = Color.FromArgb(0, 120, 212),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Size = new Size(90, 35),
                Location = new Point(10, 8),
                Cursor = Cursors.Hand
            };
            runButton.FlatAppearance.BorderSize = 0;
            runButton.Click += RunButton_Click;

            clearButton = new Button
            {
                Text = " Clear",
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10),
                Size = new Size(80, 35),
                Location = new Point(110, 8),
                Cursor = Cursors.Hand
            };
            clearButton.FlatAppearance.BorderSize = 0;
            clearButton.Click += ClearButton_Click;

            pinButton = new Button
            {
                Text = " Pin Code",
                BackColor = Color.FromArgb(255, 140, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Size = new Size(90, 35),
                Location = new Point(200, 8),
                Cursor = Cursors.Hand
            };
            pinButton.FlatAppearance.BorderSize = 0;
            pinButton.Click += PinButton_Click;

            pinRibbonButton = new Button
            {
                Text = "Pin Ribbon",
                BackColor = Color.FromArgb(0, 150, 136),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9),
                Size = new Size(85, 35),
                Location = new Point(300, 8),
                Cursor = Cursors.Hand
            };
            pinRibbonButton.FlatAppearance.BorderSize = 0;
            pinRibbonButton.Click += PinRibbonButton_Click;

            // Word Wrap Checkbox (Simple)
            wordWrapCheckBox = new CheckBox
            {
                Text = "Wrap",
                Font = new Font("Segoe UI", 9),
                Location = new Point(395, 15),
                AutoSize = true,
                Checked = false
            };
            wordWrapCheckBox.CheckedChanged += WordWrapCheckBox_CheckedChanged;

            toolbar.Controls.Add(runButton);
            toolbar.Controls.Add(clearButton);
            toolbar.Controls.Add(pinButton);
            toolbar.Controls.Add(pinRibbonButton);
            toolbar.Controls.Add(wordWrapCheckBox);

            // Editor Container
            Panel editorContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(30, 30, 30)
            };

            // Line Numbers
            lineNumbersBox = new PictureBox
            {
                Dock = DockStyle.Left,
                Width = 40,
                BackColor = Color.FromArgb(45, 45, 48),
                Padding = new Padding(0, 5, 0, 0)
            };
            lineNumbersBox.Paint += LineNumbersBox_Paint;

            // Editor
            editorTextBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 13),
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.FromArgb(212, 212, 212),
                WordWrap = false,
                AcceptsTab = true,
                DetectUrls = false,
                BorderStyle = BorderStyle.None
            };

            editorTextBox.Text = @"# PowerPoint Code Editor - Python 3 (IronPython 3.4)
# Use: PpSlideLayout.ppLayoutTitle or ppLayoutTitle

# Create a title slide
slide = presentation.Slides.Add(1, PpSlideLayout.ppLayoutTitle)
slide.Shapes.Title.TextFrame.TextRange.Text = ""My First Slide""
print(""Slide created!"")";
            editorTextBox.KeyDown += Editor_KeyDown;
            editorTextBox.TextChanged += Editor_TextChanged;
            editorTextBox.VScroll += Editor_VScroll;
            editorTextBox.Resize += Editor_Resize;

            editorContainer.Controls.Add(editorTextBox);
            editorContainer.Controls.Add(lineNumbersBox);

            // Console (in editor tab)
            consoleTextBox = new RichTextBox
            {
                Dock = DockStyle.Bottom,
                Height = 150,
                Font = new Font("Consolas", 11),
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.FromArgb(212, 212, 212),
                ReadOnly = true,
                WordWrap = true
            };

            editorTab.Controls.Add(editorContainer);
            editorTab.Controls.Add(consoleTextBox);
            editorTab.Controls.Add(toolbar);

            // ============================================================
            // TAB 2: PINNED SNIPPETS
            // ============================================================
            TabPage pinsTab = new TabPage(" Pinned Snippets");
            pinsPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(10)
            };

            Panel pinsHeaderPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 70,
                BackColor = Color.FromArgb(243, 242, 241),
                Padding = new Padding(10)
            };

            Label pinsHeader = new Label
            {
                Text = " Your Pinned Code Snippets",
                Dock = DockStyle.Top,
                Height = 35,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                BackColor = Color.FromArgb(243, 242, 241),
                TextAlign = ContentAlignment.MiddleLeft
            };

            Label pinsInstructions = new Label
            {
                Text = " Double-click to load/run    |     Right-click for options",
                Dock = DockStyle.Top,
                Height = 28,
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.DarkSlateGray,
                BackColor = Color.FromArgb(243, 242, 241),
                Padding = new Padding(5, 5, 5, 5),
                TextAlign = ContentAlignment.MiddleLeft
            };

            pinsHeaderPanel.Controls.Add(pinsInstructions);
            pinsHeaderPanel.Controls.Add(pinsHeader);

            pinsList = new ListBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ItemHeight = 35,
                DrawMode = DrawMode.OwnerDrawFixed,
                SelectionMode = SelectionMode.One,
                IntegralHeight = false  // Allows item height to be respected
            };
            pinsList.DoubleClick += PinsList_DoubleClick;
            pinsList.MouseDown += PinsList_MouseDown;
            pinsList.DrawItem += PinsList_DrawItem;

            pinsPanel.Controls.Add(pinsList);
            pinsPanel.Controls.Add(pinsHeaderPanel);

            pinsTab.Controls.Add(pinsPanel);

            // Add tabs
            mainTabs.TabPages.Add(editorTab);
            mainTabs.TabPages.Add(pinsTab);
            InitializeAiTab();
            InitializeHistoryTab();
            mainTabs.SelectedIndex = 0; // Editor tab is default

            this.Controls.Add(mainTabs);

            AddConsoleMessage("PowerPoint Code Editor v1.0 Ready!", ConsoleMessageType.Success);
            AddConsoleMessage("Tip: Use PpSlideLayout.ppLayoutTitle or ppLayoutTitle", ConsoleMessageType.Info);
        }

        /// <summary>
        /// The interval is 500 ms. The timer is only created here. GenerateButton_Click starts it
        /// and ResetGenerateButton stops it.
        /// </summary>
        private void InitializeBrewingTimer()
        {
            brewingTimer = new Timer();
            brewingTimer.Interval = 500;
            brewingTimer.Tick += BrewingTimer_Tick;
        }

        /// <summary>
        /// Each tick flips the generate button's text color. Starting from the Yellow that
        /// GenerateButton_Click sets, the text shows Yellow, then LightGreen, then Yellow again,
        /// changing every half second until the timer is stopped.
        /// </summary>
        private void BrewingTimer_Tick(object sender, EventArgs e)
        {
            // Simple blink effect: Toggle between Yellow and LightGreen
            if (generateButton.ForeColor == Color.Yellow)
            {
                generateButton.ForeColor = Color.LightGreen;
            }
            else
            {
                generateButton.ForeColor = Color.Yellow;
            }
        }

        // === LINE NUMBERS ===
        private void LineNumbersBox_Paint(object sender, PaintEventArgs e)
        {
            // Clears with the box's own background color, so numbers drawn for the previous scroll
            // position are wiped before the visible range is redrawn.
            e.Graphics.Clear(Color.FromArgb(45, 45, 48));
            using (var brush = new SolidBrush(Color.FromArgb(120, 120, 120)))
            {
                // Get position of first visible character
                int firstIndex = editorTextBox.GetCharIndexFromPosition(new Point(0, 0));
                // The character under the editor's top-left pixel gives the first visible line.
                int firstLine = editorTextBox.GetLineFromCharIndex(firstIndex);

                // Get position of last visible character
                int lastIndex = editorTextBox.GetCharIndexFromPosition(new Point(editorTextBox.Width, editorTextBox.Height));
                int lastLine = editorTextBox.GetLineFromCharIndex(lastIndex);

                // Only the visible range is drawn, so painting cost depends on the editor height,
                // not on the document length.
                for (int i = firstLine; i <= lastLine; i++)
                {
                    // Skips any index outside the Lines array so that GetFirstCharIndexFromLine is
                    // never asked for a line past the text.
                    if (i >= 0 && i < editorTextBox.Lines.Length)
                    {
                        int charIndex = editorTextBox.GetFirstCharIndexFromLine(i);
                        // The label's vertical position comes from where the line's first
                        // character actually sits. The numbers therefore follow the text when it
                        // is scrolled partway.
                        var point = editorTextBox.GetPositionFromCharIndex(charIndex);
                        // Uses the editor's own font, so each label has the same height as the
                        // text row beside it. The x offset of 5 px stays inside the 40-px-wide
                        // box.
                        e.Graphics.DrawString((i + 1).ToString(), editorTextBox.Font, brush, 5, point.Y);
                    }
                }
            }
            using (var pen = new Pen(Color.FromArgb(60, 60, 60)))
            {
                // Draws a 1-px divider down the rightmost column of the number box.
                e.Graphics.DrawLine(pen, lineNumbersBox.Width - 1, 0, lineNumbersBox.Width - 1, lineNumbersBox.Height);
            }
        }

        // === WORD WRAP (Simple On/Off) ===
        private void WordWrapCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Wrapping changes where each line starts on screen, so the numbers are redrawn
            // afterwards.
            editorTextBox.WordWrap = wordWrapCheckBox.Checked;

            // Don't manipulate horizontal scrolling - let user scroll naturally
            // when word wrap is OFF. Only line numbers need regenerating.
            lineNumbersBox.Invalidate();
        }

        // === EVENT HANDLERS FOR LINE NUMBERS ===
        private void Editor_TextChanged(object sender, EventArgs e)
        {
            // Typing or pasting can add or remove lines, so the labels are repainted.
            lineNumbersBox.Invalidate();
        }

        private void Editor_VScroll(object sender, EventArgs e)
        {
            // Keeps the labels aligned with the text while the editor scrolls.
            lineNumbersBox.Invalidate();
        }

        private void Editor_Resize(object sender, EventArgs e)
        {
            // A size change alters how many lines fit and which character sits at the bottom-right
            // corner.
            lineNumbersBox.Invalidate();
        }

        /// <summary>
        /// The base handler runs first, so the message is fully processed before a repaint of the
        /// numbers is queued. This override sees messages sent to the user control itself.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            // WM_VSCROLL - redraw line numbers when vertically scrolling
            const int WM_VSCROLL = 0x115;
            if (m.Msg == WM_VSCROLL)
            {
                // Invalidate only queues a repaint. The labels are drawn in the next paint pass.
                lineNumbersBox.Invalidate();
            }
        }

        // === PINNED SNIPPETS ===
        private string GetPinsFilePath()
        {
            // Pins are stored per user, in a CodedSlide folder under the local application-data
            // folder.
            string appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CodedSlide"
            );

            // Makes sure the folder exists, so that File.WriteAllText in SavePins does not fail on
            // a first run.
            if (!Directory.Exists(appData))
            {
                Directory.CreateDirectory(appData);
            }

            return Path.Combine(appData, PINS_FILE);
        }

        /// <summary>
        /// Starts from an empty list, so a missing file simply means no pins. Any read or parse
        /// exception is written to the debug output and leaves an empty list.
        /// </summary>
        private void LoadPins()
        {
            try
            {
                pins = new List<CodePin>();
                string filePath = GetPinsFilePath();
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    // Replaces the empty list with the deserialized contents of the file.
                    pins = JsonConvert.DeserializeObject<List<CodePin>>(json);
                }
                // Fills the list box before the count is logged.
                RefreshPinsList();
                System.Diagnostics.Debug.WriteLine($"Loaded {pins.Count} pins");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error loading pins: " + ex.Message);
                pins = new List<CodePin>();
            }
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory list every time. If writing fails, the user
        /// sees an error dialog, and the in-memory change stays in effect for this session.
        /// </summary>
        private void SavePins()
        {
            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(pins, Newtonsoft.Json.Formatting.Indented);
                string filePath = GetPinsFilePath();
                File.WriteAllText(filePath, json);
                System.Diagnostics.Debug.WriteLine("Pins saved successfully");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving pins: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rebuilds the list box from scratch, adding only names. The owner-draw handler reads the
        /// pin objects from `pins` by row index.
        /// </summary>
        private void RefreshPinsList()
        {
            pinsList.Items.Clear();
            foreach (var pin in pins)
            {
                pinsList.Items.Add(pin.Name);
            }
        }

        /// <summary>
        /// Pins the trimmed editor text, so leading and trailing whitespace are not stored. Text
        /// made only of whitespace is refused.
        /// </summary>
        private void PinButton_Click(object sender, EventArgs e)
        {
            string code = editorTextBox.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                MessageBox.Show("No code to pin!", "Pin Code", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Interaction.InputBox returns an empty string when the user cancels, so an empty name
            // ends the pin without saving.
            string name = InputBox("Enter a name for this pinned snippet:", "Pin Code", "My Snippet");
            if (string.IsNullOrEmpty(name))
                return;

            // CreatedDate uses local time and is stored with the pin in the JSON file.
            var pin = new CodePin
            {
                Name = name,
                Code = code,
                CreatedDate = DateTime.Now
            };

            // The order is add, save, then refresh, so the file and the list box both include the
            // new pin. An identical name is allowed and produces a second row.
            pins.Add(pin);
            SavePins();
            RefreshPinsList();
            AddConsoleMessage("Pinned: " + name, ConsoleMessageType.Success);
        }

        /// <summary>
        /// The range check keeps a row index that has no matching pin from reaching pins[].
        /// </summary>
        private void PinsList_DoubleClick(object sender, EventArgs e)
        {
            if (pinsList.SelectedIndex >= 0 && pinsList.SelectedIndex < pins.Count)
            {
                var pin = pins[pinsList.SelectedIndex];
                // Yes replaces the editor text and runs it, No only replaces the text, and Cancel
                // or closing the dialog does nothing.
                var result = MessageBox.Show(
                    $"What would you like to do with '{pin.Name}'?\r\n\r\nClick YES to run it immediately\r\nClick NO to just load it into editor",
                    "Run or Load?",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question
                );

                if (result == DialogResult.Yes)
                {
                    // The editor text is replaced completely, and any unsaved code in it is lost.
                    editorTextBox.Text = pin.Code;
                    // Switch to editor tab and run
                    mainTabs.SelectedIndex = 0;
                    AddConsoleMessage("📋 Loaded and running: " + pin.Name, ConsoleMessageType.Info);
                    // Runs after switching to the editor tab, so the console output and the
                    // button's running state are visible.
                    RunCode();
                }
                else if (result == DialogResult.No)
                {
                    // Loads without running, so the snippet can be edited first.
                    editorTextBox.Text = pin.Code;
                    // Switch to editor tab so user can edit
                    mainTabs.SelectedIndex = 0;
                    AddConsoleMessage("📋 Loaded snippet: " + pin.Name, ConsoleMessageType.Info);
                }
            }
        }

        /// <summary>
        /// A right-click first selects the row under the pointer, so the highlighted row is the one
        /// the menu acts on.
        /// </summary>
        private void PinsList_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Returns -1 when the pointer is below the last row, and the range check then
                // drops the click.
                int index = pinsList.IndexFromPoint(e.Location);
                if (index >= 0 && index < pins.Count)
                {
                    pinsList.SelectedIndex = index;
                    ShowPinContextMenu(index, e.Location);
                }
            }
        }

        /// <summary>
        /// An index of -1 arrives when the list is empty or has nothing to draw, and the method
        /// returns without painting.
        /// </summary>
        private void PinsList_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= pins.Count) return;

            // Enable ClearType for perfect text rendering
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // The pin object is read from `pins` rather than from the list-box item, which holds
            // only the name.
            var pin = pins[e.Index];
            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // Background
            using (var bgBrush = new SolidBrush(isSelected ? Color.FromArgb(0, 120, 212) : Color.White))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            // Name text - LEFT ALIGNED with padding
            Color textColor = isSelected ? Color.White : Color.Black;
            string displayName = pin.Name;
            // Starts the text 15 px in, leaving room for the 8-px dot drawn from 5 px to 13 px.
            int x = e.Bounds.Left + 15;
            // Centers the text vertically in the row. With a 35-px row and, say, a 21-px font
            // height, the text is drawn 7 px below the row's top.
            int y = e.Bounds.Top + (e.Bounds.Height - e.Font.Height) / 2;

            using (var textBrush = new SolidBrush(textColor))
            {
                e.Graphics.DrawString(displayName, e.Font, textBrush, x, y);
            }

            // Icon - circle
            Color dotColor = isSelected ? Color.White : Color.FromArgb(255, 140, 0);
            using (var pinBrush = new SolidBrush(dotColor))
            {
                // The dot is 8 px wide and drawn 12 px from the row top, which places it about
                // halfway down a 35-px row. It is white on the blue selected background and orange
                // otherwise.
                e.Graphics.FillEllipse(pinBrush, e.Bounds.Left + 5, e.Bounds.Top + 12, 8, 8);
            }
        }

        /// <summary>
        /// A new menu is built for every right-click, and the previous one is disposed. Its handlers
        /// capture the row index as it was when the menu opened, and read pins[index] only when
        /// clicked.
        /// </summary>
        private void ShowPinContextMenu(int index, Point location)
        {
            // Only one row menu exists at a time, and the pin and history menus share it.
            rowContextMenu?.Dispose();
            ContextMenuStrip contextMenu = rowContextMenu = new ContextMenuStrip();
            ToolStripMenuItem renameItem = new ToolStripMenuItem("✏️ Rename");
            // Rename changes the existing CodePin object in place, so its Code and CreatedDate are
            // kept.
            renameItem.Click += (s, ev) =>
            {
                var pin = pins[index];
                string newName = InputBox("Enter new name:", "Rename Pin", pin.Name);
                // An empty result, which is what cancelling the dialog returns, leaves the name
                // unchanged.
                if (!string.IsNullOrEmpty(newName))
                {
                    pin.Name = newName;
                    SavePins();
                    RefreshPinsList();
                    AddConsoleMessage("✏️ Renamed pin to: " + newName, ConsoleMessageType.Info);
                }
            };
            ToolStripMenuItem deleteItem = new ToolStripMenuItem("🗑️ Delete");
            deleteItem.Click += (s, ev) =>
            {
                var pin = pins[index];
                DialogResult confirm = MessageBox.Show(
                    $"Delete pinned snippet '{pin.Name}'?",
                    "Confirm Delete",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );
                if (confirm == DialogResult.Yes)
                {
                    // Removing the pin shifts every later pin up by one position. RefreshPinsList
                    // then rebuilds the rows to match.
                    pins.RemoveAt(index);
                    SavePins();
                    RefreshPinsList();
                    // The message uses the pin reference captured before removal, so the deleted
                    // name can still be shown.
                    AddConsoleMessage("🗑️ Deleted pin: " + pin.Name, ConsoleMessageType.Info);
                }
            };
            contextMenu.Items.Add(renameItem);
            contextMenu.Items.Add(deleteItem);
            contextMenu.Show(pinsList, location);
        }

        // === PYTHON EXECUTION ===
        private void InitializePythonExecutor()
        {
            // No argument object is given to Initialize. RunCode and RunPreviewButton_Click call
            // UpdatePresentation with the active presentation before each Execute.
            try
            {
                pythonExecutor = new PythonExecutor();
                pythonExecutor.Initialize(null);
                System.Diagnostics.Debug.WriteLine("Python executor initialized");
            }
            catch (Exception ex)
            {
                // Reaches the console because InitializeComponent has already run.
                AddConsoleMessage("Failed to initialize Python: " + ex.Message, ConsoleMessageType.ErrorMsg);
            }
        }

        /// <summary>
        /// Ctrl+Enter is checked first and runs the code. Setting SuppressKeyPress stops the
        /// RichTextBox from also inserting a newline.
        /// </summary>
        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter = Run Code
            if (e.Control && e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                RunCode();
                return;
            }

            // Handle Ctrl+Z (Undo)
            if (e.Control)
            {
                // Each handled case sets SuppressKeyPress and Handled, so the RichTextBox's
                // built-in shortcut does not act a second time. Ctrl combinations not listed here
                // pass through unchanged.
                switch (e.KeyCode)
                {
                    case Keys.Z:
                        // Undo is only called when there is something to undo, but the key is
                        // swallowed either way.
                        if (editorTextBox.CanUndo)
                            editorTextBox.Undo();
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        break;

                    // Ctrl+Y is swallowed and nothing happens.
                    case Keys.Y:
                        // Ctrl+Y - Redo is disabled, do nothing
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        break;

                    case Keys.A:
                        editorTextBox.SelectAll();
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        break;

                    case Keys.C:
                        // With no selection, Ctrl+C does nothing and leaves the clipboard
                        // unchanged.
                        if (editorTextBox.SelectionLength > 0)
                            editorTextBox.Copy();
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        break;

                    case Keys.X:
                        if (editorTextBox.SelectionLength > 0)
                            editorTextBox.Cut();
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        break;

                    case Keys.V:
                        // Pastes the clipboard as plain Unicode text, replacing the selection.
                        // Formatting from the source never reaches the editor, unlike the
                        // control's own rich paste.
                        if (Clipboard.ContainsText())
                        {
                            string text = Clipboard.GetText(TextDataFormat.UnicodeText);
                            editorTextBox.SelectedText = text;
                        }
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        break;

                    // Ctrl+W is neither suppressed nor marked handled, so the control's default
                    // processing still receives it.
                    case Keys.W:
                        break;
                }
            }
        }

        private void RunButton_Click(object sender, EventArgs e)
        {
            RunCode();
        }

        private void ClearButton_Click(object sender, EventArgs e)
        {
            consoleTextBox.Clear();
            AddConsoleMessage("Console cleared", ConsoleMessageType.Info);
        }

        /// <summary>
        /// Runs the editor text as is, without trimming. Only text that is empty or all whitespace
        /// is refused.
        /// </summary>
        private void RunCode()
        {
            string code = editorTextBox.Text;

            if (string.IsNullOrWhiteSpace(code))
            {
                AddConsoleMessage("⚠ No code to run", ConsoleMessageType.Info);
                return;
            }

            // Disables the button and changes its label, then DoEvents lets the new label paint
            // before Execute blocks the UI thread. DoEvents also processes any other queued input
            // at that point.
            runButton.Enabled = false;
            runButton.Text = "Running...";
            Application.DoEvents();

            try
            {
                try
                {
                    // The host application object is fetched on every run, so the check for open
                    // presentations always reflects the current state.
                    var app = Globals.ThisAddIn.Application;

                    // With no presentation open, the user gets both a console message and a
                    // dialog. The finally block still runs on this return.
                    if (app.Presentations.Count == 0)
                    {
                        AddConsoleMessage("⚠ No presentation is open. Please create or open a presentation first.", ConsoleMessageType.ErrorMsg);
                        MessageBox.Show("No presentation is open. Please create or open a presentation first.", "Python Code Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        runButton.Enabled = true;
                        runButton.Text = "▶ Run Code";
                        return;
                    }

                    // Points the executor at whichever presentation is active at this moment, so
                    // code runs against the window the user last switched to.
                    pythonExecutor.UpdatePresentation(app.ActivePresentation);
                    var result = pythonExecutor.Execute(code);

                    // A successful run prints the script's own output if there was any. Otherwise
                    // it prints a generic success line.
                    if (result.Success)
                    {
                        if (!string.IsNullOrEmpty(result.Output))
                        {
                            AddConsoleMessage(result.Output, ConsoleMessageType.Success);
                        }
                        else
                        {
                            AddConsoleMessage("✓ Code executed successfully", ConsoleMessageType.Success);
                        }
                    }
                    else
                    {
                        // Show popup for errors!
                        AddConsoleMessage(result.ErrorMessage, ConsoleMessageType.ErrorMsg);

                        // Show error popup
                        MessageBox.Show(result.ErrorMessage, "Python Code Editor - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception ex)
                {
                    // Show popup for exceptions!
                    AddConsoleMessage("Execution error: " + ex.Message, ConsoleMessageType.ErrorMsg);

                    // Show error popup
                    MessageBox.Show("Execution error: " + ex.Message, "Python Code Editor - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Runs after every path, including exceptions and the early return, so the button
                // is always enabled again.
                runButton.Enabled = true;
                runButton.Text = "▶ Run Code";
            }
        }

        /// <summary>
        /// Chooses the color AddConsoleMessage applies to a message.
        /// </summary>
        private enum ConsoleMessageType
        {
            Info,
            Success,
            ErrorMsg
        }

        /// <summary>
        /// Can be called from any thread. Calls from other threads are sent to the UI thread
        /// through Invoke, which waits for the append to finish.
        /// </summary>
        private void AddConsoleMessage(string message, ConsoleMessageType msgType)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => AddConsoleMessage(message, msgType)));
            }
            else
            {
                try
                {
                    // Get current text length BEFORE appending
                    int startPos = consoleTextBox.TextLength;

                    // Append the text
                    consoleTextBox.AppendText(message + "\r\n");

                    // Now select the NEW text only (from startPos for the length of message)
                    consoleTextBox.Select(startPos, message.Length);

                    // Apply color to selected text
                    switch (msgType)
                    {
                        case ConsoleMessageType.Success:
                            consoleTextBox.SelectionColor = Color.FromArgb(78, 201, 176); // Green
                            break;
                        case ConsoleMessageType.ErrorMsg:
                            consoleTextBox.SelectionColor = Color.FromArgb(244, 135, 113); // Red
                            break;
                        case ConsoleMessageType.Info:
                            consoleTextBox.SelectionColor = Color.FromArgb(86, 156, 214); // Blue
                            break;
                    }

                    // Reset selection so it doesn't keep colors for next append
                    consoleTextBox.SelectionLength = 0;

                    // Scroll to caret to show the newly added text
                    consoleTextBox.ScrollToCaret();
                }
                catch (Exception ex)
                {
                    // A failure to append goes only to the debug output, so logging can never
                    // throw into the caller.
                    System.Diagnostics.Debug.WriteLine("AddConsoleMessage error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Interaction.InputBox returns an empty string on Cancel, which is why every caller treats
        /// an empty result as "cancelled".
        /// </summary>
        private string InputBox(string prompt, string title, string defaultValue = "")
        {
            return Microsoft.VisualBasic.Interaction.InputBox(prompt, title, defaultValue);
        }

        /// <summary>
        /// Returns the shared executor, which may be null if its setup threw.
        /// </summary>
        public PythonExecutor GetPythonExecutor()
        {
            return pythonExecutor;
        }

        /// <summary>
        /// Replaces the editor text without running it.
        /// </summary>
        public void SetEditorCode(string code)
        {
            editorTextBox.Text = code;
        }

        // === GLOBAL METHOD: Pin to Ribbon (can be called from Ribbon) ===
        public void PinToRibbon()
        {
            // Like PinButton_Click, this pins the trimmed editor text and refuses an empty editor.
            string code = editorTextBox.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                MessageBox.Show("No code to pin!", "Pin to Ribbon", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string name = InputBox("Enter a name for this Ribbon pin:", "Pin to Ribbon", "My Script");
            // A cancelled or empty name stops here, before the Ribbon pin is added and the Ribbon
            // is refreshed.
            if (string.IsNullOrEmpty(name))
                return;

            // Add to Ribbon pins
            Ribbon1.AddRibbonPin(name, code);

            // Refresh ThisAddIn to show new pin
            Globals.ThisAddIn.RefreshRibbon();

            // Reports success in the console after the Ribbon refresh call returns.
            AddConsoleMessage("Pinned to Ribbon: " + name, ConsoleMessageType.Success);
        }

        // Button handler – delegates to the core implementation
        private void PinRibbonButton_Click(object sender, EventArgs e)
        {
            // The toolbar button and outside callers share one implementation.
            PinToRibbon();
        }

        // Initialize AI Tab Logic
        private void InitializeAiTab()
        {
            // Any exception while building the tab is shown in a dialog, and the tab is then not
            // added to mainTabs.
            try
            {
                aiTab = new TabPage(" AI Magic");
                aiTab.BackColor = Color.White;
            
            // Use TableLayoutPanel for clean rigid structure
            TableLayoutPanel aiLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(20),
                ColumnCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) },
                RowCount = 8,
                RowStyles = {
                    new RowStyle(SizeType.AutoSize),       // 0: Header
                    new RowStyle(SizeType.Absolute, 70F),  // 1: Image Section (Fixed 70px - tighter layout)
                    new RowStyle(SizeType.AutoSize),       // 2: Label Prompt
                    new RowStyle(SizeType.Absolute, 130F), // 3: Prompt Box (Fixed 130px)
                    new RowStyle(SizeType.Absolute, 60F),  // 4: Generate Button (Fixed 60px)
                    new RowStyle(SizeType.AutoSize),       // 5: Label Preview
                    new RowStyle(SizeType.Percent, 100F),  // 6: Preview Box (Fill remaining space)
                    new RowStyle(SizeType.Absolute, 40F)   // 7: Action Buttons (Fixed 40px at bottom)
                }
            };

            // Header
            Label header = new Label
            {
                Text = "What magic shall we create today?",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 212),
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 15)
            };
            // Each control is placed in column 0 of the row whose RowStyle comment names it. Row
            // 6, the preview, takes the space the fixed and auto-sized rows leave over.
            aiLayout.Controls.Add(header, 0, 0);

            // Image Upload Section
            Panel imageSection = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 0)
            };

            // Stays hidden until an image is loaded. Zoom scales the picture to fit 70 by 60 px
            // while keeping its aspect ratio.
            imagePreview = new PictureBox
            {
                Size = new Size(70, 60),  // Slightly bigger but still compact
                Dock = DockStyle.Right,  // Right side to fill remaining space better
                SizeMode = PictureBoxSizeMode.Zoom,
                Visible = false,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Add X button to remove image
            removeImageButton = new Button
            {
                Text = "❌",
                Size = new Size(25, 25),
                BackColor = Color.Red,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Visible = false,
                Cursor = Cursors.Hand,
                Location = new Point(300, 0),  // Position at top-right of preview
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            removeImageButton.FlatAppearance.BorderSize = 0;
            // Returns the tab to its no-image state.
            removeImageButton.Click += RemoveImageButton_Click;

            // Docked to fill the image row, so it takes whatever width the preview does not use.
            uploadButton = new Button
            {
                Text = "📷 Upload Image",
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };
            uploadButton.FlatAppearance.BorderColor = Color.LightGray;
            uploadButton.Click += UploadButton_Click;

            imageSection.Controls.Clear();
            imageSection.Controls.Add(imagePreview); // 1. Fill rest
            imageSection.Controls.Add(uploadButton); // 2. Fill rest
            // The remove button is not docked. It is placed by Location and Anchor, and
            // BringToFront keeps it drawn above the docked controls.
            imageSection.Controls.Add(removeImageButton); // 3. Overlay on top right
            removeImageButton.BringToFront();        // Ensure it sits on top

            aiLayout.Controls.Add(imageSection, 0, 1);

            // Tell me what to build label
            Label nameLabel = new Label
            {
                Text = "Tell me what to build:",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.Gray,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 10, 0, 5)
            };
            aiLayout.Controls.Add(nameLabel, 0, 2);

            // Prompt Box
            promptBox = new RichTextBox
            {
                Font = new Font("Segoe UI", 11),
                BorderStyle = BorderStyle.FixedSingle,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 10)
            };
            // Gives the prompt box the same plain-text paste as the editor.
            promptBox.KeyDown += PromptBox_KeyDown;
            aiLayout.Controls.Add(promptBox, 0, 3);

            // Generate Button
            generateButton = new Button
            {
                Text = "Make It Happen!",
                BackColor = Color.FromArgb(0, 120, 212),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 15)
            };
            // Starts an asynchronous generation. A click while one is pending returns early.
            generateButton.Click += GenerateButton_Click;
            aiLayout.Controls.Add(generateButton, 0, 4);

            // Human readable label
            Label codeLabel = new Label
            {
                Text = "Here's the magic spell (Python code):",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.Gray,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 0, 0, 5)
            };
            aiLayout.Controls.Add(codeLabel, 0, 5);

            // Preview Box
            previewBox = new RichTextBox
            {
                Font = new Font("Consolas", 11),
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.FromArgb(212, 212, 212),
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 10)
            };
            // Read-only. Generation results, error text and history rows write into it.
            aiLayout.Controls.Add(previewBox, 0, 6);

            // Two Buttons: Run (Primary) | Copy (Secondary)
            TableLayoutPanel actionButtonsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 110F), // Run button fixed width
                    new ColumnStyle(SizeType.Percent, 100F)   // Copy button flexible
                }
            };

            // Runs the preview text directly, without copying it into the editor. It sits in the
            // 110-px fixed column of the button strip.
            runPreviewButton = new Button
            {
                Text = "Run Code",
                BackColor = Color.Green,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 10, 0)
            };
            runPreviewButton.Click += RunPreviewButton_Click;

            Button copyToEditorButton = new Button
            {
                Text = "Copy to Editor",
                BackColor = Color.Gray,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9),
                Cursor = Cursors.Hand,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            // Replaces the editor text with the preview and switches to the editor tab without
            // running the code.
            copyToEditorButton.Click += (s, ev) =>
            {
                editorTextBox.Text = previewBox.Text;
                mainTabs.SelectedIndex = 0;
            };

            actionButtonsPanel.Controls.Add(runPreviewButton, 0, 0);
            actionButtonsPanel.Controls.Add(copyToEditorButton, 1, 0);

            aiLayout.Controls.Add(actionButtonsPanel, 0, 7);

            // A single service instance is reused for every generation.
            aiService = new AiService();
            aiTab.Controls.Add(aiLayout);
            mainTabs.TabPages.Add(aiTab);
            }
            catch (Exception ex)
            {
                MessageBox.Show("AI Tab Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only Ctrl+V is intercepted. It inserts plain Unicode text in place of the selection, and
        /// all other keys keep their default behavior.
        /// </summary>
        private void PromptBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Mimic Code Editor behavior: Ctrl+V pastes without formatting
            if (e.Control && e.KeyCode == Keys.V)
            {
                if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText(TextDataFormat.UnicodeText);
                    promptBox.SelectedText = text;
                }
                e.SuppressKeyPress = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: API key first, then model choice, empty prompt, and a
        /// pending request. A missing key is therefore reported even when the prompt is also empty.
        /// </summary>
        private async void GenerateButton_Click(object sender, EventArgs e)
        {
            string prompt = promptBox.Text.Trim();

            // Retrieve Key from Settings (Saved by Ribbon)
            string apiKey = Properties.Settings.Default.GeminiApiKey;
            // The key is read from application settings on every click, so a key saved elsewhere
            // takes effect without reloading the pane.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                MessageBox.Show("Please set your Gemini API Key in the Ribbon 'AI Settings'.", "Missing API Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Retrieve Model from Settings and map friendly name to API ID
            string modelId = "gemini-2.0-flash"; // default
            // Maps the saved display name to a model id by exact string match. For example,
            // "Gemini 1.5 Pro (Smart)" becomes "gemini-1.5-pro". An unset name or any unlisted one
            // keeps the "gemini-2.0-flash" default.
            string savedModel = Properties.Settings.Default.GeminiModel;
            if (!string.IsNullOrEmpty(savedModel))
            {
                switch (savedModel)
                {
                    case "Gemini 2.0 Flash (Fast)":
                        modelId = "gemini-2.0-flash";
                        break;
                    case "Gemini 1.5 Pro (Smart)":
                        modelId = "gemini-1.5-pro";
                        break;
                    case "Gemini 2.0 Pro Exp (Expert)":
                        modelId = "gemini-2.0-pro-exp-02-05";
                        break;
                }
            }


            // Empty or whitespace-only prompts are rejected after trimming.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                MessageBox.Show("Please describe what you want to create first.");
                return;
            }

            // Returns without changing the UI, so the running request keeps its blinking button.
            if (isGenerating) return; // Prevent double clicks

            // UI Updates
            isGenerating = true;
            // The text, the starting yellow color and the timer are set together.
            // ResetGenerateButton undoes all three.
            generateButton.Text = "Brewing magic...";
            generateButton.ForeColor = Color.Yellow; // Initial Yellow
            brewingTimer.Start(); // Start blinking
            // Placeholder text written as a Python comment, shown until the result arrives.
            previewBox.Text = "# Summoning the code wizards...";

            // The returned text is treated as a failure when it starts with one of three error
            // prefixes. It is saved to history either way, along with that flag and the model id,
            // and then shown in the preview.
            try
            {
                // Gemini API call
                string code = await aiService.GenerateCode(prompt, apiKey, modelId, selectedImagePath);

                // Check if generation was successful (no error message in output)
                bool wasSuccessful = !code.StartsWith("print('Error:") &&
                                     !code.StartsWith("print('API Error:") &&
                                     !code.StartsWith("# Error:");

                // Save to History
                HistoryManager.SaveItem(prompt, code, modelId, wasSuccessful);

                // Return to UI Thread for final update
                if (this.InvokeRequired)
                {
                    // After an await inside a UI event handler, the method normally resumes on the
                    // UI thread, so InvokeRequired is usually false. The Invoke branch covers the
                    // case where it is true.
                    this.Invoke(new Action(() =>
                    {
                        previewBox.Text = code;
                        ResetGenerateButton();
                        // Reloads the history tab so the entry just saved appears without
                        // switching tabs.
                        RefreshHistoryList(); // Refresh history tab
                    }));
                }
                else
                {
                    previewBox.Text = code;
                    ResetGenerateButton();
                    RefreshHistoryList(); // Refresh history tab
                }
            }
            catch (Exception ex)
            {
                // An exception skips the history save. The preview shows the message as a Python
                // comment, and the button is reset so another request can start.
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() =>
                    {
                        previewBox.Text = "# Error: " + ex.Message;
                        ResetGenerateButton();
                    }));
                }
                else
                {
                    previewBox.Text = "# Error: " + ex.Message;
                    ResetGenerateButton();
                }
            }
        }

        /// <summary>
        /// Stops the timer first so no further tick recolors the button after it is set back to
        /// white. Clearing isGenerating makes the generate button accept clicks again.
        /// </summary>
        private void ResetGenerateButton()
        {
            brewingTimer.Stop();
            isGenerating = false;
            generateButton.Text = "Make It Happen!";
            generateButton.ForeColor = Color.White;
        }

        private void UploadButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                // Only PNG, JPEG and BMP files are offered in the dialog.
                dialog.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp";
                dialog.Title = "Select Reference Image";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    selectedImagePath = dialog.FileName;
                    try
                    {
                        // Image.FromFile keeps the file open for as long as the Image exists.
                        // The image it replaces is disposed here, and RemoveImageButton_Click
                        // disposes the last one, to release the files.
                        Image previousImage = imagePreview.Image;
                        // The new image is assigned before the old one is disposed, so the picture
                        // box never holds a disposed image.
                        imagePreview.Image = Image.FromFile(selectedImagePath);
                        previousImage?.Dispose();
                        imagePreview.Visible = true;
                        removeImageButton.Visible = true;
                        // Position remove button at top-right of preview
                        removeImageButton.Location = new Point(imagePreview.Left - 25, imagePreview.Top);
                        removeImageButton.BringToFront();
                        uploadButton.Text = "✅ Image Selected";
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error loading image: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the image row to its starting state. Later generations are then sent with a null
        /// image path.
        /// </summary>
        private void RemoveImageButton_Click(object sender, EventArgs e)
        {
            // Clear the selected image
            selectedImagePath = null;

            // Remove and dispose image
            if (imagePreview.Image != null)
            {
                // Disposing the image releases the file handle that Image.FromFile kept open. The
                // reference is then cleared so the picture box never paints a disposed image.
                imagePreview.Image.Dispose();
                imagePreview.Image = null;
            }

            // Hide both image and X button
            imagePreview.Visible = false;
            removeImageButton.Visible = false;

            // Reset button text
            uploadButton.Text = "📷 Upload Image";
        }

        /// <summary>
        /// Unlike RunCode, this path sends execution errors to the console instead of a dialog,
        /// does not disable any button, and does not print the script's output.
        /// </summary>
        private void RunPreviewButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(previewBox.Text))
                {
                    MessageBox.Show("No code to run! Generate some code first.", "Run Code", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Check if any presentation is open
                try
                {
                    var app = Globals.ThisAddIn.Application;
                    // Also treats a null application object as "no presentation", so
                    // UpdatePresentation is never reached without one.
                    if (app == null || app.Presentations.Count == 0)
                    {
                        MessageBox.Show("No presentation is open. Please create or open a presentation first.", "Run Code", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Update presentation reference
                    pythonExecutor.UpdatePresentation(app.ActivePresentation);
                }
                catch (Exception appEx)
                {
                    // Any failure while reaching the host application or updating the presentation
                    // stops the run before the tab switches.
                    MessageBox.Show("Cannot access PowerPoint. Please make sure a presentation is open.\r\n" + appEx.Message, "Run Code", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Switch to Code Editor tab first
                mainTabs.SelectedIndex = 0;

                // Execute code with error capture to console
                ExecutionResult result = null;
                try
                {
                    // Runs only after the view has switched to the editor tab, so the console
                    // messages that follow are visible.
                    result = pythonExecutor.Execute(previewBox.Text);
                }
                catch (Exception execEx)
                {
                    // Show error in console tab instead of popup
                    AddConsoleMessage("Execution Error: " + execEx.Message, ConsoleMessageType.ErrorMsg);
                    return;
                }

                // There are three outcomes: success, a reported failure with its message, or a
                // null result, each written to the console.
                if (result != null && result.Success)
                {
                    AddConsoleMessage("AI-generated code executed successfully!", ConsoleMessageType.Success);
                }
                else if (result != null)
                {
                    // Show error in console tab
                    AddConsoleMessage("Error: " + result.ErrorMessage, ConsoleMessageType.ErrorMsg);
                }
                else
                {
                    AddConsoleMessage("Code executed but no result returned.", ConsoleMessageType.Info);
                }
            }
            catch (Exception ex)
            {
                // Only show popup for truly unexpected errors
                try
                {
                    // Even this dialog is wrapped in an empty catch, so nothing thrown here leaves
                    // the click handler.
                    MessageBox.Show("An unexpected error occurred:\r\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { }
            }
        }

        // ============================================================
        // HISTORY TAB - View and reuse past prompts
        // ============================================================
        private void InitializeHistoryTab()
        {
            // A failure while building the tab is shown in a dialog, and the tab is then not
            // added.
            try
            {
                historyTab = new TabPage("History");
                historyTab.BackColor = Color.White;

                // Main panel
                Panel mainPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(10)
                };

                // Header panel with title and counter
                Panel headerPanel = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 80,
                    BackColor = Color.FromArgb(243, 242, 241),
                    Padding = new Padding(10)
                };

                Label headerLabel = new Label
                {
                    Text = "[History] Prompt History",
                    Dock = DockStyle.Top,
                    Height = 35,
                    Font = new Font("Segoe UI", 14, FontStyle.Bold),
                    ForeColor = Color.FromArgb(0, 120, 212),
                    TextAlign = ContentAlignment.MiddleLeft
                };

                // Starts at "0 items". RefreshHistoryList rewrites it with the real count at the
                // end of setup.
                historyCountLabel = new Label
                {
                    Text = "0 items",
                    Dock = DockStyle.Top,
                    Height = 25,
                    Font = new Font("Segoe UI", 9),
                    ForeColor = Color.Gray,
                    TextAlign = ContentAlignment.MiddleLeft
                };

                // Export button
                Button exportButton = new Button
                {
                    Text = "Export JSON",
                    Dock = DockStyle.Right,
                    Width = 100,
                    BackColor = Color.FromArgb(0, 120, 212),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9),
                    Cursor = Cursors.Hand
                };
                exportButton.FlatAppearance.BorderSize = 0;
                // Exports the history as reloaded from HistoryManager, not the rows in the list
                // box. The suggested file name ends in today's date as year, month and day digits.
                exportButton.Click += (s, ev) =>
                {
                    using (SaveFileDialog sfd = new SaveFileDialog())
                    {
                        sfd.Filter = "JSON files (*.json)|*.json";
                        sfd.DefaultExt = "json";
                        sfd.FileName = $"CodedSlide_History_{DateTime.Now:yyyyMMdd}.json";
                        // If the user cancels the save dialog, nothing is written.
                        if (sfd.ShowDialog() == DialogResult.OK)
                        {
                            try
                            {
                                var history = HistoryManager.LoadHistory();
                                string json = Newtonsoft.Json.JsonConvert.SerializeObject(history, Newtonsoft.Json.Formatting.Indented);
                                File.WriteAllText(sfd.FileName, json);
                                AddConsoleMessage($"History exported to {sfd.FileName}", ConsoleMessageType.Success);
                            }
                            catch (Exception exportEx)
                            {
                                MessageBox.Show($"Export failed: {exportEx.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                };

                headerPanel.Controls.Add(historyCountLabel);
                headerPanel.Controls.Add(exportButton);
                // Docked controls are laid out from the last added to the first. The title, added
                // last, takes the top strip, the export button then takes the right edge of what
                // remains, and the count label sits under the title.
                headerPanel.Controls.Add(headerLabel);

                // History ListBox
                historyList = new ListBox
                {
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 11),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White,
                    ItemHeight = 60,
                    DrawMode = DrawMode.OwnerDrawFixed,
                    SelectionMode = SelectionMode.One,
                    IntegralHeight = false
                };
                // Double-click loads an entry into the AI tab, and right-click opens the row menu.
                historyList.DoubleClick += HistoryList_DoubleClick;
                historyList.MouseDown += HistoryList_MouseDown;
                historyList.DrawItem += HistoryList_DrawItem;

                // Clear button at bottom
                Panel buttonPanel = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 50,
                    Padding = new Padding(5)
                };

                Button clearAllButton = new Button
                {
                    Text = "[X] Clear All History",
                    Dock = DockStyle.Fill,
                    BackColor = Color.FromArgb(220, 53, 69),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                clearAllButton.FlatAppearance.BorderSize = 0;
                // Asks for confirmation first. Only Yes clears the stored history, reloads the
                // list and logs to the console.
                clearAllButton.Click += (s, ev) =>
                {
                    DialogResult result = MessageBox.Show(
                        "Delete all history? This cannot be undone.",
                        "Clear All History",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning
                    );
                    if (result == DialogResult.Yes)
                    {
                        HistoryManager.ClearAll();
                        RefreshHistoryList();
                        AddConsoleMessage("History cleared", ConsoleMessageType.Info);
                    }
                };

                buttonPanel.Controls.Add(clearAllButton);

                mainPanel.Controls.Add(historyList);
                mainPanel.Controls.Add(buttonPanel);
                // In the same last-added-first layout, the header takes the top and the clear
                // button the bottom, and historyList fills the space between them.
                mainPanel.Controls.Add(headerPanel);

                historyTab.Controls.Add(mainPanel);
                mainTabs.TabPages.Add(historyTab);

                // Fills the list and the count label as soon as the tab exists.
                RefreshHistoryList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("History Tab Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Unlike the pins list, rows here hold the PromptHistoryItem objects themselves, which the
        /// draw and menu handlers cast back. A load failure leaves the list and label as they were
        /// and only logs to the debug output.
        /// </summary>
        private void RefreshHistoryList()
        {
            try
            {
                var history = HistoryManager.LoadHistory();
                historyList.Items.Clear();

                foreach (var item in history)
                {
                    historyList.Items.Add(item);
                }

                // Adds the plural "s" for every count except 1. For example, 0 gives "0 items" and
                // 1 gives "1 item".
                historyCountLabel.Text = $"{history.Count} item{(history.Count != 1 ? "s" : "")}";
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("RefreshHistoryList error: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores both the prompt and the generated code, then switches to the AI tab (index 2)
        /// without running or regenerating anything.
        /// </summary>
        private void HistoryList_DoubleClick(object sender, EventArgs e)
        {
            var item = historyList.SelectedItem as PromptHistoryItem;
            if (item != null)
            {
                // Load to Preview tab
                promptBox.Text = item.UserPrompt;
                previewBox.Text = item.GeneratedCode;

                // Switch to AI tab
                mainTabs.SelectedIndex = 2;

                // The console message shows a preview of the prompt built by GetPreview with a
                // limit of 50.
                AddConsoleMessage($"Loaded from history: {item.GetPreview(50)}", ConsoleMessageType.Info);
            }
        }

        private void HistoryList_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                int index = historyList.IndexFromPoint(e.Location);
                // IndexFromPoint gives -1 below the last row. Any other value comes from the list
                // itself, so no further range check is made.
                if (index >= 0)
                {
                    historyList.SelectedIndex = index;
                    ShowHistoryContextMenu(index, e.Location);
                }
            }
        }

        /// <summary>
        /// Each 60-px row draws three text lines at offsets of 5, 22 and 42 px from its top: the
        /// time, a bold prompt preview, and the model.
        /// </summary>
        private void HistoryList_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= historyList.Items.Count) return;

            // The cast guard skips any item that is not a PromptHistoryItem instead of throwing.
            var item = historyList.Items[e.Index] as PromptHistoryItem;
            if (item == null) return;

            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // Background
            using (var bgBrush = new SolidBrush(isSelected ? Color.FromArgb(0, 120, 212) : Color.White))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            // Draw text
            Color textColor = isSelected ? Color.White : Color.Black;
            Color secondaryColor = isSelected ? Color.LightGray : Color.Gray;

            // Line 1: Time
            string timeText = item.GetFormattedTime();
            // Fonts and brushes are created and disposed on every draw call, so each row paints
            // independently.
            using (var textBrush = new SolidBrush(secondaryColor))
            using (var font = new Font("Segoe UI", 8))
            {
                e.Graphics.DrawString(timeText, font, textBrush, e.Bounds.Left + 10, e.Bounds.Top + 5);
            }

            // Line 2: Prompt preview
            string preview = item.GetPreview(45);
            using (var textBrush = new SolidBrush(textColor))
            using (var font = new Font("Segoe UI", 10, FontStyle.Bold))
            {
                e.Graphics.DrawString(preview, font, textBrush, e.Bounds.Left + 10, e.Bounds.Top + 22);
            }

            // Line 3: Model used
            string modelText = "Model: " + item.ModelUsed;
            using (var textBrush = new SolidBrush(secondaryColor))
            using (var font = new Font("Segoe UI", 8))
            {
                e.Graphics.DrawString(modelText, font, textBrush, e.Bounds.Left + 10, e.Bounds.Top + 42);
            }
        }

        /// <summary>
        /// As for pins, the previous menu is disposed. The menu handlers capture the row index when
        /// the menu opens and read historyList.Items[index] only when clicked.
        /// </summary>
        private void ShowHistoryContextMenu(int index, Point location)
        {
            rowContextMenu?.Dispose();
            ContextMenuStrip contextMenu = rowContextMenu = new ContextMenuStrip();

            ToolStripMenuItem loadItem = new ToolStripMenuItem("Load Prompt");
            // Does the same as a double-click on the row.
            loadItem.Click += (s, ev) =>
            {
                var item = historyList.Items[index] as PromptHistoryItem;
                if (item != null)
                {
                    promptBox.Text = item.UserPrompt;
                    previewBox.Text = item.GeneratedCode;
                    mainTabs.SelectedIndex = 2;
                }
            };

            ToolStripMenuItem copyItem = new ToolStripMenuItem("Copy Code");
            copyItem.Click += (s, ev) =>
            {
                var item = historyList.Items[index] as PromptHistoryItem;
                if (item != null)
                {
                    // Copies only the generated code, not the prompt.
                    Clipboard.SetText(item.GeneratedCode);
                    AddConsoleMessage("Code copied to clipboard", ConsoleMessageType.Success);
                }
            };

            ToolStripMenuItem deleteItem = new ToolStripMenuItem("Delete");
            deleteItem.Click += (s, ev) =>
            {
                var item = historyList.Items[index] as PromptHistoryItem;
                if (item != null)
                {
                    // Deletes by the item's Id rather than its row position, then reloads the list
                    // from storage.
                    HistoryManager.DeleteItem(item.Id);
                    RefreshHistoryList();
                    AddConsoleMessage("History item deleted", ConsoleMessageType.Info);
                }
            };

            contextMenu.Items.Add(loadItem);
            contextMenu.Items.Add(copyItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(deleteItem);

            contextMenu.Show(historyList, location);
        }
    }
}
