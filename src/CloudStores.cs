/*
 * Implements ICloudFiles for three providers. Each holds only the bearer token that
 * CloudAccount.Files hands it and sends every call through CloudAccount.Http. Put uploads a whole
 * byte array under a name without replacing an existing file, and Get downloads by the provider's
 * id with a size limit chosen by the caller. List follows the provider's paging until every file
 * entry is collected. List pages are capped at CloudBackups.ChunkSize, and the answers to upload
 * calls at 64 KiB.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Atlas
{
    /// <summary>
    /// Dropbox app folder. Uploads use mode "add" without renaming, so an existing name fails.
    /// </summary>
    sealed class DropboxFiles : ICloudFiles
    {
        readonly string bearer;
        public DropboxFiles(string bearer) { this.bearer = bearer; }

        public void Put(string name, byte[] bytes)
        {
            // Dropbox takes its upload arguments as JSON in the Dropbox-API-Arg header, while the
            // body is the raw file. A name becomes /name inside the app folder.
            CloudAccount.Http("POST", "https://content.dropboxapi.com/2/files/upload", bearer, "application/octet-stream", bytes, 65536,
                "Dropbox-API-Arg", CloudAccount.Json(new Dictionary<string, object> { { "path", "/" + name }, { "mode", "add" }, { "autorename", false }, { "mute", true } }));
        }

        public byte[] Get(string id, int maximum)
        {
            // The id from List is passed where Dropbox takes a path. The null body still becomes
            // an empty POST body in Http.
            return CloudAccount.Http("POST", "https://content.dropboxapi.com/2/files/download", bearer, null, null, maximum, "Dropbox-API-Arg", CloudAccount.Json(new Dictionary<string, object> { { "path", id } }));
        }

        public List<CloudFile> List()
        {
            var files = new List<CloudFile>();
            // An empty path names the root of the app folder, and each page holds at most 2000
            // entries.
            var page = CloudAccount.Json(CloudAccount.Http("POST", "https://api.dropboxapi.com/2/files/list_folder", bearer, "application/json", Encoding.UTF8.GetBytes("{\"path\":\"\",\"limit\":2000}"), CloudBackups.ChunkSize));
            while (true)
            {
                // Folder and other non-file entries are skipped by their .tag, so only files are
                // listed.
                foreach (Dictionary<string, object> e in (ArrayList)page["entries"])
                    if ((string)e[".tag"] == "file") files.Add(new CloudFile { Name = (string)e["name"], Id = (string)e["id"] });
                if (!(bool)page["has_more"]) return files;
                // Each further page is requested with the previous page's cursor until has_more is
                // false.
                page = CloudAccount.Json(CloudAccount.Http("POST", "https://api.dropboxapi.com/2/files/list_folder/continue", bearer, "application/json", Encoding.UTF8.GetBytes(CloudAccount.Json(new Dictionary<string, object> { { "cursor", page["cursor"] } })), CloudBackups.ChunkSize));
            }
        }
    }

    /// <summary>
    /// Google Drive with drive.file access: only files Atlas created are seen. Drive allows two
    /// files of one name, so Put refuses a name that is already listed.
    /// </summary>
    sealed class GoogleDriveFiles : ICloudFiles
    {
        readonly string bearer;
        public GoogleDriveFiles(string bearer) { this.bearer = bearer; }

        public void Put(string name, byte[] bytes)
        {
            // Put calls List first, so every upload costs a full listing. A name already present
            // throws before anything is sent.
            if (List().Any(f => f.Name == name)) throw new IOException("Google Drive already holds " + name + "; it is not replaced.");
            string boundary = "atlas-" + Guid.NewGuid().ToString("N");
            using (var body = new MemoryStream())
            {
                // The body is multipart/related: a JSON metadata part carrying the name, then the
                // raw file part. Each part is opened by the random boundary, and the boundary with
                // a trailing double dash closes the body.
                byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Type: application/json; charset=UTF-8\r\n\r\n" + CloudAccount.Json(new Dictionary<string, object> { { "name", name } }) + "\r\n--" + boundary + "\r\nContent-Type: application/octet-stream\r\n\r\n");
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                body.Write(head, 0, head.Length); body.Write(bytes, 0, bytes.Length); body.Write(tail, 0, tail.Length);
                CloudAccount.Http("POST", "https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart&fields=id", bearer, "multipart/related; boundary=" + boundary, body.ToArray(), 65536);
            }
        }

        public byte[] Get(string id, int maximum)
        {
            // alt=media returns the file's content rather than its metadata.
            return CloudAccount.Http("GET", "https://www.googleapis.com/drive/v3/files/" + Uri.EscapeDataString(id) + "?alt=media", bearer, null, null, maximum);
        }

        public List<CloudFile> List()
        {
            var files = new List<CloudFile>(); string next = null;
            do
            {
                // The escaped query asks for files not in the trash, with only the id and name
                // fields, 1000 per page. Later pages add the escaped pageToken.
                var page = CloudAccount.Json(CloudAccount.Http("GET", "https://www.googleapis.com/drive/v3/files?q=trashed%3Dfalse&pageSize=1000&fields=nextPageToken%2Cfiles(id%2Cname)" + (next == null ? "" : "&pageToken=" + Uri.EscapeDataString(next)), bearer, null, null, CloudBackups.ChunkSize));
                foreach (Dictionary<string, object> f in (ArrayList)page["files"]) files.Add(new CloudFile { Name = (string)f["name"], Id = (string)f["id"] });
                next = page.ContainsKey("nextPageToken") ? (string)page["nextPageToken"] : null;
            } while (next != null);
            return files;
        }
    }

    /// <summary>
    /// OneDrive app folder through Microsoft Graph. Uploads go through an upload session whose
    /// conflict behaviour is "fail", so an existing name is not replaced.
    /// </summary>
    sealed class OneDriveFiles : ICloudFiles
    {
        const string Drive = "https://graph.microsoft.com/v1.0/me/drive/";
        readonly string bearer;
        public OneDriveFiles(string bearer) { this.bearer = bearer; }

        public void Put(string name, byte[] bytes)
        {
            // The upload session is created under the app folder with the name escaped into the
            // path. conflictBehavior fail turns an existing name into an error.
            var session = CloudAccount.Json(CloudAccount.Http("POST", Drive + "special/approot:/" + Uri.EscapeDataString(name) + ":/createUploadSession", bearer, "application/json",
                Encoding.UTF8.GetBytes("{\"item\":{\"@microsoft.graph.conflictBehavior\":\"fail\"}}"), 65536));
            // The whole array goes in one PUT to the session's upload address, without the bearer.
            // A 1000-byte array is sent with Content-Range bytes 0-999/1000.
            CloudAccount.Http("PUT", (string)session["uploadUrl"], null, "application/octet-stream", bytes, 65536, "Content-Range", "bytes 0-" + (bytes.Length - 1) + "/" + bytes.Length);
        }

        public byte[] Get(string id, int maximum)
        {
            return CloudAccount.Http("GET", Drive + "items/" + Uri.EscapeDataString(id) + "/content", bearer, null, null, maximum);
        }

        public List<CloudFile> List()
        {
            // $select keeps each item to id and name, with up to 1000 items per page.
            var files = new List<CloudFile>(); string next = Drive + "special/approot/children?$select=id,name&$top=1000";
            while (next != null)
            {
                var page = CloudAccount.Json(CloudAccount.Http("GET", next, bearer, null, null, CloudBackups.ChunkSize));
                foreach (Dictionary<string, object> f in (ArrayList)page["value"]) files.Add(new CloudFile { Name = (string)f["name"], Id = (string)f["id"] });
                // @odata.nextLink is a complete address for the next page. It is requested as it
                // stands until a page arrives without it.
                next = page.ContainsKey("@odata.nextLink") ? (string)page["@odata.nextLink"] : null;
            }
            return files;
        }
    }
}
