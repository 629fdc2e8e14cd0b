/*
 * Copies a vault to and from an https WebDAV folder. Every request goes through Send, which adds
 * the stored Basic authorization and either calls FixtureTransport or the network, and returns a
 * DavReply the caller must dispose; Expect turns unwanted statuses into IOExceptions. Upload
 * verifies each local snapshot, creates the two collections, then sends the vault file, objects
 * and snapshots through Put, which never overwrites and rereads each upload. Fetch lists remote
 * snapshots, downloads the vault file into a fresh folder and commits each snapshot only after its
 * objects verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Atlas
{
    /// <summary>
    /// One HTTP answer. Disposing it closes the body and the response behind it.
    /// </summary>
    public sealed class DavReply : IDisposable
    {
        public readonly int Status;
        public readonly long Length;
        public readonly Stream Body;
        readonly IDisposable response;
        public DavReply(int status, long length, Stream body, IDisposable response) { Status = status; Length = length; Body = body; this.response = response; }
        public void Dispose() { if (Body != null) Body.Dispose(); if (response != null) response.Dispose(); }
    }

    /// <summary>
    /// Copies a vault to a WebDAV folder with the same layout (atlas-vault.json, objects/,
    /// snapshots/) and back. Every file sent is read back and compared, snapshots go last, and
    /// nothing on the server is replaced or deleted. Credentials are kept in memory only.
    /// </summary>
    public sealed class WebDav
    {
        readonly Uri root;
        readonly string authorization;
        readonly CancellationToken token;
        /// <summary>
        /// When set, requests are answered by this function instead of the network.
        /// </summary>
        public Func<HttpWebRequest, Stream, DavReply> FixtureTransport;

        public WebDav(string url, string user, string password, CancellationToken token)
        {
            Uri u;
            // Null or blank input becomes "" and fails; relative or non-https addresses also
            // throw.
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Enter an https:// WebDAV folder address.");
            root = u.AbsoluteUri.EndsWith("/") ? u : new Uri(u.AbsoluteUri + "/");
            // Built once as base64 of the UTF-8 text "user:password" and reused on every request.
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            this.token = token;
        }

        DavReply Send(string method, string relative, Stream body, Action<HttpWebRequest> prepare)
        {
            // Checked before each request, so a long Upload or Fetch stops between files.
            token.ThrowIfCancellationRequested();
            var request = WebRequest.CreateHttp(new Uri(root, relative));
            request.Method = method;
            request.Headers["Authorization"] = authorization;
            if (prepare != null) prepare(request);
            // The fixture sees the method, headers and prepare changes but none of the redirect or
            // length settings below; the body is handed over unread.
            if (FixtureTransport != null) return FixtureTransport(request, body);
            // A 3xx comes back as its own status, which Expect rejects because no caller lists it.
            request.AllowAutoRedirect = false;
            if (body != null)
            {
                // The length comes from body.Length and buffering is off, so the file streams out
                // instead of being held in memory.
                request.ContentLength = body.Length; request.AllowWriteStreamBuffering = false;
                using (var output = request.GetRequestStream()) Vault.Copy(body, output, token);
            }
            else if (method != "GET") request.ContentLength = 0;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response is HttpWebResponse) { response = (HttpWebResponse)e.Response; }
            catch (WebException e) { throw new IOException("The WebDAV server could not be reached: " + e.Message, e); }
            return new DavReply((int)response.StatusCode, response.ContentLength, response.GetResponseStream(), response);
        }

        static void Expect(DavReply reply, string what, params int[] good)
        {
            // 401 is tested first so bad credentials give this message whatever statuses the
            // caller accepts.
            if (reply.Status == 401) throw new IOException("The WebDAV server refused the user name or password.");
            if (!good.Contains(reply.Status)) throw new IOException(what + " failed with HTTP status " + reply.Status + ".");
        }

        /// <summary>
        /// The SHA-256 of the remote file, or null when the server does not have it.
        /// </summary>
        string RemoteHash(string relative)
        {
            using (var reply = Send("GET", relative, null, null))
            {
                // 404 means absent; any status other than 200 then throws.
                if (reply.Status == 404) return null;
                Expect(reply, "Reading " + relative, 200);
                return Data.Hash(reply.Body);
            }
        }

        void Put(string local, string relative, Action<string> log)
        {
            // Equal hashes mean the file is already there, so a rerun after an interrupted upload
            // skips it; a different remote file aborts rather than being replaced.
            string hash = Data.HashFile(local), remote = RemoteHash(relative);
            if (remote == hash) return;
            if (remote != null) throw new IOException("The server already holds a different " + relative + ". Choose an empty WebDAV folder for this vault.");
            log("Uploading " + relative);
            using (var input = File.OpenRead(local))
            using (var reply = Send("PUT", relative, input, r => r.Headers["If-None-Match"] = "*")) Expect(reply, "Uploading " + relative, 200, 201, 204);
            // The file is fetched again and hashed, so a server that stores altered bytes stops
            // the upload.
            if (RemoteHash(relative) != hash) throw new IOException("The server returned different bytes for " + relative + ".");
        }

        public void Upload(string vaultRoot, string secret, Action<string> log)
        {
            using (var v = new Vault(vaultRoot, secret, false, false))
            {
                var snapshots = v.Snapshots();
                if (snapshots.Count == 0) throw new IOException("Create a backup before uploading.");
                var objects = new SortedSet<string>();
                foreach (var id in snapshots)
                {
                    v.Verify(id, log, token);
                    // Object hashes from all snapshots go into a SortedSet, so an object shared by
                    // several snapshots is sent once, in a fixed order.
                    foreach (var f in v.Load(id, Path.Combine(v.Root, "validation")).Files) objects.Add(f.Hash);
                }
                foreach (var folder in new[] { "objects/", "snapshots/" })
                    using (var reply = Send("MKCOL", folder, null, null)) Expect(reply, "Creating " + folder, 201, 405);
                Put(Path.Combine(v.Root, "atlas-vault.json"), "atlas-vault.json", log);
                // Objects go before snapshots, so if the upload stops midway no remote snapshot
                // names a missing object.
                foreach (var hash in objects) Put(v.ObjectPath(hash), "objects/" + hash, log);
                foreach (var id in snapshots) Put(Data.Safe(v.Root, "snapshots\\" + id), "snapshots/" + id, log);
                log("WebDAV copy holds " + snapshots.Count + " snapshots and " + objects.Count + " objects.");
            }
        }

        void Get(string relative, string path)
        {
            using (var reply = Send("GET", relative, null, null))
            {
                Expect(reply, "Downloading " + relative, 200);
                // CreateNew throws if the file exists, so nothing local is overwritten;
                // Flush(true) writes through to disk.
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) { Vault.Copy(reply.Body, output, token); output.Flush(true); }
            }
        }

        /// <summary>
        /// Snapshot names from a Depth 1 listing. Only hrefs of the same origin directly under
        /// the base path's snapshots/ folder count; anything else is ignored.
        /// </summary>
        List<string> Listing()
        {
            // No resolver and prohibited DTDs keep the server's XML from pulling in external
            // entities.
            var doc = new XmlDocument { XmlResolver = null };
            using (var reply = Send("PROPFIND", "snapshots/", null, r => { r.Headers["Depth"] = "1"; r.ContentType = "application/xml"; }))
            {
                Expect(reply, "Listing snapshots", 207);
                using (var reader = XmlReader.Create(reply.Body, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit })) doc.Load(reader);
            }
            var folder = new Uri(root, "snapshots/");
            var names = new List<string>();
            foreach (XmlNode href in doc.GetElementsByTagName("href", "DAV:"))
            {
                Uri u;
                // Hrefs resolve against the snapshots folder, so relative and absolute forms both
                // work; those on another scheme or host are skipped.
                if (!Uri.TryCreate(folder, href.InnerText.Trim(), out u) || Uri.Compare(u, folder, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0) continue;
                string path = Uri.UnescapeDataString(u.AbsolutePath), prefix = Uri.UnescapeDataString(folder.AbsolutePath);
                if (!path.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // With prefix "/dav/snapshots/", href "/dav/snapshots/a.atlas" gives "a.atlas";
                // the folder's own entry gives "" and nested paths contain "/", so the pattern
                // drops both.
                string name = path.Substring(prefix.Length);
                if (Regex.IsMatch(name, @"^[A-Za-z0-9_.-]+\.atlas$") && !names.Contains(name)) names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Downloads the vault into a new folder under parent and returns it. Each snapshot is
        /// committed only after every object it names has been downloaded and verified.
        /// </summary>
        public string Fetch(string parentFolder, string secret, Action<string> log)
        {
            Data.NoLinks(parentFolder);
            var names = Listing();
            if (names.Count == 0) throw new IOException("The WebDAV folder holds no Atlas snapshots.");
            // A random 12-character hex name gives a folder that does not yet exist.
            string final = Path.Combine(parentFolder, "Atlas-WebDAV-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(final);
            // The vault file is downloaded before the Vault is opened on the new folder.
            Get("atlas-vault.json", Path.Combine(final, "atlas-vault.json"));
            using (var v = new Vault(final, secret, false, false))
                foreach (var name in names)
                {
                    // The .partial name keeps an unverified snapshot apart from committed ones
                    // until the move below.
                    string partial = Data.Safe(v.Root, "snapshots\\" + name + ".partial");
                    try
                    {
                        Get("snapshots/" + name, partial);
                        var snapshot = v.Load(name + ".partial", Path.Combine(v.Root, "validation"));
                        // Grouping by hash checks each object once even when several entries share
                        // it.
                        foreach (var e in snapshot.Files.GroupBy(e => e.Hash).Select(g => g.First()))
                        {
                            string obj = v.ObjectPath(e.Hash);
                            // Objects already present, from an earlier snapshot in this loop, are
                            // not downloaded again but are still verified.
                            if (!File.Exists(obj)) { log("Downloading " + e.Path); Get("objects/" + e.Hash, obj); }
                            v.VerifyObject(e, token);
                        }
                        File.Move(partial, Data.Safe(v.Root, "snapshots\\" + name));
                        log("Downloaded and verified " + name);
                    }
                    finally { if (File.Exists(partial)) File.Delete(partial); }
                }
            return final;
        }
    }
}
