using System.Collections.Generic;

namespace GarraNor
{
    /// <summary>
    /// One remote folder as the metadata stores describe it. FolderPath is "/dir" for DropBox and
    /// FTP; Box and Google pass the folder's name.
    /// </summary>
    public class SyncFolder
    {
        public SyncFolder(string folderPath, StorageProvider provider, bool hasSubFolder, long lmt, bool isShared, List<string> categories, bool isNewFolder)
        {
            FolderPath = folderPath;
            Provider = provider;
            HasSubFolder = hasSubFolder;
            Lmt = lmt;
            IsShared = isShared;
            Categories = categories;
            IsNewFolder = isNewFolder;
        }

        public string FolderPath { get; private set; }

        public StorageProvider Provider { get; private set; }

        public bool HasSubFolder { get; private set; }

        /// <summary>
        /// DateTime ticks.
        /// </summary>
        public long Lmt { get; private set; }

        public bool IsShared { get; private set; }

        /// <summary>
        /// Category ids as strings; null for search results.
        /// </summary>
        public List<string> Categories { get; private set; }

        public bool IsNewFolder { get; private set; }

        public string FolderName
        {
            get { return SyncPath.Leaf(FolderPath); }
        }

        public string ParentFolderPath
        {
            get { return SyncPath.Parent(FolderPath); }
        }
    }
}
