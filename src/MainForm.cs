/*
 * Builds every page once at start-up into one content panel, in an order that fixes each page's
 * index: 0 home, 1 back up, 2 restore, 3 verify, 4 schedule, 5 activity, 6 settings, 7 cleanup, 8
 * WebDAV, 9 cloud account, 10 updates, 11 cloud copies, 12 about, 13 files. Navigate and Display
 * switch visibility by that index and light the matching header button. Run moves each task's work
 * to a background thread and brings its result back through BeginInvoke. The Back up page's folder
 * list and vault field are also read by the schedule, WebDAV and cloud account pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Atlas
{
    /// <summary>
    /// The main window: three navigation sections, fourteen pages shown one at a time, a Back
    /// history and one background task at a time. With fixture set (self-test and preview)
    /// nothing is loaded or saved and no dialog is shown.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Suppresses dialogs, folder choosers, the loading and saving of settings, the prefilled
        /// vault folder and the schedule result read.
        /// </summary>
        readonly bool fixture;
        Settings settings;
        readonly List<AtlasButton> navigation = new List<AtlasButton>();
        readonly List<Control> pages = new List<Control>();
        /// <summary>
        /// Indexes of previously shown pages. Navigate pushes, GoBack pops, and the Back button is
        /// visible only while the stack is not empty.
        /// </summary>
        readonly Stack<int> history = new Stack<int>();
        readonly ToolTip tips = new ToolTip();
        readonly Panel content = new Panel { Dock = DockStyle.Fill };
        readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false };
        readonly ListBox activity = new ListBox { Height = 420, HorizontalScrollbar = true };
        Button backButton, cancelButton;
        /// <summary>
        /// -1 until OnLoad shows the home page; while it is -1, Navigate pushes nothing.
        /// </summary>
        int current = -1;
        /// <summary>
        /// True from the start of Run until its result reaches the UI thread; any Run in between is
        /// refused.
        /// </summary>
        bool busy;
        /// <summary>
        /// Replaced at every Run, so Cancel acts on the task running now.
        /// </summary>
        CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Read inside each task's work, which runs after Run has made the new source, so every
        /// task gets its own token.
        /// </summary>
        CancellationToken token { get { return cancel.Token; } }
        TextBox destination, backupPassword, newSource;
        CheckedListBox sources;
        CheckBox encrypt;
        Label cloudTitle, scheduleResult;

        public MainForm(bool fixture)
        {
            this.fixture = fixture;
            settings = fixture ? new Settings() : Settings.Load();
            // Pixel sizes are scaled by the screen DPI. At 144 DPI the factor is 1.5, so the
            // minimum size becomes 1350 by 975.
            float scale; using (var g = CreateGraphics()) scale = g.DpiX / 96f;
            Text = "TorriVio Atlas"; StartPosition = FormStartPosition.CenterScreen; if (fixture) FormBorderStyle = FormBorderStyle.None;
            MinimumSize = new Size((int)(900 * scale), (int)(650 * scale)); Size = new Size((int)(1100 * scale), (int)(760 * scale));
            var header = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(12, 10, 12, 10) };
            backButton = new AtlasButton("‹ Back", (s, e) => GoBack()) { Dock = DockStyle.Left, Visible = false };
            var title = new Label { Text = "TorriVio Atlas", Dock = DockStyle.Left, AutoSize = true, Padding = new Padding(12, 8, 0, 0), Font = new Font(Font.FontFamily, 14, FontStyle.Bold) };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            // Each pair names a header button and the page it opens. target is copied per
            // iteration so that each button's lambda keeps its own index.
            foreach (var section in new[] { Tuple.Create("Home", 0), Tuple.Create("Files", 13), Tuple.Create("Settings", 6) })
            {
                int target = section.Item2;
                var button = new AtlasButton(section.Item1, (s, e) => Navigate(target));
                navigation.Add(button); bar.Controls.Add(button);
            }
            header.Controls.Add(title); header.Controls.Add(backButton); header.Controls.Add(bar);
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(12, 4, 12, 4) };
            // Cancel is shown only for tasks that Run marks cancellable, and it signals the token
            // of the current task.
            cancelButton = new AtlasButton("Cancel", (s, e) => cancel.Cancel()) { Dock = DockStyle.Right, Visible = false };
            footer.Controls.Add(status); footer.Controls.Add(cancelButton);
            // The fill panel is added first. WinForms docks from the last added control back, so
            // header and footer take their edges and content gets the rest.
            Controls.Add(content); Controls.Add(footer); Controls.Add(header);
            // ApplyTheme walks the whole control tree, so it runs only after every page exists.
            BuildPages();
            ContextHelp.Attach(this, tips);
            ApplyTheme();
        }

        /// <summary>
        /// Pages stay visible until the window's controls exist: Mono leaves a control empty
        /// when it was hidden while its window was first created.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Skipped when a page was already displayed before the window loaded.
            if (current < 0) Display(0);
        }

        Stack Page(string title, string intro)
        {
            var page = new Stack();
            page.Add(new Label { Text = title, AutoSize = true, Font = new Font(Font.FontFamily, 18, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8), UseMnemonic = false });
            if (intro != null) page.Add(new Label { Text = intro, AutoSize = true, Margin = new Padding(0, 0, 0, 16), UseMnemonic = false });
            // Each call appends to pages, so a page's index is the position of its Page call in
            // BuildPages and the Build methods.
            pages.Add(page); content.Controls.Add(page);
            return page;
        }

        static Label Caption(string text) { return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 8, 0, 2), UseMnemonic = false }; }

        TextBox Field(Stack page, string caption, bool secret = false)
        {
            page.Add(Caption(caption));
            // AccessibleName repeats the caption so that screen readers name the box.
            return page.Add(new TextBox { AccessibleName = caption, UseSystemPasswordChar = secret });
        }

        /// <summary>
        /// A folder field with a "Choose folder..." button that opens the folder dialog.
        /// </summary>
        TextBox FolderField(Stack page, string caption)
        {
            var box = Field(page, caption);
            // box is captured so the chosen folder lands in this field. A cancelled or fixture
            // dialog leaves the text unchanged.
            page.Add(Stack.Row(new AtlasButton("Choose folder...", (s, e) => { var chosen = ChooseFolder(); if (chosen != null) box.Text = chosen; })));
            return box;
        }

        string ChooseFolder()
        {
            if (fixture) return null;
            // Returns null when the dialog is dismissed.
            using (var dialog = new FolderBrowserDialog()) return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
        }

        AtlasButton Link(string text, int page) { return new AtlasButton(text, (s, e) => Navigate(page)); }

        void BuildPages()
        {
            var home = Page("Welcome to Atlas", "Back up your folders into a vault, restore them, or keep a copy in the cloud.");
            home.Add(new AtlasCard("Back up", "Copy chosen folders into a plain or password-protected vault.", Link("Back up files", 1)));
            home.Add(new AtlasCard("Restore", "Bring files back from a verified snapshot into a new folder.", Link("Restore files", 2)));
            home.Add(new AtlasCard("Cloud copies", "Copy a vault to WebDAV, Dropbox, Google Drive or OneDrive.", Link("Cloud copies", 11)));
            BuildBackup();
            BuildRestore();
            BuildVerify();
            BuildSchedule();
            Page("Activity", "What the tasks of this session reported, newest last. Ctrl+C copies the selected line.").Add(activity);
            // The items are the timestamped strings that Log adds, so the selected item can be
            // cast to string.
            activity.KeyDown += (s, e) => { if (e.Control && e.KeyCode == Keys.C && activity.SelectedItem != null) Clipboard.SetText((string)activity.SelectedItem); };
            BuildSettings();
            BuildCleanup();
            BuildWebDav();
            BuildCloudAccount();
            var updates = Page("Updates", "Atlas " + Application.ProductVersion + ". A release signed by the publisher checks the publisher's website for a newer version when you ask.");
            // Not cancellable. AppUpdater.Check itself refuses to contact the feed from an
            // unsigned build.
            updates.Add(Stack.Row(new AtlasButton("Check for updates", (s, e) => Run("Update check", AppUpdater.Check, null, false))));
            BuildCloudCopies();
            Page("About Atlas", null).Add(new Label { Text = Notices.Text, AutoSize = true, UseMnemonic = false });
            var files = Page("Files", "Back up, restore and check your vaults.");
            // These links use the numeric indexes of pages built earlier, so reordering BuildPages
            // changes what they open.
            files.Add(Stack.Row(Link("Back up", 1), Link("Restore", 2), Link("Verify", 3), Link("Daily schedule", 4), Link("Activity", 5), Link("Clean temporary files", 7)));
        }

        void BuildBackup()
        {
            var page = Page("Back up", "Choose the folders to back up and the vault folder. An empty or new folder becomes a new vault.");
            page.Add(Caption("Folders to back up"));
            sources = page.Add(new CheckedListBox { Height = 120, CheckOnClick = true, AccessibleName = "Folders to back up" });
            newSource = Field(page, "Folder to add (type a path, or leave empty to choose one)");
            // Remove takes the highlighted row, which need not be a checked one.
            page.Add(Stack.Row(new AtlasButton("Add folder", (s, e) => AddSource()), new AtlasButton("Remove folder", (s, e) => { if (sources.SelectedIndex >= 0) sources.Items.RemoveAt(sources.SelectedIndex); })));
            destination = FolderField(page, "Backup vault folder");
            // Fixture windows leave this empty, so previews do not show the saved folder.
            if (!fixture) destination.Text = settings.LastBackupFolder ?? "";
            encrypt = page.Add(new CheckBox { Text = "Encrypt with a password", AutoSize = true, Margin = new Padding(0, 8, 0, 0) });
            backupPassword = Field(page, "Password (at least 12 characters for a new encrypted vault)", true);
            page.Add(Stack.Row(new AtlasButton("Start backup", (s, e) => StartBackup())));
            page.Add(Stack.Row(Link("Cloud copies", 11), Link("Daily schedule", 4)));
        }

        /// <summary>
        /// Vault folder, password and the snapshot list that "Show snapshots" fills.
        /// </summary>
        ListBox SnapshotPicker(Stack page, out TextBox vault, out TextBox password)
        {
            var folder = vault = FolderField(page, "Backup vault folder");
            var secret = password = Field(page, "Vault password (leave empty for a plain vault)", true);
            if (!fixture) vault.Text = settings.LastBackupFolder ?? "";
            var list = new ListBox { Height = 120, AccessibleName = "Snapshots" };
            page.Add(Stack.Row(new AtlasButton("Show snapshots", (s, e) =>
            {
                // Field text is read on the UI thread before Run, since the work lambda runs on
                // another thread.
                string path = folder.Text.Trim(), key = secret.Text; List<string> found = null;
                // found is filled by the work and read only in the done callback, which runs only
                // after success.
                Run("Open vault", () => { using (var v = new Vault(path, key, false, false)) found = v.Snapshots(); return found.Count + " snapshots in " + path + "."; },
                    r => { list.Items.Clear(); list.Items.AddRange(found.ToArray()); if (found.Count > 0) list.SelectedIndex = 0; }, false);
            })));
            page.Add(Caption("Snapshots, newest first"));
            return page.Add(list);
        }

        void BuildRestore()
        {
            var page = Page("Restore", "Open a vault, choose a snapshot and a folder. Every file is verified first, then restored into a new folder there.");
            TextBox vault, password; var list = SnapshotPicker(page, out vault, out password);
            var target = FolderField(page, "Restore into folder");
            page.Add(Stack.Row(new AtlasButton("Restore snapshot", (s, e) =>
            {
                string path = vault.Text.Trim(), key = password.Text, snapshot = list.SelectedItem as string, into = target.Text.Trim();
                // This check runs before Run, so an empty choice shows a message without starting
                // a task.
                if (snapshot == null || into.Length == 0) { Message("Choose a snapshot and a folder to restore into.", "Restore"); return; }
                Run("Restore", () => { using (var v = new Vault(path, key, false, false)) return "Restored and verified into " + v.Restore(snapshot, into, Log, token); }, null, true);
            })));
        }

        void BuildVerify()
        {
            var page = Page("Verify", "Check that every file of a snapshot can still be read and matches its checksum.");
            TextBox vault, password; var list = SnapshotPicker(page, out vault, out password);
            page.Add(Stack.Row(new AtlasButton("Verify snapshot", (s, e) =>
            {
                string path = vault.Text.Trim(), key = password.Text, snapshot = list.SelectedItem as string;
                if (snapshot == null) { Message("Choose a snapshot to verify.", "Verify"); return; }
                Run("Verify", () => { using (var v = new Vault(path, key, false, false)) v.Verify(snapshot, Log, token); return "Snapshot " + snapshot + " verified."; }, null, true);
            })));
        }

        void BuildSchedule()
        {
            var page = Page("Daily schedule", "Back up the checked folders of the Back up page into its vault every day. The vault needs a completed backup first.");
            var time = Field(page, "Daily time (HH:mm)"); time.Text = "02:30";
            var password = Field(page, "Vault password (for an encrypted vault)", true);
            var consent = page.Add(new CheckBox { Text = "Save this password protected for this Windows account", AutoSize = true });
            page.Add(Stack.Row(new AtlasButton("Create schedule", (s, e) =>
            {
                // Folders and vault come from the Back up page's controls, which BuildBackup
                // created earlier; only checked folders are scheduled.
                string[] folders = sources.CheckedItems.Cast<string>().ToArray(); string vault = destination.Text.Trim(), key = password.Text, at = time.Text.Trim(); bool save = consent.Checked;
                // The password box is cleared only after the schedule is registered; on failure it
                // keeps its text.
                Run("Create schedule", () => { Schedules.Register(Schedules.Create(folders, vault, key, at, save)); return "Daily backup scheduled at " + at + "."; }, r => password.Text = "", false);
            }), new AtlasButton("Remove schedule", (s, e) => Run("Remove schedule", () => { Schedules.Remove(); return "Daily schedule removed."; }, null, false))));
            page.Add(Caption("Last scheduled result"));
            scheduleResult = page.Add(new Label { AutoSize = true, UseMnemonic = false });
        }

        void BuildSettings()
        {
            var page = Page("Settings", "Saved in settings.json in your local application data.");
            page.Add(new RadioButton { Text = "Dark theme", AutoSize = true, Checked = settings.Theme != "light" });
            var light = page.Add(new RadioButton { Text = "Light theme", AutoSize = true, Checked = settings.Theme == "light" });
            var notify = page.Add(new CheckBox { Text = "Show a message when a task finishes", AutoSize = true, Checked = settings.Notify });
            // Only the light button is handled, since switching between the two radio buttons
            // always changes its Checked state. Each change repaints and saves.
            light.CheckedChanged += (s, e) => { settings.Theme = light.Checked ? "light" : "dark"; ApplyTheme(); Save(); };
            notify.CheckedChanged += (s, e) => { settings.Notify = notify.Checked; Save(); };
            page.Add(Stack.Row(Link("Updates", 10), Link("About Atlas", 12)));
        }

        /// <summary>
        /// 1048576 bytes to a megabyte, shown with one decimal, so 5242880 bytes reads as 5.0 MB.
        /// </summary>
        static string Megabytes(IEnumerable<TempEntry> entries) { return (entries.Sum(t => t.Size) / 1048576.0).ToString("N1") + " MB"; }

        void BuildCleanup()
        {
            var page = Page("Clean temporary files", "Scan lists the files in your Temp folder. Clean removes those that have not changed since the scan; files in use and anything outside Temp stay.");
            var summary = page.Add(new Label { Text = "Not scanned yet.", AutoSize = true, UseMnemonic = false });
            // Holds the list from the last successful scan. Clean works on it and then replaces it
            // with an empty list, so a second Clean without a new scan removes nothing.
            var scanned = new List<TempEntry>();
            page.Add(Stack.Row(new AtlasButton("Scan Temp", (s, e) =>
            {
                List<TempEntry> found = null;
                Run("Scan Temp", () => { found = TempCleanup.Scan(token); return found.Count + " files, " + Megabytes(found) + ", in " + Path.GetTempPath(); }, r => { scanned = found; summary.Text = r; }, true);
            }), new AtlasButton("Clean", (s, e) =>
            {
                // Taking the current list into a local fixes which list this task uses, because
                // scanned itself is reassigned when the task finishes.
                var listed = scanned;
                Run("Clean temporary files", () => { var removed = TempCleanup.Clean(listed, token); return "Removed " + removed.Count + " of " + listed.Count + " files (" + Megabytes(removed) + ")."; }, r => { scanned = new List<TempEntry>(); summary.Text = r; }, true);
            })));
        }

        void BuildWebDav()
        {
            var page = Page("WebDAV copy", "Copy a vault to a folder on your https WebDAV server, or download it into a new local folder. Server credentials stay in memory and are cleared after a successful transfer.");
            var url = Field(page, "Server folder address (https://...)"); var user = Field(page, "User name"); var password = Field(page, "Server password", true);
            var vault = FolderField(page, "Vault folder (empty: the Back up page's vault)"); var secret = Field(page, "Vault password (for an encrypted vault)", true);
            var parent = FolderField(page, "Download into folder");
            // Shared by both buttons. Server fields are read on the UI thread, the WebDav object
            // is created inside the background work, and both passwords are cleared only after
            // success.
            Action<string, Func<WebDav, string>> transfer = (title, work) =>
            {
                string address = url.Text.Trim(), name = user.Text, key = password.Text;
                Run(title, () => work(new WebDav(address, name, key, token)), r => { password.Text = ""; secret.Text = ""; }, true);
            };
            page.Add(Stack.Row(new AtlasButton("Upload vault", (s, e) =>
            {
                // An empty vault field falls back to the Back up page's vault folder.
                string folder = vault.Text.Trim().Length > 0 ? vault.Text.Trim() : destination.Text.Trim(), key = secret.Text;
                transfer("WebDAV upload", dav => { dav.Upload(folder, key, Log); return "Vault " + folder + " is copied and verified on the server."; });
            }), new AtlasButton("Download vault", (s, e) =>
            {
                // With no folder typed, the chooser opens once. Cancelling it leaves the field
                // empty, and the check below stops with a message.
                if (parent.Text.Trim().Length == 0) parent.Text = ChooseFolder() ?? "";
                string into = parent.Text.Trim(), key = secret.Text;
                if (into.Length == 0) { Message("Choose a folder to download into.", "WebDAV download"); return; }
                transfer("WebDAV download", dav => "Downloaded and verified into " + dav.Fetch(into, key, Log) + ". Open it on the Restore page.");
            })));
        }

        void BuildCloudAccount()
        {
            var page = Page("Cloud account", "Sign in on the provider's own page. Atlas keeps only the connection token, protected for this Windows account. Upload sends the Back up page's vault.");
            // Controls[0] is the title label that Page adds first. Its text later holds the
            // provider chosen on the Cloud copies page and serves as that provider's name.
            cloudTitle = (Label)page.Controls[0];
            var secret = Field(page, "Vault password (for an encrypted vault)", true);
            var list = new ListBox { Height = 120, AccessibleName = "Cloud backups" };
            // Renaming the title to another provider empties the list of backups read from the
            // previous one.
            cloudTitle.TextChanged += (s, e) => list.Items.Clear();
            Func<string> provider = () => cloudTitle.Text;
            page.Add(Stack.Row(new AtlasButton("Connect", (s, e) => { string p = provider(); Run("Connect " + p, () => CloudAccount.Connect(p, Log, token), null, true); }),
                new AtlasButton("Disconnect", (s, e) => { CloudAccount.Disconnect(provider()); list.Items.Clear(); Message(provider() + " is disconnected; its saved token is deleted.", "Disconnect"); })));
            page.Add(Stack.Row(new AtlasButton("Upload vault", (s, e) =>
            {
                string p = provider(), vault = destination.Text.Trim(), key = secret.Text;
                // The token is read and the store made inside the background work, so a failed
                // renewal or missing connection shows as the task's error.
                Run("Cloud upload", () => CloudBackups.Upload(CloudAccount.Files(p), vault, key, Log, token), r => secret.Text = "", true);
            }), new AtlasButton("Show cloud backups", (s, e) =>
            {
                string p = provider(); List<CloudFile> found = null;
                Run("Cloud backups", () => { found = CloudBackups.List(CloudAccount.Files(p)); return found.Count + " completed backups in " + p + "."; },
                    r => { list.Items.Clear(); list.Items.AddRange(found.ToArray()); if (found.Count > 0) list.SelectedIndex = 0; }, false);
            })));
            page.Add(Caption("Cloud backups: date, protection and size"));
            page.Add(list);
            var parent = FolderField(page, "Download into folder");
            page.Add(Stack.Row(new AtlasButton("Download backup", (s, e) =>
            {
                // file is the CloudFile that List put in the list box; it carries the provider id
                // that Fetch needs.
                string p = provider(), into = parent.Text.Trim(), key = secret.Text; var file = list.SelectedItem as CloudFile;
                if (file == null || into.Length == 0) { Message("Choose a cloud backup and a folder to download into.", "Cloud download"); return; }
                Run("Cloud download", () => "Downloaded and verified into " + CloudBackups.Fetch(CloudAccount.Files(p), file, into, key, Log, token) + ". Open it on the Restore page.", r => secret.Text = "", true);
            })));
        }

        void BuildCloudCopies()
        {
            var page = Page("Cloud copies", "Keep a copy of a vault on your own WebDAV server or in your cloud account.");
            page.Add(Caption("WebDAV: any https server with WebDAV, such as a NAS."));
            page.Add(Stack.Row(Link("WebDAV server", 8)));
            foreach (var provider in new[] { "Dropbox", "Google Drive", "OneDrive" })
            {
                string name = provider;
                // The caption shows one of three states: not configured, ready, or preview when
                // configured but not publicly available.
                page.Add(Caption(name + ": " + (!CloudConfig.Ready(name) ? "not configured in this release." : CloudConfig.PubliclyAvailable(name) ? "ready to connect." : "preview; sign-in may be limited while the app registration is reviewed.")));
                // The button sets the Cloud account page's title to the provider before showing
                // page 9. It stays disabled when the provider is not configured.
                page.Add(Stack.Row(new AtlasButton(name, (s, e) => { cloudTitle.Text = name; Navigate(9); }) { Enabled = CloudConfig.Ready(name) }));
            }
        }

        void AddSource()
        {
            string path = newSource.Text.Trim();
            // An empty path box opens the chooser. A cancelled chooser gives an empty path, which
            // fails the existence test.
            if (path.Length == 0) path = ChooseFolder() ?? "";
            if (!Directory.Exists(path)) { Message("Choose an existing folder to back up.", "Add folder"); return; }
            // The full path is stored and added checked, so relative input becomes absolute and is
            // included in the next backup.
            sources.Items.Add(Path.GetFullPath(path), true); newSource.Text = "";
        }

        void StartBackup()
        {
            string[] folders = sources.CheckedItems.Cast<string>().ToArray();
            string vault = destination.Text.Trim(), password = backupPassword.Text; bool encrypted = encrypt.Checked;
            if (vault.Length == 0) { Message("Choose a backup vault folder.", "Back up"); return; }
            // The vault folder is saved before the task runs, so it is remembered even when the
            // backup fails.
            settings.LastBackupFolder = vault; Save();
            Run("Backup", () =>
            {
                // The vault is created only when its atlas-vault.json is missing, and the encrypt
                // box matters only then. For an existing vault both creation flags are false.
                bool create = !File.Exists(Path.Combine(vault, "atlas-vault.json"));
                using (var v = new Vault(vault, password, create, create && encrypted)) return "Backup saved as snapshot " + v.Backup(folders, Log, token) + ".";
            }, r => backupPassword.Text = "", true);
        }

        void Save() { if (!fixture) settings.Save(); }

        void Log(string line)
        {
            // Calls from worker threads are re-queued on the UI thread, so the list box is touched
            // only there.
            if (InvokeRequired) { BeginInvoke((Action)(() => Log(line))); return; }
            activity.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            // Scrolls so the newest line is in view.
            activity.TopIndex = Math.Max(0, activity.Items.Count - 1);
        }

        /// <summary>
        /// Shows a message in the status line, and as a dialog unless this is a fixture window.
        /// </summary>
        void Message(string text, string caption)
        {
            status.Text = text; Log(text);
            if (!fixture) MessageBox.Show(this, text, caption);
        }

        void ApplyTheme()
        {
            bool light = settings.Theme == "light";
            Color back = light ? Color.White : Color.FromArgb(25, 30, 34), fore = light ? Color.FromArgb(28, 35, 40) : Color.FromArgb(236, 240, 242);
            Color field = light ? Color.FromArgb(243, 245, 247) : Color.FromArgb(38, 45, 51), button = light ? Color.FromArgb(228, 232, 236) : Color.FromArgb(48, 56, 63), accent = Color.FromArgb(0, 103, 184);
            Action<Control> paint = null;
            paint = c =>
            {
                var b = c as AtlasButton;
                // Selected buttons take the accent and other buttons the button colour. Text boxes
                // and lists take the field colour, and all remaining controls the page background.
                c.BackColor = b != null ? (b.Selected ? accent : button) : c is TextBoxBase || c is ListBox ? field : back;
                c.ForeColor = b != null && b.Selected ? Color.White : fore;
                if (b != null) b.FlatAppearance.BorderColor = b.Selected ? accent : field;
                // The recursion reaches every nested control, including the pages that are hidden.
                foreach (Control child in c.Controls) paint(child);
            };
            paint(this);
        }

        void Navigate(int index)
        {
            // Showing the current page again adds no history entry.
            if (current >= 0 && current != index) history.Push(current);
            Display(index);
        }

        void GoBack() { if (history.Count > 0) Display(history.Pop()); }

        void Display(int index)
        {
            current = index;
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == index;
            // Pages 0, 8, 9 and 11 belong to Home, pages 6, 10 and 12 to Settings, and every other
            // index to Files. Restore, index 2, therefore lights Files.
            int section = index == 0 || index == 8 || index == 9 || index == 11 ? 0 : index == 6 || index == 10 || index == 12 ? 2 : 1;
            for (int i = 0; i < navigation.Count; i++) navigation[i].Selected = i == section;
            backButton.Visible = history.Count > 0;
            // The last scheduled result is read again from its file each time the schedule page is
            // shown.
            if (index == 4 && !fixture) scheduleResult.Text = File.Exists(Schedules.ResultFile) ? File.ReadAllText(Schedules.ResultFile) : "No scheduled backup has run yet.";
            // Repainting after the selection change gives the newly selected header button its
            // accent.
            ApplyTheme();
        }

        /// <summary>
        /// Runs work on a background thread, one task at a time. busy is released before done
        /// runs on the UI thread; errors are shown, and a completion message only when the
        /// settings ask for it.
        /// </summary>
        void Run(string title, Func<string> work, Action<string> done, bool cancellable)
        {
            // A second task while one is busy only shows a message; it is not queued.
            if (busy) { Message("Wait for the current task to finish.", title); return; }
            busy = true; cancel = new CancellationTokenSource(); cancelButton.Visible = cancellable;
            status.Text = title + "..."; Log(title + " started.");
            // The thread is marked as background below, so it does not keep the process alive
            // after the window closes.
            var thread = new Thread(() =>
            {
                string result = null; Exception error = null;
                // Every exception is caught here and handed to the UI thread, so no failure
                // escapes the worker thread.
                try { result = work(); } catch (Exception e) { error = e; }
                BeginInvoke((Action)(() =>
                {
                    // busy is cleared first, so done and the result dialog may already start a new
                    // task.
                    busy = false; cancelButton.Visible = false;
                    // Cancellation shows its own message. done is skipped for cancelled and failed
                    // tasks alike.
                    if (error is OperationCanceledException) { Message(title + " was cancelled.", title); return; }
                    if (error != null) { Message(error.Message, title + " did not finish"); return; }
                    status.Text = result; Log(result);
                    if (done != null) done(result);
                    // The completion dialog appears only when the Notify setting is on, and never
                    // in a fixture window.
                    if (settings.Notify && !fixture) MessageBox.Show(this, result, title);
                }));
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Shows a page in the chosen theme and saves the window, as the screen shows it, as a PNG. A fixture
        /// window has no frame, so the picture has the window's size.
        /// </summary>
        public void Preview(string png, int page, bool light)
        {
            Navigate(page);
            // The theme is changed in memory only; Save is not called here.
            settings.Theme = light ? "light" : "dark"; ApplyTheme();
            // About half a second of message pumping, 20 rounds of 25 ms, lets layout and painting
            // finish before the capture.
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(25); }
            using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                // The capture copies pixels from the screen, so the window must be on screen and
                // uncovered for the picture to show it.
                using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                bitmap.Save(png, ImageFormat.Png);
            }
        }
    }
}
