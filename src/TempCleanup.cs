using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Atlas
{
    public class TempEntry
    {
        public string Path;
        public long Size;
        public DateTime Changed;
    }

    /// <summary>
    /// Lists and removes files in the user Temp folder. A file is removed only when it is still
    /// under Temp and still has the size and write time seen by the scan.
    /// </summary>
    public static class TempCleanup
    {
        static string Root { get { return Path.GetFullPath(Path.GetTempPath()); } }

        /// <summary>
        /// Linked folders are listed as nothing and not entered.
        /// </summary>
        public static List<TempEntry> Scan(CancellationToken token)
        {
            var found = new List<TempEntry>();
            var folders = new Stack<string>(); folders.Push(Root);
            while (folders.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var folder = new DirectoryInfo(folders.Pop());
                try
                {
                    foreach (var item in folder.EnumerateFileSystemInfos())
                    {
                        if ((item.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if (item is DirectoryInfo) folders.Push(item.FullName);
                        else found.Add(new TempEntry { Path = item.FullName, Size = ((FileInfo)item).Length, Changed = item.LastWriteTimeUtc });
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
            return found;
        }

        /// <summary>
        /// Returns the entries that were removed; files in use or changed since the scan stay.
        /// </summary>
        public static List<TempEntry> Clean(List<TempEntry> entries, CancellationToken token)
        {
            var removed = new List<TempEntry>();
            foreach (var e in entries)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (!Data.Under(e.Path, Root)) continue;
                    Data.NoLinks(e.Path);
                    var f = new FileInfo(e.Path);
                    if (!f.Exists || f.Length != e.Size || f.LastWriteTimeUtc != e.Changed) continue;
                    f.Delete(); removed.Add(e);
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
            return removed;
        }
    }
}
