/*
 * Integration tests for the capability scan and its cache. Each test starts the add-in with
 * StartHost, then reads or rewrites capabilities.json in RoamingDir. They check what the scan
 * records, when the cache is reused or scanned again, and that cached constants reach the Python
 * executor. They also check that the Capabilities window shows, filters, copies and rescans the
 * constants. The expected counts are each enum's members minus its Mixed or zero value: 11 shapes,
 * 11 animations and 7 + 5 + 6 + 5 = 23 formatting constants.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace CodedSlide.Tests
{
    public class CapabilityTests : AddInTest
    {
        private static string CacheFile => Path.Combine(RoamingDir, "capabilities.json");

        private static CapabilitiesData ReadCache() => JsonConvert.DeserializeObject<CapabilitiesData>(File.ReadAllText(CacheFile));

        private static void WriteCache(CapabilitiesData data) => File.WriteAllText(CacheFile, JsonConvert.SerializeObject(data));

        /// <summary>
        /// msoShapeMixed (-2) is dropped from 12 shape types, leaving 11. msoAnimEffectCustom (0)
        /// is dropped the same way. A slide count of 0 shows that the scan left no slides behind.
        /// </summary>
        [Fact]
        public void ScanProbesEveryValidMemberAndLeavesThePresentationAsItWas()
        {
            StartHost(out var app);

            var data = ReadCache();
            Assert.Equal("16.0", data.OfficeVersion);
            Assert.Equal(0, app.ActivePresentation.Slides.Count);
            Assert.Equal(11, data.Shapes.Count);
            Assert.DoesNotContain(data.Shapes, s => s.Value <= 0);
            Assert.Contains(data.Shapes, s => s.Name == "msoShape5pointStar" && s.Value == 92 && s.FriendlyName == "5pointStar");
            Assert.Equal(11, data.Animations.Count);
            Assert.Contains(data.Animations, a => a.FriendlyName == "Fade" && a.Category == "Entrance");
            Assert.Contains(data.Animations, a => a.FriendlyName == "Spin" && a.Category == "Emphasis");
            Assert.Contains(data.Animations, a => a.FriendlyName == "PathCircle" && a.Category == "Motion Path");
            // The counts per category, in order, are 7 alignments, 5 anchors, 6 arrowheads and 5
            // line styles.
            Assert.Equal(new[] { 7, 5, 6, 5 }, new[] { "TextAlignment", "VerticalAnchor", "ArrowStyle", "LineStyle" }.Select(c => data.FormattingConstants.Count(f => f.Category == c)));
            Assert.Contains(data.FormattingConstants, f => f.Name == "ppAlignCenter" && f.FriendlyName == "Center");
        }

        [Fact]
        public void SecondStartLoadsTheCacheAndTheEditorInjectsIt()
        {
            StartHost(out _);
            var data = ReadCache();
            // No enum has the value 500, so a scan can't produce this entry. Seeing it in the
            // executor proves that the second start read the cache rather than scanning.
            data.Shapes.Add(new ShapeCapability("msoShapeFromCache", 500, "FromCache"));
            WriteCache(data);

            StartHost(out _);
            var result = Globals.ThisAddIn.GetPythonExecutor().Execute("print(msoShapeFromCache)");

            Assert.Equal("500", result.Output);
        }

        [Fact]
        public void CacheOfAnotherVersionOrWithoutFormattingConstantsIsScannedAgain()
        {
            StartHost(out _);
            var data = ReadCache();
            // A version other than the application's 16.0 must trigger a fresh scan, which writes
            // 16.0 back.
            data.OfficeVersion = "15.0";
            WriteCache(data);
            StartHost(out _);
            Assert.Equal("16.0", ReadCache().OfficeVersion);

            data = ReadCache();
            // An empty formatting list counts as an incomplete cache and is scanned again, back to
            // 23 entries.
            data.FormattingConstants.Clear();
            WriteCache(data);
            StartHost(out _);
            Assert.Equal(23, ReadCache().FormattingConstants.Count);
        }

        [Fact]
        public void CapabilitiesWindowShowsCountsSearchesCopiesAndRescans()
        {
            var host = StartHost(out _);
            string[] tabTitles = null;
            int starCount = 0;
            ShownDialog copied = null, rescanned = null;

            Modal.Answer(() => ClickRibbon(host, "Capabilities"), (Action<Form>)(viewer =>
            {
                tabTitles = Find<TabControl>(viewer, t => true).TabPages.Cast<TabPage>().Select(p => p.Text).ToArray();
                var shapes = Field<ListBox>(viewer, "shapesListBox");
                // Typing "star" filters the list to the four star shapes, in enum order. The first
                // of them is msoShape4pointStar, which the copy button then puts on the clipboard.
                Field<TextBox>(viewer, "shapesSearchBox").Text = "star";
                starCount = shapes.Items.Count;
                shapes.SelectedIndex = 0;
                copied = Modal.Answer(() => Field<Button>(viewer, "copyShapeBtn").PerformClick(), "OK").Single();
                // The cache is deleted before Re-scan, so that File.Exists afterwards proves the
                // rescan wrote it again.
                File.Delete(CacheFile);
                rescanned = Modal.Answer(() => Button(viewer, "🔄 Re-scan").PerformClick(), "OK").Single();
            }));

            Assert.Equal(new[] { "🔷 Shapes (11)", "🎬 Animations (11)", "⚙️ Formatting (23)" }, tabTitles);
            Assert.Equal(4, starCount);
            Assert.Equal("Copied: msoShape4pointStar", copied.Text);
            Assert.Equal("msoShape4pointStar", Clipboard.GetText());
            Assert.Equal("Scan Complete", rescanned.Caption);
            Assert.True(File.Exists(CacheFile));
        }
    }
}
