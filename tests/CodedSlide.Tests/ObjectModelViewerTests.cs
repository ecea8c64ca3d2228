/*
 * Opens the Object Model viewer from the ribbon and checks its tree. The checks cover the path
 * down from Application to Effect, the details label and the property and method lists shown for a
 * selected node, and search highlighting.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CodedSlide.Tests
{
    public class ObjectModelViewerTests : AddInTest
    {
        [Fact]
        public void BrowserShowsTheTreeFromApplicationToEffectDetailsAndSearch()
        {
            var host = StartHost(out _);
            ClickRibbon(host, "Object Model");
            var viewer = Track(Application.OpenForms.OfType<ObjectModelViewer>().Single());
            var tree = Field<TreeView>(viewer, "treeView");
            var details = Field<Label>(viewer, "detailsLabel");

            var root = tree.Nodes.Cast<TreeNode>().Single();
            Assert.Equal("📄 Application", root.Text);
            var path = new[] { "Presentations", "Presentation", "Slides", "Slide", "TimeLine", "Sequence", "Effect" };
            // Walks the tree by node key, one name per level; a missing middle level throws before
            // the NotNull check, and a missing Effect node fails it.
            var effect = path.Aggregate(root, (node, name) => node.Nodes[name]);
            Assert.NotNull(effect);

            // Selecting a node is what refreshes the details label and both lists.
            tree.SelectedNode = effect;
            Assert.StartsWith("📦 Effect (object)", details.Text);
            Assert.Contains("EffectType : MsoAnimEffect", Field<ListBox>(viewer, "propertiesList").Items.Cast<string>());
            Assert.Contains("Delete()", Field<ListBox>(viewer, "methodsList").Items.Cast<string>());

            tree.SelectedNode = effect.Nodes.Cast<TreeNode>().First(n => n.Text == "🔹 EffectType");
            Assert.StartsWith("🔹 Property: EffectType\r\nType: MsoAnimEffect", details.Text);
            tree.SelectedNode = effect.Nodes.Cast<TreeNode>().First(n => n.Text == "⚡ Delete()");
            Assert.StartsWith("⚡ Method: Delete()", details.Text);

            Field<TextBox>(viewer, "searchBox").Text = "effect";
            // Searching "effect" highlights matching nodes in yellow; the root, whose text lacks
            // the word, stays white.
            Assert.Equal(System.Drawing.Color.Yellow, effect.BackColor);
            Assert.Equal(System.Drawing.Color.White, root.BackColor);
        }
    }
}
