/*
 * Each test opens a fresh main window over its own fixture folder holding a source tree, then
 * drives one Files page through Ui by typing into fields and pressing buttons, reading the status
 * label for the outcome. The Vault helper builds a vault directly with the library, so the restore
 * and verify tests start from a known snapshot. Backup and Open fill the backup page or a snapshot
 * page and press its button. Outcomes are checked against what lands on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Atlas.Tests
{
    /// <summary>
    /// The Files pages: back up, restore, verify and schedule, each run from the main window.
    /// </summary>
    public class FilesPageTests : IDisposable
    {
        readonly string root = Ui.Folder("files"), source;
        readonly MainForm ui = Ui.Open();
        public FilesPageTests() { source = Ui.Source(root); }
        public void Dispose() { ui.Close(); ui.Dispose(); }

        string Vault(string password)
        {
            string vault = Path.Combine(root, "vault");
            // Creates a vault with one snapshot of source; the last argument is true only when a
            // password is given, so an empty password yields a plain vault.
            using (var v = new Vault(vault, password, true, password.Length > 0)) v.Backup(new[] { source }, s => { }, CancellationToken.None);
            return vault;
        }

        string Backup(string vault, string password, bool encrypt)
        {
            var page = Ui.Page(ui, 1);
            Ui.Get<TextBox>(ui, "destination").Text = vault;
            Ui.Find<CheckBox>(page, "Encrypt with a password").Checked = encrypt;
            Ui.Type(page, "Password (at least 12 characters for a new encrypted vault)", password);
            // Returns the status label text once the background backup has finished.
            return Ui.Press(ui, page, "Start backup");
        }

        [Fact]
        public void EncryptedBackupThenSecondBackupReusesObjects()
        {
            string vault = Path.Combine(root, "vault");
            var page = Ui.Page(ui, 1);
            Ui.Type(page, "Folder to add (type a path, or leave empty to choose one)", source);
            Ui.Find<Button>(page, "Add folder").PerformClick();
            Assert.StartsWith("Backup saved", Backup(vault, "Encrypted page password", true));
            int objects = Directory.GetFiles(Path.Combine(vault, "objects")).Length;
            // The second run unchecks encryption, yet the vault read below still reports
            // Encrypted, so an existing vault keeps its setting.
            Assert.StartsWith("Backup saved", Backup(vault, "Encrypted page password", false));
            using (var v = new Vault(vault, "Encrypted page password", false, false))
            {
                Assert.True(v.Info.Encrypted);
                Assert.Equal(2, v.Snapshots().Count);
            }
            // Nothing changed in source, so the object count stays the same and the activity log
            // shows both fixture files, letter.txt and photo.bin, as reused: 2.
            Assert.Equal(objects, Directory.GetFiles(Path.Combine(vault, "objects")).Length);
            Assert.Contains(Ui.Get<ListBox>(ui, "activity").Items.Cast<string>(), line => line.Contains("reused: 2"));
        }

        [Fact]
        public void BackupRefusesMissingFoldersAndVaultInsideSource()
        {
            Assert.Equal("Choose at least one folder.", Backup(Path.Combine(root, "plain"), "", false));
            // Adds the source straight into the private list, without using the Add folder button.
            Ui.Get<CheckedListBox>(ui, "sources").Items.Add(source, true);
            // A vault folder inside the source folder is refused.
            Assert.Contains("must be separate", Backup(Path.Combine(source, "vault"), "", false));
            Assert.StartsWith("Backup saved", Backup(Path.Combine(root, "plain"), "", false));
        }

        Control Open(int index, string vault, string password)
        {
            var page = Ui.Page(ui, index);
            Ui.Type(page, "Backup vault folder", vault);
            Ui.Type(page, "Vault password (leave empty for a plain vault)", password);
            Ui.Press(ui, page, "Show snapshots");
            return page;
        }

        [Fact]
        public void RestoreWritesTheSameBytesIntoANewFolder()
        {
            string vault = Vault("Restore page password"), target = Path.Combine(root, "target");
            Directory.CreateDirectory(target);
            var page = Open(2, vault, "Restore page password");
            Ui.Type(page, "Restore into folder", target);
            Assert.StartsWith("Restored and verified into " + target, Ui.Press(ui, page, "Restore snapshot"));
            // Searches the whole target tree because the restored file may sit under nested
            // folders rather than at the top.
            string restored = Directory.GetFiles(target, "photo.bin", SearchOption.AllDirectories).Single();
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "photo.bin")), File.ReadAllBytes(restored));
        }

        [Fact]
        public void WrongPasswordIsRefusedWithAMessage()
        {
            string vault = Vault("Restore page password");
            var page = Open(2, vault, "Not the password");
            // A wrong password stops at the status message and fills no snapshot list.
            Assert.Equal("Incorrect password or damaged backup settings.", Ui.Get<Label>(ui, "status").Text);
            Assert.Empty(Ui.Find<ListBox>(page, "Snapshots").Items);
        }

        [Fact]
        public void VerifyPassesThenReportsADamagedObject()
        {
            string vault = Vault("");
            var page = Open(3, vault, "");
            Assert.EndsWith("verified.", Ui.Press(ui, page, "Verify snapshot"));
            // Overwrites the largest object file with three bytes; the next verify must report a
            // checksum mismatch.
            string damaged = Directory.GetFiles(Path.Combine(vault, "objects")).OrderByDescending(f => new FileInfo(f).Length).First();
            File.WriteAllBytes(damaged, new byte[] { 1, 2, 3 });
            Assert.StartsWith("File checksum mismatch", Ui.Press(ui, page, "Verify snapshot"));
        }

        [Fact]
        public void ScheduleCreateShowsItsResultAndLeavesNoPlanBehindAFailedRegistration()
        {
            string vault = Vault("");
            Ui.Get<CheckedListBox>(ui, "sources").Items.Add(source, true);
            Ui.Get<TextBox>(ui, "destination").Text = vault;
            string result = Ui.Press(ui, Ui.Page(ui, 4), "Create schedule");
            Assert.False(string.IsNullOrEmpty(result));
            // Registration may succeed or fail on the test machine, so either result is accepted,
            // but the plan file must exist exactly when the status reports success.
            Assert.Equal(result.StartsWith("Daily backup scheduled"), File.Exists(Schedules.PlanFile));
        }
    }
}
