using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Atlas
{
    /// <summary>
    /// One file in a cloud store. Id is the provider's own identifier; Display is filled by
    /// CloudBackups.List for completed records and is what a list shows.
    /// </summary>
    public class CloudFile
    {
        public string Name, Id, Display;
        public override string ToString() { return Display ?? Name; }
    }

    /// <summary>
    /// The completion record of a cloud backup, read and written as JSON by JavaScriptSerializer.
    /// </summary>
    public class CloudManifest
    {
        public int Format = 1;
        public string Id, CreatedUtc, Computer;
        public bool Encrypted;
        public long ArchiveBytes;
        public List<CloudPart> Parts = new List<CloudPart>();
    }

    public class CloudPart
    {
        public string Name, Hash;
        public int Bytes;
    }

    public static class CloudJson
    {
        public static string Write(CloudManifest m) { return new JavaScriptSerializer { MaxJsonLength = CloudBackups.ChunkSize }.Serialize(m); }
    }
}
