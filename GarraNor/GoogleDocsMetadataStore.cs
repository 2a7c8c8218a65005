/*
 * Keeps a local SQL Server Compact table, docEntry, that mirrors each Google Docs file and folder
 * with one row per resource id, and turns those rows into metadata entries, sync files and sync
 * folders for the rest of the sync engine. Writes come through small single-purpose
 * UPDATE/INSERT/DELETE methods that each set a few columns or flags (isChanged, isDeleted,
 * isRenamed, isMoved, onServer), while reads rebuild objects column by column from a data reader.
 * Every command runs on the inherited localMetadataConnection, which initializeTable opens if
 * closed. The provider given to the constructor is attached to every file and folder object built.
 * Category membership is stored as a comma-separated id string per row and edited in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data.SqlServerCe;

namespace GarraNor
{
    /// <summary>
    /// Store for Google Docs rows; every query targets the single docEntry table, and every
    /// SyncFile/SyncFolder it returns is a GoogleDocs subtype tied to currentProvider.
    /// </summary>
    public sealed class GoogleDocsMetadataStore : BaseProviderMetadataStore<GoogleDocsMetadataEntry>
    {
        /// <summary>
        /// Provider handed unchanged to each GoogleDocsSyncFile and GoogleDocsSyncFolder this class
        /// creates; it is set once in the constructor and never reassigned here.
        /// </summary>
        private StorageProvider currentProvider;

        /// <summary>
        /// The store name goes to the base class; the provider is kept for building sync objects.
        /// </summary>
        public GoogleDocsMetadataStore(string storeName, StorageProvider provider)
            : base(storeName)
        {
            currentProvider = provider;
        }

        /// <summary>
        /// Opens the shared connection only when it is Closed, then issues CREATE TABLE; any
        /// failure of the create is rethrown as a plain Exception carrying the SQL error text.
        /// </summary>
        protected override void initializeTable()
        {
            try
            {
                // A connection in any state other than Closed is left as is, so calling this on an
                // already open store does not reopen it.
                if (localMetadataConnection.State == System.Data.ConnectionState.Closed)
                {
                    localMetadataConnection.Open();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Create table
            SqlCeCommand command = new SqlCeCommand();
            // resourceId is the primary key, so lookups by resourceId return at most one row;
            // guidFolder, type and clientPath are the only nullable text columns, and every bit
            // flag is NOT NULL, so each insert must supply all of them.
            command.CommandText = "Create table docEntry (resourceId nvarchar (512) not null PRIMARY KEY, parentId nvarchar(70), lmt bigint not null, fileName nvarchar(256) not null, "
                                + "isFolder bit not null,guidFolder nvarchar(36) null, type nvarchar(10) null, length bigint not null, "
                                + "isShared bit not null, category nvarchar(64) not null, isChanged bit not null, isDeleted bit not null, "
                                + "onServer bit not null, clientPath nvarchar(256) null, isRenamed bit not null, isMoved bit not null )";
            command.Connection = localMetadataConnection;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Also raised when docEntry already exists, since CREATE TABLE fails on an
                // existing table.
                throw new Exception("fail to create Google Drive table. Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Replaces oldMetadataList with a fresh snapshot of every row, deleted or not, so later
        /// comparisons such as GetDeletedEntry see the table as it was at this call.
        /// </summary>
        public override void LoadOldMetadataList()
        {
            oldMetadataList = new List<GoogleDocsMetadataEntry>();
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM " + "docEntry";
            command.Connection = localMetadataConnection;

            // The command and the reader are disposed when the loop ends, including when a cast
            // throws partway through.
            using (command)
            using (SqlCeDataReader query = command.ExecuteReader())
            while (query.Read())
            {
                // The direct string casts require parentId and clientPath to hold values; a NULL
                // in either column arrives as DBNull and makes the cast throw, ending the load
                // with the list partly filled.
                oldMetadataList.Add(new GoogleDocsMetadataEntry(
                    (string)query["resourceId"],
                    (string)query["parentId"],
                    (long)query["lmt"],
                    (string)query["fileName"],
                    (long)query["length"],
                    (bool)query["isFolder"],
                    (bool)query["isShared"],
                    (bool)query["isDeleted"],
                    (bool)query["onServer"],
                    (string)query["clientPath"],
                    (bool)query["isRenamed"],
                    (bool)query["isMoved"]
                ));
            }
        }

        /// <summary>
        /// Returns rows from the last snapshot that no longer appear, by ResourceId, in the new
        /// list and that had reached the server; for example old ids {A, B, C} with B not yet on
        /// the server against new ids {A} yield only C.
        /// </summary>
        public override List<GoogleDocsMetadataEntry> GetDeletedEntry(List<GoogleDocsMetadataEntry> newMetadataTable)
        {
            List<GoogleDocsMetadataEntry> deletedEntries = new List<GoogleDocsMetadataEntry>();
            foreach (var gdMetaEntry in oldMetadataList)
            {
                // Linear search per old entry, so the cost grows with old count times new count.
                GoogleDocsMetadataEntry entry = newMetadataTable.Find(e => e.ResourceId == gdMetaEntry.ResourceId);
                if (entry == null)
                {
                    // Entries never marked onServer are skipped because their absence from the
                    // server listing is expected.
                    if (gdMetaEntry.OnServer)
                    {
                        deletedEntries.Add(gdMetaEntry);
                    }
                }
            }
            return deletedEntries;
        }

        /// <summary>
        /// Fetches one row as a full metadata entry; returns null when the id is absent or the
        /// query throws.
        /// </summary>
        public GoogleDocsMetadataEntry TryGetRow(string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE resourceId = @resourceId";
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;

            SqlCeDataReader query = null;
            try
            {
                query = command.ExecuteReader();
            }
            catch (Exception ex)
            {
                // A failing query is reported the same way as a missing row, so callers cannot
                // tell the two apart.
                return null;
            }

            if (query != null)
            {
                GoogleDocsMetadataEntry entry = null;
                // The primary key limits the result to one row; if none is read, entry stays null.
                while (query.Read())
                {
                    entry = new GoogleDocsMetadataEntry(
                    (string)query["resourceId"],
                    (string)query["parentId"],
                    (long)query["lmt"],
                    (string)query["fileName"],
                    (long)query["length"],
                    (bool)query["isFolder"],
                    (bool)query["isShared"],
                    (bool)query["isDeleted"],
                    (bool)query["onServer"],
                    (string)query["clientPath"],
                    (bool)query["isRenamed"],
                    (bool)query["isMoved"]);
                }
                return entry;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Same lookup as the overload above but returns a subset of columns in a dictionary; an
        /// unknown id yields an empty dictionary, while a thrown exception yields null.
        /// </summary>
        public void TryGetRow(string resourceId, out Dictionary<string, object> entry)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE resourceId = @resourceId";
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;

            try
            {
                SqlCeDataReader query = command.ExecuteReader();
                // The dictionary is created before reading, which is why a missing row gives an
                // empty dictionary rather than null.
                entry = new Dictionary<string, object>();
                if (query != null)
                {
                    while (query.Read())
                    {
                        // Dictionary.Add would throw on a second row with the same keys, but the
                        // resourceId primary key allows at most one row here.
                        entry.Add("lmt", (long)query["lmt"]);
                        entry.Add("fileName", query["fileName"]);
                        entry.Add("isFolder", query["isFolder"]);
                        // guidFolder and type can be NULL in the table, so these values may be
                        // DBNull rather than strings.
                        entry.Add("guidFolder", query["guidFolder"]);
                        entry.Add("type", query["type"]);
                        entry.Add("length", query["length"]);
                        entry.Add("isShared", query["isShared"]);
                        entry.Add("category", query["category"]);
                    }
                }
                else
                {
                    entry = null;
                }

            }
            catch (Exception ex)
            {
                // Any exception, including an invalid cast on lmt, sets the out value to null.
                entry = null;
            }
        }

        /// <summary>
        /// Finds a row by its guidFolder value; guidFolder is not a key, so several rows may match,
        /// and the last one read is returned.
        /// </summary>
        public override GoogleDocsMetadataEntry TryGetRowWithGuid(string guid)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE guidFolder = @guidFolder";
            command.Parameters.Add("@guidFolder", guid);
            command.Connection = localMetadataConnection;

            SqlCeDataReader query = null;
            try
            {
                // A query error returns null exactly like a guid with no row.
                query = command.ExecuteReader();
            }
            catch (Exception ex)
            {
                return null;
            }

            if (query != null)
            {
                GoogleDocsMetadataEntry entry = null;
                while (query.Read())
                {
                    // Uses the seven-argument entry constructor, which takes type and leaves out
                    // the flag columns read by the other lookups.
                    entry = new GoogleDocsMetadataEntry(
                    (string)query["resourceId"],
                    (string)query["parentId"],
                    (long)query["lmt"],
                    (string)query["fileName"],
                    (long)query["length"],
                    (string)query["type"],
                    (bool)query["isShared"]);
                }
                return entry;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts a new row with isDeleted, isRenamed and isMoved forced to false and guidFolder
        /// left NULL; a duplicate resourceId violates the primary key and the exception is rethrown
        /// to the caller.
        /// </summary>
        public void InsertGoogleDocEntry(string resourceId, string parentId, long lmt, string fileName, bool isFolder, string type, long length, bool isShared, string category, bool isChanged, bool onServer, string clientPath)
        {
            SqlCeCommand command = new SqlCeCommand();
            // Every NOT NULL column of the schema is listed here; guidFolder is omitted, so it
            // defaults to NULL until SetGuid is called.
            command.CommandText = "INSERT INTO docEntry (resourceId, parentId, lmt, fileName, isFolder, type, length, isShared, category, isChanged, onServer, clientPath, isDeleted, isRenamed, isMoved)"
                                   + "VALUES (@resourceId, @parentId, @lmt, @fileName, @isFolder, @type, @length, @isShared, @category, @isChanged, @onServer, @clientPath, @isDeleted, @isRenamed, @isMoved)";

            command.Parameters.Add("@resourceId", resourceId);
            command.Parameters.Add("@parentId", parentId);
            command.Parameters.Add("@lmt", lmt);
            command.Parameters.Add("@fileName", fileName);
            command.Parameters.Add("@isFolder", isFolder);
            command.Parameters.Add("@type", type);
            command.Parameters.Add("@length", length);
            command.Parameters.Add("@isShared", isShared);
            command.Parameters.Add("@category", category);
            command.Parameters.Add("@isChanged", isChanged);
            command.Parameters.Add("@onServer", onServer);
            command.Parameters.Add("@clientPath", clientPath);
            command.Parameters.Add("@isDeleted", false);
            command.Parameters.Add("@isRenamed", false);
            command.Parameters.Add("@isMoved", false);
            command.Connection = localMetadataConnection;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Changes only the last-modified value; an id with no row updates nothing and raises no
        /// error.
        /// </summary>
        public void UpdateGoogleDocLmt(string resourceId, long lmt)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET lmt = @lmt WHERE resourceId = @resourceId";
            command.Parameters.Add("@lmt", lmt);
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Overwrites lmt, parentId, fileName, isShared and isChanged together; the rename, move
        /// and delete flags are left untouched.
        /// </summary>
        public void UpdateGoogleDocEntry(string resourceId, string parentId, long lmt, string fileName, bool isShared, bool isChanged)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET lmt = @lmt, parentId = @parentId, fileName = @fileName, isShared = @isShared, isChanged = @isChanged WHERE resourceId = @resourceId";
            command.Parameters.Add("@lmt", lmt);
            command.Parameters.Add("@parentId", parentId);
            command.Parameters.Add("@resourceId", resourceId);
            command.Parameters.Add("@fileName", fileName);
            command.Parameters.Add("@isShared", isShared);
            command.Parameters.Add("@isChanged", isChanged);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the row outright, unlike MarkDeleteGoogleDocEntry which keeps it with flags set.
        /// </summary>
        public void DeleteGoogleDocEntry(string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "DELETE FROM docEntry WHERE resourceId = @resourceId";
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Soft delete: the row stays and is flagged isDeleted and isChanged, so
        /// GetChangedMetadataEntry reports it and the file and folder listings that filter on
        /// isDeleted drop it.
        /// </summary>
        public void MarkDeleteGoogleDocEntry(string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET isDeleted = @isDeleted, isChanged = @isChanged WHERE resourceId = @resourceId";
            command.Parameters.Add("@resourceId", resourceId);
            command.Parameters.Add("@isDeleted", true);
            command.Parameters.Add("@isChanged", true);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets only isShared, leaving isChanged alone, so a sharing change is not queued as a
        /// local change.
        /// </summary>
        public void MarkIsSharedGoogleDocEntry(string resourceId, bool isShared)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET isShared = @isShared WHERE resourceId = @resourceId";
            command.Parameters.Add("@isShared", isShared);
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Caller chooses both isChanged and isRenamed, so a rename can be recorded with or without
        /// queuing it.
        /// </summary>
        public void RenameGoogleDocEntry(string resourceId, string fileName, bool isChanged, bool isRenamed)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET fileName = @fileName, isChanged = @isChanged, isRenamed = @isRenamed WHERE resourceId = @resourceId";
            command.Parameters.Add("@resourceId", resourceId);
            command.Parameters.Add("@fileName", fileName);
            command.Parameters.Add("@isChanged", isChanged);
            command.Parameters.Add("@isRenamed", isRenamed);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Re-parents a row; children keep their own parentId, so they move with it in the tree
        /// without being rewritten.
        /// </summary>
        public void MoveGoogleDocEntry(string resourceId, string parentId, bool isChanged, bool isMoved)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET parentId = @parentId, isChanged = @isChanged, isMoved = @isMoved WHERE resourceId = @resourceId";
            command.Parameters.Add("@parentId", parentId);
            command.Parameters.Add("@resourceId", resourceId);
            command.Parameters.Add("@isChanged", isChanged);
            command.Parameters.Add("@isMoved", isMoved);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Swaps a temporary id for the server-assigned one and marks the row onServer, then points
        /// every child that used the temporary id as parentId at the new id; for example renaming
        /// "tmp1" to "abc" also turns children with parentId "tmp1" into children of "abc".
        /// </summary>
        public void CommitResourceId(string tempResourceId, string finalResourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET resourceId = @finalResourceId, onServer = @onServer WHERE resourceId = @tempResourceId";
            command.Parameters.Add("@finalResourceId", finalResourceId);
            command.Parameters.Add("@onServer", true);
            command.Parameters.Add("@tempResourceId", tempResourceId);
            command.Connection = localMetadataConnection;
            // This first update must run before any later lookup by the final id; the two
            // statements run separately with no transaction, so a failure in the second leaves
            // children pointing at the old id.
            command.ExecuteNonQuery();

            SqlCeCommand updateChildren = new SqlCeCommand();
            updateChildren.CommandText = "UPDATE docEntry SET parentId = @finalResourceId WHERE parentId = @tempResourceId";
            updateChildren.Parameters.Add("@finalResourceId", finalResourceId);
            updateChildren.Parameters.Add("@tempResourceId", tempResourceId);
            updateChildren.Connection = localMetadataConnection;
            updateChildren.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears all four change flags after a row has been synced; onServer and the data columns
        /// are not touched.
        /// </summary>
        public override void ResetFlags(string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET isChanged = @isChanged, isDeleted = @isDeleted, isRenamed = @isRenamed, isMoved = @isMoved WHERE resourceId = @resourceId";
            command.Parameters.Add("@isChanged", false);
            command.Parameters.Add("@isDeleted", false);
            command.Parameters.Add("@isRenamed", false);
            command.Parameters.Add("@isMoved", false);
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds sync files for every row that has a guidFolder, folders included, since isFolder
        /// is not filtered.
        /// </summary>
        public List<SyncFile> GetAllGuidFile()
        {
            List<SyncFile> result = new List<SyncFile>();
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE guidFolder IS NOT NULL";
            command.Connection = localMetadataConnection;
            try
            {
                var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // ToString on a NULL column gives an empty string, while guidFolder via "as
                    // string" stays a real string because the WHERE clause excludes NULLs.
                    GoogleDocsSyncFile file = new GoogleDocsSyncFile(reader["resourceId"].ToString(), reader["parentId"].ToString(), (long)reader["lmt"], reader["fileName"].ToString(), currentProvider, reader["type"].ToString(), (long)reader["length"], (bool)reader["isShared"], this.ParseCategories((string)reader["category"]), (bool)reader["isChanged"], reader["guidFolder"] as string);
                    result.Add(file);
                }
            }
            catch(Exception ex)
            {
                
            }
            // Any exception during reading is swallowed, so the list holds only the rows read
            // before the failure.
            return result;
        }

        /// <summary>
        /// Builds one file (never a folder) whose name is prefixed with its direct parent's
        /// fileName; returns null when the id is missing, is a folder, or its row cannot be
        /// converted.
        /// </summary>
        public SyncFile GetSyncFile(string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE isFolder = @isFolder AND resourceId = @resourceId";
            command.Parameters.Add("@isFolder", false);
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;

            SqlCeDataReader query = command.ExecuteReader(System.Data.CommandBehavior.Default);
            while (query.Read())
            {
                try
                {
                    string parentId = (string)query["parentId"];
                    string parentFileName = "";
                    // Only one level of parent is prepended; for parent "Reports" and file
                    // "q1.xlsx" the name becomes "Reports\q1.xlsx" on Windows, and with no parent
                    // Path.Combine("", "q1.xlsx") leaves "q1.xlsx".
                    if (!string.IsNullOrEmpty(parentId))
                    {
                        // Runs a second query on the same connection while this reader is still
                        // open.
                        GoogleDocsMetadataEntry parentRow = this.TryGetRow(parentId);
                        if (parentRow != null)
                        {
                            parentFileName = parentRow.FileName;
                        }
                    }

                    GoogleDocsSyncFile result = new GoogleDocsSyncFile(
                        (string)query["resourceId"],
                        (string)query["parentId"],
                        (long)query["lmt"],
                        Path.Combine(parentFileName, (string)query["fileName"]),
                        currentProvider,
                        (string)query["type"],
                        (long)query["length"],
                        (bool)query["isShared"],
                        ParseCategories((string)query["category"]),
                        (bool)query["isChanged"],
                        query["guidFolder"] != System.DBNull.Value ? (string)query["guidFolder"] : "");

                    return result;
                }
                catch (Exception ex)
                {
                    // A row that fails to convert, for example a NULL type, is skipped; with the
                    // primary key there is no further row, so null is returned.
                    continue;
                }
            }
            return null;

        }

        /// <summary>
        /// Returns the folder row for this id, or null when the id is absent or names a file; only
        /// the listed columns are selected, which is all the folder constructor needs.
        /// </summary>
        public SyncFolder GetSyncFolder(string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT resourceId, parentId, fileName, lmt, isShared, category FROM docEntry WHERE isFolder = @isFolder AND resourceId = @resourceId";
            command.Parameters.Add("@isFolder", true);
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;

            // SingleRow tells the provider to fetch one row, matching the primary-key lookup.
            SqlCeDataReader query = command.ExecuteReader(System.Data.CommandBehavior.SingleRow);
            while (query.Read())
            {
                var googleDocSyncFolder = new GoogleDocsSyncFolder(
                    (string)query["resourceId"], 
                    (string)query["parentId"], 
                    (string)query["fileName"], 
                    currentProvider, 
                    (long)query["lmt"], 
                    (bool)query["isShared"], 
                    this.ParseCategories((string)query["category"]), 
                    false);
                return googleDocSyncFolder;
            }
            return null;
        }

        /// <summary>
        /// Lists every file that is not soft-deleted, each named with its direct parent's fileName
        /// as in GetSyncFile.
        /// </summary>
        public override List<SyncFile> GetAllSyncFiles()
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE isFolder = @isFolder AND isDeleted = @isDeleted";
            command.Parameters.Add("@isFolder", false);
            command.Parameters.Add("@isDeleted", false);
            command.Connection = localMetadataConnection;

            SqlCeDataReader query = command.ExecuteReader(System.Data.CommandBehavior.Default);

            List<SyncFile> result = new List<SyncFile>();
            while (query.Read())
            {
                try
                {
                    string parentId = (string)query["parentId"];
                    string parentFileName = "";
                    if (!string.IsNullOrEmpty(parentId))
                    {
                        // One extra lookup per file; a parentId that matches no row leaves the
                        // name unprefixed.
                        GoogleDocsMetadataEntry parentRow = this.TryGetRow(parentId);
                        if (parentRow != null)
                        {
                            parentFileName = parentRow.FileName;
                        }
                    }
                    GoogleDocsSyncFile file = new GoogleDocsSyncFile(
                        (string)query["resourceId"],
                        (string)query["parentId"],
                        (long)query["lmt"],
                        Path.Combine(parentFileName, (string)query["fileName"]), 
                        currentProvider,
                        (string)query["type"],
                        (long)query["length"],
                        (bool)query["isShared"],
                        this.ParseCategories((string)query["category"]),
                        (bool)query["isChanged"],
                        query["guidFolder"] != System.DBNull.Value ? (string)query["guidFolder"] : "");
                    result.Add(file);
                }
                catch (Exception ex)
                {
                    // Rows that fail conversion are dropped silently, so the result can be shorter
                    // than the number of matching rows.
                    continue;
                }
            }
            return result;
        }

        /// <summary>
        /// With a parentId, returns the non-deleted folders directly under that parent; with null,
        /// returns every non-deleted folder regardless of depth.
        /// </summary>
        public override List<SyncFolder> GetLayerSyncFolders(string parentId)
        {
            List<SyncFolder> result = new List<SyncFolder>();
            SqlCeCommand command = new SqlCeCommand();
            if (parentId != null)
            {
                command.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND isFolder = @isFolder AND parentId = @parentId";
                // Parameters are matched by name, so adding @parentId before the shared parameters
                // works for either query text.
                command.Parameters.Add("@parentId", parentId);
            }
            else
            {
                command.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND isFolder = @isFolder";
            }
            command.Parameters.Add("@isFolder", true);
            command.Parameters.Add("@isDeleted", false);
            command.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader query = command.ExecuteReader(System.Data.CommandBehavior.Default);
                while (query.Read())
                {
                    GoogleDocsSyncFolder syncFolder = new GoogleDocsSyncFolder(
                        (string)query["resourceId"],
                        (string)query["parentId"],
                        (string)query["fileName"],
                        this.currentProvider,
                        (long)query["lmt"],
                        (bool)query["isShared"],
                        ParseCategories((string)query["category"]),
                        false);
                    result.Add(syncFolder);
                }
                return result;
            }
            catch(Exception ex)
            {
                // Any exception returns the folders read so far rather than propagating.
                return result;
            }

        }

        /// <summary>
        /// Unlike GetLayerSyncFolders, soft-deleted folders are included because isDeleted is not
        /// filtered.
        /// </summary>
        public override List<SyncFolder> GetAllSyncFolders()
        {
            List<SyncFolder> result = new List<SyncFolder>();
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE isFolder = @isFolder";
            command.Parameters.Add("@isFolder", true);
            command.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader query = command.ExecuteReader(System.Data.CommandBehavior.Default);
                while (query.Read())
                {
                    GoogleDocsSyncFolder syncFolder = new GoogleDocsSyncFolder(
                        (string)query["resourceId"],
                        (string)query["parentId"],
                        (string)query["fileName"],
                        this.currentProvider,
                        (long)query["lmt"],
                        (bool)query["isShared"],
                        ParseCategories((string)query["category"]),
                        false);
                    result.Add(syncFolder);
                }
                return result;
            }
            catch (Exception ex)
            {
                return result;
            }
        }

        /// <summary>
        /// Links a row to a folder guid; guidFolder has no uniqueness rule, so the same guid can be
        /// set on several rows.
        /// </summary>
        public override void SetGuid(string guidFolder, string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET guidFolder = @guidFolder WHERE resourceId = @resourceId";
            command.Parameters.Add("@resourceId", resourceId);
            command.Parameters.Add("@guidFolder", guidFolder);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when no row has this id, and an empty string when the row exists but
        /// guidFolder is NULL, because ExecuteScalar then yields DBNull whose ToString is empty.
        /// </summary>
        public override string GetFileSyncGuid(string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT guidFolder FROM docEntry WHERE resourceId = @resourceId";
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;
            Object query = command.ExecuteScalar();
            if (query == null)
            {
                return null;
            }
            else
            {
                return query.ToString();
            }
        }

        /// <summary>
        /// DBNull.Value is passed so the column becomes SQL NULL, which the "IS NOT NULL" filter in
        /// GetAllGuidFile then excludes.
        /// </summary>
        public override void RemoveGuid(string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET guidFolder = @guidFolder WHERE resourceId = @resourceId";
            command.Parameters.Add("@guidFolder", System.DBNull.Value);
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reverse of GetFileSyncGuid; when several rows share the guid, ExecuteScalar returns the
        /// resourceId of the first row returned.
        /// </summary>
        internal string GetResourceIdFromGuid(string guid)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT resourceId FROM docEntry WHERE guidFolder = @guidFolder";
            command.Parameters.Add("@guidFolder", guid);
            command.Connection = localMetadataConnection;
            Object query = command.ExecuteScalar();
            if (query == null)
            {
                return null;
            }
            else
            {
                return query.ToString();
            }
        }

        /// <summary>
        /// Depth-first walk below a parent: each file is appended, and each folder is appended
        /// before the recursive call that appends its own descendants, so a folder always precedes
        /// its contents in the list.
        /// </summary>
        public void GetChildrenOf(ref List<object> children, string parentResourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE parentId = @resourceId";
            command.Parameters.Add("@resourceId", parentResourceId);
            command.Connection = localMetadataConnection;
            try
            {
                // Each level opens its own reader while the caller's reader is still open on the
                // same connection.
                using (command)
                using (SqlCeDataReader query = command.ExecuteReader())
                while (query.Read())
                {
                    if (((bool)query["isFolder"]) == false)
                    {
                        GoogleDocsSyncFile file = new GoogleDocsSyncFile(query["resourceId"].ToString(), query["parentId"].ToString(), (long)query["lmt"], query["fileName"].ToString(), currentProvider, query["type"].ToString(), (long)query["length"], (bool)query["isShared"], this.ParseCategories((string)query["category"]), (bool)query["isChanged"], query["guidFolder"] as string);
                        children.Add(file);
                    }
                    else
                    {
                        GoogleDocsSyncFolder syncFolder = new GoogleDocsSyncFolder(query["resourceId"].ToString(), query["parentId"].ToString(), query["fileName"].ToString(), this.currentProvider, (long)query["lmt"], (bool)query["isShared"], this.ParseCategories((string)query["category"]), false);
                        children.Add(syncFolder);
                        // Recursion goes one level per nested folder; soft-deleted rows are
                        // included because isDeleted is not filtered.
                        this.GetChildrenOf(ref children, query["resourceId"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns the raw comma-separated id string, or "" when the id has no row; the column is
        /// NOT NULL, so an existing row never yields DBNull here.
        /// </summary>
        public override string GetCategory(string resourceId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT category FROM docEntry WHERE resourceId = @resourceId";
            command.Parameters.Add("@resourceId", resourceId);
            command.Connection = localMetadataConnection;
            Object query = command.ExecuteScalar();
            if (query == null)
            {
                return "";
            }
            else
            {
                return query.ToString();
            }
        }

        /// <summary>
        /// Appends a category id unless already present; for "3,7" adding 5 gives "3,7,5", adding 7
        /// returns with no write, and for "" adding 5 gives "5".
        /// </summary>
        public override void SetCategory(string resourceId, int categoryId)
        {
            string category = this.GetCategory(resourceId);

            // Splitting "" yields one empty element, so the Contains check fails and the empty
            // branch below is taken.
            string[] parts = category.Split(',');
            if (parts.Contains(categoryId.ToString()))
            {
                return;
            }
            else
            {
                if (category.Length > 0)
                {
                    category = category + "," + categoryId;
                }
                else
                {
                    category = categoryId.ToString();
                }
                SqlCeCommand command = new SqlCeCommand();
                command.CommandText = "UPDATE docEntry SET category = @category WHERE resourceId = @resourceId";
                command.Parameters.Add("@category", category);
                command.Parameters.Add("@resourceId", resourceId);
                command.Connection = localMetadataConnection;
                try
                {
                    // A failed update is ignored, so the category may silently stay unchanged.
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Removes one category id from the list; an id not present returns without writing.
        /// </summary>
        public override void DeleteCategory(string resourceId, int categoryId)
        {
            string category = this.GetCategory(resourceId);

            string[] parts = category.Split(',');
            if (!parts.Contains(categoryId.ToString()))
            {
                return;
            }
            else
            {
                // Sized for removing exactly one element, so it assumes the id appears once in the
                // list.
                string[] newParts = new string[parts.Length - 1];

                int index = newParts.Length - 1;
                foreach (string item in parts)
                {
                    if (item != categoryId.ToString())
                    {
                        // Filled from the last slot backward, so the kept ids come out reversed:
                        // removing 7 from "3,7,5" stores "5,3".
                        newParts[index--] = item;
                    }
                }

                string newCategory = string.Join(",", newParts);

                SqlCeCommand command = new SqlCeCommand();
                command.CommandText = "UPDATE docEntry SET category = @category WHERE resourceId = @resourceId";
                command.Parameters.Add("@category", newCategory);
                command.Parameters.Add("@resourceId", resourceId);
                command.Connection = localMetadataConnection;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns every row flagged isChanged, including soft-deleted ones, as full metadata
        /// entries for the upload side of sync.
        /// </summary>
        public override List<GoogleDocsMetadataEntry> GetChangedMetadataEntry()
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT resourceId, parentId, lmt, fileName, length, isFolder, isShared, isDeleted, onServer, clientPath, isRenamed, isMoved FROM docEntry WHERE isChanged = @isChanged";
            command.Parameters.Add("@isChanged", true);
            command.Connection = localMetadataConnection;
            SqlCeDataReader query = command.ExecuteReader();

            List<GoogleDocsMetadataEntry> result = new List<GoogleDocsMetadataEntry>();

            while (query.Read())
            {
                GoogleDocsMetadataEntry entry = new GoogleDocsMetadataEntry(
                    (string)query["resourceId"],
                    (string)query["parentId"],
                    (long)query["lmt"],
                    (string)query["fileName"],
                    (long)query["length"],
                    (bool)query["isFolder"],
                    (bool)query["isShared"],
                    (bool)query["isDeleted"],
                    (bool)query["onServer"],
                    (string)query["clientPath"],
                    (bool)query["isRenamed"],
                    (bool)query["isMoved"]
                );
                result.Add(entry);
            }

            return result;
        }

        /// <summary>
        /// Walks upward from currentParentId through allSyncFolders until it reaches folderParentId
        /// (true), the root "" (false), or a parent not in the list (false).
        /// </summary>
        private bool gdCheckIfIsSubFile(string currentParentId, string folderParentId, List<SyncFolder> allSyncFolders)
        {
            if (currentParentId == "")
            {
                return false;
            }
            if (currentParentId == folderParentId)
            {
                return true;
            }
            else
            {
                foreach (var sf in allSyncFolders)
                {
                    if (sf is GoogleDocsSyncFolder)
                    {
                        GoogleDocsSyncFolder googleDocsFolder = sf as GoogleDocsSyncFolder;
                        if (currentParentId == googleDocsFolder.ResourceId)
                        {
                            // One recursion per ancestor; for a chain C→B→A with target A, C maps
                            // to parent B and B equals A, so the result is true.
                            return gdCheckIfIsSubFile(googleDocsFolder.ParentId, folderParentId, allSyncFolders);
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Search for files/folders, if there is no parentFolder, do global search, else do sub-search
        /// </summary>
        /// <param name="searchString"></param>
        /// <param name="folderList"></param>
        /// <param name="fileList"></param>
        public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            // Both lists start empty so an empty search string returns two empty lists.
            folderList = new List<SyncFolder>();
            fileList = new List<SyncFile>();

            GoogleDocsSyncFolder gdParentFolder = parentFolder as GoogleDocsSyncFolder;

            if (String.IsNullOrEmpty(searchString))
            {

            }
            else
            {
                SqlCeCommand command = new SqlCeCommand();
                // LIKE with % on both sides matches the text anywhere in the name; % or _ inside
                // the search string also act as wildcards.
                command.CommandText = "SELECT * FROM docEntry WHERE fileName LIKE @fileName";
                command.Parameters.Add("@fileName", "%" + searchString + "%");
                command.Connection = localMetadataConnection;

                SqlCeDataReader query = command.ExecuteReader();

                while (query.Read())
                {
                    if ((bool)query["isFolder"])
                    {
                        // Search results carry null categories for folders, unlike the other
                        // folder builders here.
                        GoogleDocsSyncFolder folder = new GoogleDocsSyncFolder((string)query["resourceId"], (string)query["parentId"], (string)query["fileName"], currentProvider, (long)query["lmt"], (bool)query["isShared"], null, false);
                        // Without a parentFolder every match is kept; with one, the match must sit
                        // somewhere below it, checked by climbing parents through IsChildOf.
                        if (parentFolder == null || IsChildOf(folder, gdParentFolder.ResourceId))
                        {
                            folderList.Add(folder);
                        }
                    }
                    else
                    {
                        // The type comes from GetExtType using the name and stored type, and the
                        // file is built with isChanged false and no guid rather than the stored
                        // values.
                        GoogleDocsSyncFile file = new GoogleDocsSyncFile((string)query["resourceId"], (string)query["parentId"], (long)query["lmt"], (string)query["fileName"], currentProvider, this.GetExtType((string)query["fileName"], (string)query["type"]), (long)query["length"], (bool)query["isShared"], this.ParseCategories((string)query["category"]), false, null);
                        if (parentFolder == null || IsChildOf(file, gdParentFolder.ResourceId))
                        {
                            fileList.Add(file);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Climbs the parent chain one folder at a time through GetSyncFolder; true once a parentId
        /// equals rootId, false at the root "" or when a parent folder row cannot be found.
        /// </summary>
        public bool IsChildOf(object obj, string rootId)
        {
            if (obj == null)
            {

                // GetSyncFolder returns null for a missing parent, which ends the climb here with
                // false.
                return false;
            }
            else if (rootId == "")
            {
                return false;
            }
            else if (obj is GoogleDocsSyncFile)
            {
                GoogleDocsSyncFile file = obj as GoogleDocsSyncFile;
                if (file.ParentId == "")
                {
                    return false;
                }
                else if (file.ParentId == rootId)
                {
                    return true;
                }
                else
                {
                    // Each step issues one query, so cost grows with the depth of the item.
                    return IsChildOf((GetSyncFolder(file.ParentId)), rootId);
                }
            }
            else
            {
                // Anything that is not a GoogleDocsSyncFile is treated as a folder.
                GoogleDocsSyncFolder folder = obj as GoogleDocsSyncFolder;
                if (folder.ParentId == "")
                {
                    return false;
                }
                else if (folder.ParentId == rootId)
                {
                    return true;
                }
                else
                {
                    return IsChildOf((GetSyncFolder(folder.ParentId)), rootId);
                }
            }
        }

        /// <summary>
        /// Sums the length of every file row, soft-deleted ones included, since isDeleted is not
        /// filtered; folders are excluded.
        /// </summary>
        public override long GetTotalStorageSize()
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE isFolder = @isFolder";
            command.Parameters.Add("@isFolder", false);
            command.Connection = localMetadataConnection;

            SqlCeDataReader query = command.ExecuteReader();
            long totalSize = 0;

            while (query.Read())
            {
                totalSize += (long)query["length"];
            }

            return totalSize;
        }

        /// <summary>
        /// A null category falls back to the total for all files. Otherwise the file rows whose
        /// comma-separated category ids hold the category's id are summed.
        /// </summary>
        public long GetTotalStorageSize(CategoryObject category)
        {
            if (category == null) return GetTotalStorageSize();

            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE isFolder = @isDir";
            command.Parameters.Add("@isDir", false);
            command.Connection = localMetadataConnection;

            SqlCeDataReader query = command.ExecuteReader();
            long totalSize = 0;

            while (query.Read())
            {
                // The test is on category.Id as text against the parsed list for each file row.
                if (ParseCategories((string)query["category"]).Contains(category.Id.ToString()))
                    totalSize += (long)query["length"];
            }

            return totalSize;
        }


        /// <summary>
        /// If ignoreFolder is set, query everything in this table that is not deleted
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="category"></param>
        /// <param name="files"></param>
        /// <param name="folders"></param>
        /// <param name="ignoreFolder"></param>
        public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder, out long TotalStore)
        {
            // With ignoreFolder the folder argument is discarded, so parentId and parentName both
            // stay empty.
            TotalStore = 0;
            if (ignoreFolder)
            {
                folder = null;
            }
            files = new List<SyncFile>();
            folders = new List<SyncFolder>();
            // An empty parentId selects the rows whose parentId is "", which is how top-level
            // items are stored; rows with NULL parentId do not match "=".
            var parentId = (folder == null ? "" : ((GoogleDocsSyncFolder)folder).ResourceId);

            // get parent's name
            var parentName = "";
            // The parent's name is read once and prefixed to every file name in the result.
            var parentRow = string.IsNullOrEmpty(parentId) ? null : this.TryGetRow(parentId);
            if (parentRow != null) parentName = parentRow.FileName;

            SqlCeCommand command = new SqlCeCommand();
            if (ignoreFolder)
            {
                command.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted";
            }
            else
            {
                command.CommandText = "SELECT * FROM docEntry WHERE parentId = @parentId AND isDeleted = @isDeleted";
                command.Parameters.Add("@parentId", parentId);
            }
            command.Parameters.Add("@isDeleted", false);
            command.Connection = localMetadataConnection;

            // The command and reader are disposed when iteration ends, even on exceptions from the
            // casts.
            using (command)
            using (SqlCeDataReader query = command.ExecuteReader())
            while (query.Read())
            {
                if ((bool)query["isFolder"])
                {
                    // clean fileName
                    var fileName = CleanFileName((string)query["fileName"]);

                    // handle category
                    var categories = this.ParseCategories((string)query["category"]);
                    // A null category means no filtering; otherwise a folder is kept only if its
                    // own parsed categories contain the id.
                    if (category != null)
                    {
                        if (!categories.Contains(category.Id.ToString()))
                        {
                            continue;
                        }
                    }

                    folders.Add(new GoogleDocsSyncFolder(
                        (string)query["resourceId"],
                        (string)query["parentId"],
                        fileName,
                        currentProvider,
                        (long)query["lmt"],
                        (bool)query["isShared"],
                        categories,
                        false
                        ));
                }
                else
                {
                    // clean the file name
                    var fileName = CleanFileName((string)query["fileName"]);

                    // handle extension and categories
                    var type = (string)query["type"];
                    var categories = this.ParseCategories((string)query["category"]);
                    // Type and categories may be rewritten from the raw fileName before the
                    // category filter runs, so a file can match by a category it gains here.
                    this.GetExtTypeAndCategory((string)query["fileName"], ref type, ref categories);

                    if (category != null)
                    {
                        if (!categories.Contains(category.Id.ToString()))
                        {
                            continue;
                        }
                    }

                    // TotalStore counts only files that pass the category filter; folders add
                    // nothing.
                    TotalStore += ((long)query["length"]);
                    files.Add(new GoogleDocsSyncFile(
                        (string)query["resourceId"],
                        (string)query["parentId"],
                        (long)query["lmt"],
                        Path.Combine(parentName, fileName),
                        currentProvider,
                        type,
                         (long)query["length"],
                        (bool)query["isShared"],
                        categories,
                        (bool)query["isChanged"],
                        query["guidFolder"] as string));
                }
            }
        }

        protected string CleanFileName(string fileName)
        {
            // Removes each character invalid in file names one at a time, so on Windows "a:b?c"
            // becomes "abc"; the set comes from Path.GetInvalidFileNameChars on the running
            // platform.
            return System.IO.Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
        }
    }
}
