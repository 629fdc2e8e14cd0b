/*
 * Runs the cloud code end to end against an in-memory Store and reports each outcome through
 * check(passed, label). The fail helper passes when its action throws anything at all. The steps
 * share state, so their order matters: a corrupt upload, then a good round trip on the same vault,
 * then corruption switched on in that store to show Fetch refusing damaged parts, and then a
 * hostile zip, a multi-part backup and cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace Atlas
{
    public static class DirectCloudTests
    {
        public static void Run(string root, string vault, Action<bool, string> check)
        {
            // Any exception counts as a pass, so a fail check shows only that something threw, not
            // which check did.
            Action<Action, string> fail = (action, label) => { bool ok = false; try { action(); } catch { ok = true; } check(ok, label); };
            // This pairs a fixed input with the output Challenge is expected to produce for it.
            check(CloudAccount.Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk") == "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", "PKCE matches RFC 7636 test vector");
            check(CloudAccount.CallbackCode("/atlas/callback?state=test&code=abc", "test") == "abc", "OAuth callback validates state and extracts code");
            fail(() => CloudAccount.CallbackCode("/atlas/callback?state=wrong&code=abc", "test"), "OAuth rejects wrong state");
            fail(() => CloudAccount.CallbackCode("/other?state=test&code=abc", "test"), "OAuth rejects unexpected callback paths");
            fail(() => CloudAccount.CallbackCode("/atlas/callback?state=test&state=evil&code=abc", "test"), "OAuth rejects duplicate state fields");
            fail(() => CloudBackups.Validate(new CloudManifest { Id = "../bad" }), "Cloud manifest rejects traversal identity");

            // Every .part read from this store comes back with one bit flipped, so the first
            // readback hash in Upload differs.
            var bad = new Store { Corrupt = true };
            fail(() => CloudBackups.Upload(bad, vault, "Fixture schedule password", s => {}, CancellationToken.None), "Corrupted upload readback fails");
            // With no .json key, the manifest was never written.
            check(!bad.Files.Keys.Any(k => k.EndsWith(".json")), "No completed manifest is published when a chunk fails verification");

            var store = new Store();
            CloudBackups.Upload(store, vault, "Fixture schedule password", s => {}, CancellationToken.None);
            var records = CloudBackups.List(store);
            check(records.Count == 1, "Verified cloud upload publishes one completed backup");
            // The text comes from List's Display line, which says Password protected when the
            // manifest's Encrypted flag is set.
            check(records[0].ToString().Contains("Password protected"), "Cloud backup list shows protection and readable details");
            string restored = CloudBackups.Fetch(store, records[0], root, "Fixture schedule password", s => {}, CancellationToken.None);
            using (var v = new Vault(restored, "Fixture schedule password", false, false))
            {
                check(v.Snapshots().Count > 0, "Downloaded cloud archive opens as a vault");
                foreach (var id in v.Snapshots()) v.Verify(id, s => {}, CancellationToken.None);
                check(true, "Encrypted direct cloud round trip verifies file content");
            }
            // Setting the flag on the same store after publishing makes every part read by Fetch
            // fail its hash.
            store.Corrupt = true;
            fail(() => CloudBackups.Fetch(store, records[0], root, "Fixture schedule password", s => {}, CancellationToken.None), "Download refuses corrupted chunks");

            string zipPath = Path.Combine(root, "hostile.zip");
            // The single entry is named "../outside.txt", which matches none of Extract's allowed
            // name forms.
            using (var output = File.Create(zipPath)) using (var z = new ZipArchive(output, ZipArchiveMode.Create)) using (var writer = new StreamWriter(z.CreateEntry("../outside.txt").Open())) writer.Write("no");
            fail(() => CloudBackups.Extract(zipPath, Path.Combine(root, "hostile-output"), 100000, CancellationToken.None), "Cloud archive rejects zip path traversal");
            check(!File.Exists(Path.Combine(root, "outside.txt")), "Rejected archive creates no escaped file");

            string large = Path.Combine(root, "large-cloud-source"); Directory.CreateDirectory(large);
            // The data is just over one part in size, and seed 42 keeps the bytes the same on
            // every run.
            byte[] expected = new byte[CloudBackups.ChunkSize + 1024]; new Random(42).NextBytes(expected); File.WriteAllBytes(Path.Combine(large, "large.bin"), expected);
            string largeVault = Path.Combine(root, "large-cloud-vault");
            using (var v = new Vault(largeVault, "", true, false)) v.Backup(new[] { large }, s => {}, CancellationToken.None);
            var largeStore = new Store();
            CloudBackups.Upload(largeStore, largeVault, "", s => {}, CancellationToken.None);
            // At least two .part keys show the archive was split.
            check(largeStore.Files.Keys.Count(k => k.EndsWith(".part")) >= 2, "Large cloud backups span multiple chunks");
            string largeRestored = CloudBackups.Fetch(largeStore, CloudBackups.List(largeStore)[0], root, "", s => {}, CancellationToken.None);
            check(Path.GetFileName(largeRestored) == "Backup", "Only a verified download is published as a usable Backup folder");
            string outWorkspace = Path.Combine(root, "large-cloud-restored"); Directory.CreateDirectory(outWorkspace);
            using (var v = new Vault(largeRestored, "", false, false))
            {
                string rebuilt = v.Restore(v.Snapshots()[0], outWorkspace, s => {}, CancellationToken.None);
                check(Data.HashFile(Directory.GetFiles(rebuilt, "large.bin", SearchOption.AllDirectories).Single()) == Data.HashFile(Path.Combine(large, "large.bin")), "Multi-chunk restore preserves exact original file bytes");
            }
            // The token is already canceled, so Upload throws at its first cancellation check.
            var canceled = new CancellationToken(true);
            fail(() => CloudBackups.Upload(new Store(), vault, "Fixture schedule password", s => {}, canceled), "Cancelled cloud upload does not continue");
        }

        /// <summary>
        /// An in-memory ICloudFiles in which each Id equals the file name, so lookups by name and
        /// by Id agree.
        /// </summary>
        sealed class Store : ICloudFiles
        {
            public bool Corrupt;
            public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Duplicate names are refused, and the stored bytes are a clone, so later changes to
            /// the caller's array do not reach the store.
            /// </summary>
            public void Put(string name, byte[] bytes) { if (Files.ContainsKey(name)) throw new IOException("Duplicate"); Files[name] = (byte[])bytes.Clone(); }
            /// <summary>
            /// The stored bytes are cloned before the bit flip, so corruption affects only the
            /// returned copy. The maximum is enforced the same way a real store's read cap would
            /// be.
            /// </summary>
            public byte[] Get(string id, int maximum) { var b = (byte[])Files[id].Clone(); if (b.Length > maximum) throw new IOException("Limit"); if (Corrupt && id.EndsWith(".part")) b[0] ^= 1; return b; }
            public List<CloudFile> List() { return Files.Keys.Select(k => new CloudFile { Name = k, Id = k }).ToList(); }
        }
    }
}
