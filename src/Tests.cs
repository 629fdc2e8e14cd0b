/*
 * Runs a self-test suite. It builds fixture folders beside the output file and uses them to
 * exercise Vault backup, verify and restore for a plain vault and an encrypted one. It also checks
 * restore path rules, settings serialization, temp cleanup, updater release validation and feature
 * tests, and drives MainForm through reflection to test navigation, themes, layout and task
 * handoff. Every assertion goes through Check, which records a PASS or FAIL line in the shared
 * results list and throws on the first failure. Run writes all results to the output path, on
 * success or before rethrowing a failure, and leaves the fixture folder in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Atlas {
    public static class Tests {
        /// <summary>
        /// Shared by Check and Reject, and assigned only by Run, so those helpers can only be used
        /// during a Run call.
        /// </summary>
        static List<string> results;
        /// <summary>
        /// The result line is added before the throw, so a failing assertion is already recorded
        /// when Run's catch writes the results out.
        /// </summary>
        static void Check(bool good, string title) { results.Add((good ? "PASS: " : "FAIL: ") + title); if (!good) throw new Exception(title); }
        /// <summary>
        /// Any exception of any type counts as the expected rejection, and the assertion fails only
        /// when the action completes normally.
        /// </summary>
        static void Reject(Action action, string title) { bool threw = false; try { action(); } catch { threw = true; } Check(threw, title); }
        /// <summary>
        /// Assertions run in order and stop at the first failure, so later checks depend on the
        /// state left by earlier ones.
        /// </summary>
        public static void Run(string output) {
            results = new List<string>();
            // The fixture root sits beside the output file and is named "v-" plus the first 8 hex
            // digits of a fresh GUID, so repeated runs get separate folders.
            string root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "v-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(root);
            try {
                string source = Path.Combine(root, "source"), target = Path.Combine(root, "restore");
                // The "empty" folder holds no files, so the round trip must preserve directories
                // as well as file contents.
                Directory.CreateDirectory(source); Directory.CreateDirectory(Path.Combine(source, "empty")); Directory.CreateDirectory(target);
                File.WriteAllText(Path.Combine(source, "alpha.txt"), "Original content\nUnicode: αβ");
                File.WriteAllBytes(Path.Combine(source, "zero.bin"), new byte[0]);
                // The file is 8193 bytes, one past 8192, and its byte values cycle 0 to 250, so
                // its content is not uniform.
                File.WriteAllBytes(Path.Combine(source, "binary.bin"), Enumerable.Range(0, 8193).Select(i => (byte)(i % 251)).ToArray());
                // The same backup, verify, restore and tamper sequence runs first against a plain
                // vault and then against an encrypted one, each in its own folder under root.
                foreach (bool encrypted in new[] { false, true }) {
                    string vaultPath = Path.Combine(root, encrypted ? "encrypted" : "plain");
                    // The plain vault gets an empty password. The encrypted one needs a long
                    // password, because creating a vault with a short one is expected to be
                    // rejected further down.
                    string pass = encrypted ? "Fixture password 123456" : "";
                    using (Vault v = new Vault(vaultPath, pass, true, encrypted)) {
                        string one = v.Backup(new[] { source }, s => { }, CancellationToken.None);
                        Check(v.Snapshots().Count == 1, "Completed snapshot committed (encrypted=" + encrypted + ")");
                        // Verify returns nothing, so passing means it did not throw, and
                        // Check(true) only records that fact.
                        v.Verify(one, s => { }, CancellationToken.None); Check(true, "Snapshot verifies");
                        string dest = v.Restore(one, target, s => { }, CancellationToken.None);
                        // Files are searched recursively because the layout under the returned
                        // folder is not assumed, and Single throws when there is no match or more
                        // than one.
                        string alpha = Directory.GetFiles(dest, "alpha.txt", SearchOption.AllDirectories).Single();
                        Check(File.ReadAllText(alpha) == File.ReadAllText(Path.Combine(source, "alpha.txt")), "Unicode text round trip");
                        Check(Directory.GetFiles(dest, "zero.bin", SearchOption.AllDirectories).Select(p => new FileInfo(p).Length).Single() == 0, "Empty file round trip");
                        Check(Directory.GetDirectories(dest, "empty", SearchOption.AllDirectories).Length == 1, "Empty directory preserved");
                        Check(Data.HashFile(Directory.GetFiles(dest, "binary.bin", SearchOption.AllDirectories).Single()) == Data.HashFile(Path.Combine(source, "binary.bin")), "Binary bytes round trip");
                        // The marker file must exist after a restore whose verification succeeded.
                        Check(File.Exists(Path.Combine(dest, "ATLAS-RESTORE-COMPLETE.txt")), "Restore completion marker follows successful verification");
                        // The object count after the first backup is the baseline, and an
                        // identical second backup must add no object files.
                        int initial = Directory.GetFiles(Path.Combine(vaultPath, "objects")).Length;
                        v.Backup(new[] { source }, s => { }, CancellationToken.None);
                        Check(Directory.GetFiles(Path.Combine(vaultPath, "objects")).Length == initial, "Unchanged objects reused");
                        Check(v.Snapshots().Count == 2, "Older snapshot retained");
                        // A CancellationToken constructed with true is already cancelled, so the
                        // backup should stop straight away.
                        CancellationToken cancelled = new CancellationToken(true);
                        Reject(() => v.Backup(new[] { source }, s => { }, cancelled), "Cancellation stops backup");
                        Check(v.Snapshots().Count == 2, "Cancellation commits no snapshot");
                        Reject(() => v.Restore(one, vaultPath, s => { }, CancellationToken.None), "Restore into vault rejected");
                        Reject(() => v.Backup(new[] { Path.Combine(vaultPath, "snapshots") }, s => { }, CancellationToken.None), "Source inside vault rejected");
                        // The first non-empty file is chosen so its stored object has bytes to
                        // corrupt, since indexing the middle of a zero-length array would throw.
                        Snapshot srcSnap = v.Load(one, target); string objectPath = v.ObjectPath(srcSnap.Files.First(f => f.Bytes > 0).Hash);
                        // XOR with 0x42 flips bits in the middle byte of the stored object, so its
                        // content no longer matches what the snapshot records.
                        byte[] o = File.ReadAllBytes(objectPath); o[o.Length / 2] ^= 0x42; File.WriteAllBytes(objectPath, o);
                        Reject(() => v.Verify(one, s => { }, CancellationToken.None), "Tampering detected");
                        // The restore folder count is taken before the failing restore, so the
                        // check below can confirm that no new restore folder was created.
                        int restoreCount = Directory.GetDirectories(target).Length;
                        Reject(() => v.Restore(one, target, s => { }, CancellationToken.None), "Damaged backup cannot restore");
                        Check(Directory.GetDirectories(target).Length == restoreCount, "Failed preverification creates no restore output");
                        // The raw snapshot bytes are read as UTF-8 text, and a file name that can
                        // be found in them would mean the manifest is stored readably.
                        if (encrypted) { byte[] bytes = File.ReadAllBytes(Path.Combine(vaultPath, "snapshots", one)); Check(!Encoding.UTF8.GetString(bytes).Contains("alpha.txt"), "Encrypted snapshot hides file names"); }
                    }
                    // The vault is reopened only after the using block has disposed it. The false
                    // arguments open the existing vault instead of creating one.
                    if (encrypted) Reject(() => { using (Vault v = new Vault(vaultPath, "Wrong password", false, false)) { } }, "Wrong password rejected");
                }
                // Data.Safe must reject relative paths that climb out of the target and rooted
                // paths that ignore it.
                Reject(() => Data.Safe(target, @"..\escape.txt"), "Traversal rejected"); Reject(() => Data.Safe(target, @"C:\escape.txt"), "Absolute restore path rejected");
                Reject(() => Data.Safe(target, @"NUL.txt"), "Windows reserved device name rejected");
                // A colon inside a file name would name an NTFS alternate data stream.
                Reject(() => Data.Safe(target, "file:stream"), "Alternate stream path rejected");
                // A trailing dot on a folder name is trimmed by Windows, so "folder." and "folder"
                // could resolve to the same place.
                Reject(() => Data.Safe(target, @"folder.\file"), "Ambiguous Windows path rejected");
                Reject(() => { using (new Vault(Path.Combine(root, "short"), "short", true, true)) { } }, "Weak new password rejected");
                string locked = Path.Combine(root, "locked-vault");
                using (Vault v = new Vault(locked, "", true, false)) {
                    // FileShare.None holds an exclusive lock on a source file while the backup
                    // runs, and the backup must fail instead of committing a partial snapshot.
                    using (FileStream hold = new FileStream(Path.Combine(source, "alpha.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                        Reject(() => v.Backup(new[] { source }, s => { }, CancellationToken.None), "Locked source stops operation");
                        Check(v.Snapshots().Count == 0, "Locked source cannot become a completed snapshot");
                    }
                }
                string malicious = Path.Combine(root, "malicious");
                using (Vault v = new Vault(malicious, "", true, false)) {
                    // A hand-built manifest with a traversal path and a 64-character placeholder
                    // hash is written straight into the snapshots folder, so Load itself must
                    // reject the path.
                    Snapshot bad = new Snapshot(); bad.Files.Add(new Entry { Path = @"..\escape", Hash = new string('a', 64), Bytes = 0 });
                    File.WriteAllBytes(Path.Combine(malicious, "snapshots", "evil.atlas"), Data.Encode(bad));
                    Reject(() => v.Load("evil.atlas", target), "Untrusted manifest traversal rejected");
                }
                // Non-default values are used so the decoded object can show they round-tripped.
                Settings preferences = new Settings { Theme = "light", Notify = false };
                Settings loaded = Data.Decode<Settings>(Data.Encode(preferences));
                Check(loaded.Theme == "light" && !loaded.Notify, "Preference serialization round trip");
                // The notices text must not mention appearance.txt.
                Check(!Atlas.Notices.Text.Contains("appearance.txt"), "Notices match settings storage");
                string keep = Path.Combine(root, "keep.txt"); File.WriteAllText(keep, "keep");
                // The file lies under the fixture root, not the user Temp folder, so Clean must
                // leave it in place even though it is listed as a candidate.
                TempCleanup.Clean(new List<TempEntry> { new TempEntry { Path = keep, Size = 4, Changed = File.GetLastWriteTimeUtc(keep) } }, CancellationToken.None);
                Check(File.Exists(keep), "Cleanup refuses files outside user Temp");
                // The updater counts as ready exactly when the current signer subject is
                // non-empty.
                Check(AppUpdater.Ready == (AppUpdater.CurrentSignerSubject().Length > 0), "App update readiness follows the current publisher signature");
                // The feed host sets the expected download host, and a host that only starts with
                // the publisher's name must not be accepted.
                System.Uri feed = new System.Uri("https://www.publisher.example/atlas/releases/latest.json");
                AppRelease release = new AppRelease { Version = "1.0.2", DownloadUrl = "https://www.publisher.example/atlas/setup.exe", Sha256 = new string('a', 64) };
                AppUpdater.Validate(release, feed); Check(true, "App updater accepts a well-formed publisher release");
                release.DownloadUrl = "https://publisher.example.evil.example/setup.exe";
                Reject(() => AppUpdater.Validate(release, feed), "App updater rejects lookalike download hosts");
                release.DownloadUrl = "http://www.publisher.example/setup.exe"; Reject(() => AppUpdater.Validate(release, feed), "App updater refuses unencrypted download URLs");
                // A checksum must have all 64 hex characters, so "bad" is rejected.
                release.DownloadUrl = "https://www.publisher.example/setup.exe"; release.Sha256 = "bad"; Reject(() => AppUpdater.Validate(release, feed), "App updater requires a complete checksum");
                // With no configured channel, Check must throw before it makes any network
                // request.
                Reject(() => AppUpdater.Check(), "Unconfigured update channel cannot contact the network");
                // Passing Check routes the feature test assertions into the same results list, and
                // they stop the run on failure in the same way.
                FeatureTests.Run(root, Check);
                using (MainForm ui = new MainForm(true)) {
                    ui.Show(); Application.DoEvents();
                    // The form's private fields and methods are read through reflection, so
                    // renaming any of those members breaks the tests at run time.
                    BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                    List<AtlasButton> nav = (List<AtlasButton>)typeof(MainForm).GetField("navigation", flags).GetValue(ui);
                    // Each navigation button must be at least 24 pixels wider than its measured
                    // label.
                    Check(nav.All(b => b.Width >= TextRenderer.MeasureText(b.Text, b.Font).Width + 24), "Navigation labels fit at host DPI");
                    foreach (AtlasButton button in nav) { button.PerformClick(); Application.DoEvents(); Check(button.Selected && button.TabStop, "Navigation works: " + button.Text); }
                    List<Control> pages = (List<Control>)typeof(MainForm).GetField("pages", flags).GetValue(ui);
                    Check(pages.Count(p => p.Visible) == 1, "Only the selected workflow is visible");
                    Settings livePreferences = (Settings)typeof(MainForm).GetField("settings", flags).GetValue(ui);
                    livePreferences.Theme = "light"; typeof(MainForm).GetMethod("ApplyTheme", flags).Invoke(ui, null);
                    Check(ui.BackColor.GetBrightness() > .8f && ui.ForeColor.GetBrightness() < .3f, "Light mode changes backgrounds and text");
                    livePreferences.Theme = "dark"; typeof(MainForm).GetMethod("ApplyTheme", flags).Invoke(ui, null);
                    Check(ui.BackColor.GetBrightness() < .3f && ui.ForeColor.GetBrightness() > .8f, "Dark mode restores contrast");
                    // Pages 7 to 10 are opened directly, and each must be the only visible page.
                    for (int advanced = 7; advanced < 11; advanced++) {
                        typeof(MainForm).GetMethod("Navigate", flags).Invoke(ui, new object[] { advanced });
                        Application.DoEvents();
                        Check(pages[advanced].Visible && pages.Count(p => p.Visible) == 1, "Advanced workflow opens separately: " + advanced);
                    }
                    MethodInfo navigate = typeof(MainForm).GetMethod("Navigate", flags), back = typeof(MainForm).GetMethod("GoBack", flags);
                    // The visit order is 13, 1, 11. Two Back calls should then show page 1 and
                    // then page 13, so history is unwound in reverse order.
                    navigate.Invoke(ui, new object[] { 13 }); navigate.Invoke(ui, new object[] { 1 }); navigate.Invoke(ui, new object[] { 11 }); back.Invoke(ui, null);
                    Check(pages[1].Visible, "Back returns cloud chooser to backup"); back.Invoke(ui, null);
                    Check(pages[13].Visible, "Back returns backup to Files hub"); Check(nav.Count == 3, "Only three main navigation sections");
                    navigate.Invoke(ui, new object[] { 1 }); Application.DoEvents();
                    TextBox destinationBox = (TextBox)typeof(MainForm).GetField("destination", flags).GetValue(ui);
                    CheckedListBox selectedBackupFolders = (CheckedListBox)typeof(MainForm).GetField("sources", flags).GetValue(ui);
                    Check(destinationBox.Visible && destinationBox.Height > 15 && selectedBackupFolders.Height >= 90, "Backup location and folder list retain usable heights");
                    destinationBox.Text = "Fixture backup destination";
                    // The destination text is set before visiting the cloud chooser, and it must
                    // survive the return trip.
                    navigate.Invoke(ui, new object[] { 11 }); back.Invoke(ui, null); Check(destinationBox.Text == "Fixture backup destination", "Cloud chooser Back preserves the backup destination");
                    // The scale is the DPI divided by 96, so at 144 DPI it is 1.5 and the limits
                    // below grow to match.
                    float uiScale; using (Graphics graphics = ui.CreateGraphics()) uiScale = graphics.DpiX / 96f;
                    // At 1.5 scale the destination box may be at most 1500 pixels wide in the
                    // 1600-pixel window.
                    ui.Size = new Size(1600, 1000); Application.DoEvents(); Check(destinationBox.Width <= 1000 * uiScale, "Backup content stays readable in a wide window");
                    // The smallest window size is 900 by 650 scaled, for example 1350 by 975 at
                    // 1.5.
                    ui.Size = new Size((int)(900 * uiScale), (int)(650 * uiScale)); Application.DoEvents();
                    // The debug file is written only when a button overflows, before the Check
                    // below throws, and it lists each button's bounds, parent size and measured
                    // text.
                    if (nav.Any(b => b.Left < 0 || b.Right > b.Parent.ClientSize.Width)) File.WriteAllText(output + ".layout-debug.txt", string.Join("\n", nav.Select(b => b.Text + " " + b.Bounds + " parent " + b.Parent.ClientSize + " preferred " + b.PreferredSize + " text " + TextRenderer.MeasureText(b.Text, b.Font))));
                    Check(nav.All(b => b.Left >= 0 && b.Right <= b.Parent.ClientSize.Width), "All main navigation buttons fit at the smallest window size");
                    Button hubBack = (Button)typeof(MainForm).GetField("backButton", flags).GetValue(ui);
                    Check(!hubBack.Visible || hubBack.Bottom <= hubBack.Parent.ClientSize.Height, "Back button is fully visible at the smallest window size");
                    foreach (int index in new[] { 1, 6, 11, 12 }) {
                        typeof(MainForm).GetMethod("Navigate", flags).Invoke(ui, new object[] { index }); Application.DoEvents();
                        Stack page = (Stack)pages[index];
                        // An oversized scroll position is clamped by WinForms to the page's
                        // maximum scroll.
                        page.AutoScrollPosition = new System.Drawing.Point(0, 100000); Application.DoEvents();
                        // A 2-pixel tolerance allows for rounding in the scrolled layout.
                        Control last = page.Controls.Cast<Control>().Last(c => c.Visible); Check(last.Bottom <= page.ClientSize.Height + 2, "Last content is reachable by scrolling on page " + index);
                        page.AutoScrollPosition = System.Drawing.Point.Empty;
                    }
                    typeof(MainForm).GetMethod("Navigate", flags).Invoke(ui, new object[] { 0 }); Application.DoEvents();
                    List<AtlasCard> cards = pages[0].Controls.OfType<AtlasCard>().ToList();
                    // Each card must be shorter than 250 pixels scaled, for example 375 at 1.5
                    // scale.
                    Check(cards.Count == 3 && cards.All(c => c.Height < 250 * uiScale), "Home cards stay compact at high display scaling");
                    Check(cards.All(c => c.Controls.OfType<AtlasButton>().All(b => b.Right <= c.ClientSize.Width && b.Bottom <= c.ClientSize.Height)), "Home card actions remain inside their cards");
                    livePreferences.Notify = false; bool handoff = false, handoffBusy = true;
                    // The completion callback records the form's busy flag at the moment it runs,
                    // so the check can confirm busy was already cleared when the next step
                    // started.
                    typeof(MainForm).GetMethod("Run", flags).Invoke(ui, new object[] { "Fixture task", new Func<string>(() => "Fixture finished"), new Action<string>(r => { handoffBusy = (bool)typeof(MainForm).GetField("busy", flags).GetValue(ui); handoff = true; }), true });
                    // The wait loop pumps UI messages with DoEvents, and if the callback has not
                    // run within 10 seconds, handoff stays false and the check fails.
                    DateTime wait = DateTime.UtcNow.AddSeconds(10);
                    while (!handoff && DateTime.UtcNow < wait) { Application.DoEvents(); Thread.Sleep(10); }
                    Check(handoff && !handoffBusy, "Next workflow begins only after the previous task releases its busy state");
                    ui.Close();
                }
                // On success, the summary line is written last with a blank line before it. On
                // failure, the catch writes the results with the exception text and rethrows.
                File.WriteAllLines(output, results.Concat(new[] { "\n" + results.Count + " assertions passed. Fixtures retained at " + root }));
            } catch (Exception e) { results.Add(e.ToString()); File.WriteAllLines(output, results); throw; }
        }
    }
}
