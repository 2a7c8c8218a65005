/*
 * Adds no members to the base sync folder; its constructor passes every argument unchanged to the
 * base constructor, so it differs only by type.
 */
using System.Collections.Generic;

namespace GarraNor
{
    public class DropBoxSyncFolder : SyncFolder
    {
        public DropBoxSyncFolder(string folderPath, StorageProvider provider, bool hasSubFolder, long lmt, bool isShared, List<string> categories, bool isNewFolder)
            : base(folderPath, provider, hasSubFolder, lmt, isShared, categories, isNewFolder)
        { }
    }
}
