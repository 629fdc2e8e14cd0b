/*
 * Each test starts its own copy of the Python cloud stub on a free loopback port and points
 * ATLAS_CLOUD_ENDPOINT at it, because xUnit builds a new instance, and so a new server, for every
 * test. SignIn runs CloudAccount.Connect in the background, catches the address it logs and lets
 * the test play the browser on it. The tests then use the provider's store through
 * CloudAccount.Files until Disconnect, and Dispose kills the stub and clears the variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace Atlas.Tests
{
    /// <summary>
    /// Sign-in and file stores of the three providers against stubs/cloud/server.py, reached
    /// through ATLAS_CLOUD_ENDPOINT.
    /// </summary>
    public class CloudProviderTests : IDisposable
    {
        readonly Process server;

        public CloudProviderTests()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "cloud", "server.py"))) folder = Path.GetDirectoryName(folder);
            // Binding port 0 lets the system pick an unused port; the listener is stopped at once
            // so the stub can bind that port itself.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(folder, "stubs", "cloud", "server.py") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the stub writes its first line of output, which is taken as the sign
            // that it is up before the endpoint is published.
            server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("ATLAS_CLOUD_ENDPOINT", "http://127.0.0.1:" + port);
        }

        public void Dispose() { server.Kill(); Environment.SetEnvironmentVariable("ATLAS_CLOUD_ENDPOINT", null); }

        static string Get(string url)
        {
            using (var response = WebRequest.CreateHttp(url).GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }

        /// <summary>
        /// Starts the sign-in, waits for the address it logs, and lets answer open it.
        /// </summary>
        static Task<string> SignIn(string provider, Action<string> answer)
        {
            string logged = null;
            // Each logged line overwrites logged; the wait below ends once any line is present, or
            // after 20 seconds.
            var signIn = Task.Run(() => CloudAccount.Connect(provider, line => logged = line, CancellationToken.None));
            var until = DateTime.UtcNow.AddSeconds(20);
            while (logged == null && DateTime.UtcNow < until) Thread.Sleep(20);
            // The address must end the logged line, so the match takes the trailing http or https
            // run of non-space characters.
            answer(Regex.Match(logged, @"https?://\S+$").Value);
            // The task is handed back still running; callers read Result or call Wait, so a failed
            // sign-in surfaces as an AggregateException.
            return signIn;
        }

        [Theory]
        [InlineData("Dropbox")]
        [InlineData("Google Drive")]
        [InlineData("OneDrive")]
        public void SignInThenRoundTripAnEncryptedVault(string provider)
        {
            Assert.Equal(provider + " is connected.", SignIn(provider, url => Get(url)).Result);
            string root = Ui.Folder("cloud"), source = Ui.Source(root), vault = Path.Combine(root, "vault");
            // Builds an encrypted local vault with one snapshot of the fixture source before
            // anything is uploaded.
            using (var v = new Vault(vault, "Cloud test password", true, true)) v.Backup(new[] { source }, s => { }, CancellationToken.None);
            CloudBackups.Upload(CloudAccount.Files(provider), vault, "Cloud test password", s => { }, CancellationToken.None);
            var listed = CloudBackups.List(CloudAccount.Files(provider));
            Assert.Contains("Password protected", Assert.Single(listed).ToString());
            string fetched = CloudBackups.Fetch(CloudAccount.Files(provider), listed[0], root, "Cloud test password", s => { }, CancellationToken.None);
            string target = Path.Combine(root, "restored"); Directory.CreateDirectory(target);
            using (var v = new Vault(fetched, "Cloud test password", false, false)) v.Restore(v.Snapshots().Single(), target, s => { }, CancellationToken.None);
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "photo.bin")), File.ReadAllBytes(Directory.GetFiles(target, "photo.bin", SearchOption.AllDirectories).Single()));
            CloudAccount.Disconnect(provider);
            // After Disconnect the provider has no store, so asking for one throws.
            Assert.Throws<InvalidOperationException>(() => CloudAccount.Files(provider));
        }

        [Fact]
        public void SignInRefusesAWrongStateAndARefusedCode()
        {
            string state = null;
            var wrongState = SignIn("Dropbox", url =>
            {
                var query = HttpUtility.ParseQueryString(new Uri(url).Query); state = query["state"];
                // Calls the redirect address with a state that differs from the issued one, which
                // Connect must refuse.
                Get(query["redirect_uri"] + "?state=other&code=abc");
            });
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => wrongState.Wait()).InnerException);
            var refused = SignIn("OneDrive", url =>
            {
                var query = HttpUtility.ParseQueryString(new Uri(url).Query);
                // Echoes the real state but sends a code the stub never issued, so the token
                // exchange fails with the OAuth invalid_grant error.
                Get(query["redirect_uri"] + "?state=" + Uri.EscapeDataString(query["state"]) + "&code=not-issued");
            });
            Assert.Contains("invalid_grant", Assert.Throws<AggregateException>(() => refused.Wait()).InnerException.Message);
            Assert.False(CloudAccount.Connected("OneDrive"));
        }

        [Fact]
        public void StoresNeverReplaceAPartAndNeverReadPastTheirLimit()
        {
            foreach (var provider in new[] { "Dropbox", "Google Drive", "OneDrive" })
            {
                SignIn(provider, url => Get(url)).Wait();
                var store = CloudAccount.Files(provider);
                store.Put("atlas-part.part", new byte[] { 1, 2, 3, 4 });
                // A second Put under an existing name must throw rather than overwrite the four
                // stored bytes.
                Assert.Throws<IOException>(() => store.Put("atlas-part.part", new byte[] { 5 }));
                var part = store.List().Single(f => f.Name == "atlas-part.part");
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, store.Get(part.Id, 4));
                // The file holds four bytes, so a read capped at three must fail instead of
                // returning a cut-off copy.
                Assert.Throws<IOException>(() => store.Get(part.Id, 3));
                CloudAccount.Disconnect(provider);
            }
        }
    }
}
