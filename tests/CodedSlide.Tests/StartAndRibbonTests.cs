/*
 * Tests what starting the add-in leaves behind and how the ribbon behaves. Startup must write its
 * records under RoamingDir and create a hidden task pane. The ribbon has six fixed buttons plus
 * one per saved pin, and pins live in ribbon_pins.json under LocalDir. Pin files written before
 * StartHost are loaded at startup.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace CodedSlide.Tests
{
    public class StartAndRibbonTests : AddInTest
    {
        [Fact]
        public void StartStartsTheTestingPeriodScansCapabilitiesAndShowsTheRibbon()
        {
            // No answers are given, so an empty list shows that startup raised no popup.
            var dialogs = Modal.Answer(() => StartHost(out _));

            Assert.Empty(dialogs);
            Assert.True(File.Exists(Path.Combine(RoamingDir, "sys_config.dat")));
            Assert.True(File.Exists(Path.Combine(RoamingDir, "capabilities.json")));
            Assert.False(Globals.ThisAddIn.IsTrialExpired);
            var pane = Globals.ThisAddIn.CustomTaskPanes.Single();
            Assert.Equal("Python Code Editor", pane.Title);
            Assert.False(pane.Visible);
        }

        [Fact]
        public void RibbonHasEveryButtonAndNoScriptButtonWhileNothingIsPinned()
        {
            var host = StartHost(out _);

            Assert.Equal(new[] { "Code Editor", "Pin to Ribbon", "Capabilities", "Object Model", "AI Settings", "About" }, RibbonButtons(host));
        }

        [Fact]
        public void CodeEditorButtonShowsTheTaskPane()
        {
            var host = StartHost(out _);

            ClickRibbon(host, "Code Editor");

            Assert.True(Globals.ThisAddIn.CustomTaskPanes.Single().Visible);
        }

        [Fact]
        public void PinnedScriptGetsARibbonButtonThatRunsEditsAndDeletes()
        {
            var host = StartHost(out var app);
            // Pin to Ribbon takes whatever code is in the editor at that moment.
            Pane.SetEditorCode("add_slide(ppLayoutBlank)\nprint(presentation.Slides.Count)");

            Modal.Answer(() => ClickRibbon(host, "Pin to Ribbon"), "Blank slide");
            // The new button is found by the pin's name; running it adds one slide and its popup
            // reports the printed count, so the popup shows "Output: 1".
            var runDialogs = Modal.Answer(() => ClickRibbon(host, "Blank slide"), "OK");

            Assert.Equal("Blank slide", JsonConvert.DeserializeObject<RibbonPin[]>(File.ReadAllText(Path.Combine(LocalDir, "ribbon_pins.json"))).Single().Name);
            Assert.Equal(1, app.ActivePresentation.Slides.Count);
            Assert.Equal("Output: 1", runDialogs.Single().ToString());

            // The editor is cleared first so that Edit visibly loads the pin's code back.
            Pane.SetEditorCode("");
            Modal.Answer(() => ClickRibbon(host, "Blank slide", "Edit"), "OK");
            Assert.Equal("add_slide(ppLayoutBlank)\nprint(presentation.Slides.Count)", Field<RichTextBox>(Pane, "editorTextBox").Text);

            Modal.Answer(() => ClickRibbon(host, "Blank slide", "Delete"), "Yes");
            Assert.DoesNotContain("Blank slide", RibbonButtons(host));
        }

        [Fact]
        public void PinToRibbonIsRefusedAtEightPins()
        {
            // Eight pins are already at the limit.
            var pins = Enumerable.Range(1, 8).Select(i => new RibbonPin { Name = "Script " + i, Code = "print(1)" });
            Directory.CreateDirectory(LocalDir);
            File.WriteAllText(Path.Combine(LocalDir, "ribbon_pins.json"), JsonConvert.SerializeObject(pins));
            var host = StartHost(out _);

            var dialogs = Modal.Answer(() => ClickRibbon(host, "Pin to Ribbon"), "OK");

            Assert.Equal("Limit Reached", dialogs.Single().Caption);
            // Six fixed buttons plus eight pin buttons make 14; the refused ninth pin adds none.
            Assert.Equal(14, RibbonButtons(host).Length);
        }

        [Fact]
        public void ExpiredTestingPeriodIsShownAtStartAndRefusesRibbonRuns()
        {
            // Twenty days back is past the fifteen-day period, so startup shows an expiry popup
            // and the pinned run is refused.
            WriteInstallDate(DateTime.Now.AddDays(-20));
            Directory.CreateDirectory(LocalDir);
            File.WriteAllText(Path.Combine(LocalDir, "ribbon_pins.json"), JsonConvert.SerializeObject(new[] { new RibbonPin { Name = "Add", Code = "add_slide(ppLayoutBlank)" } }));
            // Declared here because they are assigned inside the lambda.
            PowerPointHost.HostWindow host = null;
            Microsoft.Office.Interop.PowerPoint.Application app = null;
            var startDialogs = Modal.Answer(() => host = StartHost(out app), "OK");

            var runDialogs = Modal.Answer(() => ClickRibbon(host, "Add"), "OK");

            Assert.Contains("expired", startDialogs.Single().Text);
            Assert.Equal("Testing Period Expired", runDialogs.Single().Caption);
            // The refused run leaves the empty presentation untouched.
            Assert.Equal(0, app.ActivePresentation.Slides.Count);
        }
    }
}
