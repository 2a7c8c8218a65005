using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;

namespace GarraNor
{
    /// <summary>
    /// Base of the four metadata stores: one .sdf file per account, holding the docEntry table
    /// that the derived store creates in initializeTable.
    /// </summary>
    public abstract class BaseProviderMetadataStore<T> where T : BaseProviderMetadataEntry
    {
        static readonly string[] DocumentTypes = { "doc", "docx", "txt", "rtf", "odt", "pdf", "xls", "xlsx", "ods", "csv", "ppt", "pptx", "odp", "document", "spreadsheet", "presentation" };
        static readonly string[] MusicTypes = { "mp3", "wav", "wma", "aac", "flac", "m4a", "ogg", "mid" };
        static readonly string[] ImageTypes = { "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "ico", "svg", "drawing" };
        static readonly string[] VideoTypes = { "mp4", "avi", "mkv", "wmv", "mov", "flv", "mpg", "mpeg", "m4v", "3gp" };

        protected SqlCeConnection localMetadataConnection;

        /// <summary>
        /// The snapshot that LoadOldMetadataList fills.
        /// </summary>
        protected List<T> oldMetadataList;

        /// <summary>
        /// storeName is the .sdf path. A new file gets its table through initializeTable, which
        /// throws when the table is already there, so it runs only when the file is missing.
        /// </summary>
        protected BaseProviderMetadataStore(string storeName)
        {
            bool exists = File.Exists(storeName);
            localMetadataConnection = new SqlCeConnection("Data Source=" + storeName);
            if (exists)
                localMetadataConnection.Open();
            else
                initializeTable();
        }

        protected abstract void initializeTable();
        public abstract List<T> GetDeletedEntry(List<T> newMetadataList);
        public abstract void LoadOldMetadataList();
        public abstract List<T> GetChangedMetadataEntry();
        public abstract string GetCategory(string primaryKey);
        public abstract void SetCategory(string primaryKey, int categoryId);
        public abstract void DeleteCategory(string primaryKey, int categoryId);
        public abstract void SetGuid(string guidFolder, string primaryKey);
        public abstract void RemoveGuid(string primaryKey);
        public abstract T TryGetRowWithGuid(string guid);
        public abstract List<SyncFolder> GetAllSyncFolders();
        public abstract void ResetFlags(string primaryKey);
        public abstract string GetFileSyncGuid(string primaryKey);
        public abstract List<SyncFile> GetAllSyncFiles();
        public abstract List<SyncFolder> GetLayerSyncFolders(string parentKey);
        public abstract void SearchFileAndFolderEntry(string search, SyncFolder parent, out List<SyncFile> files, out List<SyncFolder> folders);
        public abstract void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder, out long totalStore);
        public abstract long GetTotalStorageSize();

        public void CloseStoreConnection()
        {
            localMetadataConnection.Close();
        }

        /// <summary>
        /// The ids of the comma list kept in the category column; "" gives an empty list.
        /// </summary>
        protected List<string> ParseCategories(string commaList)
        {
            return (commaList ?? "").Split(',').Where(id => id.Length > 0).ToList();
        }

        /// <summary>
        /// The extension of the name without its dot, or defaultType when the name has none.
        /// </summary>
        protected string GetExtType(string fileName, string defaultType)
        {
            string extension = Path.GetExtension(fileName);
            return string.IsNullOrEmpty(extension) ? defaultType : extension.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Sets type from the name and adds the built-in category its type implies (Document,
        /// Music, Image, Video, else Other) to the file's own categories.
        /// </summary>
        protected void GetExtTypeAndCategory(string fileName, ref string type, ref List<string> categories)
        {
            type = GetExtType(fileName, type);
            string lowerType = (type ?? "").ToLowerInvariant();
            Category category = DocumentTypes.Contains(lowerType) ? Category.Document
                : MusicTypes.Contains(lowerType) ? Category.Music
                : ImageTypes.Contains(lowerType) ? Category.Image
                : VideoTypes.Contains(lowerType) ? Category.Video
                : Category.Other;
            string id = ((int)category).ToString();
            if (!categories.Contains(id))
                categories.Add(id);
        }
    }
}
