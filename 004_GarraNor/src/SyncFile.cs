using System;
using System.Collections.Generic;

namespace GarraNor
{
    /// <summary>
    /// One remote file as the metadata stores describe it. FilePath is "/dir/name" for DropBox and
    /// FTP and "Parent\name" for Box and Google.
    /// </summary>
    public class SyncFile
    {
        public SyncFile(DateTime lmt, string filePath, StorageProvider provider, string type, long length, bool isShared, List<string> categories, bool isChanged, string guidFolder)
        {
            LastModifiedDateTime = lmt;
            FilePath = filePath;
            Provider = provider;
            Type = type;
            Length = length;
            IsShared = isShared;
            Categories = categories;
            IsChanged = isChanged;
            GuidFolder = guidFolder;
        }

        public DateTime LastModifiedDateTime { get; private set; }

        public string FilePath { get; private set; }

        public StorageProvider Provider { get; private set; }

        /// <summary>
        /// The extension without its dot, or the provider's own type when the name has none.
        /// </summary>
        public string Type { get; private set; }

        public long Length { get; private set; }

        public bool IsShared { get; private set; }

        public List<string> Categories { get; private set; }

        public bool IsChanged { get; set; }

        /// <summary>
        /// Folder name of the local copy; GuidManager tells a synchronized copy from an opened one.
        /// </summary>
        public string GuidFolder { get; private set; }

        public string FileName
        {
            get { return SyncPath.Leaf(FilePath); }
        }

        public string ParentFolderPath
        {
            get { return SyncPath.Parent(FilePath); }
        }
    }

    /// <summary>
    /// Splits the stores' keys, which use '/' (DropBox, FTP) or '\' (Box, Google).
    /// </summary>
    static class SyncPath
    {
        internal static string Leaf(string path)
        {
            return path == null ? null : path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }

        /// <summary>
        /// "/a" for "/a/b", and "" for a top-level "/b".
        /// </summary>
        internal static string Parent(string path)
        {
            int index = path == null ? -1 : path.LastIndexOfAny(new[] { '/', '\\' });
            return index < 0 ? "" : path.Substring(0, index);
        }
    }
}
