/*
 * Shows the shape, animation and formatting constants held by CapabilityScanner in three
 * searchable tabs, and copies a selected constant name to the clipboard. The constructor builds
 * the controls first and then loads the data into three unfiltered lists. Each tab's search box
 * rebuilds its list box from that tab's full list on every text change. Rows are stored as
 * comma-joined text, so each copy handler gets the name back by splitting at the first comma.
 * Re-scan asks the scanner to probe PowerPoint again and reloads the lists from the result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace CodedSlide
{
    public class CapabilitiesViewer : Form
    {
        private TabControl tabControl;
        private TabPage shapesTab;
        private TabPage animationsTab;
        private TabPage formattingTab;
        private ListBox shapesListBox;
        private ListBox animationsListBox;
        private ListBox formattingListBox;
        private TextBox shapesSearchBox;
        private TextBox animationsSearchBox;
        private TextBox formattingSearchBox;
        private Button copyShapeBtn;
        private Button copyAnimBtn;
        private Button copyFormattingBtn;
        private Label infoLabel;
        
        /// <summary>
        /// These hold the unfiltered data from the last successful load, and the list boxes show
        /// only filtered copies of it. The shapes and animations lists stay null when no data was
        /// found, and the populate methods then show nothing.
        /// </summary>
        private List<ShapeCapability> allShapes;
        private List<AnimationCapability> allAnimations;
        private List<FormattingCapability> allFormatting;

        public CapabilitiesViewer()
        {
            // This must run before LoadCapabilities, which writes into the tab pages and list
            // boxes created here.
            InitializeComponent();
            LoadCapabilities();
        }

        /// <summary>
        /// All three tabs get the same layout: a search box wired to its populate method, a copy
        /// button, and a list box anchored on all sides so it grows with the form. BringToFront
        /// moves the tab control to the front of the z-order. WinForms docks front-most controls
        /// last, so the tab control takes only the space left between the info label and the bottom
        /// panel.
        /// </summary>
        private void InitializeComponent()
        {
            // Form settings
            this.Text = "Available Shapes & Animations";
            this.Size = new Size(700, 550);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 10F);
            this.MaximizeBox = true;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;

            // Info label at top
            infoLabel = new Label
            {
                Text = "These shapes and animations are available on your PowerPoint. Use the constant names in your Python code.",
                Dock = DockStyle.Top,
                Height = 45,
                Padding = new Padding(10, 10, 10, 5),
                ForeColor = Color.FromArgb(64, 64, 64)
            };
            this.Controls.Add(infoLabel);

            // Tab control
            tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 11F)
            };

            // === Shapes Tab ===
            shapesTab = new TabPage("🔷 Shapes");
            shapesTab.Padding = new Padding(10);
            
            var shapesPanel = new Panel { Dock = DockStyle.Fill };
            
            // Search box
            var shapesSearchLabel = new Label
            {
                Text = "🔍 Search:",
                AutoSize = true,
                Location = new Point(10, 10)
            };
            shapesPanel.Controls.Add(shapesSearchLabel);
            
            shapesSearchBox = new TextBox
            {
                Location = new Point(80, 7),
                Width = 250,
                Font = new Font("Segoe UI", 10F)
            };
            shapesSearchBox.TextChanged += OnShapeSearchChanged;
            shapesPanel.Controls.Add(shapesSearchBox);
            
            // Copy button
            copyShapeBtn = new Button
            {
                Text = "📋 Copy Selected",
                Location = new Point(350, 5),
                Width = 130,
                Height = 28
            };
            copyShapeBtn.Click += OnCopyShape;
            shapesPanel.Controls.Add(copyShapeBtn);
            
            // Shapes listbox
            shapesListBox = new ListBox
            {
                Location = new Point(10, 40),
                Size = new Size(640, 380),
                Font = new Font("Consolas", 10F),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ScrollAlwaysVisible = true
            };
            shapesPanel.Controls.Add(shapesListBox);
            
            shapesTab.Controls.Add(shapesPanel);
            tabControl.TabPages.Add(shapesTab);

            // === Animations Tab ===
            animationsTab = new TabPage("🎬 Animations");
            animationsTab.Padding = new Padding(10);
            
            var animsPanel = new Panel { Dock = DockStyle.Fill };
            
            // Search box
            var animsSearchLabel = new Label
            {
                Text = "🔍 Search:",
                AutoSize = true,
                Location = new Point(10, 10)
            };
            animsPanel.Controls.Add(animsSearchLabel);
            
            animationsSearchBox = new TextBox
            {
                Location = new Point(80, 7),
                Width = 250,
                Font = new Font("Segoe UI", 10F)
            };
            animationsSearchBox.TextChanged += OnAnimSearchChanged;
            animsPanel.Controls.Add(animationsSearchBox);
            
            // Copy button
            copyAnimBtn = new Button
            {
                Text = "📋 Copy Selected",
                Location = new Point(350, 5),
                Width = 130,
                Height = 28
            };
            copyAnimBtn.Click += OnCopyAnimation;
            animsPanel.Controls.Add(copyAnimBtn);
            
            // Animations listbox
            animationsListBox = new ListBox
            {
                Location = new Point(10, 40),
                Size = new Size(640, 380),
                Font = new Font("Consolas", 10F),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ScrollAlwaysVisible = true
            };
            animsPanel.Controls.Add(animationsListBox);
            
            animationsTab.Controls.Add(animsPanel);
            tabControl.TabPages.Add(animationsTab);

            // === Formatting Tab ===
            formattingTab = new TabPage("⚙️ Formatting");
            formattingTab.Padding = new Padding(10);
            
            var formattingPanel = new Panel { Dock = DockStyle.Fill };
            
            // Search box
            var formattingSearchLabel = new Label
            {
                Text = "🔍 Search:",
                AutoSize = true,
                Location = new Point(10, 10)
            };
            formattingPanel.Controls.Add(formattingSearchLabel);
            
            formattingSearchBox = new TextBox
            {
                Location = new Point(80, 7),
                Width = 250,
                Font = new Font("Segoe UI", 10F)
            };
            formattingSearchBox.TextChanged += OnFormattingSearchChanged;
            formattingPanel.Controls.Add(formattingSearchBox);
            
            // Copy button
            copyFormattingBtn = new Button
            {
                Text = "📋 Copy Selected",
                Location = new Point(350, 5),
                Width = 130,
                Height = 28
            };
            copyFormattingBtn.Click += OnCopyFormatting;
            formattingPanel.Controls.Add(copyFormattingBtn);
            
            // Formatting listbox
            formattingListBox = new ListBox
            {
                Location = new Point(10, 40),
                Size = new Size(640, 380),
                Font = new Font("Consolas", 10F),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ScrollAlwaysVisible = true
            };
            formattingPanel.Controls.Add(formattingListBox);
            
            formattingTab.Controls.Add(formattingPanel);
            tabControl.TabPages.Add(formattingTab);

            // === Bottom Panel with Re-scan and Close buttons ===
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 45,
                Padding = new Padding(10, 5, 10, 5)
            };
            
            var rescanBtn = new Button
            {
                Text = "🔄 Re-scan",
                Dock = DockStyle.Left,
                Width = 100
            };
            rescanBtn.Click += OnRescan;
            bottomPanel.Controls.Add(rescanBtn);
            
            var closeBtn = new Button
            {
                Text = "Close",
                Dock = DockStyle.Right,
                Width = 100
            };
            closeBtn.Click += (s, e) => Close();
            bottomPanel.Controls.Add(closeBtn);
            
            this.Controls.Add(bottomPanel);
            this.Controls.Add(tabControl);
            
            // Ensure tabControl fills remaining space
            tabControl.BringToFront();
        }

        private void OnRescan(object sender, EventArgs e)
        {
            // ForceRescan replaces the scanner's in-memory data, so the following LoadCapabilities
            // shows the new scan. Any scan failure lands in the catch below.
            try
            {
                // Show busy cursor
                Cursor.Current = Cursors.WaitCursor;
                
                // Force re-scan and cache update
                CapabilityScanner.ForceRescan(Globals.ThisAddIn.Application);
                
                // Reload the form data from the newly updated cache
                LoadCapabilities();
                
                // Restore cursor
                Cursor.Current = Cursors.Default;
                
                // Provide a success confirmation
                MessageBox.Show("Capabilities re-scanned and updated successfully.", "Scan Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The cursor is reset here as well, because an exception skips the reset inside
                // the try block.
                Cursor.Current = Cursors.Default;
                MessageBox.Show("Error during scan: " + ex.Message, "Scan Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LoadCapabilities()
        {
            // This returns the scanner's in-memory data, or else the cache file's contents, or
            // else null.
            var data = CapabilityScanner.LoadCachedCapabilities();
            if (data == null)
            {
                // Only the shapes and animations tabs get this message. The fields stay null, so a
                // later search clears the message and lists nothing.
                shapesListBox.Items.Add("No capabilities data found. Click 'Re-scan' in the ribbon.");
                animationsListBox.Items.Add("No capabilities data found. Click 'Re-scan' in the ribbon.");
                return;
            }
            
            allShapes = data.Shapes;
            allAnimations = data.Animations;
            // Only the formatting data falls back to an empty list, so its tab reads a count of
            // zero.
            allFormatting = data.FormattingConstants ?? new List<FormattingCapability>();
            
            // Update tab titles with counts
            shapesTab.Text = $"🔷 Shapes ({allShapes.Count})";
            animationsTab.Text = $"🎬 Animations ({allAnimations.Count})";
            formattingTab.Text = $"⚙️ Formatting ({allFormatting.Count})";
            
            // An empty filter lists every item, and repopulating clears the rows from an earlier
            // load.
            PopulateShapesList("");
            PopulateAnimationsList("");
            PopulateFormattingList("");
        }

        private void PopulateShapesList(string filter)
        {
            shapesListBox.Items.Clear();
            if (allShapes == null) return;
            
            // Both sides are lowered so matching ignores case; for example, typing Rect matches a
            // name that contains rectangle.
            string filterLower = filter.ToLower();
            foreach (var shape in allShapes)
            {
                if (string.IsNullOrEmpty(filter) || 
                    shape.Name.ToLower().Contains(filterLower) ||
                    shape.FriendlyName.ToLower().Contains(filterLower))
                {
                    // Format: ConstantName, ConstantValue, FriendlyName
                    shapesListBox.Items.Add($"{shape.Name},{shape.Value},{shape.FriendlyName}");
                }
            }
        }

        private void PopulateAnimationsList(string filter)
        {
            animationsListBox.Items.Clear();
            if (allAnimations == null) return;
            
            string filterLower = filter.ToLower();
            foreach (var anim in allAnimations)
            {
                // A missing category is shown and searched as Entrance, so the filter entr also
                // lists those rows.
                var category = anim.Category ?? "Entrance";
                if (string.IsNullOrEmpty(filter) || 
                    anim.Name.ToLower().Contains(filterLower) ||
                    anim.FriendlyName.ToLower().Contains(filterLower) ||
                    category.ToLower().Contains(filterLower))
                {
                    // Format: ConstantName, ConstantValue, FriendlyName, Category
                    animationsListBox.Items.Add($"{anim.Name},{anim.Value},{anim.FriendlyName},{category}");
                }
            }
        }

        private void OnShapeSearchChanged(object sender, EventArgs e)
        {
            // The whole list is rebuilt on each keystroke, which clears any selection.
            PopulateShapesList(shapesSearchBox.Text);
        }

        private void OnAnimSearchChanged(object sender, EventArgs e)
        {
            PopulateAnimationsList(animationsSearchBox.Text);
        }

        private void OnCopyShape(object sender, EventArgs e)
        {
            if (shapesListBox.SelectedItem != null)
            {
                // Extract just the constant name (first part before comma)
                string selected = shapesListBox.SelectedItem.ToString();
                // This keeps the text before the first comma, which is the constant name written
                // first by PopulateShapesList; a name containing a comma would be cut short.
                string name = selected.Split(',')[0].Trim();
                Clipboard.SetText(name);
                MessageBox.Show($"Copied: {name}", "Copied!", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Please select a shape first.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnCopyAnimation(object sender, EventArgs e)
        {
            if (animationsListBox.SelectedItem != null)
            {
                // Extract just the constant name (first part before comma)
                string selected = animationsListBox.SelectedItem.ToString();
                string name = selected.Split(',')[0].Trim();
                Clipboard.SetText(name);
                MessageBox.Show($"Copied: {name}", "Copied!", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Please select an animation first.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void PopulateFormattingList(string filter)
        {
            formattingListBox.Items.Clear();
            if (allFormatting == null) return;
            
            string filterLower = filter.ToLower();
            foreach (var fmt in allFormatting)
            {
                // A missing category is shown and matched as Other.
                var category = fmt.Category ?? "Other";
                if (string.IsNullOrEmpty(filter) || 
                    fmt.Name.ToLower().Contains(filterLower) ||
                    fmt.FriendlyName.ToLower().Contains(filterLower) ||
                    category.ToLower().Contains(filterLower))
                {
                    // Format: ConstantName, ConstantValue, FriendlyName, Category
                    formattingListBox.Items.Add($"{fmt.Name},{fmt.Value},{fmt.FriendlyName},{category}");
                }
            }
        }

        private void OnFormattingSearchChanged(object sender, EventArgs e)
        {
            PopulateFormattingList(formattingSearchBox.Text);
        }

        private void OnCopyFormatting(object sender, EventArgs e)
        {
            if (formattingListBox.SelectedItem != null)
            {
                string selected = formattingListBox.SelectedItem.ToString();
                // This uses the same first-comma split as the other copy handlers.
                string name = selected.Split(',')[0].Trim();
                Clipboard.SetText(name);
                MessageBox.Show($"Copied: {name}", "Copied!", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Please select a formatting constant first.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
