/*
 * Three model types for SugarSync items: a folder and a file for the sync layer, built on
 * SyncFolder and SyncFile, and one row of the metadata store. Each carries its own SugarSync Id
 * and its parent's DirId, so matching a DirId to an Id rebuilds the tree. The file converts its
 * lmt number into a DateTime for its base, while the folder passes lmt to its base unchanged. The
 * entry also carries flags for local changes that are waiting to be sent.
 */
using System.Collections.Generic;

namespace GarraNor
{
    /// <summary>
    /// A SugarSync folder: its SugarSync id (or a temporary key until the server gives one) and its
    /// parent's id, "0" being the top level. FolderPath is the folder's name.
    /// </summary>
    public class SugarSyncFolder : SyncFolder
    {
        public string Id { get; set; }

        public string DirId { get; set; }

        public SugarSyncFolder(string id, string dirId, string name, StorageProvider provider, long lmt, bool isShared,
            List<string> categories, bool isNewFolder)
            : base(name, provider, false, lmt, isShared, categories, isNewFolder)
        {
            Id = id;
            DirId = dirId;
        }
    }

    public class SugarSyncFile : SyncFile
    {
        public string Id { get; private set; }

        public string DirId { get; private set; }

        /// <summary>
        /// lmt is read as DateTime ticks; new DateTime throws ArgumentOutOfRangeException for a
        /// negative value or one above DateTime.MaxValue.Ticks.
        /// </summary>
        public SugarSyncFile(string id, string dirId, long lmt, string name, StorageProvider provider, string type,
                             long length, bool isShared, List<string> categories, bool isChanged, string guidFolder)
            : base(new System.DateTime(lmt), name, provider, type, length, isShared, categories, isChanged, guidFolder)
        {
            Id = id;
            DirId = dirId;
        }
    }

    /// <summary>
    /// One row of the SugarSync metadata store.
    /// </summary>
    public class SugarSyncMetadataEntry : BaseProviderMetadataEntry
    {
        public string Id { get; private set; }

        public string DirId { get; set; }

        public string Name { get; private set; }

        public bool IsDir { get; private set; }

        public bool IsShared { get; private set; }

        /// <summary>
        /// Lmt, Length, IsDeleted, OnServer, ClientPath, IsRenamed and IsMoved are properties of
        /// the base type, set here alongside this type's own.
        /// </summary>
        public SugarSyncMetadataEntry(string id, string dirId, long lmt, long length, string name, bool isDir, bool isShared,
            bool isDeleted, bool onServer, string clientPath, bool isRenamed, bool isMoved)
        {
            Id = id;
            DirId = dirId;
            Lmt = lmt;
            Length = length;
            Name = name;
            IsDir = isDir;
            IsShared = isShared;
            IsDeleted = isDeleted;
            OnServer = onServer;
            ClientPath = clientPath;
            IsRenamed = isRenamed;
            IsMoved = isMoved;
        }
    }
}
