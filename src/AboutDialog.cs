/*
 * Builds a fixed-size modal About window showing the assembly version and the remaining trial days
 * from LicenseManager.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CodedSlide
{
    /// <summary>
    /// Name, version and the days left of the testing period.
    /// </summary>
    public class AboutDialog : Form
    {
        public AboutDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "About CodedSlide";
            this.Size = new Size(420, 250);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 10F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;

            var version = typeof(AboutDialog).Assembly.GetName().Version;
            var infoLabel = new Label
            {
                Text = $"CodedSlide\r\nVersion {version}\r\n\r\n" +
                       "Write, pin or generate IronPython scripts and run them against your presentation.\r\n\r\n" +
                       $"Testing period: {LicenseManager.GetRemainingDays()} days remaining",
                Dock = DockStyle.Fill,
                Padding = new Padding(15)
            };

            var okButton = new Button { Text = "OK", Dock = DockStyle.Bottom, Height = 35, DialogResult = DialogResult.OK };
            this.Controls.Add(infoLabel);
            this.Controls.Add(okButton);
            this.AcceptButton = okButton;
        }
    }
}
