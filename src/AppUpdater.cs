/*
 * Decides whether to fetch and start a newer installer. Check first requires an Authenticode
 * signer on the running assembly, then reads the JSON release record from Feed, passes it through
 * Validate and compares its version with the assembly version. Only a newer release is downloaded,
 * into a uniquely named temporary file. It is started only when both its SHA-256 checksum and its
 * signer subject match; otherwise the file is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Atlas
{
    public class AppRelease
    {
        /// <summary>
        /// Filled by JavaScriptSerializer from the feed's JSON. A field the feed omits stays null,
        /// and Validate then fails on it.
        /// </summary>
        public string Version, DownloadUrl, Sha256;
    }

    /// <summary>
    /// Checks the publisher's feed for a newer release. Only a build signed by the publisher may
    /// contact the feed, and an installer is started only when it carries the same signer.
    /// </summary>
    public static class AppUpdater
    {
        public static readonly Uri Feed = new Uri("https://www.publisher.example/atlas/releases/latest.json");

        static string Signer(string path)
        {
            // An unsigned, unreadable or missing file makes CreateFromSignedFile throw, and that
            // becomes the empty subject, which every caller reads as no signature.
            try { return X509Certificate.CreateFromSignedFile(path).Subject ?? ""; }
            catch (Exception) { return ""; }
        }

        public static string CurrentSignerSubject() { return Signer(Assembly.GetExecutingAssembly().Location); }

        public static bool Ready { get { return CurrentSignerSubject().Length > 0; } }

        public static void Validate(AppRelease release, Uri feed)
        {
            Uri download; Version version;
            if (release == null || !Version.TryParse(release.Version ?? "", out version)) throw new InvalidDataException("The update feed names no valid version.");
            if (!Uri.TryCreate(release.DownloadUrl ?? "", UriKind.Absolute, out download) || download.Scheme != Uri.UriSchemeHttps || !string.Equals(download.Host, feed.Host, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The update download must come over https from the publisher's own site.");
            if (!Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("The update feed names no complete SHA-256 checksum.");
        }

        public static string Check()
        {
            string signer = CurrentSignerSubject();
            if (signer.Length == 0) throw new InvalidOperationException("This build has no valid publisher signature, so it does not contact the update feed. Download new releases from the publisher's website.");
            AppRelease release;
            using (var web = new WebClient()) release = new JavaScriptSerializer().Deserialize<AppRelease>(web.DownloadString(Feed));
            Validate(release, Feed);
            Version current = Assembly.GetExecutingAssembly().GetName().Version;
            if (Version.Parse(release.Version) <= current) return "Atlas " + current + " is up to date.";
            string installer = Path.Combine(Path.GetTempPath(), "Atlas-Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            using (var web = new WebClient()) web.DownloadFile(release.DownloadUrl, installer);
            // The checksum is compared without regard to case, since Validate accepts both upper
            // and lower hex. The installer's signer subject must also equal the one read at the
            // start of Check.
            if (!string.Equals(Data.HashFile(installer), release.Sha256, StringComparison.OrdinalIgnoreCase) || Signer(installer) != signer)
            {
                File.Delete(installer);
                throw new InvalidDataException("The downloaded installer failed its checksum or signature check and was deleted.");
            }
            Process.Start(installer);
            return "Atlas " + release.Version + " is being installed.";
        }
    }
}
