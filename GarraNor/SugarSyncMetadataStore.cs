/*
 * Keeps one account's SugarSync items in a local SQL Server Compact table and answers the sync
 * layer's and the window's queries from it. Rows are read in two shapes. Entries builds
 * SugarSyncMetadataEntry rows for comparing with a server listing, and Items builds SugarSyncFile
 * and SugarSyncFolder objects for display. Local edits are stored as flags that
 * GetChangedMetadataEntry collects and ResetFlags clears, and CommitId swaps a temporary key for
 * the server id. LoadOldMetadataList must run before GetDeletedEntry, which reads its snapshot.
 * Every statement goes through Command with alternating parameter names and values.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;

namespace GarraNor
{
    /// <summary>
    /// Local record of the SugarSync items of one account, one docEntry row per file or folder,
    /// keyed by the SugarSync id (a temporary Guid key until a local insert reaches the server).
    /// dirId is the parent's id, "0" the top level.
    /// </summary>
    public class SugarSyncMetadataStore : BaseProviderMetadataStore<SugarSyncMetadataEntry>
    {
        /// <summary>
        /// Handed to every SugarSyncFile and SugarSyncFolder that Items builds.
        /// </summary>
        private readonly StorageProvider currentProvider;

        public SugarSyncMetadataStore(string storeName, StorageProvider provider) : base(storeName)
        {
            currentProvider = provider;
        }

        protected override void initializeTable()
        {
            // Opened before the CREATE, since the command runs on this connection.
            localMetadataConnection.Open();
            // lmt holds DateTime ticks; category holds comma-separated category ids.
            Command(@"Create table docEntry (id nvarchar(512) not null PRIMARY KEY, dirId nvarchar(512) not null, lmt bigint not null,
                      length bigint not null, name nvarchar(256) not null, isDir bit not null, guidFolder nvarchar(36) null,
                      isShared bit not null, category nvarchar(64) not null, isChanged bit not null, isDeleted bit not null,
                      onServer bit not null, clientPath nvarchar(256) null, isRenamed bit not null, isMoved bit not null)").ExecuteNonQuery();
        }

        public override void LoadOldMetadataList()
        {
            // Snapshot of every row, deleted-flagged ones included, that GetDeletedEntry compares
            // against.
            oldMetadataList = Entries("SELECT * FROM docEntry");
        }

        /// <summary>
        /// Rows that were on the server and are missing from the new listing, unless a local
        /// delete of theirs is pending.
        /// </summary>
        public override List<SugarSyncMetadataEntry> GetDeletedEntry(List<SugarSyncMetadataEntry> newMetadataList)
        {
            // Example: old rows "A" (OnServer true, IsDeleted false) and "C" (OnServer false),
            // with a new listing holding only "B", give [A]; a row not yet on the server is never
            // reported. Each old row scans the whole new list.
            return oldMetadataList.Where(old => old.OnServer && !old.IsDeleted && !newMetadataList.Any(e => e.Id == old.Id)).ToList();
        }

        public override List<SugarSyncMetadataEntry> GetChangedMetadataEntry()
        {
            // Rows with any pending local change: a delete, rename or move, or a row inserted with
            // isChanged true.
            return Entries("SELECT * FROM docEntry WHERE isChanged = @isChanged", "@isChanged", true);
        }

        public SugarSyncMetadataEntry TryGetRow(string id)
        {
            // Null when no row has this id; as the primary key, at most one row matches.
            return Entries("SELECT * FROM docEntry WHERE id = @id", "@id", id).FirstOrDefault();
        }

        public void InsertSugarSyncEntry(string id, string dirId, long lmt, long length, bool isDir, string name, bool isShared, bool isChanged, bool onServer, string clientPath)
        {
            // A new row starts with an empty category, a NULL guidFolder, and isDeleted, isRenamed
            // and isMoved false; CommitId later sets onServer true.
            Command(@"INSERT INTO docEntry (id, dirId, lmt, length, name, isDir, isShared, category, isChanged, isDeleted, onServer, clientPath, isRenamed, isMoved)
                      VALUES (@id, @dirId, @lmt, @length, @name, @isDir, @isShared, @category, @isChanged, @isDeleted, @onServer, @clientPath, @isRenamed, @isMoved)",
                "@id", id, "@dirId", dirId, "@lmt", lmt, "@length", length, "@name", name, "@isDir", isDir, "@isShared", isShared, "@category", "",
                "@isChanged", isChanged, "@isDeleted", false, "@onServer", onServer, "@clientPath", clientPath, "@isRenamed", false, "@isMoved", false).ExecuteNonQuery();
        }

        /// <summary>
        /// Takes the server's state of the item.
        /// </summary>
        public void UpdateSugarSyncEntry(string id, string dirId, long lmt, long length, string name, bool isShared)
        {
            // Flags, category and guidFolder stay as they are.
            Command("UPDATE docEntry SET dirId = @dirId, lmt = @lmt, length = @length, name = @name, isShared = @isShared WHERE id = @id",
                "@dirId", dirId, "@lmt", lmt, "@length", length, "@name", name, "@isShared", isShared, "@id", id).ExecuteNonQuery();
        }

        public void DeleteSugarSyncEntry(string id)
        {
            // Removes only this row; rows whose dirId is this id keep it.
            Command("DELETE FROM docEntry WHERE id = @id", "@id", id).ExecuteNonQuery();
        }

        public void MarkDeleteSugarSyncEntry(string id)
        {
            // The row stays. Queries filtering on isDeleted hide it, while TryGetRow,
            // GetAllSyncFolders and GetChildrenOf still return it, and GetDeletedEntry skips it.
            Command("UPDATE docEntry SET isDeleted = @isDeleted, isChanged = @isChanged WHERE id = @id", "@isDeleted", true, "@isChanged", true, "@id", id).ExecuteNonQuery();
        }

        /// <summary>
        /// A local rename, sent to the server on the next run.
        /// </summary>
        public void RenameSugarSyncEntry(string id, string name)
        {
            // The new name is stored at once, so listings show it; isRenamed tells readers of the
            // changed rows what kind of change is pending.
            Command("UPDATE docEntry SET name = @name, isRenamed = @isRenamed, isChanged = @isChanged WHERE id = @id", "@name", name, "@isRenamed", true, "@isChanged", true, "@id", id).ExecuteNonQuery();
        }

        /// <summary>
        /// A local move, sent to the server on the next run.
        /// </summary>
        public void MoveSugarSyncEntry(string id, string dirId)
        {
            // Only this row's dirId changes; its children point at its id, which is unchanged, so
            // they move with it.
            Command("UPDATE docEntry SET dirId = @dirId, isMoved = @isMoved, isChanged = @isChanged WHERE id = @id", "@dirId", dirId, "@isMoved", true, "@isChanged", true, "@id", id).ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces a temporary key with the server's id, in the row and in its children's dirId.
        /// </summary>
        public void CommitId(string tempId, string finalId)
        {
            // The row is rekeyed first, then its direct children follow; grandchildren point at
            // their own parent's id and need no change. Example: folder "t1" with a child whose
            // dirId is "t1" becomes "s9", and the child's dirId becomes "s9".
            Command("UPDATE docEntry SET id = @finalId, onServer = @onServer WHERE id = @tempId", "@finalId", finalId, "@onServer", true, "@tempId", tempId).ExecuteNonQuery();
            Command("UPDATE docEntry SET dirId = @finalId WHERE dirId = @tempId", "@finalId", finalId, "@tempId", tempId).ExecuteNonQuery();
        }

        public override void ResetFlags(string id)
        {
            // Clears all four flags together; a row that still exists with isDeleted cleared shows
            // again in the isDeleted-filtered queries.
            Command("UPDATE docEntry SET isChanged = @flag, isDeleted = @flag, isRenamed = @flag, isMoved = @flag WHERE id = @id", "@flag", false, "@id", id).ExecuteNonQuery();
        }

        public override string GetCategory(string id)
        {
            object category = Command("SELECT category FROM docEntry WHERE id = @id", "@id", id).ExecuteScalar();
            // ExecuteScalar gives null when no row matches, returned here as "".
            return category == null ? "" : category.ToString();
        }

        public override void SetCategory(string id, int categoryId)
        {
            List<string> categories = ParseCategories(GetCategory(id));
            // Example: if ParseCategories yields ["3","7"], categoryId 7 leaves "3,7" and
            // categoryId 9 writes "3,7,9". An unknown id updates no row.
            if (!categories.Contains(categoryId.ToString()))
                categories.Add(categoryId.ToString());
            Command("UPDATE docEntry SET category = @category WHERE id = @id", "@category", string.Join(",", categories), "@id", id).ExecuteNonQuery();
        }

        public override void DeleteCategory(string id, int categoryId)
        {
            List<string> categories = ParseCategories(GetCategory(id));
            // Remove drops the first match only and does nothing when the id is absent; the row is
            // rewritten either way.
            categories.Remove(categoryId.ToString());
            Command("UPDATE docEntry SET category = @category WHERE id = @id", "@category", string.Join(",", categories), "@id", id).ExecuteNonQuery();
        }

        public override void SetGuid(string guidFolder, string id)
        {
            Command("UPDATE docEntry SET guidFolder = @guidFolder WHERE id = @id", "@guidFolder", guidFolder, "@id", id).ExecuteNonQuery();
        }

        public override void RemoveGuid(string id)
        {
            // DBNull.Value stores SQL NULL; GetFileSyncGuid then gets DBNull from ExecuteScalar,
            // whose ToString is "".
            Command("UPDATE docEntry SET guidFolder = @guidFolder WHERE id = @id", "@guidFolder", DBNull.Value, "@id", id).ExecuteNonQuery();
        }

        /// <summary>
        /// null for an unknown id, "" for a file with no local copy.
        /// </summary>
        public override string GetFileSyncGuid(string id)
        {
            object guid = Command("SELECT guidFolder FROM docEntry WHERE id = @id", "@id", id).ExecuteScalar();
            return guid == null ? null : guid.ToString();
        }

        public override SugarSyncMetadataEntry TryGetRowWithGuid(string guid)
        {
            // Only the first row the reader returns when several share the guidFolder.
            return Entries("SELECT * FROM docEntry WHERE guidFolder = @guidFolder", "@guidFolder", guid).FirstOrDefault();
        }

        public override List<SyncFolder> GetAllSyncFolders()
        {
            // Includes folders marked deleted, unlike GetAllSyncFiles and GetLayerSyncFolders.
            return Items("SELECT * FROM docEntry WHERE isDir = @isDir", "@isDir", true).Cast<SyncFolder>().ToList();
        }

        public override List<SyncFile> GetAllSyncFiles()
        {
            // Only files that are not marked deleted.
            return Items("SELECT * FROM docEntry WHERE isDir = @isDir AND isDeleted = @isDeleted", "@isDir", false, "@isDeleted", false).Cast<SyncFile>().ToList();
        }

        public override List<SyncFolder> GetLayerSyncFolders(string dirId)
        {
            return Items("SELECT * FROM docEntry WHERE isDir = @isDir AND isDeleted = @isDeleted AND dirId = @dirId", "@isDir", true, "@isDeleted", false, "@dirId", dirId).Cast<SyncFolder>().ToList();
        }

        /// <summary>
        /// Every file and folder below the folder, at any depth.
        /// </summary>
        public List<object> GetChildrenOf(string dirId)
        {
            List<object> children = Items("SELECT * FROM docEntry WHERE dirId = @dirId", "@dirId", dirId);
            // Each folder found appends its whole subtree, deleted-flagged rows included. The loop
            // walks a ToList copy because children grows during it.
            foreach (SugarSyncFolder folder in children.OfType<SugarSyncFolder>().ToList())
                children.AddRange(GetChildrenOf(folder.Id));
            return children;
        }

        /// <summary>
        /// Names containing the search text, in the whole account or below the folder.
        /// </summary>
        public override void SearchFileAndFolderEntry(string search, SyncFolder parent, out List<SyncFile> files, out List<SyncFolder> folders)
        {
            // A null or empty search returns nothing rather than every name; the % on both sides
            // finds the text anywhere in the name.
            List<object> found = string.IsNullOrEmpty(search) ? new List<object>()
                : Items("SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND name LIKE @name", "@isDeleted", false, "@name", "%" + search + "%");
            if (parent != null)
            {
                // parent must be a SugarSyncFolder or the cast throws; the ids of its whole
                // subtree form the filter.
                HashSet<string> below = new HashSet<string>(GetChildrenOf(((SugarSyncFolder)parent).Id).Select(Id));
                found = found.Where(item => below.Contains(Id(item))).ToList();
            }
            files = found.OfType<SyncFile>().ToList();
            folders = found.OfType<SyncFolder>().ToList();
        }

        /// <summary>
        /// The folder's direct children (the top level for null), or with ignoreFolder every item of
        /// the account; files carry the built-in category their type implies. totalStore sums the
        /// lengths of the files listed.
        /// </summary>
        public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder, out long totalStore)
        {
            // Without ignoreFolder, a null folder means dirId "0", the top level.
            List<object> items = ignoreFolder ? Items("SELECT * FROM docEntry WHERE isDeleted = @isDeleted", "@isDeleted", false)
                : Items("SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND dirId = @dirId", "@isDeleted", false, "@dirId", folder == null ? "0" : ((SugarSyncFolder)folder).Id);
            if (category != null)
                items = items.Where(item => (item is SyncFile ? ((SyncFile)item).Categories : ((SyncFolder)item).Categories).Contains(category.Id.ToString())).ToList();
            files = items.OfType<SyncFile>().ToList();
            folders = items.OfType<SyncFolder>().ToList();
            // Example: files of 100 and 250 bytes give totalStore 350; folders add nothing.
            totalStore = files.Sum(file => file.Length);
        }

        public override long GetTotalStorageSize()
        {
            // Files marked deleted are left out, since GetAllSyncFiles filters them.
            return GetAllSyncFiles().Sum(file => file.Length);
        }

        /// <summary>
        /// The id of the item of that name in the folder, or null.
        /// </summary>
        public string FileOrFolderExist(string name, string dirId)
        {
            // Rows marked deleted match too; with several matches, ExecuteScalar returns the first
            // row's id.
            object id = Command("SELECT id FROM docEntry WHERE name = @name AND dirId = @dirId", "@name", name, "@dirId", dirId).ExecuteScalar();
            return id == null ? null : id.ToString();
        }

        public SyncFile GetSyncFile(string id)
        {
            // Null when no file has this id, including when the id belongs to a folder.
            return Items("SELECT * FROM docEntry WHERE isDir = @isDir AND id = @id", "@isDir", false, "@id", id).Cast<SyncFile>().FirstOrDefault();
        }

        public SyncFolder GetSyncFolder(string id)
        {
            return Items("SELECT * FROM docEntry WHERE isDir = @isDir AND id = @id", "@isDir", true, "@id", id).Cast<SyncFolder>().FirstOrDefault();
        }

        internal string GetIdFromGuid(string guid)
        {
            SugarSyncMetadataEntry entry = TryGetRowWithGuid(guid);
            // Null when no row carries the guid.
            return entry == null ? null : entry.Id;
        }

        private static string Id(object item)
        {
            // Anything that is not a SugarSyncFile is cast to SugarSyncFolder, so other types
            // throw.
            return item is SugarSyncFile ? ((SugarSyncFile)item).Id : ((SugarSyncFolder)item).Id;
        }

        private List<SugarSyncMetadataEntry> Entries(string sql, params object[] parameters)
        {
            List<SugarSyncMetadataEntry> entries = new List<SugarSyncMetadataEntry>();
            SqlCeDataReader reader = Command(sql, parameters).ExecuteReader();
            while (reader.Read())
            {
                // clientPath may be NULL, so as string turns DBNull into null; the other columns
                // are not null and are cast directly.
                entries.Add(new SugarSyncMetadataEntry((string)reader["id"], (string)reader["dirId"], (long)reader["lmt"], (long)reader["length"], (string)reader["name"],
                    (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"], reader["clientPath"] as string,
                    (bool)reader["isRenamed"], (bool)reader["isMoved"]));
            }
            return entries;
        }

        /// <summary>
        /// The rows as the window's SugarSyncFile and SugarSyncFolder objects.
        /// </summary>
        private List<object> Items(string sql, params object[] parameters)
        {
            List<object> items = new List<object>();
            SqlCeDataReader reader = Command(sql, parameters).ExecuteReader();
            while (reader.Read())
            {
                // category is a not-null column, so the cast holds even for an empty string.
                List<string> categories = ParseCategories((string)reader["category"]);
                if ((bool)reader["isDir"])
                {
                    // false is passed as isNewFolder for every stored folder.
                    items.Add(new SugarSyncFolder((string)reader["id"], (string)reader["dirId"], (string)reader["name"], currentProvider, (long)reader["lmt"],
                        (bool)reader["isShared"], categories, false));
                }
                else
                {
                    string type = "";
                    // Sets type from the name and, through the ref, may add to categories.
                    GetExtTypeAndCategory((string)reader["name"], ref type, ref categories);
                    // guidFolder is NULL for a file with no local copy, so as string gives null.
                    items.Add(new SugarSyncFile((string)reader["id"], (string)reader["dirId"], (long)reader["lmt"], (string)reader["name"], currentProvider, type,
                        (long)reader["length"], (bool)reader["isShared"], categories, (bool)reader["isChanged"], reader["guidFolder"] as string));
                }
            }
            return items;
        }

        private SqlCeCommand Command(string sql, params object[] parameters)
        {
            // Every query and update in this class is built here, on the shared
            // localMetadataConnection.
            return StoreCommand.Create(localMetadataConnection, sql, parameters);
        }
    }
}
