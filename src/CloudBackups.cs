/*
 * Packs a local vault's snapshots and the objects they reference into an uncompressed zip, splits
 * it into parts of up to 8 MiB, uploads them through an ICloudFiles store, reads each part back to
 * check its hash, and only then writes a JSON manifest record listing the parts. List finds those
 * records by name and builds a display line for each. Fetch reverses the process: it downloads and
 * hashes the parts into one file, extracts it with strict name and size checks, verifies every
 * snapshot, and then renames the folder to Backup. Validate is the shared gate on manifests for
 * List, Fetch and Upload. Because the record is written last, an upload that fails leaves parts
 * with no record, and List never shows it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Atlas
{
    public static class CloudBackups
    {
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608 bytes. This is the largest part Upload writes and Validate
        /// accepts, and it is also the read cap for manifest JSON.
        /// </summary>
        public const int ChunkSize = 8 * 1024 * 1024;
        /// <summary>
        /// Upload stores this string in the manifest, and both readback and Fetch compare against
        /// it, so every side must hash through this one function.
        /// </summary>
        static string Hash(byte[] bytes) { using (var m = new MemoryStream(bytes, false)) { return Data.Hash(m); } }

        public static List<CloudFile> List(ICloudFiles store)
        {
            // Only names of the form atlas-, then 32 lowercase hex digits, then .json count as
            // records, so .part files are left out.
            var all = store.List().Where(f => Regex.IsMatch(f.Name, @"^atlas-[a-f0-9]{32}\.json$")).ToList();
            foreach (var f in all)
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = ChunkSize };
                // A record that fails Validate throws and aborts the whole listing rather than
                // being skipped.
                var m = serializer.Deserialize<CloudManifest>(Encoding.UTF8.GetString(store.Get(f.Id, ChunkSize)));
                Validate(m);
                // The name must carry the same id as the content, so a record copied under another
                // name is refused.
                if (f.Name != "atlas-" + m.Id + ".json") throw new IOException("Cloud backup record identity does not match.");
                DateTime c;
                // CreatedUtc is written in round-trip "o" form, and RoundtripKind keeps it UTC so
                // that ToLocalTime converts it once. Text that cannot be parsed shows as Unknown
                // date.
                string written = DateTime.TryParse(m.CreatedUtc, null, DateTimeStyles.RoundtripKind, out c) ? c.ToLocalTime().ToString("g") : "Unknown date";
                // For example, ArchiveBytes of 12,582,912 divided by 1,048,576 gives "12.0 MB".
                f.Display = written + "  |  " + (m.Encrypted ? "Password protected" : "Unencrypted") + "  |  " + (m.ArchiveBytes / 1048576.0).ToString("N1") + " MB";
            }
            return all;
        }

        public static void Validate(CloudManifest m)
        {
            Guid g;
            // The "N" GUID parse requires exactly 32 hex digits, so no path characters can reach
            // the part or record names built from Id. The part count must lie between 1 and
            // 100000.
            if (m == null || m.Format != 1 || !Guid.TryParseExact(m.Id, "N", out g) || m.Parts == null || m.Parts.Count == 0 || m.Parts.Count > 100000 || m.ArchiveBytes <= 0) throw new IOException("Invalid cloud backup record.");
            long total = 0;
            for (int i = 0; i < m.Parts.Count; i++)
            {
                var p = m.Parts[i];
                // Part i must be named from the id and its six-digit index, for example index 3
                // gives atlas-{Id}-000003.part. This ties the list order to the upload order that
                // Fetch relies on when it joins the parts.
                if (p.Name != "atlas-" + m.Id + "-" + i.ToString("D6") + ".part" || p.Bytes <= 0 || p.Bytes > ChunkSize || !Regex.IsMatch(p.Hash ?? "", "^[a-f0-9]{64}$")) throw new IOException("Invalid cloud backup part.");
                // checked makes an overflowing sum throw instead of wrapping.
                total = checked(total + p.Bytes);
            }
            // The parts must add up exactly to ArchiveBytes, which Fetch later passes to Extract
            // as its size limit.
            if (total != m.ArchiveBytes) throw new IOException("Cloud backup size does not match its parts.");
        }

        public static string Upload(ICloudFiles store, string root, string secret, Action<string> log, CancellationToken token)
        {
            // The zip is written under a random name in the temp folder, and the finally block
            // deletes it whether the upload succeeds or fails.
            string archive = Path.Combine(Path.GetTempPath(), "Atlas-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                var m = new CloudManifest { Id = Guid.NewGuid().ToString("N"), CreatedUtc = DateTime.UtcNow.ToString("o"), Computer = Environment.MachineName };
                // The FileShare.None handle on operation.lock is held while the archive is built,
                // so no other opener of that file can share it during packing.
                using (var v = new Vault(root, secret, false, false))
                using (var ops = new FileStream(Path.Combine(v.Root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    var snapshots = v.Snapshots();
                    if (snapshots.Count == 0) throw new IOException("Create a backup before uploading.");
                    m.Encrypted = v.Info.Encrypted;
                    // The set removes objects shared by several snapshots, and the vault's own
                    // JSON is always packed.
                    var files = new HashSet<string> { "atlas-vault.json" };
                    foreach (var id in snapshots)
                    {
                        // Each snapshot is verified first, so a damaged local vault stops the
                        // upload before anything is sent.
                        v.Verify(id, log, token);
                        files.Add("snapshots/" + id);
                        foreach (var f in v.Load(id, Path.Combine(v.Root, "validation")).Files) files.Add("objects/" + f.Hash);
                    }
                    // CreateNew throws rather than reuse an existing file at that path.
                    using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
                        foreach (var r in files)
                        {
                            token.ThrowIfCancellationRequested();
                            string path = Data.Safe(v.Root, r);
                            // Entries are stored with no compression, so their lengths add up to
                            // no more than the zip size that becomes ArchiveBytes.
                            using (var i = File.OpenRead(path)) using (var o = zip.CreateEntry(r, CompressionLevel.NoCompression).Open()) Vault.Copy(i, o, token);
                        }
                }
                using (var input = File.OpenRead(archive))
                {
                    m.ArchiveBytes = input.Length;
                    int index = 0;
                    while (input.Position < input.Length)
                    {
                        token.ThrowIfCancellationRequested();
                        // An archive of 8,389,632 bytes yields parts of 8,388,608 and 1,024 bytes.
                        int wanted = (int)Math.Min(ChunkSize, input.Length - input.Position);
                        byte[] bytes = new byte[wanted];
                        int filled = 0, n;
                        while (filled < wanted && (n = input.Read(bytes, filled, wanted - filled)) > 0) filled += n;
                        // A short read means the file changed under us, so it throws rather than
                        // upload a truncated part.
                        if (filled != wanted) throw new EndOfStreamException();
                        string name = "atlas-" + m.Id + "-" + index.ToString("D6") + ".part";
                        // The count rounds up: (8,389,632 + 8,388,607) / 8,388,608 gives 2.
                        log("Uploading part " + (index + 1) + " of " + ((input.Length + ChunkSize - 1) / ChunkSize));
                        store.Put(name, bytes);
                        m.Parts.Add(new CloudPart { Name = name, Hash = Hash(bytes), Bytes = wanted });
                        index++;
                    }
                }
                // One listing is reused for every part check.
                var listed = store.List();
                foreach (var p in m.Parts)
                {
                    token.ThrowIfCancellationRequested();
                    var items = listed.Where(f => f.Name == p.Name).ToList();
                    // Get works by Id, so a name must map to exactly one stored item before it can
                    // be trusted.
                    if (items.Count != 1) throw new IOException("The uploaded part could not be identified safely.");
                    var bytes = store.Get(items[0].Id, p.Bytes);
                    // A mismatch throws before the record is written, so a partial upload stays
                    // out of List.
                    if (bytes.Length != p.Bytes || Hash(bytes) != p.Hash) throw new IOException("Cloud verification failed. Your local backup is still available.");
                }
                // The manifest is checked against the same rules its readers apply before it is
                // published.
                Validate(m);
                string record = "atlas-" + m.Id + ".json";
                byte[] json = Encoding.UTF8.GetBytes(CloudJson.Write(m));
                store.Put(record, json);
                var records = store.List().Where(f => f.Name == record).ToList();
                // The record itself is read back by Id and compared by hash, and only then is
                // success reported.
                if (records.Count != 1 || Hash(store.Get(records[0].Id, json.Length)) != Hash(json)) throw new IOException("Could not verify the completed cloud backup record.");
                return "Cloud backup uploaded and verified. Keep the local copy until you test Restore.";
            }
            finally { if (File.Exists(archive)) File.Delete(archive); }
        }

        /// <summary>
        /// Work goes through three stages: parts are joined in download.partial, extracted into
        /// Backup.pending, and renamed to Backup only after every check passes.
        /// </summary>
        public static string Fetch(ICloudFiles store, CloudFile file, string parent, string secret, Action<string> log, CancellationToken token)
        {
            // The parent folder goes through Data.NoLinks before any folder is created in it.
            Data.NoLinks(parent);
            var serializer = new JavaScriptSerializer { MaxJsonLength = ChunkSize };
            var m = serializer.Deserialize<CloudManifest>(Encoding.UTF8.GetString(store.Get(file.Id, ChunkSize)));
            Validate(m);
            if (file.Name != "atlas-" + m.Id + ".json") throw new IOException("Backup record identity does not match.");
            string final = Path.Combine(parent, "Atlas-Cloud-" + Guid.NewGuid().ToString("N")), partial = Path.Combine(final, "download.partial"), pending = Path.Combine(final, "Backup.pending");
            Directory.CreateDirectory(final);
            try
            {
                var listed = store.List();
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    int done = 0;
                    foreach (var p in m.Parts)
                    {
                        token.ThrowIfCancellationRequested();
                        var items = listed.Where(f => f.Name == p.Name).ToList();
                        // If a part is missing or duplicated, the method cannot choose an Id, so
                        // it stops.
                        if (items.Count != 1) throw new IOException("A cloud backup part is missing or duplicated.");
                        var bytes = store.Get(items[0].Id, p.Bytes);
                        if (bytes.Length != p.Bytes || Hash(bytes) != p.Hash) throw new IOException("A cloud backup part is damaged. Restore was not started.");
                        // Parts are appended in manifest order, which Validate ties to the index
                        // in each name.
                        output.Write(bytes, 0, bytes.Length);
                        log("Verified download " + (++done) + " of " + m.Parts.Count);
                    }
                    // Flush(true) pushes the joined file to disk before Extract reopens it.
                    output.Flush(true);
                }
                Extract(partial, pending, m.ArchiveBytes, token);
                using (var v = new Vault(pending, secret, false, false))
                {
                    var snapshots = v.Snapshots();
                    if (snapshots.Count == 0) throw new IOException("Cloud backup has no snapshots.");
                    // Each snapshot is verified with the given secret, and any failure leaves the
                    // folder named pending.
                    foreach (var id in snapshots) v.Verify(id, log, token);
                }
                token.ThrowIfCancellationRequested();
                string restored = Path.Combine(final, "Backup");
                // The check is repeated just before the rename that publishes the folder.
                Data.NoLinks(final);
                Directory.Move(pending, restored);
                return restored;
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }

        public static void Extract(string archive, string root, long maximum, CancellationToken token)
        {
            // Entries are written with CreateNew into the new root, so nothing that already exists
            // is overwritten.
            Directory.CreateDirectory(root);
            long total = 0;
            // The set is case-insensitive, so names that differ only in case count as duplicates.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var input = File.OpenRead(archive))
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read))
            {
                // More than 1000000 entries are refused before any entry is read.
                if (zip.Entries.Count > 1000000) throw new IOException("Too many archive entries.");
                foreach (var e in zip.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    string n = e.FullName;
                    // Only three name forms pass: the vault JSON, objects named by 64 hex digits,
                    // and single-level .atlas snapshots. No form allows a slash inside a segment
                    // name, so "../" cannot pass.
                    if ((n != "atlas-vault.json" && !Regex.IsMatch(n, @"^objects/[a-f0-9]{64}$") && !Regex.IsMatch(n, @"^snapshots/[A-Za-z0-9_.-]+\.atlas$")) || !names.Add(n)) throw new IOException("Unexpected or duplicate file in cloud backup.");
                    total = checked(total + e.Length);
                    // The declared lengths must sum to no more than the size from the manifest, so
                    // checking happens before any bytes are written.
                    if (total > maximum) throw new IOException("Cloud archive expands beyond its declared size.");
                    string p = Data.Safe(root, n);
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    using (var i = e.Open()) using (var o = new FileStream(p, FileMode.CreateNew, FileAccess.Write))
                    {
                        byte[] b = new byte[65536]; long seen = 0; int got;
                        while ((got = i.Read(b, 0, b.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            seen += got;
                            // The stream is not trusted to match the declared Length. More bytes
                            // than declared throw here, and fewer throw after the loop.
                            if (seen > e.Length) throw new IOException("Archive file exceeds its expected size.");
                            o.Write(b, 0, got);
                        }
                        if (seen != e.Length) throw new IOException("Truncated cloud archive entry.");
                    }
                }
            }
        }
    }
}
