/*
 * A modal dialog that loads the Gemini key and model name from user settings. Save writes both
 * back and persists them. Cancel leaves the settings untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CodedSlide
{
    /// <summary>
    /// Gemini API key and model for the AI Magic tab, kept in the add-in's user settings.
    /// </summary>
    public class AiSettingsDialog : Form
    {
        private TextBox apiKeyBox;
        private ComboBox modelBox;

        public AiSettingsDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "AI Settings";
            this.Size = new Size(460, 240);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 10F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;

            this.Controls.Add(new Label { Text = "Gemini API Key:", AutoSize = true, Location = new Point(15, 15) });
            apiKeyBox = new TextBox
            {
                Location = new Point(15, 40),
                Width = 410,
                UseSystemPasswordChar = true,
                Text = Properties.Settings.Default.GeminiApiKey
            };
            this.Controls.Add(apiKeyBox);

            this.Controls.Add(new Label { Text = "Model:", AutoSize = true, Location = new Point(15, 75) });
            modelBox = new ComboBox
            {
                Location = new Point(15, 100),
                Width = 410,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The display names that CodeEditorTaskPane.GenerateButton_Click maps to model ids
            modelBox.Items.AddRange(new object[] { "Gemini 2.0 Flash (Fast)", "Gemini 1.5 Pro (Smart)", "Gemini 2.0 Pro Exp (Expert)" });
            modelBox.SelectedItem = Properties.Settings.Default.GeminiModel;
            if (modelBox.SelectedIndex < 0)
                modelBox.SelectedIndex = 0;
            this.Controls.Add(modelBox);

            var saveButton = new Button { Text = "Save", Location = new Point(240, 145), Size = new Size(90, 30) };
            saveButton.Click += SaveButton_Click;
            var cancelButton = new Button { Text = "Cancel", Location = new Point(335, 145), Size = new Size(90, 30), DialogResult = DialogResult.Cancel };
            this.Controls.Add(saveButton);
            this.Controls.Add(cancelButton);
            this.AcceptButton = saveButton;
            this.CancelButton = cancelButton;
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            Properties.Settings.Default.GeminiApiKey = apiKeyBox.Text.Trim();
            // SelectedItem is never null here, because the constructor falls back to the first
            // entry when the saved name isn't in the list.
            Properties.Settings.Default.GeminiModel = modelBox.SelectedItem.ToString();
            Properties.Settings.Default.Save();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
