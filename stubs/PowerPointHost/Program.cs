// Stand-in for PowerPoint and the VSTO runtime: a window that loads the CodedSlide add-in as
// PowerPoint would. It opens one blank presentation, builds the add-in's ribbon from its
// customUI XML (callbacks found by name on the ribbon object), raises Startup and Shutdown, and
// docks visible custom task panes at the right. It lists the slides instead of drawing them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace PowerPointHost
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            var app = new PowerPoint.Application();
            app.Presentations.Add();
            Application.Run(new HostWindow(app, new CodedSlide.ThisAddIn(app)));
        }
    }

    public class HostWindow : Form
    {
        private readonly PowerPoint.Application app;
        private readonly AddInBase addIn;
        private readonly object ribbon;
        private readonly ToolStrip ribbonBar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Font = new Font("Segoe UI", 10F) };
        private readonly ListBox slideList = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F) };
        // Each ribbon item with the XML element that gives its label and the one that gives its visibility
        private readonly List<(ToolStripItem Item, XElement LabelSource, XElement VisibleSource)> boundItems = new List<(ToolStripItem, XElement, XElement)>();

        public HostWindow(PowerPoint.Application app, AddInBase addIn)
        {
            this.app = app;
            this.addIn = addIn;
            Text = "PowerPoint (stand-in) - Presentation1";
            Size = new Size(1400, 850);

            var extensibility = addIn.RequestRibbon();
            ribbon = extensibility;
            var customUI = XDocument.Parse(extensibility.GetCustomUI("Microsoft.PowerPoint.Presentation"));

            addIn.RaiseStartup();
            foreach (var pane in addIn.CustomTaskPanes)
                pane.VisibleChanged += (s, e) => ShowPane(pane);
            FormClosed += (s, e) => addIn.RaiseShutdown();

            BuildRibbon(customUI);
            Controls.Add(slideList);
            Controls.Add(ribbonBar);
            var onLoad = (string)customUI.Root.Attribute("onLoad");
            if (onLoad != null)
                Callback(onLoad, new RibbonUI(RefreshRibbon));
            RefreshRibbon();

            var slideTimer = new Timer { Interval = 500 };
            slideTimer.Tick += (s, e) => RefreshSlides();
            slideTimer.Start();
        }

        private void BuildRibbon(XDocument customUI)
        {
            foreach (var tab in customUI.Descendants().Where(e => e.Name.LocalName == "tab"))
            {
                ribbonBar.Items.Add(new ToolStripLabel("[" + (string)tab.Attribute("label") + "]") { Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
                foreach (var group in tab.Elements().Where(e => e.Name.LocalName == "group"))
                {
                    ribbonBar.Items.Add(new ToolStripSeparator());
                    ribbonBar.Items.Add(new ToolStripLabel((string)group.Attribute("label") + ":") { ForeColor = Color.Gray });
                    foreach (var control in group.Elements())
                        ribbonBar.Items.Add(BuildControl(control));
                }
            }
        }

        /// <summary>
        /// Every control other than a splitButton becomes a plain button, so toggle buttons, menus
        /// and galleries lose the behaviour Office gives them.
        /// </summary>
        private ToolStripItem BuildControl(XElement element)
        {
            if (element.Name.LocalName == "splitButton")
            {
                var main = element.Elements().First(e => e.Name.LocalName == "button");
                var split = new ToolStripSplitButton();
                split.ButtonClick += (s, e) => OnAction(main);
                Bind(split, main, element);
                foreach (var menuButton in element.Descendants().Where(e => e.Name.LocalName == "button" && e != main))
                {
                    var menuItem = new ToolStripMenuItem();
                    menuItem.Click += (s, e) => OnAction(menuButton);
                    Bind(menuItem, menuButton, menuButton);
                    split.DropDownItems.Add(menuItem);
                }
                return split;
            }
            var button = new ToolStripButton();
            button.Click += (s, e) => OnAction(element);
            Bind(button, element, element);
            return button;
        }

        private void Bind(ToolStripItem item, XElement labelSource, XElement visibleSource)
        {
            boundItems.Add((item, labelSource, visibleSource));
        }

        /// <summary>
        /// This stub calls every getLabel and getVisible callback at once on each call, including
        /// each Invalidate. Office only marks the ribbon invalid and calls the callbacks when it
        /// next draws the controls.
        /// </summary>
        private void RefreshRibbon()
        {
            foreach (var (item, labelSource, visibleSource) in boundItems)
            {
                var getLabel = (string)labelSource.Attribute("getLabel");
                item.Text = getLabel != null ? (string)Callback(getLabel, ControlFor(labelSource)) : (string)labelSource.Attribute("label");
                var getVisible = (string)visibleSource.Attribute("getVisible");
                // A static visible attribute is ignored, so visible="false" still shows the
                // control, unlike in Office.
                item.Visible = getVisible == null || (bool)Callback(getVisible, ControlFor(visibleSource));
            }
        }

        private void OnAction(XElement element)
        {
            Callback((string)element.Attribute("onAction"), ControlFor(element));
        }

        private static IRibbonControl ControlFor(XElement element)
        {
            return new RibbonControl((string)element.Attribute("id"), (string)element.Attribute("tag"));
        }

        // Office finds ribbon callbacks by name on the object that the add-in returned
        private object Callback(string name, object argument)
        {
            return ribbon.GetType().GetMethod(name).Invoke(ribbon, new[] { argument });
        }

        private void ShowPane(CustomTaskPane pane)
        {
            var frame = pane.Control.Parent;
            if (frame == null)
            {
                frame = new Panel { Dock = DockStyle.Right, Width = pane.Width };
                var close = new Button { Text = "X", Dock = DockStyle.Right, Width = 30, FlatStyle = FlatStyle.Flat };
                close.Click += (s, e) => pane.Visible = false;
                var header = new Label { Text = pane.Title, Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
                header.Controls.Add(close);
                pane.Control.Dock = DockStyle.Fill;
                frame.Controls.Add(pane.Control);
                frame.Controls.Add(header);
                Controls.Add(frame);
                frame.BringToFront();
                slideList.BringToFront();
            }
            frame.Visible = pane.Visible;
        }

        private void RefreshSlides()
        {
            if (app.Presentations.Count == 0)
            {
                slideList.Items.Clear();
                return;
            }
            var slides = app.ActivePresentation.Slides;
            var lines = new List<string>();
            for (int i = 1; i <= slides.Count; i++)
            {
                string title;
                try { title = slides[i].Shapes.Title.TextFrame.TextRange.Text; }
                catch (InvalidOperationException) { title = "(no title)"; }
                lines.Add($"Slide {i}: {title}   [{slides[i].Shapes.Count} shapes]");
            }
            if (!lines.SequenceEqual(slideList.Items.Cast<string>()))
            {
                slideList.Items.Clear();
                slideList.Items.AddRange(lines.ToArray());
            }
        }

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id, string tag) { Id = id; Tag = tag; }
            public string Id { get; }
            public string Tag { get; }
        }

        private class RibbonUI : IRibbonUI
        {
            private readonly Action invalidate;
            public RibbonUI(Action invalidate) { this.invalidate = invalidate; }
            public void Invalidate() => invalidate();
        }
    }
}
