/*
 * Keeps a local SQL Server Compact table, docEntry, of file and folder metadata for one storage
 * provider, with each row found by its '/'-separated relativeName. initializeTable creates the
 * table on the base class's shared connection. The write methods then record local changes:
 * inserts, updates, soft deletes, renames and moves. Renames and moves set isChanged and keep the
 * earliest original name in oriRelativeName. GetChangedMetadataEntry reads those marks back, and
 * ResetFlags and RemoveOriRelativeName clear them. LoadOldMetadataList fills the inherited
 * oldMetadataList snapshot that GetDeletedEntry and TryGetRow search. The query methods build
 * DropBoxSyncFile and DropBoxSyncFolder objects, selecting descendants by a path prefix plus '/'
 * and finding direct children by counting slashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlServerCe;
using System.Data;
using System.IO;

namespace GarraNor
{
    /// <summary>
    /// Every lookup, update and delete below matches rows on relativeName; the identity id only
    /// travels into the entries and sync files that are built.
    /// </summary>
    public class DropBoxMetadataStore : BaseProviderMetadataStore<DropBoxMetadataEntry>
    {
        /// <summary>
        /// Handed to every DropBoxSyncFile and DropBoxSyncFolder this store builds; it is set only
        /// in the constructor.
        /// </summary>
        private StorageProvider currentProvider;
        public DropBoxMetadataStore(string metadataPath, StorageProvider provider)
            : base(metadataPath)
        {
            currentProvider = provider;
        }

        /// <summary>
        /// Opens the shared connection if needed and then creates docEntry. lmt holds a tick count,
        /// since the readers below turn it into a DateTime with new DateTime(lmt). relativeName has
        /// no unique constraint, so keeping names distinct is up to the callers.
        /// </summary>
        protected override void initializeTable()
        {
            try
            {
                // The connection belongs to the base class and may already be open, so it is
                // opened only when closed.
                if (localMetadataConnection.State == System.Data.ConnectionState.Closed)
                {
                    localMetadataConnection.Open();
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            SqlCeCommand createMetadataTableCommand = new SqlCeCommand();
            createMetadataTableCommand.CommandText = @"Create table docEntry (id bigint not null PRIMARY KEY IDENTITY(1,1),
                                                                                relativeName nvarchar (256) not null,
                                                                                lmt bigint not null,
                                                                                length bigint not null,
                                                                                isDir bit not null,
                                                                                guidFolder nvarchar (36) null,
                                                                                isShared bit not null,
                                                                                category nvarchar (64) not null,                                                                               
                                                                                isChanged bit not null,
                                                                                isDeleted bit not null,
                                                                                onServer bit not null,
                                                                                clientPath nvarchar(256) null,
                                                                                isRenamed bit not null,
                                                                                isMoved bit not null,
                                                                                oriRelativeName nvarchar(256) null,
                                                                                hash nvarchar (35) null)";


            // Any failure from this statement, whatever its cause, reaches callers as a plain
            // Exception carrying only the text "fail to create table"; the original error is not
            // kept.
            createMetadataTableCommand.Connection = this.localMetadataConnection;
            try
            {
                createMetadataTableCommand.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw new Exception("fail to create table");
            } 

        }

        /// <summary>
        /// Replaces oldMetadataList with a fresh snapshot of every row, including rows marked
        /// deleted. hash and oriRelativeName are read with as, so database NULLs become null
        /// strings.
        /// </summary>
        public override void LoadOldMetadataList()
        {
            oldMetadataList = new List<DropBoxMetadataEntry>();

            SqlCeCommand getCommand = new SqlCeCommand();
            getCommand.CommandText = "SELECT * FROM docEntry";
            getCommand.Connection = localMetadataConnection;
            // The using statements dispose the command and the reader once the loop ends.
            using (getCommand)
            using (var reader = getCommand.ExecuteReader(CommandBehavior.Default))
            while (reader.Read())
            {
                DropBoxMetadataEntry item = new DropBoxMetadataEntry(reader["id"].ToString(), (string)reader["relativeName"], (long)reader["lmt"], (long)reader["length"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"], (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"], reader["hash"] as string);
                item.OriRelativeName = reader["oriRelativeName"] as string;                
                this.oldMetadataList.Add(item);
            }
        }

        /// <summary>
        /// Returns the snapshot entries that have no counterpart in newMetadataList.
        /// LoadOldMetadataList must have run first, since only oldMetadataList is searched.
        /// </summary>
        public override List<DropBoxMetadataEntry> GetDeletedEntry(List<DropBoxMetadataEntry> newMetadataList)
        {
            List<DropBoxMetadataEntry> DeletedEntryList = new List<DropBoxMetadataEntry>();

            foreach (DropBoxMetadataEntry oldEntry in this.oldMetadataList)
            {
                // Matching ignores case and accepts either the new entry's current name or its
                // original name, so an entry renamed in the new list still counts as present.
                // string.Compare with a null OriRelativeName never returns 0, so a null never
                // matches.
                DropBoxMetadataEntry entry = newMetadataList.Find(ob => string.Compare(ob.RelativeName, oldEntry.RelativeName, true) == 0 || string.Compare(ob.OriRelativeName, oldEntry.RelativeName, true) == 0);
                if (entry == null)
                {
                    // Only entries that were on the server and carry no original name are
                    // reported; an old entry renamed or moved locally keeps its oriRelativeName
                    // and is never listed here.
                    if (oldEntry.OnServer && oldEntry.OriRelativeName == null)
                    {
                        DeletedEntryList.Add(oldEntry);
                    }
                }

            }

            return DeletedEntryList;
        }

        /// <summary>
        /// Loads the snapshot on first use. Because the check also fires on an empty list, a store
        /// with no rows queries the database on every call. Writes made after loading are not seen
        /// until LoadOldMetadataList runs again.
        /// </summary>
        public DropBoxMetadataEntry TryGetRow(string relativeName)
        {
            if (this.oldMetadataList == null || this.oldMetadataList.Count == 0)
            {
                LoadOldMetadataList();
            }

            // Uses the same case-insensitive match on current or original name as GetDeletedEntry;
            // the first match in load order wins, and no match gives null.
            DropBoxMetadataEntry entry = this.oldMetadataList.Find(ob => string.Compare(ob.RelativeName, relativeName, true) == 0 || string.Compare(ob.OriRelativeName, relativeName, true) == 0);
            if (entry != null)
                return entry;

            return null;
        }



        /* database modification */


        public void InsertDropBoxEntry(string relativeName, long lmt, long length, bool isDir, bool isShared, string category, bool isChanged, bool onServer, string clientPath, string hash = null)
        {
            // Adds a row with isDeleted, isRenamed and isMoved false, and leaves guidFolder and
            // oriRelativeName NULL. Inserting a name that already exists adds a second row, and
            // every later update by relativeName then touches both.
            SqlCeCommand insertCommand = new SqlCeCommand();
            insertCommand.CommandText = @"INSERT INTO docEntry (relativeName, lmt, length, isDir, isShared, category, isChanged, onServer, clientPath, isDeleted, isRenamed, isMoved, hash)
                                          VALUES (@relativeName, @lmt, @length, @isDir, @isShared, @category, @isChanged, @onServer, @clientPath, @isDeleted, @isRenamed, @isMoved, @hash)";
            
            insertCommand.Parameters.Add("@relativeName", relativeName);
            insertCommand.Parameters.Add("@lmt", lmt);
            insertCommand.Parameters.Add("@length", length);
            insertCommand.Parameters.Add("@isDir", isDir);
            insertCommand.Parameters.Add("@isShared", isShared);
            insertCommand.Parameters.Add("@category", category);            
            insertCommand.Parameters.Add("@isChanged", isChanged);
            insertCommand.Parameters.Add("@onServer", onServer);
            insertCommand.Parameters.Add("@clientPath", clientPath);
            insertCommand.Parameters.Add("@isDeleted", false);
            insertCommand.Parameters.Add("@isRenamed", false);
            insertCommand.Parameters.Add("@isMoved", false);
            // A C# null is not a usable parameter value, so a missing hash is sent as DBNull.Value
            // and stored as NULL.
            insertCommand.Parameters.Add("@hash", hash != null ? (object)hash : DBNull.Value);
           

            insertCommand.Connection = this.localMetadataConnection;
            try
            {
                int result = insertCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Only the message of the original error survives; its type and stack trace are
                // lost to callers.
                throw new Exception(e.Message);
            }
            

        }

        /// <summary>
        /// Refreshes time, size, server presence and hash for every row with this exact name;
        /// change flags, categories and guid stay as they are. A name with no row updates nothing
        /// and raises no error.
        /// </summary>
        public void UpdateDropBoxEntry(string relativeName, long lmt, long length, bool onServer, string hash)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = @"UPDATE docEntry SET lmt = @lmt, length = @length, onServer = @onServer, hash = @hash 
                                          WHERE relativeName = @relativeName";

            updateCommand.Parameters.Add("@lmt", lmt);
            updateCommand.Parameters.Add("@length", length);
            updateCommand.Parameters.Add("@onServer", onServer);
            updateCommand.Parameters.Add("@relativeName", relativeName);
            updateCommand.Parameters.Add("@hash", hash != null ? (object)hash : DBNull.Value);

            updateCommand.Connection = this.localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Performs a soft delete: the row stays with isDeleted and isChanged set, so
        /// GetChangedMetadataEntry still returns it while GetAllSyncFiles and the layer queries
        /// skip it.
        /// </summary>
        public void MarkDeleteDropBoxEntry(string relativeName)
        {
            SqlCeCommand deleteCommand = new SqlCeCommand();
            deleteCommand.CommandText = @"UPDATE docEntry SET isDeleted = @isDeleted, isChanged = @isChanged WHERE relativeName = @relativeName";
            deleteCommand.Parameters.Add("@isDeleted", true);
            deleteCommand.Parameters.Add("@isChanged", true);
            deleteCommand.Parameters.Add("@relativeName", relativeName);

            deleteCommand.Connection = this.localMetadataConnection;
            deleteCommand.ExecuteNonQuery();

        }

        /// <summary>
        /// Removes rows with this exact name only; rows below a directory are left in place.
        /// </summary>
        public void DeleteDropBoxEntry(string relativeName)
        {
            SqlCeCommand deleteCommand = new SqlCeCommand();
            deleteCommand.CommandText = @"DELETE FROM docEntry WHERE relativeName = @relativeName";
            deleteCommand.Parameters.Add("@relativeName", relativeName);

            deleteCommand.Connection = this.localMetadataConnection;
            deleteCommand.ExecuteNonQuery();

        }

        /// <summary>
        /// Renames one row and, for a directory, every row below it. oriRelativeName keeps the
        /// earliest name: renaming /a to /b stores /a, and a later rename of /b to /c finds /a
        /// already there and keeps it.
        /// </summary>
        public void RenameDropBoxEntry(string oldRelativeName, string newRelativeName)
        {
            string oriOldRelativeName = null;
            bool isDir = false;
            SqlCeCommand getCommand = new SqlCeCommand();
            getCommand.CommandText = "SELECT oriRelativeName, isDir FROM docEntry WHERE relativeName = @relativeName";
            getCommand.Parameters.Add("@relativeName", oldRelativeName);
            getCommand.Connection = this.localMetadataConnection;
            // Reads the row's earlier original name and whether it is a directory. With no
            // matching row both keep their defaults, so the update below changes nothing and no
            // children are touched.
            var reader = getCommand.ExecuteReader(CommandBehavior.SingleResult);

            if (reader.Read())
            {
                oriOldRelativeName = reader["oriRelativeName"] as string;
                isDir = (bool)reader["isDir"];
            }


            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = @"UPDATE docEntry SET relativeName = @newRelativeName, oriRelativeName = @oriRelativeName, isChanged = @isChanged, isRenamed = @isRenamed 
                                          WHERE relativeName = @relativeName";
            updateCommand.Parameters.Add("@newRelativeName", newRelativeName);
            updateCommand.Parameters.Add("@relativeName", oldRelativeName);
            updateCommand.Parameters.Add("@oriRelativeName", oriOldRelativeName != null ? oriOldRelativeName : oldRelativeName);
            updateCommand.Parameters.Add("@isChanged", true);
            updateCommand.Parameters.Add("@isRenamed", true);
            updateCommand.Connection = this.localMetadataConnection;
            updateCommand.ExecuteNonQuery();

            //This is a little hack - If directory is renamed, children need to be updated as well.
            if (isDir)
            {
                SqlCeCommand getChildren = new SqlCeCommand();
                // Children are all rows whose name starts with the old name plus '/', at any
                // depth. The slash keeps a sibling such as /ab from matching when /a is renamed.
                getChildren.CommandText = "SELECT relativeName, oriRelativeName FROM docEntry WHERE SUBSTRING(relativeName, 1, @length) = @relativeName";
                getChildren.Parameters.Add("@relativeName", oldRelativeName + "/");
                getChildren.Parameters.Add("@length", oldRelativeName.Length + 1);
                getChildren.Connection = this.localMetadataConnection;
                var children = getChildren.ExecuteReader();
                string updatedRelativeName = null;
                while (children.Read())
                {
                    // The old prefix is swapped for the new one: with /a renamed to /b, the child
                    // /a/x/y becomes /b + /x/y = /b/x/y.
                    updatedRelativeName = newRelativeName + ((string)children["relativeName"]).Substring(oldRelativeName.Length);

                    SqlCeCommand childUpdateCommand = new SqlCeCommand();
                    childUpdateCommand.CommandText = "UPDATE docEntry SET relativeName = @newRelativeName, oriRelativeName = @oriRelativeName WHERE relativeName = @oldRelativeName";
                    childUpdateCommand.Parameters.Add("@newRelativeName", updatedRelativeName);
                    // As in MoveDropBoxEntry, a child with no earlier original name is given its
                    // own path before the rename, so GetDeletedEntry does not report it deleted on
                    // the server. Children keep their isChanged and isRenamed flags.
                    childUpdateCommand.Parameters.Add("@oriRelativeName", children["oriRelativeName"] as string ?? (string)children["relativeName"]);
                    // The child row is found by the current name just read, before its rename.
                    childUpdateCommand.Parameters.Add("@oldRelativeName", (string)children["relativeName"]);
                    childUpdateCommand.Connection = localMetadataConnection;
                    childUpdateCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Takes the same steps as RenameDropBoxEntry, but the top row is flagged isMoved instead
        /// of isRenamed. Children keep their flags and get an original name only when they had
        /// none.
        /// </summary>
        public void MoveDropBoxEntry(string oldRelativeName, string newRelativeName)
        {
            string oriOldRelativeName = null;
            bool isDir = false;
            SqlCeCommand getCommand = new SqlCeCommand();
            getCommand.CommandText = "SELECT oriRelativeName, isDir FROM docEntry WHERE relativeName = @relativeName";
            getCommand.Parameters.Add("@relativeName", oldRelativeName);
            getCommand.Connection = this.localMetadataConnection;
            var reader = getCommand.ExecuteReader(CommandBehavior.SingleResult);

            if (reader.Read())
            {
                oriOldRelativeName = reader["oriRelativeName"] as string;
                isDir = (bool)reader["isDir"];
            }

    
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = @"UPDATE docEntry SET relativeName = @newRelativeName, oriRelativeName = @oriRelativeName, isChanged = @isChanged, isMoved = @isMoved 
                                          WHERE relativeName = @oldRelativeName";
            updateCommand.Parameters.Add("@newRelativeName", newRelativeName);
            updateCommand.Parameters.Add("@oriRelativeName", oriOldRelativeName != null ? oriOldRelativeName : oldRelativeName);
            updateCommand.Parameters.Add("@oldRelativeName", oldRelativeName);
            updateCommand.Parameters.Add("@isChanged", true);
            updateCommand.Parameters.Add("@isMoved", true);
            updateCommand.Connection = this.localMetadataConnection;
            updateCommand.ExecuteNonQuery();

            //This is a little hack - If directory is renamed, children need to be updated as well.
            if (isDir)
            {
                SqlCeCommand getChildren = new SqlCeCommand();
                getChildren.CommandText = "SELECT relativeName, oriRelativeName FROM docEntry WHERE SUBSTRING(relativeName, 1, @length) = @relativeName";
                getChildren.Parameters.Add("@relativeName", oldRelativeName + "/");
                getChildren.Parameters.Add("@length", oldRelativeName.Length + 1);
                getChildren.Connection = this.localMetadataConnection;
                var children = getChildren.ExecuteReader();
                string updatedRelativeName = null;
                while (children.Read())
                {
                    // The variable is reused for each child, so each child keeps its own earlier
                    // original name if it has one, and otherwise its path before the move.
                    oriOldRelativeName = children["oriRelativeName"] as string;
                    updatedRelativeName = newRelativeName + ((string)children["relativeName"]).Substring(oldRelativeName.Length);
                    string childOldRelativeName = (string)children["relativeName"];
                    SqlCeCommand childUpdateCommand = new SqlCeCommand();
                    childUpdateCommand.CommandText = "UPDATE docEntry SET relativeName = @newRelativeName, oriRelativeName = @oriRelativeName WHERE relativeName = @oldRelativeName";
                    childUpdateCommand.Parameters.Add("@newRelativeName", updatedRelativeName);
                    childUpdateCommand.Parameters.Add("@oriRelativeName", oriOldRelativeName != null ? oriOldRelativeName : childOldRelativeName);
                    childUpdateCommand.Parameters.Add("@oldRelativeName", childOldRelativeName);
                    childUpdateCommand.Connection = localMetadataConnection;
                    childUpdateCommand.ExecuteNonQuery();
                }
            }
        }

        /* category */
        public override String GetCategory(string primaryKey)
        {
            // category is a comma-separated list of id strings such as "3,5". A missing row gives
            // "" because ExecuteScalar returns null; the column is NOT NULL, so a present row
            // always yields its text.
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT category FROM docEntry WHERE relativeName = @relativeName";
            selectCommand.Parameters.Add("@relativeName", primaryKey);
            selectCommand.Connection = this.localMetadataConnection;
            object result = selectCommand.ExecuteScalar();
            if (result == null)
            {
                return "";
            }

            return result.ToString();
        }

        /// <summary>
        /// Appends categoryId to the row's list unless it is already there. Example: "3" with id 5
        /// becomes "3,5", and an empty list becomes "5".
        /// </summary>
        public override void SetCategory(string relativeName, int categoryId)
        {
            string categoryString = GetCategory(relativeName);
            string[] categoryArray = categoryString.Split(',');
            // "".Split(',') yields one empty piece, so an empty list never matches. Each piece is
            // compared exactly, so "15" does not count as 5.
            if (categoryArray.Contains(categoryId.ToString()))
            {
                return;
            }
            else
            {
                if (categoryString.Length > 0)
                {
                    categoryString = categoryString + "," + categoryId;
                }
                else
                {
                    categoryString = categoryId.ToString();
                }


                SqlCeCommand updateCommand = new SqlCeCommand();
                updateCommand.CommandText = @"UPDATE docEntry SET category = @category WHERE relativeName = @relativeName";
                updateCommand.Parameters.Add("@category", categoryString);
                updateCommand.Parameters.Add("@relativeName", relativeName);

                updateCommand.Connection = this.localMetadataConnection;
                try
                {
                    // A failed update is swallowed, so callers get no signal when the write does
                    // not happen.
                    updateCommand.ExecuteNonQuery();
                }
                catch { }
            }
        }

        /// <summary>
        /// Removes categoryId from every row whose list holds it. Survivors are written from the
        /// last slot of the shorter array backwards, so their order reverses: removing 5 from
        /// "3,5,7" fills [1]="3" and then [0]="7", which is stored as "7,3".
        /// </summary>
        public void DeleteAllCategory(int categoryId)
        {
            SqlCeCommand getCommand = new SqlCeCommand();
            getCommand.CommandText = @"SELECT relativeName, category FROM docEntry";

            getCommand.Connection = this.localMetadataConnection;
            // The reader stays open across all rows while an update runs on the same connection
            // for each row that matches.
            var reader = getCommand.ExecuteReader();


            while (reader.Read())
            {
                string relativeName = (string)reader["relativeName"];
                string categoryString = (string)reader["category"];
                string[] categoryArray = categoryString.Split(',');
                if (!categoryArray.Contains(categoryId.ToString()))
                    continue;

                // The array is one shorter than the split list, which fits a list where the id
                // appears once.
                string[] updatedCategoryArray = new string[categoryArray.Length - 1];
                int categoryCount = updatedCategoryArray.Length - 1;

                foreach (string category in categoryArray)
                {
                    if (category != categoryId.ToString())
                    {
                        updatedCategoryArray[categoryCount] = category;
                        categoryCount--;
                    }
                }

                string newCategoryString = string.Join(",", updatedCategoryArray);
                SqlCeCommand updateCommand = new SqlCeCommand();
                updateCommand.CommandText = @"UPDATE docEntry SET category = @category WHERE relativeName = @relativeName";
                updateCommand.Parameters.Add("@category", newCategoryString);
                updateCommand.Parameters.Add("@relativeName", relativeName);

                updateCommand.Connection = this.localMetadataConnection;
                updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Performs the same removal as DeleteAllCategory for a single row, reversing the order of
        /// the remaining ids the same way. A row without the id, or a missing row that reads as "",
        /// is left unchanged.
        /// </summary>
        public override void DeleteCategory(string relativeName, int categoryId)
        {
            string categoryString = GetCategory(relativeName);
            string[] categoryArray = categoryString.Split(',');
            if (!categoryArray.Contains(categoryId.ToString()))
                return;

            string[] updatedCategoryArray = new string[categoryArray.Length - 1];
            int categoryCount = updatedCategoryArray.Length - 1;

            foreach (string category in categoryArray)
            {
                if (category != categoryId.ToString())
                {
                    updatedCategoryArray[categoryCount] = category;
                    categoryCount--;
                }
            }

            string newCategoryString = string.Join(",", updatedCategoryArray);
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = @"UPDATE docEntry SET category = @category WHERE relativeName = @relativeName";
            updateCommand.Parameters.Add("@category", newCategoryString);
            updateCommand.Parameters.Add("@relativeName", relativeName);

            updateCommand.Connection = this.localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears the original name of one row and, for a directory, of every row whose name starts
        /// with it plus '/', at any depth. After this, GetDeletedEntry and TryGetRow match these
        /// rows only by their current names.
        /// </summary>
        public void RemoveOriRelativeName(string relativeName, bool isDir)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = @"UPDATE docEntry SET oriRelativeName = @oriRelativeName WHERE relativeName = @relativeName";
            updateCommand.Parameters.Add("@oriRelativeName", DBNull.Value);
            updateCommand.Parameters.Add("@relativeName", relativeName);

            updateCommand.Connection = this.localMetadataConnection;
            updateCommand.ExecuteNonQuery();

            if (isDir)
            {
                SqlCeCommand updateChildren = new SqlCeCommand();
                updateChildren.CommandText = "UPDATE docEntry SET oriRelativeName = @oriRelativeName WHERE SUBSTRING(relativeName, 1, @length) = @relativeName";
                updateChildren.Parameters.Add("@relativeName", relativeName + "/");
                updateChildren.Parameters.Add("@length", relativeName.Length + 1);
                updateChildren.Parameters.Add("@oriRelativeName", DBNull.Value);
                updateChildren.Connection = this.localMetadataConnection;
                updateChildren.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Clears the four change marks of matching rows; onServer, oriRelativeName and the stored
        /// data keep their values. A row reset after MarkDeleteDropBoxEntry loses its deleted mark
        /// and appears again in the file and folder queries.
        /// </summary>
        public override void ResetFlags(string relativeName)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = @"UPDATE docEntry SET isChanged = @isChanged, isDeleted = @isDeleted, isRenamed = @isRenamed, isMoved = @isMoved WHERE relativeName = @relativeName";
            updateCommand.Parameters.Add("@isChanged", false);
            updateCommand.Parameters.Add("@isDeleted", false);
            updateCommand.Parameters.Add("@isRenamed", false);
            updateCommand.Parameters.Add("@isMoved", false);
            updateCommand.Parameters.Add("@relativeName", relativeName);

            updateCommand.Connection = this.localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when no row has the name. When the row exists with a NULL guidFolder,
        /// ExecuteScalar yields DBNull.Value, whose ToString is "", so the caller gets "" rather
        /// than null.
        /// </summary>
        public override string GetFileSyncGuid(string relativeName)
        {
            SqlCeCommand getCommand = new SqlCeCommand();
            getCommand.CommandText = "SELECT guidFolder FROM docEntry WHERE relativeName = @relativeName";
            getCommand.Parameters.Add("@relativeName", relativeName);
            getCommand.Connection = this.localMetadataConnection;
            object result = getCommand.ExecuteScalar();
            if (result == null)
            {
                return null;
            }

            return result.ToString();
        }

        /// <summary>
        /// Sets guidFolder to NULL for rows with this name, after which GetFileSyncGuid returns ""
        /// for them.
        /// </summary>
        public override void RemoveGuid(string primaryKey)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = @"UPDATE docEntry SET guidFolder = @guidFolder WHERE relativeName = @relativeName";
            updateCommand.Parameters.Add("@guidFolder", DBNull.Value);
            updateCommand.Parameters.Add("@relativeName", primaryKey);
            updateCommand.Connection = this.localMetadataConnection;
            updateCommand.ExecuteNonQuery();            
        }




        /* On top of SyncFolder or SyncFile */

        public override DropBoxMetadataEntry TryGetRowWithGuid(string guid)
        {
            // When several rows share the guid, the loop keeps overwriting its result, so the last
            // row read is returned; no row gives null. OriRelativeName is not set here, unlike in
            // LoadOldMetadataList.
            SqlCeCommand getCommand = new SqlCeCommand();
            getCommand.CommandText = "SELECT * FROM docEntry WHERE guidFolder = @guidFolder";
            getCommand.Parameters.Add("@guidFolder", guid);
            getCommand.Connection = this.localMetadataConnection;
            SqlCeDataReader reader = null;
            reader = getCommand.ExecuteReader();
            if (reader != null)
            {
                DropBoxMetadataEntry databaseEntryNode = null;
                while (reader.Read())
                {
                    databaseEntryNode = new DropBoxMetadataEntry(reader["id"].ToString(), (string)reader["relativeName"], (long)reader["lmt"], (long)reader["length"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"], (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"], reader["hash"] as string);
                }
                return databaseEntryNode;
            }
            return null;
        }

        /// <summary>
        /// Lists every file row not marked deleted, at any depth. Tick values in lmt become a
        /// DateTime, and a NULL guidFolder becomes "". The extension type is passed as "", unlike
        /// in GetSyncFile.
        /// </summary>
        public override List<SyncFile> GetAllSyncFiles()
        {
            List<SyncFile> syncFileList = new List<SyncFile>();
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir AND isDeleted = @isDeleted";
            selectCommand.Parameters.Add("@isDir", false);
            selectCommand.Parameters.Add("@isDeleted", false);
            selectCommand.Connection = this.localMetadataConnection;
            SqlCeDataReader reader = null;
            reader = selectCommand.ExecuteReader(CommandBehavior.Default);

            while (reader.Read())
            {
                try
                {
                    var syncFile = new DropBoxSyncFile((long)reader["id"], new DateTime((long)reader["lmt"]), (string)reader["relativeName"], currentProvider, "", (long)reader["length"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), (bool)reader["isChanged"],
                                                                ((reader["guidFolder"] != DBNull.Value ? (string)reader["guidFolder"] : "")));
                    syncFileList.Add(syncFile);
                }
                catch(Exception) { }

            }

            return syncFileList;
        }
        
        /// <summary>
        /// Returns the non-deleted directories exactly one level below relativeName. Depth is the
        /// count of '/': /a has one, so a child needs two, and /a/b is kept while /a/b/c is
        /// skipped.
        /// </summary>
        public override List<SyncFolder> GetLayerSyncFolders(string relativeName)
        {
            int relativeLayer = ZalneRioUtility.CountChar(relativeName, '/');
            List<SyncFolder> folderList = new List<SyncFolder>();
            SqlCeCommand selectCommand = new SqlCeCommand();

            if (relativeName != null)
            {
                if (relativeName == "/")
                {
                    // For the root, SUBSTRING(relativeName, 1, 1) = '/' matches every row starting
                    // with a slash; the loop then keeps only names with a single slash, such as
                    // /docs.
                    selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND isDir = @isDir AND SUBSTRING(relativeName, 1, @length) = @relativeName";
                    selectCommand.Parameters.Add("@relativeName", relativeName);
                    selectCommand.Parameters.Add("@length", relativeName.Length);
                }
                else
                {
                    selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND isDir = @isDir AND SUBSTRING(relativeName, 1, @length) = @relativeName";
                    selectCommand.Parameters.Add("@relativeName", relativeName + "/");
                    selectCommand.Parameters.Add("@length", relativeName.Length + 1);
                }
            }
            else
            {
                selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted, isDir = @isDir";
            }


            // These two parameters are added after the branch so they are bound whichever query
            // text was chosen.
            selectCommand.Parameters.Add("@isDeleted", false);
            selectCommand.Parameters.Add("@isDir", true);

            selectCommand.Connection = this.localMetadataConnection;

            try
            {
                SqlCeDataReader reader = selectCommand.ExecuteReader(CommandBehavior.Default);

                while (reader.Read())
                {
                    if (relativeName == "/")
                    {
                        if (ZalneRioUtility.CountChar((string)reader["relativeName"], '/') != 1)
                            continue;
                    }
                    else
                    {
                        if (relativeName == (string)reader["relativeName"])
                        {
                            continue;
                        }

                        if (ZalneRioUtility.CountChar((string)reader["relativeName"], '/') != relativeLayer + 1)
                            continue;
                    }


                    // Only the name, lmt, isShared and categories come from the row; the two flags
                    // are always false here, as in the other folder queries.
                    var syncFolder = new DropBoxSyncFolder((string)reader["relativeName"], currentProvider, false, (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                    folderList.Add(syncFolder);
                }

                return folderList;
            }
            catch (Exception) { return folderList; }
        }

        /// <summary>
        /// Lists directories at all depths. There is no isDeleted filter, unlike
        /// GetLayerSyncFolders, so directories marked deleted are included.
        /// </summary>
        public override List<SyncFolder> GetAllSyncFolders()
        {
            List<SyncFolder> folderList = new List<SyncFolder>();
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir";
            selectCommand.Parameters.Add("@isDir", true);
            selectCommand.Connection = this.localMetadataConnection;

            try
            {
                SqlCeDataReader reader = selectCommand.ExecuteReader(CommandBehavior.Default);

                while (reader.Read())
                {
                    var syncFolder = new DropBoxSyncFolder((string)reader["relativeName"], currentProvider, false, (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                    folderList.Add(syncFolder);
                }

                return folderList;
            }
            catch (Exception) { return folderList; }
        }

        /* guid */

        public override void SetGuid(string guidFolder, string relativeName)
        {
            // Stores the guid on every row with this name, which GetRelativeNameFromGuid and
            // TryGetRowWithGuid later search by.
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET guidFolder = @guidFolder WHERE relativeName = @relativeName";
            updateCommand.Parameters.Add("@relativeName", relativeName);
            updateCommand.Parameters.Add("@guidFolder", guidFolder);
            updateCommand.Connection = this.localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Collects every row with isChanged set, which includes soft-deleted, renamed and moved
        /// rows. hash is not selected and is passed as null, while oriRelativeName is filled so
        /// callers can see each row's earlier name.
        /// </summary>
        public override List<DropBoxMetadataEntry> GetChangedMetadataEntry()
        {
            SqlCeCommand getCommand = new SqlCeCommand();
            getCommand.CommandText = "SELECT id, relativeName, lmt, length, isDir, isShared, isDeleted, onServer, clientPath, isRenamed, isMoved, oriRelativeName FROM docEntry WHERE isChanged = @isChanged";
            getCommand.Parameters.Add("@isChanged", true);
            getCommand.Connection = localMetadataConnection;
            var reader = getCommand.ExecuteReader();

            List<DropBoxMetadataEntry> changedList = new List<DropBoxMetadataEntry>();
            while (reader.Read())
            {
                DropBoxMetadataEntry item = new DropBoxMetadataEntry(reader["id"].ToString(), (string)reader["relativeName"], (long)reader["lmt"], (long)reader["length"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"], (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"], null);
                item.OriRelativeName = reader["oriRelativeName"] as string;
                changedList.Add(item);
            }

            return changedList;
        }



        /// <summary>
        /// When several rows share the guid, ExecuteScalar returns the relativeName of the first
        /// row produced; no match gives null.
        /// </summary>
        internal string GetRelativeNameFromGuid(string guid)
        {
            SqlCeCommand getCommand = new SqlCeCommand();
            getCommand.CommandText = "SELECT relativeName FROM docEntry WHERE guidFolder = @guidFolder";
            getCommand.Parameters.Add("@guidFolder", guid);
            getCommand.Connection = this.localMetadataConnection;
            object result = getCommand.ExecuteScalar();
            if (result == null)
            {
                return null;
            }

            return result.ToString();
        }

        /* query */

        public string FileOrFolderExist(string name, string destPath)
        {
            // Path.Combine joins the two parts and backslashes become '/', the stored form:
            // destPath "/a" and name "x.txt" give "/a/x.txt". ExecuteScalar returns only the first
            // column, so a hit yields the stored relativeName and a miss yields null.
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT relativeName, isDir FROM docEntry WHERE relativeName = @relativeName";
            selectCommand.Parameters.Add("@relativeName", Path.Combine(destPath, name).Replace('\\','/'));
            selectCommand.Connection = this.localMetadataConnection;
            object result = selectCommand.ExecuteScalar();
            if (result == null)
            {
                return null;
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns the first directory row with this exact name that can be built; rows that throw
        /// during construction are skipped, and null comes back when none qualify.
        /// </summary>
        public SyncFolder GetSyncFolder(string relativeName)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir AND relativeName = @relativeName";
            selectCommand.Parameters.Add("@isDir", true);
            selectCommand.Parameters.Add("@relativeName", relativeName);
            selectCommand.Connection = this.localMetadataConnection;

            var reader = selectCommand.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    var syncFolder = new DropBoxSyncFolder((string)reader["relativeName"], currentProvider, false, (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);


                    return syncFolder;
                }
                catch (Exception) { continue; }
            }

            return null;
        }

        /// <summary>
        /// Builds a file from the first matching non-directory row. Its extension type comes from
        /// base.GetExtType, and a NULL guid stays null rather than becoming "". No match returns
        /// null.
        /// </summary>
        public SyncFile GetSyncFile(string relativeName)
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir AND relativeName = @relativeName";
            selectCommand.Parameters.Add("@isDir", false);
            selectCommand.Parameters.Add("@relativeName", relativeName);
            selectCommand.Connection = this.localMetadataConnection;

            var reader = selectCommand.ExecuteReader(CommandBehavior.Default);
            if (reader.Read())
            {
                return new DropBoxSyncFile((long)reader["id"], new DateTime((long)reader["lmt"]), (string)reader["relativeName"], currentProvider, GetExtType((string)reader["relativeName"], ""), (long)reader["length"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), (bool)reader["isChanged"], reader["guidFolder"] as string);
            }
            return null;
        }

        /// <summary>
        /// Changes only onServer on matching rows; change flags are left as they are.
        /// </summary>
        public void SetOnServer(string relativeName, bool value)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET onServer = @onServer WHERE relativeName = @relativename";
            updateCommand.Parameters.Add("@onServer", value);
            updateCommand.Parameters.Add("@relativeName", relativeName);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Splits every row below parentRelativeName into files and folders, at any depth and
        /// including rows marked deleted. An empty parent gives the prefix "/" of length 1, which
        /// matches every stored path that starts with a slash.
        /// </summary>
        public void GetChildrenOf(string parentRelativeName, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            fileList = new List<SyncFile>();
            folderList = new List<SyncFolder>();

            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT * FROM docEntry WHERE SUBSTRING(relativeName, 1, @length) = @relativeName";
            queryCommand.Parameters.Add("@relativeName", parentRelativeName + "/");
            queryCommand.Parameters.Add("@length", parentRelativeName.Length + 1);
            queryCommand.Connection = localMetadataConnection;

            try
            {
                var reader = queryCommand.ExecuteReader();
                while (reader.Read())
                {
                    if (!(bool)reader["isDir"])
                    {
                        var dropboxFile = new DropBoxSyncFile((long)reader["id"], new DateTime((long)reader["lmt"]), (string)reader["relativeName"], currentProvider, base.GetExtType((string)reader["relativeName"], ""), (long)reader["length"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), (bool)reader["isChanged"], (reader["guidFolder"] as string));
                        fileList.Add(dropboxFile);
                    }
                    else
                    {
                        var dropboxFolder = new DropBoxSyncFolder((string)reader["relativeName"], currentProvider, false, (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                        folderList.Add(dropboxFolder);
                    }

                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns empty lists for a null or empty search string. Otherwise it takes all
        /// descendants of the parent, or of the whole tree when parentFolder is null or not a
        /// DropBoxSyncFolder, and keeps those whose name contains the search string, ignoring case.
        /// </summary>
        public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            DropBoxSyncFolder parent = parentFolder as DropBoxSyncFolder;
            fileList = new List<SyncFile>();
            folderList = new List<SyncFolder>();
            if (String.IsNullOrEmpty(searchString))
                return;

            if (parent == null)
            {
                GetChildrenOf("", out fileList, out folderList);
            }
            else
            {
                GetChildrenOf(parent.FolderPath, out fileList, out folderList);
            }


            for (int i = 0; i < fileList.Count; i++)
            {
                if (fileList[i].FileName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Removing an item shifts later items down one place, so i is stepped back to
                    // test the item that moved into this slot.
                    fileList.Remove(fileList[i]);
                    i--;
                }
            }

            for (int i = 0; i < folderList.Count; i++)
            {
                if (folderList[i].FolderName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    folderList.Remove(folderList[i]);
                    i--;
                }
            }
        }

        /// <summary>
        /// Lists the direct children of folder, or of the root when folder is null, filters them by
        /// category when one is given, and sums file lengths into TotalStore. With ignoreFolder the
        /// folder is dropped and every non-deleted row at any depth is returned.
        /// </summary>
        public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder, out long TotalStore)
        {
            TotalStore = 0;
            if (ignoreFolder)
            {
                folder = null;
            }

            files = new List<SyncFile>();
            folders = new List<SyncFolder>();
            string folderPath;
            if (folder == null) // root 
                folderPath = "/";
            else
                folderPath = folder.FolderPath;

            // The folder's depth in slashes; direct children must have exactly one more.
            int relativeLayer = ZalneRioUtility.CountChar(folderPath, '/');

            SqlCeCommand selectCommand = new SqlCeCommand();

            // handle serach and once
            if (ignoreFolder)
            {
                // With ignoreFolder every row of the account is listed, at any depth.
                selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted";
            }
            else
            {
                if (folderPath == "/")
                {
                    selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND SUBSTRING(relativeName, 1, @length) = @relativeName";
                    selectCommand.Parameters.Add("@relativeName", folderPath);
                    selectCommand.Parameters.Add("@length", folderPath.Length);
                }
                else
                {
                    selectCommand.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND SUBSTRING(relativeName, 1, @length) = @relativeName";
                    selectCommand.Parameters.Add("@relativeName", folderPath + "/");
                    selectCommand.Parameters.Add("@length", folderPath.Length + 1);
                }
            }

            // Bound after the branch so that all three query texts receive it.
            selectCommand.Parameters.Add("@isDeleted", false);
            selectCommand.Connection = localMetadataConnection;
            var reader = selectCommand.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                // At the root, unless ignoreFolder is set, every row deeper than the first level
                // adds its length to TotalStore before being skipped, whatever its category. Below
                // the root, only direct child files that pass the category filter are counted.
                if (folderPath == "/")
                {
                    if (ZalneRioUtility.CountChar((string)reader["relativeName"], '/') != 1 && !ignoreFolder)
                    {
                        TotalStore += (long)reader["length"];
                        continue;
                    }
                }
                else
                {
                    if (folderPath == (string)reader["relativeName"])
                    {
                        continue;
                    }

                    // Example: folder /a/b has two slashes, so /a/b/c is kept and /a/b/c/d is
                    // skipped.
                    if (ZalneRioUtility.CountChar((string)reader["relativeName"], '/') != relativeLayer + 1)
                        continue;
                }

                List<string> categoryList;
                if ((bool)reader["isDir"])
                {
                    categoryList = ParseCategories((string)reader["category"]);
                    // Folders are filtered on their stored category ids; a null category keeps
                    // every folder.
                    if (category != null && !categoryList.Contains(category.Id.ToString()))
                    {
                        continue;
                    }

                    var dropboxFolder = new DropBoxSyncFolder((string)reader["relativeName"], currentProvider, false,
                        (long)reader["lmt"], (bool)reader["isShared"], 
                        categoryList,
                        false);
                    folders.Add(dropboxFolder);
                }
                else
                {
                    string extType = "";
                    categoryList = ParseCategories((string)reader["category"]);
                    // Both values are passed by ref, so the category filter below sees the list as
                    // GetExtTypeAndCategory leaves it, not only as stored in the row.
                    base.GetExtTypeAndCategory((string)reader["relativeName"], ref extType, ref categoryList);

                    if (category != null && !categoryList.Contains(category.Id.ToString()))
                    {
                        continue;
                    }

                    // Only files that pass the filter add to the total here; folders add nothing.
                    TotalStore += (long)reader["length"];
                    var dropboxFile = new DropBoxSyncFile((long)reader["id"], new DateTime((long)reader["lmt"]), (string)reader["relativeName"], currentProvider, extType, (long)reader["length"],
                         (bool)reader["isShared"], 
                         categoryList,
                         (bool)reader["isChanged"], ((reader["guidFolder"] != DBNull.Value ? (string)reader["guidFolder"] : "")));
                    files.Add(dropboxFile);
                }

            }
        }
         

        /// <summary>
        /// Sums the length of every non-directory row, including rows marked deleted, which
        /// QueryFilesAndFolders leaves out of its total.
        /// </summary>
        public override long GetTotalStorageSize()
        {
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT length FROM docEntry WHERE isDir = @isDir";
            selectCommand.Parameters.Add("@isDir", false);
            selectCommand.Connection = localMetadataConnection;
            var reader = selectCommand.ExecuteReader();
            long TotalStore = 0;
            while (reader.Read())
            {
                TotalStore += (long)reader["length"];
            }

            return TotalStore;
        }

    }
}
