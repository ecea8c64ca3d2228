/*
 * The VSTO entry class that connects the add-in to PowerPoint. Startup checks the trial, then
 * scans or loads the capability cache. It then creates the code editor and registers it as a
 * 600-pixel custom task pane. The ribbon object comes from CreateRibbonExtensibilityObject and is
 * kept so that RefreshRibbon can reach it. The other public methods let other code show the pane
 * or drive the editor through this instance.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Office = Microsoft.Office.Core;

namespace CodedSlide
{
    public partial class ThisAddIn
    {
        private Ribbon1 ribbon;
        private CodeEditorTaskPane codeEditorPane;
        private CustomTaskPane codeEditorTaskPane;

        /// <summary>
        /// Set once at startup. When the trial has expired, the message box only warns and loading
        /// still carries on.
        /// </summary>
        public bool IsTrialExpired { get; private set; }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            IsTrialExpired = !LicenseManager.ValidateTrial(out string message);
            if (IsTrialExpired)
            {
                MessageBox.Show(message, "Testing Period Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Before the editor: its PythonExecutor injects the cached constants when it initializes
            CapabilityScanner.ScanAndCacheCapabilities(Application);

            codeEditorPane = new CodeEditorTaskPane();
            codeEditorTaskPane = this.CustomTaskPanes.Add(codeEditorPane, "Python Code Editor");
            codeEditorTaskPane.Width = 600;
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            ribbon = new Ribbon1();
            return ribbon;
        }

        /// <summary>
        /// Valid only after Startup. Before it the pane fields are null, so this method and the
        /// next two throw, while GetPythonExecutor and RefreshRibbon give null or do nothing.
        /// </summary>
        public void ShowTaskPane()
        {
            codeEditorTaskPane.Visible = true;
        }

        public void LoadCodeInEditor(string code)
        {
            codeEditorPane.SetEditorCode(code);
        }

        public void TriggerPinToRibbon()
        {
            codeEditorPane.PinToRibbon();
        }

        public PythonExecutor GetPythonExecutor()
        {
            return codeEditorPane?.GetPythonExecutor();
        }

        public void RefreshRibbon()
        {
            ribbon?.RefreshRibbon();
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
