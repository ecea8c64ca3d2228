/*
 * Tests LicenseManager's fifteen-day testing period. WriteInstallDate backdates the stored start,
 * and the tests check the message and the remaining day count, plus the figure shown in the About
 * dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CodedSlide.Tests
{
    public class TestingPeriodTests : AddInTest
    {
        [Fact]
        public void FirstStartBeginsFifteenDays()
        {
            // With no record yet, validation starts a new period.
            Assert.True(LicenseManager.ValidateTrial(out string message));
            Assert.Equal("Testing Period started. You have 15 days remaining.", message);
            Assert.Equal(15, LicenseManager.GetRemainingDays());
        }

        [Fact]
        public void PeriodHoldsThroughDayFifteenAndEndsAfterIt()
        {
            // 15.5 days in is still valid with 0 days left; 16.5 days in is expired, and the
            // remaining count stays at 0 rather than going negative.
            WriteInstallDate(DateTime.Now.AddDays(-15.5));
            Assert.True(LicenseManager.ValidateTrial(out string lastDay));
            Assert.Equal("Testing Period Valid. 0 days remaining.", lastDay);

            WriteInstallDate(DateTime.Now.AddDays(-16.5));
            Assert.False(LicenseManager.ValidateTrial(out string expired));
            Assert.Contains("expired", expired);
            Assert.Equal(0, LicenseManager.GetRemainingDays());
        }

        [Fact]
        public void UnreadableRecordStartsANewPeriod()
        {
            Directory.CreateDirectory(RoamingDir);
            File.WriteAllText(Path.Combine(RoamingDir, "sys_config.dat"), "not base64 at all");

            // An unreadable record counts as a fresh period, but the message says Valid rather
            // than started.
            Assert.True(LicenseManager.ValidateTrial(out string message));
            Assert.Equal("Testing Period Valid. 15 days remaining.", message);
        }

        [Fact]
        public void AboutShowsTheDaysLeft()
        {
            WriteInstallDate(DateTime.Now.AddDays(-3.5));
            var host = StartHost(out _);
            string about = null;

            // The callback captures the text of the first label it finds in the dialog.
            Modal.Answer(() => ClickRibbon(host, "About"), (Action<Form>)(dialog => about = Find<Label>(dialog, l => true).Text));

            Assert.StartsWith("CodedSlide\r\nVersion 1.0.0", about);
            // 3.5 days into the fifteen shows 12 days remaining.
            Assert.EndsWith("Testing period: 12 days remaining", about);
        }
    }
}
