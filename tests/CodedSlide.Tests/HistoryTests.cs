/*
 * Tests the pane's History tab against history items that are saved before the host starts. The
 * constructor seeds an older and a newer generation, opens the pane and selects tab 3. Tests then
 * use double-clicks, the list's context menu and the tab's buttons, and check the list, the AI
 * Magic tab, the clipboard and the saved history file.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace CodedSlide.Tests
{
    public class HistoryTests : AddInTest
    {
        private readonly TabControl tabs;
        private readonly ListBox historyList;

        public HistoryTests()
        {
            // Saved before the host starts so the pane loads both at startup; the newer item is
            // saved second.
            HistoryManager.SaveItem("Older prompt", "print('older')", "gemini-1.5-pro", true);
            HistoryManager.SaveItem("Newer prompt", "print('newer')", "gemini-2.0-flash", false);
            ClickRibbon(StartHost(out _), "Code Editor");
            tabs = Field<TabControl>(Pane, "mainTabs");
            // Index 3 is the History tab, going by the tab order asserted below.
            tabs.SelectedIndex = 3;
            historyList = Field<ListBox>(Pane, "historyList");
        }

        [Fact]
        public void PaneHasTheAiAndHistoryTabsWithTheNewestGenerationFirst()
        {
            Assert.Equal(new[] { " Code Editor", " Pinned Snippets", " AI Magic", "History" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.Equal(new[] { "Newer prompt", "Older prompt" }, historyList.Items.Cast<PromptHistoryItem>().Select(i => i.UserPrompt));
            Assert.Equal("2 items", Field<Label>(Pane, "historyCountLabel").Text);
        }

        [Fact]
        public void DoubleClickAndLoadPromptPutTheGenerationBackIntoTheAiTab()
        {
            // Item 0 is the newest; double-clicking it switches to the AI Magic tab at index 2 and
            // puts its prompt in promptBox.
            DoubleClick(historyList, 0);
            Assert.Equal(2, tabs.SelectedIndex);
            Assert.Equal("Newer prompt", Field<RichTextBox>(Pane, "promptBox").Text);

            tabs.SelectedIndex = 3;
            ClickContextMenu(historyList, 1, "Load Prompt");
            Assert.Equal(2, tabs.SelectedIndex);
            Assert.Equal("print('older')", Field<RichTextBox>(Pane, "previewBox").Text);
        }

        [Fact]
        public void CopyDeleteExportAndClearActOnTheHistoryFile()
        {
            ClickContextMenu(historyList, 1, "Copy Code");
            Assert.Equal("print('older')", Clipboard.GetText());

            // Deleting item 0 removes the newer item, leaving only the older one in the file.
            ClickContextMenu(historyList, 0, "Delete");
            Assert.Equal("Older prompt", ReadHistory().Single().UserPrompt);

            string export = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            // The save dialog is answered with a random path in the temp folder.
            Modal.Answer(() => Button(Pane, "Export JSON").PerformClick(), export);
            Assert.Equal("Older prompt", JsonConvert.DeserializeObject<PromptHistoryItem[]>(File.ReadAllText(export)).Single().UserPrompt);

            Modal.Answer(() => Button(Pane, "[X] Clear All History").PerformClick(), "Yes");
            Assert.Empty(ReadHistory());
            Assert.Empty(historyList.Items);
        }
    }
}
