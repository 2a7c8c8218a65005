using System.Collections.Generic;

namespace GarraNor
{
    /// <summary>
    /// A Box folder: its Box id (or a temporary key until the server gives one) and its parent's
    /// id, "0" being the top level. FolderPath is the folder's name.
    /// </summary>
    public class BoxNetSyncFolder : SyncFolder
    {
        public string Id { get; set; }

        public string DirId { get; set; }

        public BoxNetSyncFolder(string id, string dirId, string name, StorageProvider provider, long lmt, bool isShared,
            List<string> categories, bool isNewFolder)
            : base(name, provider, false, lmt, isShared, categories, isNewFolder)
        {
            Id = id;
            DirId = dirId;
        }
    }
}
