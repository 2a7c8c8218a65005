/*
 * Records the metadata of one Google Docs item, a file or a folder, on top of the common fields of
 * BaseProviderMetadataEntry. Every value is supplied through one of two constructors. Apart from
 * ParentId, the properties declared here have private setters, so they stay as constructed.
 */
namespace GarraNor
{
    public sealed class GoogleDocsMetadataEntry : BaseProviderMetadataEntry
    {
        private string _resourceId;

        private string _parentId;

        private string _fileName;

        private string _shareTo;

        private string _type;

        private bool _isShared;

        private bool _isFolder;

        public string ResourceId
        {
            get { return _resourceId; }
            private set { _resourceId = value; }
        }

        /// <summary>
        /// This is the only property declared here that callers can reassign after construction.
        /// </summary>
        public string ParentId
        {
            get { return _parentId; }
            set { _parentId = value; }
        }

        public string FileName
        {
            get { return _fileName; }
            private set { _fileName = value; }
        }

        public string ShareTo
        {
            get { return _shareTo; }
            private set { _shareTo = value; }
        }

        public string Type
        {
            get { return _type; }
            private set { _type = value; }
        }

        public bool IsShared
        {
            get { return _isShared; }
            private set { _isShared = value; }
        }

        public bool IsFolder
        {
            get { return _isFolder; }
            private set { _isFolder = value; }
        }
 
        /// <summary>
        /// This overload is for entries whose type string is known. IsFolder stays false, and the
        /// base deletion, move, rename and client path fields are not assigned.
        /// </summary>
        public GoogleDocsMetadataEntry(string resourceId, string parentId, long lmt, string fileName, long length, string type, bool isShared)
        {
            ResourceId = resourceId;
            ParentId = parentId;
            Lmt = lmt;
            FileName = fileName;
            Length = length;
            Type = type;
            IsShared = isShared;
        }

        /// <summary>
        /// This overload carries sync state instead of a type: the folder flag, deletion, server
        /// presence, client path, rename and move. Type is left null.
        /// </summary>
        public GoogleDocsMetadataEntry(string resourceId, string parentId, long lmt, string fileName, long length, bool isFolder, bool isShared, bool isDeleted,
            bool onServer, string clientPath, bool isRenamed, bool isMoved)
        {
            ResourceId = resourceId;
            ParentId = parentId;
            Lmt = lmt;
            FileName = fileName;
            IsFolder = isFolder;
            IsDeleted = isDeleted;
            OnServer = onServer;
            ClientPath = clientPath;
            IsMoved = isMoved;
            IsRenamed = isRenamed;
            IsShared = isShared;
            Length = length;
        }
    }
}
