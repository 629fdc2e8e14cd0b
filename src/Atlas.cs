/*
 * Defines JSON-serializable records for a backup vault and its snapshots, plus static helpers that
 * encode and decode them, hash content with SHA-256, write files without replacing existing ones,
 * and vet restore paths. Safe chains the path checks: it rejects bad relative names, confirms the
 * resolved path stays under a root via Under, then walks every ancestor through NoLinks. Atomic
 * writes a temporary file beside the target and moves it in only if nothing is there yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Atlas
{
    [DataContract]
    public class VaultInfo
    {
        [DataMember]
        public int Format = 1;
        [DataMember]
        public bool Encrypted;
        [DataMember]
        public string Salt, Proof;
    }

    [DataContract]
    public class Entry
    {
        [DataMember]
        public string Path, Hash;
        [DataMember]
        public long Bytes, Ticks;
    }

    [DataContract]
    public class Snapshot
    {
        [DataMember]
        public int Format = 1;
        [DataMember]
        public string CreatedUtc;
        [DataMember]
        public List<string> Sources = new List<string>();
        [DataMember]
        public List<string> Warnings = new List<string>();
        [DataMember]
        public List<string> Directories = new List<string>();
        [DataMember]
        public List<Entry> Files = new List<Entry>();
    }

    public static class Data
    {
        public static byte[] Encode<T>(T data)
        {
            using (MemoryStream m = new MemoryStream())
            {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).WriteObject(m, data);
                return m.ToArray();
            }
        }

        public static T Decode<T>(byte[] data)
        {
            // 64 << 20 is 64 MiB; larger inputs throw before any parsing starts.
            if (data.Length > 64 << 20) throw new InvalidDataException("Report is too large.");
            using (MemoryStream m = new MemoryStream(data))
                return (T)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).ReadObject(m);
        }

        /// <summary>
        /// For bytes 0x0A, 0xFF, BitConverter gives "0A-FF", which becomes "0aff".
        /// </summary>
        public static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        public static string Hash(Stream s)
        {
            using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(s));
        }

        public static string HashFile(string p)
        {
            using (FileStream f = File.OpenRead(p)) return Hash(f);
        }

        public static void Atomic(string p, byte[] bytes)
        {
            // Twelve hex characters of a new GUID make a name clash unlikely, and CreateNew throws
            // rather than overwrite an existing file if one happens.
            string t = Path.Combine(Path.GetDirectoryName(p), ".atlas-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".partial");
            try
            {
                using (FileStream f = new FileStream(t, FileMode.CreateNew, FileAccess.Write))
                { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
                // The existence check runs only after the data is flushed, and File.Move also
                // throws if a file appears at the target in between; either way the finally block
                // deletes the temporary file, so nothing partial is left behind.
                if (File.Exists(p)) throw new IOException("A file already exists at the destination.");
                File.Move(t, p);
            }
            finally { if (File.Exists(t)) File.Delete(t); }
        }

        public static bool Under(string path, string root)
        {
            // Trailing separators are trimmed so "C:\a\" and "C:\a" compare equal; adding the
            // separator before StartsWith stops "C:\ab" from counting as under "C:\a". Case is
            // ignored.
            path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public static void NoLinks(string p)
        {
            // Walks from the full path up through each parent until GetDirectoryName gives null at
            // the root, checking only entries that exist.
            for (string x = Path.GetFullPath(p); !string.IsNullOrEmpty(x); x = Path.GetDirectoryName(x))
                if ((Directory.Exists(x) || File.Exists(x)) && (File.GetAttributes(x) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked folders, junctions and cloud placeholders are not followed: " + x);
        }

        public static string Safe(string root, string relative)
        {
            // Rejects empty, rooted or drive-qualified names, and any segment that is empty, "."
            // or "..", ends in a dot or space, holds invalid characters, or is a device name such
            // as "con" or "com1.txt".
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0 ||
                Array.Exists(relative.Split('\\', '/'), part => part == ".." || part == "." || part == "" || part.EndsWith(".") 
                || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\.)", RegexOptions.IgnoreCase)))
                throw new InvalidDataException("Unsafe backup path.");
            string full = Path.GetFullPath(Path.Combine(root, relative));
            if (!Under(full, root)) throw new InvalidDataException("Backup path escapes its destination.");
            // This runs on the resolved path, so links in the root's own ancestors are caught as
            // well.
            NoLinks(full);
            return full;
        }
    }
}
