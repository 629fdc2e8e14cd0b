using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Atlas
{
    /// <summary>
    /// The browser sign-in of a cloud provider: PKCE (RFC 7636, S256) and the loopback callback.
    /// </summary>
    public static class CloudAccount
    {
        static string Base64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        public static string Challenge(string verifier)
        {
            using (var h = SHA256.Create()) return Base64Url(h.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        /// <summary>
        /// Accepts only the path /atlas/callback with exactly one state equal to the expected one
        /// and exactly one code, and returns that code.
        /// </summary>
        public static string CallbackCode(string pathAndQuery, string state)
        {
            int q = pathAndQuery.IndexOf('?');
            if (q < 0 || pathAndQuery.Substring(0, q) != "/atlas/callback") throw new InvalidOperationException("Unexpected sign-in callback.");
            var query = HttpUtility.ParseQueryString(pathAndQuery.Substring(q + 1));
            var states = query.GetValues("state"); var codes = query.GetValues("code");
            if (states == null || states.Length != 1 || states[0] != state) throw new InvalidOperationException("The sign-in answer does not belong to this request.");
            if (codes == null || codes.Length != 1 || string.IsNullOrEmpty(codes[0])) throw new InvalidOperationException("Sign-in was not completed: " + (query["error_description"] ?? query["error"] ?? "no code was returned."));
            return codes[0];
        }
    }
}
