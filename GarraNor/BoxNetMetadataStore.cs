/*
 * Keeps a local SQL Server Compact table, docEntry, that mirrors the file and folder tree of one
 * storage provider. Each item has one row keyed by its id and linked to its parent through dirId,
 * where "0" marks the top level. Insert, rename, move and mark methods record local edits by
 * setting isChanged together with isDeleted, isRenamed or isMoved; GetChangedMetadataEntry reads
 * those rows back and ResetFlags clears them. LoadOldMetadataList must run before GetDeletedEntry,
 * because GetDeletedEntry compares the rows it loaded with a fresh list. Query methods rebuild
 * rows as sync file and folder objects, and each row stores its category ids as one
 * comma-separated string.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Data;
using System.Linq;
using System.IO;

namespace GarraNor
{
    /// <summary>
    /// Store for one provider's items, built on the shared metadata store base. The base supplies
    /// the open connection, the old-entry list and the category and extension helpers.
    /// </summary>
    public sealed class BoxNetMetadataStore : BaseProviderMetadataStore<BoxNetMetadataEntry>
    {
        /// <summary>
        /// Provider passed into every BoxNetSyncFile and BoxNetSyncFolder this store builds, so the
        /// objects it returns point back to the provider that owns the rows.
        /// </summary>
        StorageProvider currentProvider;

        #region constructors
        /// <summary>
        /// The store name goes to the base, and the provider is kept for the objects later built
        /// from rows.
        /// </summary>
        public BoxNetMetadataStore(string storeName, StorageProvider provider) : base(storeName)
        {
            currentProvider = provider;
        }

        #endregion

        #region Function
        /// <summary>
        /// Creates the docEntry table on the shared connection, opening the connection first if it
        /// is closed. The id column is the primary key, so two rows can never share an id.
        /// guidFolder and clientPath are the only columns that may be null.
        /// </summary>
        protected override void initializeTable()
        {
            if (localMetadataConnection.State == ConnectionState.Closed)
                localMetadataConnection.Open();

            SqlCeCommand deleteCommand = new SqlCeCommand();
            deleteCommand.CommandText = "Create table docEntry (id nvarchar(512) not null PRIMARY KEY, dirId nvarchar(70) not null, lmt bigint not null, " +
                "name nvarchar (256) not null, isDir bit not null, guidFolder nvarchar (36) null, length bigint not null, isShared bit not null, category nvarchar (64) not null, " +
                "isChanged bit not null, isDeleted bit not null, onServer bit not null, clientPath nvarchar(256) null, isRenamed bit not null, isMoved bit not null )";
            deleteCommand.Connection = localMetadataConnection;
            try
            {
                // Fails if docEntry already exists, and the exception then reaches the caller.
                deleteCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Returns the rows from the last LoadOldMetadataList call that are missing from
        /// newMetadataList and whose onServer flag is set. Example: old ids A (on server) and B
        /// (local only) against a new list holding neither gives only A, because B was never
        /// synced. Each old entry is searched for linearly in the new list.
        /// </summary>
        public override List<BoxNetMetadataEntry> GetDeletedEntry(List<BoxNetMetadataEntry> newMetadataList)
        {
            List<BoxNetMetadataEntry> BoxNetMetadataEntryList = new List<BoxNetMetadataEntry>();
            foreach (BoxNetMetadataEntry oldEntry in oldMetadataList)
            {
                // Matches by Id alone, so a renamed or moved item with the same id still counts as
                // present.
                BoxNetMetadataEntry newEntry = newMetadataList.Find(entry => entry.Id == oldEntry.Id);
                //if the entry cannot be find in the new metadata list
                if (newEntry == null)
                {
                    //if it is synced
                    if (oldEntry.OnServer)
                    {
                        BoxNetMetadataEntryList.Add(oldEntry);
                    }
                }
            }
            return BoxNetMetadataEntryList;
        }
        /// <summary>
        /// Replaces oldMetadataList with every row of docEntry, deleted and changed rows included.
        /// This is the snapshot GetDeletedEntry compares against.
        /// </summary>
        public override void LoadOldMetadataList()
        {
            oldMetadataList = new List<BoxNetMetadataEntry>();
            SqlCeCommand sqlComm = new SqlCeCommand();
            sqlComm.CommandText = "SELECT * FROM docEntry";
            sqlComm.Connection = localMetadataConnection;
            using (sqlComm)
            using (SqlCeDataReader reader = sqlComm.ExecuteReader(CommandBehavior.Default))
            while (reader.Read())
            {
                oldMetadataList.Add(new BoxNetMetadataEntry((string)reader["id"], (string)reader["dirId"], (long)reader["lmt"],
                    (string)reader["name"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"],
                    (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"]));
            }
        }
        /// <summary>
        /// Appends the subtree under dirId to children, depth first. Each folder is added before
        /// its own descendants, which come from a recursive call made while the outer reader is
        /// still open. Files get an empty extension type and their bare name with no parent path.
        /// Rows marked deleted are included.
        /// </summary>
        public void GetChildrenOf(ref List<object> children, string dirId)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT * FROM docEntry WHERE dirId = @dirId";
            selectCommand.Parameters.Add("@dirId", dirId);
            selectCommand.Connection = localMetadataConnection;
            try
            {
                using (selectCommand)
                using (SqlCeDataReader reader = selectCommand.ExecuteReader())
                while (reader.Read())
                {
                    // isDir picks the object type: a file carries length, change flag and
                    // guidFolder, while a folder carries none of these.
                    if (!(bool)reader["isDir"])
                    {
                        BoxNetSyncFile boxFile = new BoxNetSyncFile((string)reader["id"], (string)reader["dirId"], (long)reader["lmt"], (string)reader["name"],
                            currentProvider, "", (long)reader["length"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), (bool)reader["isChanged"],
                            reader["guidFolder"] as string);
                        children.Add(boxFile);
                    }
                    else
                    {
                        BoxNetSyncFolder folder = new BoxNetSyncFolder((string)reader["id"], (string)reader["dirId"], reader["name"].ToString(), currentProvider,
                            (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                        children.Add(folder);
                            GetChildrenOf(ref children, (string)reader["id"]);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Returns the row with the given id as an entry, or null when no row matches. Because id
        /// is the primary key, at most one row can match.
        /// </summary>
        public BoxNetMetadataEntry TryGetRow(string id)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT * FROM docEntry WHERE id = @id";
            selectCommand.Parameters.Add("@id", id);
            selectCommand.Connection = localMetadataConnection;

            using (selectCommand)
            using (SqlCeDataReader reader = selectCommand.ExecuteReader(CommandBehavior.SingleRow))
            while (reader.Read())
                return new BoxNetMetadataEntry((string)reader["id"], (string)reader["dirId"], (long)reader["lmt"],
                    (string)reader["name"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"],
                    (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"]);

            return null;
        }
        /// <summary>
        /// Adds a new row with isDeleted, isRenamed and isMoved all false and guidFolder left null.
        /// The caller chooses isChanged and onServer, for example onServer false for an item made
        /// locally that has not yet been uploaded.
        /// </summary>
        public void InsertBoxNetEntry(string id, string dirId, long lmt, long length, bool isDir, string name, bool isShared,
            string category, bool isChanged, bool onServer, string clientPath)
        {
            SqlCeCommand insertCommand = new SqlCeCommand();
            insertCommand.CommandText = "INSERT INTO docEntry (id, dirId, lmt, name, isDir, length, isShared, category, isChanged, onServer, clientPath, "
                + "isDeleted, isRenamed, isMoved) VALUES (@id, @dirId, @lmt, @name, @isDir, @length, @isShared, @category, @isChanged, @onServer, @clientPath, "
                + "@isDeleted, @isRenamed, @isMoved)";
            insertCommand.Parameters.Add("@id", id);
            insertCommand.Parameters.Add("@dirId", dirId);
            insertCommand.Parameters.Add("@lmt", lmt);
            insertCommand.Parameters.Add("@name", name);
            insertCommand.Parameters.Add("@isDir", isDir);
            insertCommand.Parameters.Add("@length", length);
            insertCommand.Parameters.Add("@isShared", isShared);
            insertCommand.Parameters.Add("@category", category);
            insertCommand.Parameters.Add("@isChanged", isChanged);
            insertCommand.Parameters.Add("@onServer", onServer);
            insertCommand.Parameters.Add("@clientPath", clientPath);
            insertCommand.Parameters.Add("@isDeleted", false);
            insertCommand.Parameters.Add("@isRenamed", false);
            insertCommand.Parameters.Add("@isMoved", false);
            insertCommand.Connection = localMetadataConnection;
            try
            {
                // An existing id breaks the primary key. The error reaches the caller as a plain
                // Exception carrying only the message.
                insertCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }

        }
        /// <summary>
        /// Overwrites the server-side attributes of one row. The change flags stay as they are, so
        /// this does not mark the row as changed locally.
        /// </summary>
        public void UpdateBoxNetEntry(string id, long lmt, long length, string name, bool isShared)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET lmt = @lmt, name = @name, length = @length, isShared = @isShared WHERE id = @id";
            updateCommand.Parameters.Add("@lmt", lmt);
            updateCommand.Parameters.Add("@Id", id);
            updateCommand.Parameters.Add("@name", name);
            updateCommand.Parameters.Add("@length", length);
            updateCommand.Parameters.Add("@isShared", isShared);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Changes only the last-modified value of one row.
        /// </summary>
        public void UpdateBoxNetEntry(string id, long lmt)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET lmt = @lmt WHERE id = @id";
            updateCommand.Parameters.Add("@lmt", lmt);
            updateCommand.Parameters.Add("@Id", id);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Removes the row outright, unlike MarkDeleteBoxNetEntry, which keeps it. Rows whose dirId
        /// points at this id are not touched.
        /// </summary>
        public void DeleteBoxNetEntry(string id)
        {
            SqlCeCommand deleteCommand = new SqlCeCommand();
            deleteCommand.CommandText = "DELETE FROM docEntry WHERE id = @id";
            deleteCommand.Parameters.Add("@id", id);
            deleteCommand.Connection = localMetadataConnection;
            deleteCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Records a rename. The caller passes the flags, so a rename that should be uploaded sets
        /// isChanged and isRenamed to true.
        /// </summary>
        public void RenameBoxNetEntry(string id, long lmt, string name, bool isChanged, bool isRenamed)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET name = @name, lmt = @lmt, isChanged = @isChanged, isRenamed = @isRenamed WHERE id = @id";
            updateCommand.Parameters.Add("@id", id);
            updateCommand.Parameters.Add("@name", name);
            updateCommand.Parameters.Add("@lmt", lmt);
            updateCommand.Parameters.Add("@isChanged", isChanged);
            updateCommand.Parameters.Add("@isRenamed", isRenamed);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Records a move by pointing dirId at the new parent, with change flags supplied by the
        /// caller.
        /// </summary>
        public void MoveBoxNetEntry(string id, string dirId, bool isChanged, bool isMoved)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET dirId = @dirId, isChanged = @isChanged, isMoved = @isMoved WHERE id = @id";
            updateCommand.Parameters.Add("@dirId", dirId);
            updateCommand.Parameters.Add("@id", id);
            updateCommand.Parameters.Add("@isChanged", isChanged);
            updateCommand.Parameters.Add("@isMoved", isMoved);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Soft delete: the row stays, with isDeleted and isChanged set. GetChangedMetadataEntry
        /// then still reports it, while GetAllSyncFiles, GetLayerSyncFolders and
        /// QueryFilesAndFolders skip it until the row is removed or ResetFlags clears the flag.
        /// </summary>
        public void MarkDeleteBoxNetEntry(string id)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET isDeleted = @isDeleted, isChanged = @isChanged WHERE id = @id";
            updateCommand.Parameters.Add("@isDeleted", true);
            updateCommand.Parameters.Add("@isChanged", true);
            updateCommand.Parameters.Add("@id", id);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Sets only the shared flag, leaving the change flags as they are.
        /// </summary>
        public void MarkIsSharedBoxNetEntry(string id, bool isShared)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET isShared = @isShared WHERE id = @id";
            updateCommand.Parameters.Add("@id", id);
            updateCommand.Parameters.Add("@isShared", isShared);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Returns every row with isChanged set, whatever its other flags, as the work list for
        /// pushing local edits. The reader is read to the end but is not disposed here.
        /// </summary>
        public override List<BoxNetMetadataEntry> GetChangedMetadataEntry()
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT id, dirId, lmt, name, isDir, isShared, isDeleted, onServer, clientPath, isRenamed, isMoved FROM docEntry WHERE isChanged = @isChanged";
            selectCommand.Parameters.Add("@isChanged", true);
            selectCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = selectCommand.ExecuteReader();
            List<BoxNetMetadataEntry> boxList = new List<BoxNetMetadataEntry>();
            while (reader.Read())
            {
                BoxNetMetadataEntry boxEntry = new BoxNetMetadataEntry((string)reader["id"], (string)reader["dirId"], (long)reader["lmt"],
                    (string)reader["name"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"],
                    (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"]);
                boxList.Add(boxEntry);
            }
            return boxList;
        }
        /// <summary>
        /// Returns the stored comma-separated category ids for the row, or an empty string when no
        /// row has that id.
        /// </summary>
        public override string GetCategory(string primaryKey)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT category FROM docEntry WHERE id = @id";
            selectCommand.Parameters.Add("@id", primaryKey);
            selectCommand.Connection = localMetadataConnection;
            object o = selectCommand.ExecuteScalar();
            if (o == null)
            {
                return "";
            }
            else
            {
                return o.ToString();
            }
        }
        /// <summary>
        /// Adds categoryId to the row's list unless it is already there. Example: stored "3" plus 5
        /// becomes "3,5"; adding 5 again returns early. For an empty string, Split gives a single
        /// empty element, so the Contains check fails and the value becomes just "5".
        /// </summary>
        public override void SetCategory(string primaryKey, int categoryId)
        {
            string categoriesString = GetCategory(primaryKey);
            string[] categories = categoriesString.Split(',');

            if (categories.Contains(categoryId.ToString()))
                return;

            if (categoriesString.Length > 0)
                categoriesString += "," + categoryId;
            else
                categoriesString = categoryId.ToString();

            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET category = @category WHERE id = @id";
            updateCommand.Parameters.Add("@category", categoriesString);
            updateCommand.Parameters.Add("@id", primaryKey);
            updateCommand.Connection = localMetadataConnection;
            try
            {
                // Any failure of the update is ignored, so the category stays as it was.
                updateCommand.ExecuteNonQuery();
            }
            catch
            { }
        }
        /// <summary>
        /// Removes categoryId from the row's list, and does nothing if it is not present. The new
        /// array is one shorter and is filled from its last slot backward, so the remaining ids
        /// come out in reverse order. Example: "3,5,7" minus 5 puts 3 in slot 1 and 7 in slot 0,
        /// giving "7,3".
        /// </summary>
        public override void DeleteCategory(string primaryKey, int categoryId)
        {
            string categoriesString = GetCategory(primaryKey);
            string[] categories = categoriesString.Split(',');

            if (!categories.Contains(categoryId.ToString()))
                return;

            string[] parentCategories = new string[categories.Length - 1];
            int i = parentCategories.Length - 1;
            foreach (string s in categories)
            {
                if (s != categoryId.ToString())
                {
                    parentCategories[i] = s;
                    i--;
                }
            }

            string newCategories = string.Join(",", parentCategories);

            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET category = @category WHERE id = @id";
            updateCommand.Parameters.Add("@category", newCategories);
            updateCommand.Parameters.Add("@id", primaryKey);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Stores a guid for the row so the row can later be found by guid through
        /// TryGetRowWithGuid, GetIdFromGuid or GetFileSyncGuid.
        /// </summary>
        public override void SetGuid(string guidFolder, string id)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET guidFolder = @guidFolder WHERE id = @id";
            updateCommand.Parameters.Add("@id", id);
            updateCommand.Parameters.Add("@guidFolder", guidFolder);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Writes database null into guidFolder, which the column allows, so guid lookups no longer
        /// find this row.
        /// </summary>
        public override void RemoveGuid(string id)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET guidFolder = @guidFolder WHERE id = @id";
            updateCommand.Parameters.Add("@guidFolder", System.DBNull.Value);
            updateCommand.Parameters.Add("@id", id);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Returns the row whose guidFolder equals guid. If several rows match, the loop keeps
        /// overwriting the result, so the last row read wins. If none matches, the result is null.
        /// </summary>
        public override BoxNetMetadataEntry TryGetRowWithGuid(string guid)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT * FROM docEntry WHERE guidFolder = @guidFolder";
            selectCommand.Parameters.Add("@guidFolder", guid);
            selectCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = null;
            reader = selectCommand.ExecuteReader();
            if (reader != null)
            {
                BoxNetMetadataEntry boxNetMetadataEntry = null;
            while (reader.Read())
            {
                    boxNetMetadataEntry = new BoxNetMetadataEntry((string)reader["id"], (string)reader["dirId"], (long)reader["lmt"],
                    (string)reader["name"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"],
                    (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"]);

                }
                return boxNetMetadataEntry;
            }
            else
                return null;
        }
        /// <summary>
        /// Lists every folder row as a sync folder, including rows marked deleted. If reading
        /// fails, the folders gathered so far are returned.
        /// </summary>
        public override List<SyncFolder> GetAllSyncFolders()
        {
            List<SyncFolder> folders = new List<SyncFolder>();

            SqlCeCommand sqlComm = new SqlCeCommand();
            sqlComm.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir";
            sqlComm.Parameters.Add("@isDir", true);
            sqlComm.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader reader = sqlComm.ExecuteReader(CommandBehavior.Default);
                while (reader.Read())
                {
                    BoxNetSyncFolder folder = new BoxNetSyncFolder((string)reader["id"], (string)reader["dirId"], (string)reader["name"], currentProvider,
                              (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                    folders.Add(folder);
                }
                return folders;
            }
            catch (Exception e)
            {
                return folders;
            }
        }
        /// <summary>
        /// Clears all four change flags after a row has been synced. The id string is parsed as a
        /// long before binding, so an id that is not a whole number throws FormatException before
        /// the update runs.
        /// </summary>
        public override void ResetFlags(string id)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET isChanged = @isChanged, isDeleted = @isDeleted, isRenamed = @isRenamed, isMoved = @isMoved WHERE id = @id";
            updateCommand.Parameters.Add("@isChanged", false);
            updateCommand.Parameters.Add("@isDeleted", false);
            updateCommand.Parameters.Add("@isRenamed", false);
            updateCommand.Parameters.Add("@isMoved", false);
            updateCommand.Parameters.Add("@id", long.Parse(id));
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the row's guidFolder as text. It is null when no row has that id, and an empty
        /// string when the row exists but its guidFolder is null, because DBNull converts to "".
        /// </summary>
        public override string GetFileSyncGuid(string id)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT guidFolder FROM docEntry WHERE id = @id";
            selectCommand.Parameters.Add("@id", id);
            selectCommand.Connection = localMetadataConnection;
            object o = selectCommand.ExecuteScalar();
            if (o == null)
            {
                return null;
            }
            else
            {
                return o.ToString();
            }
        }
        /// <summary>
        /// Lists file rows that are not marked deleted. Each name is prefixed with the name of its
        /// direct parent only. Example: a file "a.txt" whose parent folder is "Docs" becomes
        /// "Docs\a.txt", even when "Docs" sits inside another folder.
        /// </summary>
        public override List<SyncFile> GetAllSyncFiles()
        {
            List<SyncFile> files = new List<SyncFile>();

            SqlCeCommand sqlComm = new SqlCeCommand();
            sqlComm.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir AND isDeleted = @isDeleted";
            sqlComm.Parameters.Add("@isDir", false);
            sqlComm.Parameters.Add("@isDeleted", false);
            sqlComm.Connection = localMetadataConnection;
            SqlCeDataReader reader = sqlComm.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    string dirId = (string)reader["dirId"];
                    string parentDirName = "";
                    if (dirId != "0")
                    {
                        // A parent id with no row makes TryGetRow return null. The following Name
                        // access then throws, and the catch drops just that file.
                        BoxNetMetadataEntry dirReader = TryGetRow(dirId);

                        parentDirName = dirReader.Name;
                    }

                    BoxNetSyncFile boxFile = new BoxNetSyncFile((string)reader["id"], dirId, (long)reader["lmt"], Path.Combine(parentDirName, (string)reader["name"]),
                    currentProvider, "", (long)reader["length"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), (bool)reader["isChanged"], (reader["guidFolder"] != System.DBNull.Value)? (string)reader["guidFolder"] : "");
                    files.Add(boxFile);
                }
                catch (Exception e)
                { }
            }
            return files;
        }
        /// <summary>
        /// Lists folders not marked deleted that sit directly under dirId. A null dirId drops the
        /// parent filter and returns every such folder in the table.
        /// </summary>
        public override List<SyncFolder> GetLayerSyncFolders(string dirId)
        {
            List<SyncFolder> folders = new List<SyncFolder>();
            //find all files in current folder
            SqlCeCommand sqlComm = new SqlCeCommand();
            if (dirId != null)
            {
                sqlComm.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND isDir = @isDir AND dirId = @dirId";
                sqlComm.Parameters.Add("@dirId", dirId);
            }
            else
            {
                sqlComm.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND isDir = @isDir";
            }
            sqlComm.Parameters.Add("@isDir", true);
            sqlComm.Parameters.Add("@isDeleted", false);
            sqlComm.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader reader = sqlComm.ExecuteReader(CommandBehavior.Default);
                while (reader.Read())
                {
                    BoxNetSyncFolder folder = new BoxNetSyncFolder((string)reader["id"], (string)reader["dirId"], (string)reader["name"], currentProvider,
                              (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                    folders.Add(folder);
                }
                return folders;
            }
            catch (Exception e)
            {
                return folders;
            }
        }
        /// <summary>
        /// Finds rows whose name contains searchString, case handling being whatever the database
        /// collation does. A null parentFolder searches the whole table. Otherwise a hit is kept
        /// only if IsChildOf finds parentFolder's id among its ancestors. An empty or null search
        /// string returns two empty lists. Deleted rows are not filtered out.
        /// </summary>
        public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            folderList = new List<SyncFolder>();
            fileList = new List<SyncFile>();

            BoxNetSyncFolder boxParentFolder = parentFolder as BoxNetSyncFolder;
            if (string.IsNullOrEmpty(searchString))
                return;

            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT * FROM docEntry WHERE name LIKE @name";
            selectCommand.Parameters.Add("@name", "%" + searchString + "%");
            selectCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = selectCommand.ExecuteReader();
            while (reader.Read())
            {
                if ((bool)reader["isDir"])
                {
                    // Search results for folders carry no category list.
                    BoxNetSyncFolder folder = new BoxNetSyncFolder((string)reader["id"], (string)reader["dirId"], (string)reader["name"], currentProvider,
                              (long)reader["lmt"], (bool)reader["isShared"], null, false);
                    if (parentFolder == null || IsChildOf(folder, boxParentFolder.Id))
                    {
                        folderList.Add(folder);
                    }
                }
                else
                {
                    // Files get their extension type from the base GetExtType, and their change
                    // flag and guid are not read from the row.
                    BoxNetSyncFile file = new BoxNetSyncFile((string)reader["id"], (string)reader["dirId"], (long)reader["lmt"], (string)reader["name"],
                        currentProvider, GetExtType((string)reader["name"], ""), (long)reader["length"], (bool)reader["isShared"],
                        ParseCategories((string)reader["category"]), false, null);
                    if (parentFolder == null || IsChildOf(file, boxParentFolder.Id))
                    {
                        fileList.Add(file);
                    }
                }
            }
        }
        /// <summary>
        /// Fills files and folders for one folder, or for the whole table when ignoreFolder is set,
        /// optionally kept only if they hold the category's id. TotalStore adds the length of every
        /// kept row, folders included. Example: kept files of 100 and 50 bytes give 150.
        /// </summary>
        public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder, out long TotalStore)
        {
            TotalStore = 0;
            // Setting ignoreFolder also resets dirId to "0", so the file names below get no parent
            // prefix.
            if (ignoreFolder)
            {
                folder = null;
            }
            files = new List<SyncFile>();
            folders = new List<SyncFolder>();

            string dirId;
            if (folder == null)
            {
                dirId = "0";
            }
            else
            {
                dirId = ((BoxNetSyncFolder)folder).Id;
            }
            string parentDirName = "";
            if (dirId != "0")
            {
                // The parent name is looked up once, and every file in the folder is named
                // "parent\name". A folder id with no row makes dirReader null and throws here.
                BoxNetMetadataEntry dirReader = TryGetRow(dirId);
                parentDirName = dirReader.Name;
            }

            SqlCeCommand selectCommand = new SqlCeCommand();
            if (ignoreFolder)
            {
                selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted";
            }
            else
            {
                selectCommand.CommandText = "SELECT * FROM docEntry WHERE dirId = @dirId AND isDeleted = @isDeleted";
                selectCommand.Parameters.Add("@dirId", dirId);
            }
            selectCommand.Parameters.Add("@isDeleted", false);
            selectCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = selectCommand.ExecuteReader();
            while (reader.Read())
            {
                if ((bool)reader["isDir"])
                {
                    // Characters that are invalid in file names are stripped for display. Example:
                    // "a:b?.txt" becomes "ab.txt" on Windows.
                    string name = CleanFileName((string)reader["name"]);

                    List<String> fileCategory = ParseCategories((string)reader["category"]);
                    if (category != null && !fileCategory.Contains(category.Id.ToString()))
                        continue;

                    TotalStore += (long)reader["length"];
                    folders.Add(new BoxNetSyncFolder((string)reader["id"], (string)reader["dirId"], name, currentProvider,
                        (long)reader["lmt"], (bool)reader["isShared"], fileCategory, false));
                }
                else
                {
                    string fileExtCategory = "";
                   string name = CleanFileName((string)reader["name"]);

                    List<String> fileCategory = ParseCategories((string)reader["category"]);
                    // The base helper sets the extension type and may add to fileCategory. This
                    // runs before the filter, so a file can match a category implied only by its
                    // extension.
                    GetExtTypeAndCategory((string)reader["name"], ref fileExtCategory, ref fileCategory);

                    if (category != null && !fileCategory.Contains(category.Id.ToString()))
                        continue;

                    TotalStore += (long)reader["length"];

                    files.Add(new BoxNetSyncFile((string)reader["id"], (string)reader["dirId"], (long)reader["lmt"], Path.Combine(parentDirName, name),
                        currentProvider, fileExtCategory, (long)reader["length"], (bool)reader["isShared"],
                        fileCategory, (bool)reader["isChanged"], reader["guidFolder"] as string));
                }
            }
        }
        /// <summary>
        /// Removes each character from Path.GetInvalidFileNameChars one at a time through
        /// Aggregate. A name made only of such characters becomes an empty string.
        /// </summary>
        protected string CleanFileName(string fileName)
        {
            return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
        }
        /// <summary>
        /// Sums length over all file rows, rows marked deleted included. Folders are left out, so
        /// the result is the byte total of tracked files.
        /// </summary>
        public override long GetTotalStorageSize()
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT length FROM docEntry WHERE isDir = @isDir";
            selectCommand.Parameters.Add("@isDir", false);
            selectCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = selectCommand.ExecuteReader();
            long size = 0;
            while (reader.Read())
            {
                size += (long)reader["length"];
            }
            return size;
        }
        /// <summary>
        /// Sums the file rows whose comma-separated category ids hold the category's id.
        /// </summary>
        public long GetTotalStorageSize(CategoryObject category)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT length, category FROM docEntry WHERE isDir = @isDir";
            selectCommand.Parameters.Add("@isDir", false);
            selectCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = selectCommand.ExecuteReader();
            long size = 0;
            while (reader.Read())
            {
                if (ParseCategories((string)reader["category"]).Contains(category.Id.ToString()))
                    size += (long)reader["length"];
            }
            return size;
        }
        /// <summary>
        /// Walks dirId links upward until it reaches "0" (true) or an id with no row (false).
        /// Example: folder F with dirId P, where P has dirId "0", gives ParentExist("F") →
        /// ParentExist("P") → ParentExist("0") → true. A chain that loops back on itself would keep
        /// recursing.
        /// </summary>
        public bool ParentExist(string dirId)
        {
            if (dirId == "0")
            {
                return true;
            }
            else
            {
                SqlCeCommand selectCommand = new SqlCeCommand();
                selectCommand.CommandText = "SELECT dirId FROM docEntry WHERE id = @id";
                selectCommand.Parameters.Add("@id", dirId);
                selectCommand.Connection = localMetadataConnection;
				object o =selectCommand.ExecuteScalar();
				if (o != null)
				{
                return ParentExist(o.ToString());
            }
				else 
					return false;			
        }
        }
        /// <summary>
        /// Swaps a provisional id for the id assigned by the server and sets onServer. The second
        /// update points every child whose dirId held the old id at the new one. Without it those
        /// children would name a parent that no longer exists, and ParentExist would return false
        /// for them.
        /// </summary>
        public void CommitId(string tempId, string finalId)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET id = @finalId, onServer = @onServer WHERE id = @tempId";
            updateCommand.Parameters.Add("@finalId", finalId);
            updateCommand.Parameters.Add("@tempId", tempId);
            updateCommand.Parameters.Add("@onServer", true);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();

            SqlCeCommand updateCommand2 = new SqlCeCommand();
            updateCommand2.CommandText = "UPDATE docEntry SET dirId = @dirId WHERE dirId = @id";
            updateCommand2.Parameters.Add("@dirId", finalId);
            updateCommand2.Parameters.Add("@id", tempId);
            updateCommand2.Connection = localMetadataConnection;
            updateCommand2.ExecuteNonQuery();
        }
        /// <summary>
        /// Returns the id of a row whose guidFolder matches, taking the first row the query
        /// returns, or null when none does.
        /// </summary>
        internal string GetIdFromGuid(string guid)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT id FROM docEntry WHERE guidFolder = @guidFolder";
            selectCommand.Parameters.Add("@guidFolder", guid);
            selectCommand.Connection = localMetadataConnection;
            object o = selectCommand.ExecuteScalar();
            if (o == null)
            {
                return null;
            }
            else
            {
                return o.ToString();
            }
        }
        /// <summary>
        /// Returns the id of the item with this name in folder dirId, or null when there is none.
        /// ExecuteScalar returns only the first column, so the selected isDir is never read. The
        /// match is exact, not a pattern.
        /// </summary>
        public string FileOrFolderExist(string name, string dirId)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT id, isDir FROM docEntry WHERE name = @name AND dirId = @dirId";
            selectCommand.Parameters.Add("@name", name);
            selectCommand.Parameters.Add("@dirId", dirId);
            selectCommand.Connection = localMetadataConnection;
            object o = selectCommand.ExecuteScalar();
            if (o == null)
            {
                return null;
            }
            else
            {
                return o.ToString();
            }
        }

        /// <summary>
        /// Returns the file row with this id as a sync file, with its name prefixed by its direct
        /// parent's name as in GetAllSyncFiles. It returns null when the id is missing or names a
        /// folder, or when building the object throws.
        /// </summary>
        public SyncFile GetSyncFile(string id)
        {
            SqlCeCommand sqlComm = new SqlCeCommand();
            sqlComm.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir AND id = @id";
            sqlComm.Parameters.Add("@isDir", false);
            sqlComm.Parameters.Add("@id", id);
            sqlComm.Connection = localMetadataConnection;
            SqlCeDataReader reader = sqlComm.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    string dirId = (string)reader["dirId"];
                    string parentDirName = "";
                    if (dirId != "0")
                    {
                        BoxNetMetadataEntry dirReader = TryGetRow(dirId);

                        parentDirName = dirReader.Name;
                    }

                    BoxNetSyncFile file = new BoxNetSyncFile((string)reader["id"], dirId, (long)reader["lmt"], Path.Combine(parentDirName, (string)reader["name"]),
                    currentProvider, "", (long)reader["length"], (bool)reader["isShared"], ParseCategories((string)reader["category"]) , (bool)reader["isChanged"], (reader["guidFolder"] != System.DBNull.Value)? (string)reader["guidFolder"] : "");
                    return file;
                }
                catch (Exception e)
                { 
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the folder row with this id as a sync folder, or null when the id is missing,
        /// names a file, or building it throws. IsChildOf uses it to climb the tree.
        /// </summary>
        public SyncFolder GetSyncFolder(string id)
        {
            SqlCeCommand sqlComm = new SqlCeCommand();
            sqlComm.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir AND id = @id";
            sqlComm.Parameters.Add("@isDir", true);
            sqlComm.Parameters.Add("@id", id);
            sqlComm.Connection = localMetadataConnection;
            SqlCeDataReader reader = sqlComm.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    string dirId = (string)reader["dirId"];
                    string parentDirName = "";
                    if (dirId != "0")
                    {
                        BoxNetMetadataEntry dirReader = TryGetRow(dirId);

                        parentDirName = dirReader.Name;
                    }
                    BoxNetSyncFolder folder = new BoxNetSyncFolder((string)reader["id"], (string)reader["dirId"], (string)reader["name"], currentProvider,
                              (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                    return folder;
                }
                catch (Exception e)
                {
                }
            }
            return null;
        }
        /// <summary>
        /// Tells whether obj lies anywhere below folder rootId by climbing dirId links through
        /// GetSyncFolder. It returns true as soon as a parent id equals rootId, and false once it
        /// reaches the top level or a parent with no folder row. A rootId of "0" always gives
        /// false, and any object that is not a BoxNetSyncFile is treated as a folder.
        /// </summary>
        public bool IsChildOf(object obj, string rootId)
        {
            if (obj == null)
                return false;
            if (rootId == "0")
                return false;
            if (obj is BoxNetSyncFile)
            {
                BoxNetSyncFile file = obj as BoxNetSyncFile;
                if (file.DirId == "0")
                    return false;
                if (file.DirId == rootId)
                    return true;
                return IsChildOf(GetSyncFolder(file.DirId), rootId);
            }
            else
            {
                BoxNetSyncFolder folder = obj as BoxNetSyncFolder;
                if (folder.DirId == "0")
                    return false;
                if (folder.DirId == rootId)
                    return true;
                return IsChildOf(GetSyncFolder(folder.DirId), rootId);
            }
        }
        /// <summary>
        /// Removes one row by id, the same statement as DeleteBoxNetEntry. Its children's rows are
        /// left in place.
        /// </summary>
        public void DeleteExceptionFolder(string id)
        {
            SqlCeCommand deleteCommand = new SqlCeCommand();
            deleteCommand.CommandText = "delete from docEntry WHERE id = @id";
            deleteCommand.Parameters.Add("@id", id);
            deleteCommand.Connection = localMetadataConnection;
            deleteCommand.ExecuteNonQuery();
        }
        #endregion
    }
}
