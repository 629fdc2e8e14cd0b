/*
 * Calls Program.Main with the flags of an unattended run and checks its exit code and the files it
 * writes. The cases are a scheduled backup driven by a plan file, a page preview image, and a
 * silent uninstall that is refused.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace Atlas.Tests
{
    /// <summary>
    /// The unattended modes, run through Program.Main's own argument handling.
    /// </summary>
    public class ModeTests
    {
        [Fact]
        public void ScheduledRunBacksUpAndVerifiesThePlan()
        {
            string root = Ui.Folder("scheduled"), source = Ui.Source(root), vault = Path.Combine(root, "vault");
            using (var v = new Vault(vault, "Scheduled test password", true, true)) v.Backup(new[] { source }, s => { }, CancellationToken.None);
            Directory.CreateDirectory(Settings.Folder);
            // Writes the plan that --scheduled reads, built from the source, the vault, its
            // password and the 02:30 time.
            File.WriteAllBytes(Schedules.PlanFile, Data.Encode(Schedules.Create(new[] { source }, vault, "Scheduled test password", "02:30", true)));
            // The finally removes the plan so later tests do not find it.
            try
            {
                Assert.Equal(0, Program.Main(new[] { "--scheduled" }));
                Assert.Contains("Backup verified: ", File.ReadAllText(Schedules.ResultFile));
                // Setup made one snapshot, so a second proves the scheduled run added one.
                using (var v = new Vault(vault, "Scheduled test password", false, false)) Assert.Equal(2, v.Snapshots().Count);
                // A cut-off JSON plan must give exit code 1 and a failure line in the result file.
                File.WriteAllText(Schedules.PlanFile, "{\"Sources\":");
                Assert.Equal(1, Program.Main(new[] { "--scheduled" }));
                Assert.Contains("Backup did not finish.", File.ReadAllText(Schedules.ResultFile));
            }
            finally { File.Delete(Schedules.PlanFile); }
        }

        [Fact]
        public void PreviewWritesThePageAtTheGivenSize()
        {
            string png = Path.Combine(Ui.Folder("preview"), "schedule.png");
            Assert.Equal(0, Program.Main(new[] { "--preview", png, "4", "light", "1000", "700" }));
            using (var image = Image.FromFile(png))
            {
                Assert.Equal(new Size(1000, 700), image.Size);
                // The pixel near the bottom middle must be bright, showing that the light theme
                // was drawn.
                Assert.True(((Bitmap)image).GetPixel(500, 650).GetBrightness() > .8f);
            }
        }

        [Fact]
        public void UninstallOutsideThePerUserCopyIsRefused()
        {
            string report = Path.Combine(Ui.Folder("uninstall"), "uninstall");
            Assert.Equal(1, Program.Main(new[] { "--uninstall-silent", report }));
            Assert.Contains("Use Windows Installed apps", File.ReadAllText(report + ".error.txt"));
        }
    }
}
