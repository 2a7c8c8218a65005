
/*
 * Holds the metadata of one Box item, with two constructors for two uses: one for a listed item
 * with a size, and one carrying sync state and a client path. Only the first sets Length.
 */
namespace GarraNor
{
    public class BoxNetMetadataEntry : BaseProviderMetadataEntry
    {
        public string Name { get; private set; }

        public bool IsDir { get; private set; }

        public string Id { get; private set; }

        /// <summary>
        /// This is the only property here with a public setter, so the parent folder id can be
        /// reassigned after construction.
        /// </summary>
        public string DirId { get; set; }

        public bool IsShared { get; private set; }

        public BoxNetMetadataEntry(string name, long lmt, long length, bool isDir, string id, string dirId, bool isShared)
        {
            Name = name;
            Lmt = lmt;
            Length = length;
            IsDir = isDir;
            Id = id;
            DirId = dirId;
            IsShared = isShared;
        }

        /// <summary>
        /// Length is never assigned here. Callers must pass isRenamed before isMoved, in parameter
        /// order.
        /// </summary>
        public BoxNetMetadataEntry(string id, string dirId, long lmt, string fileName, bool isFolder, bool isShared,
            bool isDeleted,
            bool onServer, string clientPath, bool isRenamed, bool isMoved)
        {
            Id = id;
            DirId = dirId;
            Lmt = lmt;
            Name = fileName;
            IsDir = isFolder;
            IsShared = isShared;
            IsDeleted = isDeleted;
            OnServer = onServer;
            ClientPath = clientPath;
            IsMoved = isMoved;
            IsRenamed = isRenamed;
        }
    }
}
