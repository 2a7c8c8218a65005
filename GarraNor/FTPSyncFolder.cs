using System.Collections.Generic;

namespace GarraNor
{
    /// <summary>
    /// Adds no state of its own; every argument goes unchanged to SyncFolder. FolderPath is the
    /// folder's path on the server, e.g. "/docs".
    /// </summary>
    public class FTPSyncFolder : SyncFolder
    {
        public FTPSyncFolder(string folderPath, StorageProvider provider, bool hasSubFolder, long lmt, bool isShared, List<string> categories, bool isNewFolder)
            : base(folderPath, provider, hasSubFolder, lmt, isShared, categories, isNewFolder)
        { }
    }
}
