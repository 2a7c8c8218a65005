/*
 * Holds one metadata entry. The constructor takes every value at once and stores it, both in this
 * class's externally read-only properties and in inherited ones such as Lmt, Length, ClientPath
 * and the deleted, renamed and moved flags.
 */
namespace GarraNor
{
    public class DropBoxMetadataEntry : BaseProviderMetadataEntry
    {
        /// <summary>
        /// The only property the constructor leaves unset, and the only one any caller can write;
        /// it stays null until assigned.
        /// </summary>
        public string OriRelativeName { get; set; }
        public string Id { get; private set; }
        public string RelativeName { get; private set; }
        public bool IsFolder { get; private set; }
        public bool IsShared { get; private set; }
        public string Hash { get; private set; }

        public DropBoxMetadataEntry(string id, string relativeName, long lmt, long length, bool isFolder, bool isShared, bool isDeleted, bool onServer, string clientPath, bool isRenamed, bool isMoved, string hash)
        {
            Id = id;
            RelativeName = relativeName;
            Lmt = lmt;
            Length = length;
            IsFolder = isFolder;
            IsShared = isShared;
            IsDeleted = isDeleted;
            OnServer = onServer;
            ClientPath = clientPath;
            IsRenamed = isRenamed;
            IsMoved = isMoved;
            Hash = hash;
        }
    }
}
