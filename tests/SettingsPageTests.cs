/*
 * Each test drives a main window's settings pages. The theme choice must carry over to later
 * windows, Temp cleanup must spare files edited after the scan, and the update check must refuse
 * this unsigned build.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Atlas.Tests
{
    /// <summary>
    /// Settings, updates and Temp cleanup, each run from the main window.
    /// </summary>
    public class SettingsPageTests
    {
        [Fact]
        public void LightThemeIsSavedAndAppliedByTheNextWindow()
        {
            using (var ui = Ui.Open(false)) Ui.Find<RadioButton>(Ui.Page(ui, 6), "Light theme").Checked = true;
            using (var again = Ui.Open(false))
            {
                // The first window is disposed before this one opens, so its bright background
                // comes from the saved setting.
                Assert.True(again.BackColor.GetBrightness() > .8f);
                // Sets the dark theme back, so the last window must open dark again.
                Ui.Find<RadioButton>(Ui.Page(again, 6), "Dark theme").Checked = true;
            }
            using (var dark = Ui.Open(false)) Assert.True(dark.BackColor.GetBrightness() < .3f);
        }

        [Fact]
        public void CleanRemovesScannedFilesAndKeepsOnesChangedSinceTheScan()
        {
            // A unique folder under the system Temp path holds the two test files.
            string temp = Path.Combine(Path.GetTempPath(), "atlas-clean-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            string old = Path.Combine(temp, "old.tmp"), changed = Path.Combine(temp, "changed.tmp");
            File.WriteAllText(old, "stale"); File.WriteAllText(changed, "stale");
            using (var ui = Ui.Open())
            {
                var page = Ui.Page(ui, 7);
                Assert.Contains("files", Ui.Press(ui, page, "Scan Temp"));
                // Editing changed.tmp after the scan means Clean must leave it in place while
                // removing old.tmp.
                File.AppendAllText(changed, " and edited");
                Assert.StartsWith("Removed", Ui.Press(ui, page, "Clean"));
            }
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(changed));
        }

        [Fact]
        public void UpdateCheckOfAnUnsignedBuildIsRefused()
        {
            using (var ui = Ui.Open())
                Assert.Contains("no valid publisher signature", Ui.Press(ui, Ui.Page(ui, 10), "Check for updates"));
        }
    }
}
