/*
 * Self-test step that takes a scratch root and a check callback. It builds a source folder with
 * one file and backs it up once into a new encrypted vault. It then checks that Schedules.Create
 * refuses to keep the password without consent and, given consent, records the vault's full path,
 * a protected password and the hash of atlas-vault.json. CloudTests runs on the same vault before
 * DirectCloudTests.
 */
using System;
using System.IO;
using System.Threading;

namespace Atlas
{
    /// <summary>
    /// Self-test part for schedules and cloud copies. It makes one encrypted vault with exactly
    /// one snapshot and hands it to the WebDAV and direct cloud checks.
    /// </summary>
    public static class FeatureTests
    {
        public static void Run(string root, Action<bool, string> check)
        {
            const string password = "Fixture schedule password";
            string source = Path.Combine(root, "schedule-source"), vault = Path.Combine(root, "schedule-vault");
            Directory.CreateDirectory(source); File.WriteAllText(Path.Combine(source, "plan.txt"), "Scheduled content");
            using (var v = new Vault(vault, password, true, true)) v.Backup(new[] { source }, s => { }, CancellationToken.None);
            bool refused = false;
            // The last argument is the consent flag; with false the call must end in
            // InvalidOperationException.
            try { Schedules.Create(new[] { source }, vault, password, "02:30", false); } catch (InvalidOperationException) { refused = true; }
            check(refused, "Encrypted schedule requires consent to save its password");
            BackupSchedule plan = Schedules.Create(new[] { source }, vault, password, "02:30", true);
            check(plan.Vault == Path.GetFullPath(vault) && !string.IsNullOrEmpty(plan.ProtectedPassword) && plan.ConfigHash == Data.HashFile(Path.Combine(vault, "atlas-vault.json")), "Schedule plan keeps the vault identity and a protected password");
            CloudTests.Run(root, vault, check);
            DirectCloudTests.Run(root, vault, check);
        }
    }
}
