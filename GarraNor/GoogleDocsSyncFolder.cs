namespace GarraNor
{
    using System.Collections.Generic;

    /// <summary>
    /// The base constructor receives the folder's name as its path, so the Google ids below are
    /// what tie this folder to its remote entry.
    /// </summary>
    public class GoogleDocsSyncFolder : SyncFolder
    {
        /// <summary>
        /// Resource Id from google docs.
        /// </summary>
        private string _resourceId;

        /// <summary>
        /// Parent Id from google docs.
        /// </summary>
        private string _parentId;

        /// <summary>
        /// Both ids have public setters, unlike GoogleDocsSyncFile, so they may be reassigned after
        /// construction.
        /// </summary>
        public string ResourceId
        {
            get { return _resourceId; }
            set { _resourceId = value; }
        }

        public string ParentId
        {
            get { return _parentId; }
            set { _parentId = value; }
        }

        /// <summary>
        /// Constructor to initialize GoogleDocsSyncFolder.
        /// </summary>
        /// <param name="resourceId">Google Docs SDK - Resource Id</param>
        /// <param name="parentId">Google Docs SDK - Parent Id</param>
        /// <param name="folderName">Folder Name</param>
        /// <param name="provider">Storage provider.</param>
        /// <param name="lmt">Last Modified Time.</param>
        /// <param name="isShared">Indicates whether the folder is shared.</param>
        /// <param name="categories">Categories.</param>
        /// <param name="isNewFolder">Indicates whether the folder is new.</param>
        public GoogleDocsSyncFolder(string resourceId, string parentId, string folderName, StorageProvider provider, long lmt, bool isShared,
            List<string> categories, bool isNewFolder)
            : base(folderName, provider, false, lmt, isShared, categories, isNewFolder)
        {
            ResourceId = resourceId;
            ParentId = parentId;
        }
    }
}
