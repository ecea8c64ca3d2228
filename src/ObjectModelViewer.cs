/*
 * Shows a browsable tree of an object model read from a JSON resource file, with a details pane
 * for the selected node and a search box that highlights matches. LoadObjectModel fills objectData
 * from the file's objects array. BuildTreeView indexes those entries by name and expands them from
 * the Application entry through CreateObjectNode, storing each raw JSON entry in the node's Tag.
 * OnNodeSelected reads that Tag to pick a details view, and OnSearchChanged either rebuilds the
 * tree or recolours nodes in place.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace CodedSlide
{
    public class ObjectModelViewer : Form
    {
        private TreeView treeView;
        private Panel detailsPanel;
        private Label detailsLabel;
        private ListBox propertiesList;
        private ListBox methodsList;
        private TextBox searchBox;
        private SplitContainer splitContainer;
        /// <summary>
        /// Stays null when the file is absent or fails to load, and BuildTreeView then leaves the
        /// tree empty.
        /// </summary>
        private JArray objectData;

        public ObjectModelViewer()
        {
            InitializeComponent();
            LoadObjectModel();
        }

        /// <summary>
        /// WinForms docks controls in reverse z-order. The top panel and close button are therefore
        /// placed first, and splitContainer, brought to the front, fills the space left between
        /// them.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "PowerPoint Object Model Browser";
            this.Size = new System.Drawing.Size(900, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new System.Drawing.Font("Segoe UI", 10);
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.ShowInTaskbar = true;

            Panel topPanel = new Panel();
            topPanel.Dock = DockStyle.Top;
            topPanel.Height = 40;
            topPanel.Padding = new Padding(10, 8, 10, 5);

            Label searchLabel = new Label();
            searchLabel.Text = "🔍 Search:";
            searchLabel.AutoSize = true;
            searchLabel.Location = new System.Drawing.Point(10, 12);
            topPanel.Controls.Add(searchLabel);

            searchBox = new TextBox();
            searchBox.Location = new System.Drawing.Point(85, 8);
            searchBox.Width = 300;
            searchBox.Font = new System.Drawing.Font("Segoe UI", 10);
            searchBox.TextChanged += OnSearchChanged;
            topPanel.Controls.Add(searchBox);

            this.Controls.Add(topPanel);

            splitContainer = new SplitContainer();
            splitContainer.Dock = DockStyle.Fill;
            splitContainer.Panel1MinSize = 100;
            splitContainer.Panel2MinSize = 100;

            treeView = new TreeView();
            treeView.Dock = DockStyle.Fill;
            treeView.Font = new System.Drawing.Font("Segoe UI", 10);
            treeView.ShowLines = true;
            treeView.ShowPlusMinus = true;
            treeView.ShowRootLines = true;
            treeView.HideSelection = false;
            treeView.FullRowSelect = true;
            treeView.ItemHeight = 24;
            treeView.AfterSelect += OnNodeSelected;
            splitContainer.Panel1.Controls.Add(treeView);

            detailsPanel = new Panel();
            detailsPanel.Dock = DockStyle.Fill;
            detailsPanel.Padding = new Padding(10);
            detailsPanel.BackColor = System.Drawing.Color.White;

            detailsLabel = new Label();
            detailsLabel.Text = "Select an object to view details";
            detailsLabel.Dock = DockStyle.Top;
            detailsLabel.Height = 50;
            detailsLabel.Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold);
            detailsLabel.ForeColor = System.Drawing.Color.FromArgb(50, 50, 50);
            detailsPanel.Controls.Add(detailsLabel);

            Label propertiesHeader = new Label();
            propertiesHeader.Text = "🔹 Properties";
            propertiesHeader.Dock = DockStyle.Top;
            propertiesHeader.Height = 25;
            propertiesHeader.Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold);
            propertiesHeader.ForeColor = System.Drawing.Color.FromArgb(0, 100, 180);
            detailsPanel.Controls.Add(propertiesHeader);

            propertiesList = new ListBox();
            propertiesList.Dock = DockStyle.Top;
            propertiesList.Height = 200;
            propertiesList.Font = new System.Drawing.Font("Consolas", 9);
            propertiesList.ScrollAlwaysVisible = true;
            propertiesList.BorderStyle = BorderStyle.FixedSingle;
            detailsPanel.Controls.Add(propertiesList);

            Label methodsHeader = new Label();
            methodsHeader.Text = "⚡ Methods";
            methodsHeader.Dock = DockStyle.Top;
            methodsHeader.Height = 25;
            methodsHeader.Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold);
            methodsHeader.ForeColor = System.Drawing.Color.FromArgb(180, 100, 0);
            detailsPanel.Controls.Add(methodsHeader);

            methodsList = new ListBox();
            methodsList.Dock = DockStyle.Fill;
            methodsList.Font = new System.Drawing.Font("Consolas", 9);
            methodsList.ScrollAlwaysVisible = true;
            methodsList.BorderStyle = BorderStyle.FixedSingle;
            detailsPanel.Controls.Add(methodsList);

            splitContainer.Panel2.Controls.Add(detailsPanel);

            // Docking order: the label ends up on top, the methods list fills the rest
            detailsPanel.Controls.SetChildIndex(methodsList, 0);
            detailsPanel.Controls.SetChildIndex(methodsHeader, 1);
            detailsPanel.Controls.SetChildIndex(propertiesList, 2);
            detailsPanel.Controls.SetChildIndex(propertiesHeader, 3);
            detailsPanel.Controls.SetChildIndex(detailsLabel, 4);

            Button closeButton = new Button();
            closeButton.Text = "Close";
            closeButton.Dock = DockStyle.Bottom;
            closeButton.Height = 35;
            closeButton.Click += (s, e) => this.Close();
            this.Controls.Add(closeButton);

            this.Controls.Add(splitContainer);
            splitContainer.BringToFront();

            splitContainer.SplitterDistance = 300;
        }

        /// <summary>
        /// Expects a root object whose objects member is an array of entries with a name and
        /// optional type, description, children, properties and methods. An absent file shows a
        /// warning, and a parse or cast failure shows an error; either way the tree stays empty.
        /// </summary>
        private void LoadObjectModel()
        {
            try
            {
                // Try assembly location first
                string resourcePath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(ObjectModelViewer).Assembly.Location), 
                    "Resources", 
                    "ppt_object_model.json");

                // Also try BaseDirectory (for packaged VSTO)
                if (!System.IO.File.Exists(resourcePath))
                {
                    // Tried when the assembly's folder has no Resources copy; if neither exists,
                    // this path is the one reported.
                    resourcePath = System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        "Resources",
                        "ppt_object_model.json");
                }

                if (System.IO.File.Exists(resourcePath))
                {
                    string json = System.IO.File.ReadAllText(resourcePath);
                    var doc = JObject.Parse(json);
                    objectData = (JArray)doc["objects"];
                    BuildTreeView();
                }
                else
                {
                    MessageBox.Show("Object model data file not found.\r\n" + resourcePath, 
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading object model: " + ex.Message, 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BuildTreeView()
        {
            treeView.Nodes.Clear();
            if (objectData == null) return;

            // When two entries share a name, the later one wins. Entries never reached through
            // children from Application do not appear, and without an Application entry the tree
            // stays empty.
            var objectDict = new Dictionary<string, JToken>();
            
            // Index all objects first
            foreach (var obj in objectData)
            {
                objectDict[obj["name"].ToString()] = obj;
            }
            
            // Show Application as root (recursively contains everything else)
            if (objectDict.ContainsKey("Application"))
            {
                var appNode = CreateObjectNode(objectDict["Application"], objectDict);
                treeView.Nodes.Add(appNode);
                appNode.Expand();
            }
        }

        /// <summary>
        /// Recursively builds a fresh subtree for every child name that has an entry, so an object
        /// listed under two parents appears twice and unknown names are skipped. Under each node,
        /// child objects come first, then properties, then methods.
        /// </summary>
        private TreeNode CreateObjectNode(JToken obj, Dictionary<string, JToken> objectDict)
        {
            string name = obj["name"].ToString();
            string type = obj["type"]?.ToString() ?? "object";
            
            string prefix = type == "collection" ? "📁 " : "📄 ";
            var node = new TreeNode(prefix + name);
            node.Tag = obj;
            // Name holds the plain object name, while Text carries the icon prefix that the search
            // compares against.
            node.Name = name;

            // Add child objects/collections
            var children = obj["children"];
            if (children != null)
            {
                foreach (var child in children)
                {
                    string childName = child.ToString();
                    if (objectDict.ContainsKey(childName))
                    {
                        var childNode = CreateObjectNode(objectDict[childName], objectDict);
                        node.Nodes.Add(childNode);
                    }
                }
            }

            // Add properties
            var props = obj["properties"];
            if (props != null)
            {
                foreach (var prop in props)
                {
                    string propName = prop["name"].ToString();
                    var propNode = new TreeNode("🔹 " + propName);
                    propNode.Tag = prop;
                    propNode.ForeColor = System.Drawing.Color.FromArgb(0, 100, 180);
                    node.Nodes.Add(propNode);
                }
            }

            // Add methods
            var methods = obj["methods"];
            if (methods != null)
            {
                foreach (var method in methods)
                {
                    string methodName = method["name"].ToString();
                    var methodNode = new TreeNode("⚡ " + methodName + "()");
                    methodNode.Tag = method;
                    methodNode.ForeColor = System.Drawing.Color.FromArgb(180, 100, 0);
                    node.Nodes.Add(methodNode);
                }
            }

            return node;
        }

        /// <summary>
        /// Picks the view from the keys present. Any entry with properties is treated as an object;
        /// otherwise type plus description means a property, and description alone means a method.
        /// An entry matching none leaves the pane unchanged.
        /// </summary>
        private void OnNodeSelected(object sender, TreeViewEventArgs e)
        {
            if (e.Node == null || e.Node.Tag == null) return;

            var item = (JToken)e.Node.Tag;
            
            // Check if it's an object
            if (item["properties"] != null)
            {
                // It's an object definition
                ShowObjectDetails(item);
            }
            else if (item["type"] != null && item["description"] != null)
            {
                // It's a property
                ShowPropertyDetails(item);
            }
            else if (item["description"] != null)
            {
                // It's a method
                ShowMethodDetails(item);
            }
        }

        /// <summary>
        /// Lists each property as name : type, with an empty type when none is given, and each
        /// method as its name followed by ().
        /// </summary>
        private void ShowObjectDetails(JToken obj)
        {
            string name = obj["name"].ToString();
            string desc = obj["description"]?.ToString() ?? "";
            string type = obj["type"]?.ToString() ?? "object";

            detailsLabel.Text = $"📦 {name} ({type})\r\n{desc}";
            propertiesList.Items.Clear();
            methodsList.Items.Clear();

            // Properties
            var props = obj["properties"];
            if (props != null)
            {
                foreach (var prop in props)
                {
                    string propName = prop["name"].ToString();
                    string propType = prop["type"]?.ToString() ?? "";
                    propertiesList.Items.Add($"{propName} : {propType}");
                }
            }

            // Methods
            var methods = obj["methods"];
            if (methods != null)
            {
                foreach (var method in methods)
                {
                    string methodName = method["name"].ToString();
                    methodsList.Items.Add($"{methodName}()");
                }
            }
        }

        /// <summary>
        /// Both lists are cleared so rows from a previously selected object do not stay beside a
        /// property's details.
        /// </summary>
        private void ShowPropertyDetails(JToken prop)
        {
            string name = prop["name"].ToString();
            string type = prop["type"]?.ToString() ?? "";
            string desc = prop["description"]?.ToString() ?? "";

            detailsLabel.Text = $"🔹 Property: {name}\r\nType: {type}\r\n{desc}";
            propertiesList.Items.Clear();
            methodsList.Items.Clear();
        }

        private void ShowMethodDetails(JToken method)
        {
            string name = method["name"].ToString();
            string desc = method["description"]?.ToString() ?? "";

            detailsLabel.Text = $"⚡ Method: {name}()\r\n{desc}";
            propertiesList.Items.Clear();
            methodsList.Items.Clear();
        }

        private void OnSearchChanged(object sender, EventArgs e)
        {
            // Both sides are lowercased, since SearchAndHighlight lowercases node text too, so
            // matching ignores case.
            string searchText = searchBox.Text.ToLower().Trim();
            
            if (string.IsNullOrEmpty(searchText))
            {
                // Rebuilding clears every highlight and returns the tree to its first layout, with
                // only Application expanded.
                BuildTreeView();
                return;
            }

            // Suppresses repainting while the recursive pass recolours and expands nodes.
            treeView.BeginUpdate();
            SearchAndHighlight(treeView.Nodes, searchText);
            treeView.EndUpdate();
        }

        /// <summary>
        /// Matches a substring of the full node text, including the icon prefix and the () after
        /// method names, so a search for shape matches any node whose text contains Shape. Matches
        /// turn yellow and have all their ancestors expanded, while other nodes reset to white.
        /// Nodes expanded by earlier searches stay expanded.
        /// </summary>
        private void SearchAndHighlight(TreeNodeCollection nodes, string searchText)
        {
            foreach (TreeNode node in nodes)
            {
                string nodeText = node.Text.ToLower();
                
                if (nodeText.Contains(searchText))
                {
                    node.BackColor = System.Drawing.Color.Yellow;
                    // Expand parent nodes
                    TreeNode parent = node.Parent;
                    while (parent != null)
                    {
                        parent.Expand();
                        parent = parent.Parent;
                    }
                }
                else
                {
                    node.BackColor = System.Drawing.Color.White;
                }

                if (node.Nodes.Count > 0)
                {
                    SearchAndHighlight(node.Nodes, searchText);
                }
            }
        }
    }
}
