/*
 * Tests the add-in's Python code editor pane in a started PowerPoint host. Each test instance
 * starts a host and opens the pane from the ribbon. Tests then either click pane controls, found
 * by field name, with popups answered through Modal.Answer, or run code directly through the
 * add-in's shared executor and check the ExecutionResult. Pinned snippets are also checked against
 * their saved pins.json file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace CodedSlide.Tests
{
    public class EditorTests : AddInTest
    {
        private Microsoft.Office.Interop.PowerPoint.Application app;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own host, its own app
        /// and an already open pane.
        /// </summary>
        public EditorTests()
        {
            ClickRibbon(StartHost(out app), "Code Editor");
        }

        private RichTextBox Editor => Field<RichTextBox>(Pane, "editorTextBox");
        /// <summary>
        /// Returns a snapshot of the console text taken at the moment it is read.
        /// </summary>
        private string Console => Field<RichTextBox>(Pane, "consoleTextBox").Text;

        private ExecutionResult Run(string code)
        {
            // The global executor is pointed at this test's active presentation before every run,
            // so scripts change the same slides the asserts inspect.
            var executor = Globals.ThisAddIn.GetPythonExecutor();
            executor.UpdatePresentation(app.ActivePresentation);
            return executor.Execute(code);
        }

        [Fact]
        public void RunButtonRunsTheDefaultScriptAgainstTheActivePresentation()
        {
            Button(Pane, " Run Code").PerformClick();

            // The editor's default script must print this message and give the first slide this
            // title.
            Assert.Contains("Slide created!", Console);
            Assert.Equal("My First Slide", app.ActivePresentation.Slides[1].Shapes.Title.TextFrame.TextRange.Text);
        }

        [Fact]
        public void CtrlEnterRunsAndAnErrorGoesToTheConsoleAndAPopup()
        {
            Editor.Text = "undefined_name";

            // Ctrl+Enter is sent by raising the editor's OnKeyDown directly, and the single error
            // popup is answered with OK.
            var dialogs = Modal.Answer(() => Raise(Editor, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Enter)), "OK");

            Assert.Equal("Python Code Editor - Error", dialogs.Single().Caption);
            Assert.Contains("name 'undefined_name' is not defined", dialogs.Single().Text);
            Assert.Contains("name 'undefined_name' is not defined", Console);
        }

        [Fact]
        public void RunIsRefusedWithoutAnOpenPresentation()
        {
            app.ActivePresentation.Close();

            var dialogs = Modal.Answer(() => Button(Pane, " Run Code").PerformClick(), "OK");

            Assert.Contains("No presentation is open", dialogs.Single().Text);
        }

        [Fact]
        public void ScriptsGetTheLayoutShapeAnimationFormattingAndColourConstants()
        {
            // add_slide makes a title slide, then a blank slide is inserted at position 1, which
            // moves the title slide to index 2 and brings the slide count to 2.
            var result = Run(@"s = add_slide(ppLayoutTitle)
presentation.Slides.Add(1, ppLayoutBlank)
shape = s.Shapes.AddShape(msoShapeRectangle, 10, 10, 100, 50)
s.TimeLine.MainSequence.AddEffect(shape, msoAnimEffectFade)
print(ppLayoutTitle == PpSlideLayout.ppLayoutTitle)
print(ppLayoutComparison)
print(PpSlideLayout.ppLayoutContentWithCaption)
print(presentation.Slides.Count)
print(msoShapeOval)
print(MsoShapes.msoShapeRectangle)
print(msoShapeStar == msoShape5pointStar)
print(MsoAnimations.msoAnimEffectSpin)
print(ppAlignCenter)
print(msoAnchorMiddle)
print(RED)");

            Assert.True(result.Success, result.ErrorMessage);
            // Expected lines follow the prints in order, e.g. ppLayoutComparison gives 34 and RED
            // gives 255; carriage returns are stripped before comparing.
            Assert.Equal("True\n34\n35\n2\n9\n1\nTrue\n61\n2\n3\n255", result.Output.Replace("\r", ""));
            Assert.Equal(2, app.ActivePresentation.Slides[2].Shapes.Count);
        }

        [Fact]
        public void HelpersAndShimsWork()
        {
            string textFile = Path.GetTempFileName();
            File.WriteAllText(textFile, "fetched text");
            var result = Run($@"print(fetch('{new Uri(textFile)}'))
print(len(open(download_image('{new Uri(textFile)}'), 'rb').read()))
print(json.loads('{{""a"": 5}}')['a'])
print(json.dumps([1, 2]))
print(random.randint(3, 3))
import math
print(math.floor(2.5))");

            Assert.True(result.Success, result.ErrorMessage);
            // "fetched text" is 12 characters written without a byte-order mark, so the downloaded
            // copy reads back as 12 bytes; json.dumps must print [1,2] without a space.
            Assert.Equal("fetched text\n12\n5\n[1,2]\n3\n2", result.Output.Replace("\r", ""));
        }

        [Fact]
        public void SandboxBlocksImportsRestrictedPatternsAndFileWrites()
        {
            // Each blocked kind of operation fails with its own message, while reading the same
            // file in binary mode still succeeds.
            Assert.Contains("is not allowed for security reasons", Run("import subprocess").ErrorMessage);
            Assert.Contains("Only safe modules are permitted", Run("import sqlite3").ErrorMessage);
            Assert.Contains("restricted operations", Run("eval('1 + 1')").ErrorMessage);
            string file = Path.GetTempFileName();
            Assert.Contains("File Write Access is DENIED", Run($"open(r'{file}', 'w')").ErrorMessage);
            Assert.True(Run($"open(r'{file}', 'rb').read()").Success);
            // What the sandbox's own setup keeps is out of the scripts' reach
            Assert.Contains("'_original_import' is not defined", Run("_original_import('sys')").ErrorMessage);
            Assert.Contains("'sys' is not defined", Run("sys.modules").ErrorMessage);
            Assert.Contains("'_original_open' is not defined", Run($"_original_open(r'{file}', 'w')").ErrorMessage);
        }

        [Fact]
        public void PinnedSnippetIsKeptAndCanBeLoadedRunRenamedAndDeleted()
        {
            var pinsList = Field<ListBox>(Pane, "pinsList");
            Editor.Text = "add_slide(ppLayoutBlank)";
            Modal.Answer(() => Button(Pane, " Pin Code").PerformClick(), "Blank");
            Editor.Text = "";

            // Answering No only loads the pin into the editor, while Yes also runs it, which is
            // why exactly one slide exists afterwards.
            Modal.Answer(() => DoubleClick(pinsList, 0), "No");
            Assert.Equal("add_slide(ppLayoutBlank)", Editor.Text);
            Modal.Answer(() => DoubleClick(pinsList, 0), "Yes");
            Assert.Equal(1, app.ActivePresentation.Slides.Count);

            Modal.Answer(() => ClickContextMenu(pinsList, 0, "✏️ Rename"), "Blank slide");
            Assert.Equal("Blank slide", ReadPins().Single().Name);

            Modal.Answer(() => ClickContextMenu(pinsList, 0, "🗑️ Delete"), "Yes");
            Assert.Empty(ReadPins());
            Assert.Empty(pinsList.Items);
        }

        private static CodePin[] ReadPins()
        {
            // Reads the saved pins.json from LocalDir, so these checks cover what was persisted
            // and not only what the list shows.
            return JsonConvert.DeserializeObject<CodePin[]>(File.ReadAllText(Path.Combine(LocalDir, "pins.json")));
        }
    }
}
