/*
 * Signs a Windows user in to a cloud provider and keeps the result. Connect builds a PKCE
 * authorization address, opens it in the browser and waits on a one-shot loopback listener;
 * CallbackCode checks the answer, and RequestToken exchanges the code and writes the tokens
 * DPAPI-protected to a per-provider file. AccessToken later reads that file and renews through
 * RequestToken when expiry is near, and Files wraps the bearer in the provider's store. Http,
 * Read, Json and Endpoint are request helpers that the store classes also call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Atlas
{
    /// <summary>
    /// The browser sign-in of a cloud provider: PKCE (RFC 7636, S256), a loopback callback, the
    /// code exchanged for tokens, and the token kept DPAPI-protected for this Windows account.
    /// </summary>
    public static class CloudAccount
    {
        /// <summary>
        /// Extra entropy mixed into every Protect and Unprotect of the token files. A file can be
        /// unprotected only with these same bytes under the same Windows account.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TorriVio.Atlas.Cloud.v1");

        /// <summary>
        /// Authorize address, token address and the scope each provider asks for.
        /// </summary>
        static string[] Provider(string provider)
        {
            // The third entry is null for Dropbox, so Form leaves scope out of its sign-in
            // address.
            if (provider == "Dropbox") return new[] { "https://www.dropbox.com/oauth2/authorize", "https://api.dropboxapi.com/oauth2/token", null };
            if (provider == "Google Drive") return new[] { "https://accounts.google.com/o/oauth2/v2/auth", "https://oauth2.googleapis.com/token", "https://www.googleapis.com/auth/drive.file" };
            if (provider == "OneDrive") return new[] { "https://login.microsoftonline.com/consumers/oauth2/v2.0/authorize", "https://login.microsoftonline.com/consumers/oauth2/v2.0/token", "Files.ReadWrite.AppFolder offline_access" };
            throw new InvalidOperationException("Unknown cloud provider.");
        }

        /// <summary>
        /// Base64url without padding. A 32-byte SHA-256 digest gives 44 Base64 characters ending in
        /// one '=', which is trimmed to 43.
        /// </summary>
        static string Base64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        /// <summary>
        /// 48 bytes give a 64-character verifier and 16 bytes a 22-character state, both drawn from
        /// the URL-safe alphabet.
        /// </summary>
        static string Random(int bytes) { var b = new byte[bytes]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return Base64Url(b); }

        public static string Challenge(string verifier)
        {
            // Hashing the verifier as ASCII loses nothing, because Random only produces Base64url
            // characters.
            using (var h = SHA256.Create()) return Base64Url(h.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        /// <summary>
        /// Accepts only the path /atlas/callback with exactly one state equal to the expected one
        /// and exactly one code, and returns that code.
        /// </summary>
        public static string CallbackCode(string pathAndQuery, string state)
        {
            // RawUrl keeps the path and query as sent. A request without '?' carries no parameters
            // at all and is refused.
            int q = pathAndQuery.IndexOf('?');
            if (q < 0 || pathAndQuery.Substring(0, q) != "/atlas/callback") throw new InvalidOperationException("Unexpected sign-in callback.");
            var query = HttpUtility.ParseQueryString(pathAndQuery.Substring(q + 1));
            var states = query.GetValues("state"); var codes = query.GetValues("code");
            // GetValues returns every value of a repeated name, so a doubled state is refused just
            // like a wrong one.
            if (states == null || states.Length != 1 || states[0] != state) throw new InvalidOperationException("The sign-in answer does not belong to this request.");
            // When no code came back, the provider's own error_description or error, if present,
            // is carried into the message.
            if (codes == null || codes.Length != 1 || string.IsNullOrEmpty(codes[0])) throw new InvalidOperationException("Sign-in was not completed: " + (query["error_description"] ?? query["error"] ?? "no code was returned."));
            return codes[0];
        }

        /// <summary>
        /// ATLAS_CLOUD_ENDPOINT, when set, replaces scheme, host and port of every provider
        /// address, so that a test run reaches a local stand-in.
        /// </summary>
        internal static string Endpoint(string url)
        {
            string replacement = Environment.GetEnvironmentVariable("ATLAS_CLOUD_ENDPOINT");
            if (string.IsNullOrEmpty(replacement)) return url;
            var to = new Uri(replacement);
            // Only scheme, host and port change. A token address keeps its path and query but
            // takes the scheme, host and port of the variable's value, for example a loopback host
            // on port 8080.
            return new UriBuilder(url) { Scheme = to.Scheme, Host = to.Host, Port = to.Port }.Uri.AbsoluteUri;
        }

        static byte[] Read(Stream input, int maximum)
        {
            using (var m = new MemoryStream())
            {
                var b = new byte[65536]; int n;
                while ((n = input.Read(b, 0, b.Length)) > 0)
                {
                    // The limit is checked before each write, so exactly maximum bytes are
                    // accepted and one byte more throws.
                    if (m.Length + n > maximum) throw new IOException("The cloud provider sent more data than expected.");
                    m.Write(b, 0, n);
                }
                return m.ToArray();
            }
        }

        /// <summary>
        /// One provider call; headers are given as name, value pairs. An answer longer than
        /// maximum or a failed status throws IOException.
        /// </summary>
        internal static byte[] Http(string method, string url, string bearer, string type, byte[] body, int maximum, params string[] headers)
        {
            var request = WebRequest.CreateHttp(Endpoint(url));
            request.Method = method;
            if (bearer != null) request.Headers["Authorization"] = "Bearer " + bearer;
            for (int i = 0; i < headers.Length; i += 2) request.Headers[headers[i]] = headers[i + 1];
            // A POST with no body, as the Dropbox download uses, still sends an empty body with
            // ContentLength 0.
            if (body != null || method != "GET")
            {
                body = body ?? new byte[0];
                if (type != null) request.ContentType = type;
                request.ContentLength = body.Length;
                using (var output = request.GetRequestStream()) output.Write(body, 0, body.Length);
            }
            // Only a WebException that carries an HTTP response is caught here. A failure without
            // one, such as no connection, propagates unchanged.
            try { using (var response = request.GetResponse()) return Read(response.GetResponseStream(), maximum); }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    // At most 4096 bytes of the error body are read as detail. A longer body makes
                    // Read throw, and the detail then stays empty.
                    string detail; try { detail = Encoding.UTF8.GetString(Read(response.GetResponseStream(), 4096)); } catch (IOException) { detail = ""; }
                    throw new IOException("The cloud provider refused the request (HTTP " + (int)response.StatusCode + "). " + detail);
                }
            }
        }

        internal static Dictionary<string, object> Json(byte[] bytes) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes)); }

        internal static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }

        /// <summary>
        /// Spaces are removed and the name is lowercased, so Google Drive maps to
        /// cloud-googledrive.token in the settings folder.
        /// </summary>
        static string TokenFile(string provider) { return Path.Combine(Settings.Folder, "cloud-" + provider.Replace(" ", "").ToLowerInvariant() + ".token"); }

        public static bool Connected(string provider) { return File.Exists(TokenFile(provider)); }

        public static void Disconnect(string provider) { if (Connected(provider)) File.Delete(TokenFile(provider)); }

        static string Form(params string[] pairs)
        {
            var parts = new List<string>();
            // Pairs whose value is null are skipped, which drops the Dropbox scope and the offline
            // and client_secret entries of the other providers. Only the values are escaped.
            for (int i = 0; i < pairs.Length; i += 2) if (pairs[i + 1] != null) parts.Add(pairs[i] + "=" + Uri.EscapeDataString(pairs[i + 1]));
            return string.Join("&", parts);
        }

        /// <summary>
        /// Calls the token address; Google's desktop clients also send their client key.
        /// </summary>
        static void RequestToken(string provider, Dictionary<string, object> saved, params string[] pairs)
        {
            // client_id and, for Google Drive only, the desktop key are appended after the
            // caller's grant pairs.
            var form = pairs.Concat(new[] { "client_id", CloudConfig.Id(provider), "client_secret", provider == "Google Drive" ? CloudConfig.GoogleDesktopKey : null }).ToArray();
            var answer = Json(Http("POST", Provider(provider)[1], null, "application/x-www-form-urlencoded", Encoding.ASCII.GetBytes(Form(form)), 65536));
            if (!answer.ContainsKey("access_token")) throw new IOException("The cloud provider sent no access token.");
            saved["access_token"] = answer["access_token"];
            // When a refresh answer carries no new refresh token, the one already in saved is kept
            // and written back.
            if (answer.ContainsKey("refresh_token")) saved["refresh_token"] = answer["refresh_token"];
            // expires is stored as a round-trip UTC string. Without expires_in, one hour (3600
            // seconds from now) is assumed.
            saved["expires"] = DateTime.UtcNow.AddSeconds(answer.ContainsKey("expires_in") ? Convert.ToDouble(answer["expires_in"]) : 3600).ToString("o");
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllBytes(TokenFile(provider), ProtectedData.Protect(Encoding.UTF8.GetBytes(Json(saved)), Entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Opens the provider's sign-in page and waits on a loopback listener for its answer.
        /// Where no browser can be opened, the address goes to the log for the user to open.
        /// </summary>
        public static string Connect(string provider, Action<string> log, CancellationToken token)
        {
            string[] p = Provider(provider);
            string verifier = Random(48), state = Random(16);
            // Binding port 0 lets the system choose a free loopback port. The port is read and
            // released so that HttpListener can take it for the redirect address.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            string redirect = "http://127.0.0.1:" + port + "/atlas/callback";
            string url = Endpoint(p[0]) + "?" + Form("client_id", CloudConfig.Id(provider), "response_type", "code", "redirect_uri", redirect, "code_challenge", Challenge(verifier), "code_challenge_method", "S256", "state", state, "scope", p[2],
                "token_access_type", provider == "Dropbox" ? "offline" : null, "access_type", provider == "Google Drive" ? "offline" : null);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/atlas/");
            listener.Start();
            try
            {
                try { Process.Start(url); }
                catch (Exception) { log("Open this address in your browser to sign in to " + provider + ": " + url); }
                var waiting = listener.BeginGetContext(null, null);
                // WaitAny returns index 1 when the cancellation token fires first, and the wait
                // then ends in OperationCanceledException. The finally block still closes the
                // listener.
                if (WaitHandle.WaitAny(new[] { waiting.AsyncWaitHandle, token.WaitHandle }) == 1) token.ThrowIfCancellationRequested();
                var context = listener.EndGetContext(waiting);
                string code = null, answer = "Atlas is connected. You can close this window.";
                // Only the first request is taken. A wrong or failed callback becomes the text of
                // the page returned to the browser.
                try { code = CallbackCode(context.Request.RawUrl, state); }
                catch (InvalidOperationException e) { answer = e.Message; }
                // The message is HTML-encoded because it can contain the provider's error text
                // taken from the query.
                byte[] page = Encoding.UTF8.GetBytes("<!doctype html><title>TorriVio Atlas</title><p>" + HttpUtility.HtmlEncode(answer) + "</p>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = page.Length;
                context.Response.OutputStream.Write(page, 0, page.Length); context.Response.Close();
                // The browser has already received its answer page before the failure is raised to
                // the caller.
                if (code == null) throw new InvalidOperationException(answer);
                // The verifier held since the start is sent with the code, together with the same
                // redirect address used in the sign-in request.
                RequestToken(provider, new Dictionary<string, object>(), "grant_type", "authorization_code", "code", code, "redirect_uri", redirect, "code_verifier", verifier);
                return provider + " is connected.";
            }
            finally { listener.Close(); }
        }

        /// <summary>
        /// The saved access token, renewed with the refresh token when it has expired.
        /// </summary>
        public static string AccessToken(string provider)
        {
            if (!Connected(provider)) throw new InvalidOperationException("Connect to " + provider + " first.");
            var saved = Json(ProtectedData.Unprotect(File.ReadAllBytes(TokenFile(provider)), Entropy, DataProtectionScope.CurrentUser));
            // Renewal starts one minute before expiry. A token saved without a refresh_token is
            // returned as it is.
            if (DateTime.Parse((string)saved["expires"], null, System.Globalization.DateTimeStyles.RoundtripKind) < DateTime.UtcNow.AddMinutes(1) && saved.ContainsKey("refresh_token"))
                RequestToken(provider, saved, "grant_type", "refresh_token", "refresh_token", (string)saved["refresh_token"]);
            return (string)saved["access_token"];
        }

        /// <summary>
        /// The file store of a connected provider.
        /// </summary>
        public static ICloudFiles Files(string provider)
        {
            string bearer = AccessToken(provider);
            if (provider == "Dropbox") return new DropboxFiles(bearer);
            if (provider == "Google Drive") return new GoogleDriveFiles(bearer);
            // Any provider other than Dropbox and Google Drive gets the OneDrive store.
            // AccessToken runs first, so an unconnected provider throws before any store is made.
            return new OneDriveFiles(bearer);
        }
    }
}
