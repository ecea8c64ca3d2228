// Stand-in for the VSTO runtime (Microsoft.Office.Tools): the add-in base class with its Startup
// and Shutdown events and ribbon hook, and custom task panes. The stand-in host in
// stubs/PowerPointHost calls the public "host side" members below. Not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        public CustomTaskPaneCollection CustomTaskPanes { get; } = new CustomTaskPaneCollection();

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        // Host side: what Office and the VSTO runtime do with a loaded add-in.
        public IRibbonExtensibility RequestRibbon() => CreateRibbonExtensibilityObject();
        public void RaiseStartup() => Startup?.Invoke(this, EventArgs.Empty);
        public void RaiseShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title);
            panes.Add(pane);
            return pane;
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() => panes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CustomTaskPane
    {
        private bool visible;

        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
        }

        public UserControl Control { get; }
        public string Title { get; }
        public int Width { get; set; } = 300;

        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    /// <summary>Base of designer-made ribbons; Ribbon1 uses ribbon XML instead and only imports this namespace.</summary>
    public abstract class RibbonBase
    {
    }
}
