/*
 * Keeps a local SQL Server Compact table, docEntry, with one row per synced file or folder keyed
 * by its slash-separated relative path. It stores size, time, hash, categories and change flags,
 * and turns rows into FTPSyncFile and FTPSyncFolder objects for the stored provider.
 * initializeTable must create the table on the open localMetadataConnection before any other
 * member runs SQL against it. LoadOldMetadataList caches every row in oldMetadataList, and
 * TryGetRow and GetDeletedEntry compare against that snapshot rather than the live table. Rename
 * and move write the pre-change path into oriRelativeName so later comparisons still match the old
 * name, and RemoveOriRelativeName clears it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlServerCe;

namespace GarraNor
{
    public class FTPMetadataStore : BaseProviderMetadataStore<FTPMetadataEntry>
    {
        /// <summary>
        /// Provider handed to every FTPSyncFile and FTPSyncFolder this store builds; set once by
        /// the constructor.
        /// </summary>
        StorageProvider currentProvider;
        public FTPMetadataStore(string metadataPath, StorageProvider provider)
            : base(metadataPath)
        {
            currentProvider = provider;
        }

        /// <summary>
        /// Opens the shared connection if it is closed, then creates docEntry. This runs on a
        /// connection that may already hold the table, in which case the CREATE fails and comes
        /// back as the generic "fail to create table" exception with the database error dropped.
        /// </summary>
        protected override void initializeTable()
        {
            try
            {
                if (localMetadataConnection.State == ConnectionState.Closed)
                {
                    localMetadataConnection.Open();
                }
            }
            catch (Exception e)
            {
                // Rethrowing the caught variable restarts the exception's stack trace at this
                // line.
                throw e;
            }

            SqlCeCommand com = new SqlCeCommand();
            // Flags are non-null bits, and id is an identity column numbered from 1.
            // oriRelativeName, guidFolder, clientPath and hash may be null.
            com.CommandText = "Create table docEntry (id bigint not null PRIMARY KEY IDENTITY(1,1), relativeName nvarchar (512) not null, lmt bigint not null, length bigint not null,isDir bit not null, guidFolder nvarchar (36) null, isShared bit not null, category nvarchar (64) not null, isChanged bit not null, isDeleted bit not null, onServer bit not null, clientPath nvarchar(256) null, isRenamed bit not null, isMoved bit not null, oriRelativeName nvarchar(256) null, hash nvarchar (35) null)";

            com.Connection = localMetadataConnection;
            try
            {
                com.ExecuteNonQuery();
            }
            catch (Exception )
            {
                throw new Exception("fail to create table");
            }
        }

        /// <summary>
        /// Replaces the cached snapshot with every row, deleted ones included. TryGetRow and
        /// GetDeletedEntry read this list, so rows written after the call stay invisible to them
        /// until it runs again.
        /// </summary>
        public override void LoadOldMetadataList()
        {
            this.oldMetadataList = new List<FTPMetadataEntry>();

            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry";
            command.Connection = localMetadataConnection;
            using (command)
            using (SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default))
            while (reader.Read())
            {
                // A null clientPath in the database would make this direct cast throw, while hash
                // and oriRelativeName go through as-casts so DBNull becomes null.
                FTPMetadataEntry entry = new FTPMetadataEntry(reader["id"].ToString(), (string)reader["relativeName"], (long)reader["lmt"], (long)reader["length"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"], (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"], (reader["hash"] as string));
                entry.OriRelativeName = (reader["oriRelativeName"] as string);
                this.oldMetadataList.Add(entry);
            }
        }

        /// <summary>
        /// Reports cached entries that no longer appear in newMetadataList but are marked as on the
        /// server and were never renamed or moved. An old "/a.txt" matches a new entry named
        /// "/A.txt" or one whose OriRelativeName is "/a.txt", because the comparison ignores case.
        /// </summary>
        public override List<FTPMetadataEntry> GetDeletedEntry(List<FTPMetadataEntry> newMetadataList)
        {
            List<FTPMetadataEntry> deleted = new List<FTPMetadataEntry>();
            foreach (FTPMetadataEntry oldEntry in oldMetadataList)
            {
                // Linear search per old entry, so the cost grows with the product of both list
                // sizes.
                FTPMetadataEntry entry = newMetadataList.Find(delegate(FTPMetadataEntry l)
                        {
                            if (string.Compare(l.RelativeName, oldEntry.RelativeName, true) == 0)
                            {
                                return true;
                            }
                            else if (string.Compare(l.OriRelativeName, oldEntry.RelativeName, true) == 0)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        });
                if (entry == null)
                {
                    // Entries carrying an OriRelativeName are skipped, because their old path
                    // vanishing is a rename or move rather than a deletion.
                    if (oldEntry.OnServer && oldEntry.OriRelativeName == null)
                    {
                        deleted.Add(oldEntry);
                    }
                }
            }

            return deleted;
        }

        /// <summary>
        /// Returns the cached entry whose current or original name equals relativeName, ignoring
        /// case. The cache is loaded only when it is null or empty, so a non-empty stale cache is
        /// searched as is.
        /// </summary>
        public FTPMetadataEntry TryGetRow(string relativeName)
        {
            FTPMetadataEntry entry;
            if (oldMetadataList == null || oldMetadataList.Count == 0)
            {
                LoadOldMetadataList();
            }
            entry = oldMetadataList.Find(delegate(FTPMetadataEntry l)
                {
                    if (string.Compare(l.RelativeName, relativeName, true) == 0)
                    {
                        return true;
                    }
                    else if (string.Compare(l.OriRelativeName, relativeName, true) == 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });
            if (entry != null)
            {
                return entry;
            }
            return null;
        }

        /// <summary>
        /// Adds a new row whose deleted, renamed and moved flags start false and whose
        /// oriRelativeName and guidFolder stay null. The id comes from the identity column, and any
        /// failure is rethrown as a plain Exception carrying only the message.
        /// </summary>
        public void InsertFTPEntry(string relativeName, long lmt, long length, bool isDir, bool isShared, string category, bool isChanged, bool onServer, string clientPath, string hash)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "INSERT INTO docEntry (relativeName, lmt, length, isDir, isShared, category, isChanged, onServer, clientPath, isDeleted, isRenamed, isMoved, hash)" +
            "VALUES (@relativeName, @lmt, @length, @isDir, @isShared, @category, @isChanged, @onServer, @clientPath, @isDeleted, @isRenamed, @isMoved, @hash)";
            
            command.Parameters.Add("@relativeName", relativeName);
            command.Parameters.Add("@lmt", lmt);
            command.Parameters.Add("@length", length);
            command.Parameters.Add("@isDir", isDir);
            command.Parameters.Add("@isShared", isShared);
            command.Parameters.Add("@category", category);
            command.Parameters.Add("@isChanged", isChanged);
            command.Parameters.Add("@onServer", onServer);
            command.Parameters.Add("@clientPath", clientPath);
            command.Parameters.Add("@isDeleted", false);
            command.Parameters.Add("@isRenamed", false);
            command.Parameters.Add("@isMoved", false);

            // A null hash is sent as DBNull.Value so the nullable column stores NULL.
            command.Parameters.Add("@hash", hash != null ? (object)hash : DBNull.Value);

            command.Connection = localMetadataConnection;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Updates every row with this exact relativeName in two statements on the same command.
        /// Both statements reuse the full parameter collection, and each statement only references
        /// the parameters it needs.
        /// </summary>
        public void UpdateFTPEntry(string relativeName, long lmt, long length, bool onServer, string hash)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET onServer = @onServer, hash = @hash  WHERE relativeName = @relativeName";
            command.Parameters.Add("@lmt", lmt);
            command.Parameters.Add("@length", length);
            command.Parameters.Add("@onServer", onServer);
            command.Parameters.Add("@relativeName", relativeName);

            command.Parameters.Add("@hash", hash != null ? (object)hash : DBNull.Value);

            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
            // The entry also takes the time and length it was updated to.
            command.CommandText = "UPDATE docEntry SET lmt = @lmt, length = @length WHERE relativeName = @relativeName";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Soft delete: the row stays but is flagged deleted and changed. Queries filtering on
        /// isDeleted = false then leave it out until ResetFlags clears the flag or DeleteFTPEntry
        /// removes the row.
        /// </summary>
        public void MarkDeleteFTPEntry(string relativeName)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET isDeleted = @isDeleted, isChanged = @isChanged WHERE relativeName = @relativeName";
            command.Parameters.Add("@isDeleted", true);
            command.Parameters.Add("@isChanged", true);
            command.Parameters.Add("@relativeName", relativeName);


            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the row only when both the path and the id match, so a stale id leaves the row
        /// in place.
        /// </summary>
        public void DeleteFTPEntry(string relativeName,string id)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "DELETE FROM docEntry WHERE relativeName = @relativeName and id=@id";
            command.Parameters.Add("@relativeName", relativeName);
            command.Parameters.Add("@id", id);
            
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Renames an entry and, for a folder, every path under it. When no row has
        /// oldRelativeName, the reader returns nothing, isDir stays false and the update touches no
        /// rows.
        /// </summary>
        public void RenameFTPEntry(string oldRelativeName, string newRelativeName)
        {
            string oriRelativeName = null;
            bool isDir = false;
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT oriRelativeName, isDir FROM docEntry WHERE relativeName = @relativeName";
            command.Parameters.Add("@relativeName", oldRelativeName);
            command.Connection = localMetadataConnection;
            SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult);
            if (reader.Read())
            {
                oriRelativeName = (reader["oriRelativeName"] as string);
                isDir = (bool)reader["isDir"];
            }

            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET relativeName = @newRelativeName, oriRelativeName = @oriRelativeName, isChanged = @isChanged, isRenamed = @isRenamed WHERE relativeName = @relativeName";
            updateCommand.Parameters.Add("@newRelativeName", newRelativeName);
            updateCommand.Parameters.Add("@relativeName", oldRelativeName);
            // Keeps the earliest name across repeated renames: "/a" renamed to "/b" stores "/a",
            // and renaming "/b" to "/c" later still keeps "/a".
            updateCommand.Parameters.Add("@oriRelativeName", (oriRelativeName != null) ? oriRelativeName : oldRelativeName);
            updateCommand.Parameters.Add("@isChanged", true);
            updateCommand.Parameters.Add("@isRenamed", true);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();

            if (isDir)
            {
                SqlCeCommand childrenCommand = new SqlCeCommand();
                // Prefix match on "old/" with length old+1, so renaming "/doc" picks up "/doc/x"
                // but not "/docs/x".
                childrenCommand.CommandText = "SELECT relativeName, oriRelativeName FROM docEntry WHERE SUBSTRING(relativeName, 1, @length) = @relativeName";
                childrenCommand.Parameters.Add("@relativeName", oldRelativeName + "/");
                childrenCommand.Parameters.Add("@length", oldRelativeName.Length + 1);
                childrenCommand.Connection = localMetadataConnection;
                SqlCeDataReader children = childrenCommand.ExecuteReader();
                string newSubRelativeName = null;
                while (children.Read())
                {
                    // Substring keeps the part from the slash on, so renaming "/docs" to "/papers"
                    // turns "/docs/a/x.txt" into "/papers/a/x.txt". Descendants keep their flags; one
                    // with no original name is given its path before the rename, as in MoveFTPEntry,
                    // so GetDeletedEntry does not report it deleted on the server.
                    newSubRelativeName = newRelativeName + ((string)children["relativeName"]).Substring(oldRelativeName.Length);
                    SqlCeCommand childUpdateCommand = new SqlCeCommand();
                    childUpdateCommand.CommandText = "UPDATE docEntry SET relativeName = @newRelativeName WHERE relativeName = @oldRelativeName";
                    childUpdateCommand.Parameters.Add("@newRelativeName", newSubRelativeName);
                    childUpdateCommand.Parameters.Add("@oldRelativeName", (string)children["relativeName"]);
                    childUpdateCommand.Connection = localMetadataConnection;
                    childUpdateCommand.ExecuteNonQuery();
                    if (children["oriRelativeName"] as string == null)
                    {
                        childUpdateCommand.CommandText = "UPDATE docEntry SET oriRelativeName = @oriRelativeName WHERE relativeName = @newRelativeName";
                        childUpdateCommand.Parameters.Add("@oriRelativeName", (string)children["relativeName"]);
                        childUpdateCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as RenameFTPEntry but sets isMoved instead of isRenamed. Children get their
        /// new path and original name in one update, and their isChanged and isMoved flags are left
        /// untouched.
        /// </summary>
        public void MoveFTPEntry(string oldRelativeName, string newRelativeName)
        {
            string oriRelativeName = null;
            bool isDir = false;
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT oriRelativeName, isDir FROM docEntry WHERE relativeName = @relativeName";
            command.Parameters.Add("@relativeName", oldRelativeName);
            command.Connection = localMetadataConnection;
            SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult);
            if (reader.Read())
            {
                oriRelativeName = (reader["oriRelativeName"] as string);
                isDir = (bool)reader["isDir"];
            }

            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE docEntry SET relativeName = @newRelativeName, oriRelativeName = @oriRelativeName, isChanged = @isChanged, isMoved = @isMoved WHERE relativeName = @oldRelativeName";
            updateCommand.Parameters.Add("@newRelativeName", newRelativeName);
            updateCommand.Parameters.Add("@oriRelativeName", (oriRelativeName != null) ? oriRelativeName : oldRelativeName);
            updateCommand.Parameters.Add("@oldRelativeName", oldRelativeName);
            updateCommand.Parameters.Add("@isChanged", true);
            updateCommand.Parameters.Add("@isMoved", true);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();

            if (isDir)
            {
                // CAUTION: if it is a dir, modify all oriRelativeNames, it is slow...
                SqlCeCommand childrenCommand = new SqlCeCommand();
                childrenCommand.CommandText = "SELECT relativeName, oriRelativeName FROM docEntry WHERE SUBSTRING(relativeName, 1, @length) = @relativeName";
                childrenCommand.Parameters.Add("@relativeName", oldRelativeName + "/");
                childrenCommand.Parameters.Add("@length", oldRelativeName.Length + 1);
                childrenCommand.Connection = localMetadataConnection;
                SqlCeDataReader children = childrenCommand.ExecuteReader();
                string newSubRelativeName = null;
                while (children.Read())
                {
                    oriRelativeName = (children["oriRelativeName"] as string);
                    // For oldRelativeName "/a" and newRelativeName "/b/a", the child "/a/f.txt"
                    // becomes "/b/a/f.txt".
                    newSubRelativeName = newRelativeName + ((string)children["relativeName"]).Substring(oldRelativeName.Length);
                    string childOldRelativeName = (string)children["relativeName"];
                    SqlCeCommand childUpdateCommand = new SqlCeCommand();
                    childUpdateCommand.CommandText = "UPDATE docEntry SET relativeName = @newRelativeName, oriRelativeName = @oriRelativeName WHERE relativeName = @oldRelativeName";
                    childUpdateCommand.Parameters.Add("@newRelativeName", newSubRelativeName);
                    // A child already holding an original name keeps it; otherwise its path before
                    // this move becomes its original name.
                    childUpdateCommand.Parameters.Add("@oriRelativeName", (oriRelativeName != null) ? oriRelativeName : childOldRelativeName);
                    childUpdateCommand.Parameters.Add("@oldRelativeName", childOldRelativeName);
                    childUpdateCommand.Connection = localMetadataConnection;
                    childUpdateCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the comma-separated category ids for the path, or "" when no row matches, so
        /// callers can Split it without a null check.
        /// </summary>
        public override string GetCategory(string primaryKey)
        {
            // (Common) Query database for given condition
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT category FROM docEntry WHERE relativeName = @relativeName";
            command.Parameters.Add("@relativeName", primaryKey);
            command.Connection = localMetadataConnection;
            object o = command.ExecuteScalar();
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
        /// Appends a category id unless it is already listed. A path with no row gets "" from
        /// GetCategory, and the update then matches nothing.
        /// </summary>
        public override void SetCategory(string relativeName, int categoryId)
        {
            string oldCategory = GetCategory(relativeName);
			// Splitting "" yields one empty element, so an empty category list never contains a
			// numeric id and falls through to the else branch.
			string[] oldCategories = oldCategory.Split(',');
			if (oldCategories.Contains(categoryId.ToString())) { 
				return;
			}
			
			// Example: "" with id 5 becomes "5", and "5" with id 7 becomes "5,7".
			if (oldCategory.Length > 0) {
				oldCategory = String.Concat(oldCategory, ",", categoryId);
			} else {
				oldCategory = categoryId.ToString();
			}			

            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET category = @category WHERE relativeName = @relativeName";
            command.Parameters.Add("@category", oldCategory);
            command.Parameters.Add("@relativeName", relativeName);
            command.Connection = localMetadataConnection;
            try
            {
                // Errors from the update are swallowed, so the caller cannot tell whether the
                // category was stored.
                command.ExecuteNonQuery();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Removes a category id from every row that lists it, reading all rows and issuing one
        /// update per affected row.
        /// </summary>
        public void DeleteAllCategory(int categoryId) { 
			SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT relativeName, category FROM docEntry";
            command.Connection = localMetadataConnection;
            SqlCeDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
				string oldRelativeName = (string)reader["relativeName"];
				string oldCategory = (string)reader["category"];

				string[] oldCategories = oldCategory.Split(',');
				if (!oldCategories.Contains(categoryId.ToString())) {
					continue;
				}

				// The kept ids fill the array from its end, so their order is reversed. Example:
				// "1,2,3" without 2 gives cats[1]="1" and cats[0]="3", stored as "3,1".
				string[] cats = new string[oldCategories.Length - 1];
				int catsIdx = cats.Length - 1;
				foreach(string cat in oldCategories)
				{
					if (cat == categoryId.ToString()) continue;
					cats[catsIdx] = cat;
					catsIdx--;
				}
				string newCategory = string.Join(",", cats);
				
				SqlCeCommand updateCommand = new SqlCeCommand();
				updateCommand.CommandText = "UPDATE docEntry SET category = @category WHERE relativeName = @relativeName";
				updateCommand.Parameters.Add("@category", newCategory);
				updateCommand.Parameters.Add("@relativeName", oldRelativeName);
				updateCommand.Connection = localMetadataConnection;
				updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes one category id from a single path with the same reversed-order rebuild as
        /// DeleteAllCategory. It returns early when the id is absent, including when the path has
        /// no row.
        /// </summary>
        public override void DeleteCategory(string relativeName, int categoryId)
        {
            string oldCategory = GetCategory(relativeName);
			string[] oldCategories = oldCategory.Split(',');
			if (!oldCategories.Contains(categoryId.ToString())) {
				return;
			}

			// If the id is listed twice, for example "4,4", both copies are skipped and the
			// one-slot array stays null, which Join writes as "".
			string[] cats = new string[oldCategories.Length - 1];
			int catsIdx = cats.Length - 1;
			foreach(string cat in oldCategories)
			{
				if (cat == categoryId.ToString()) continue;
				cats[catsIdx] = cat;
				catsIdx--;
			}
			string newCategory = String.Join(",", cats);
			

            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET category = @category WHERE relativeName = @relativeName";
            command.Parameters.Add("@category", newCategory);
            command.Parameters.Add("@relativeName", relativeName);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears the original name on the entry and, when isDir is true, on every path under
        /// "relativeName/". Once cleared, GetDeletedEntry treats those entries as candidates for
        /// server deletion again.
        /// </summary>
        public void RemoveOriRelativeName(string relativeName, bool isDir)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET oriRelativeName = @oriRelativeName WHERE relativeName = @relativeName";
            command.Parameters.Add("@oriRelativeName", DBNull.Value);
            command.Parameters.Add("@relativeName", relativeName);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();

            if (isDir)
            {
                SqlCeCommand updateChildren = new SqlCeCommand();
                updateChildren.CommandText = "UPDATE docEntry SET oriRelativeName = @oriRelativeName WHERE SUBSTRING(relativeName, 1, @length) = @relativeName";
                updateChildren.Parameters.Add("@relativeName", relativeName + "/");
                updateChildren.Parameters.Add("@length", relativeName.Length + 1);
                updateChildren.Parameters.Add("@oriRelativeName", DBNull.Value);
                updateChildren.Connection = localMetadataConnection;
                updateChildren.ExecuteNonQuery();
            }
        }
		
		/// <summary>
		/// Clears the changed, deleted, renamed and moved flags for one exact path; onServer,
		/// oriRelativeName and categories are kept.
		/// </summary>
		public override void ResetFlags(string relativeName) {
			SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET isChanged = @isChanged, isDeleted = @isDeleted, isRenamed = @isRenamed, isMoved = @isMoved WHERE relativeName = @relativeName";
			command.Parameters.Add("@isChanged", false);
			command.Parameters.Add("@isDeleted", false);
			command.Parameters.Add("@isRenamed", false);
			command.Parameters.Add("@isMoved", false);
			command.Parameters.Add("@relativeName", relativeName);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}

        /// <summary>
        /// Looks up a file (never a folder) by exact path and returns the first row that converts
        /// without an exception, or null. The id parameter is matched against relativeName.
        /// </summary>
        public SyncFile GetSyncFile(string id)
        {
            SqlCeCommand com = new SqlCeCommand();
            com.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir and relativeName= @id";
            com.Parameters.Add("@isDir", false);
            com.Parameters.Add("@id", id);
            com.Connection = localMetadataConnection;
            SqlCeDataReader reader = com.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    // lmt is stored as a tick count and rebuilt with new DateTime(ticks). A NULL
                    // guidFolder becomes "".
                    return new FTPSyncFile((long)reader["id"], new DateTime((long)reader["lmt"]), (string)reader["relativeName"], currentProvider, "", (long)reader["length"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), (bool)reader["isChanged"], (reader["guidFolder"]!= DBNull.Value ? (string)reader["guidFolder"] :""));
                }
                catch (Exception )
                {
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when no row matches. A row whose guidFolder is NULL returns "", since
        /// DBNull converts to an empty string.
        /// </summary>
        public override string GetFileSyncGuid(string relativeName)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT guidFolder FROM docEntry WHERE relativeName = @relativeName";
            command.Parameters.Add("@relativeName", relativeName);
            command.Connection = localMetadataConnection;
            object reader = command.ExecuteScalar();
            if (reader == null)
                return null;
            else    
                return reader.ToString();
        }


        /// <summary>
        /// Sets guidFolder to NULL for the exact path, leaving the rest of the row unchanged.
        /// </summary>
        public override void RemoveGuid(string primaryKey)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET guidFolder = @guidFolder WHERE relativeName = @relativeName";
            command.Parameters.Add("@guidFolder", DBNull.Value);
            command.Parameters.Add("@relativeName", primaryKey);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the last row read with this guid, or null when none match; OriRelativeName is
        /// not filled here.
        /// </summary>
        public override FTPMetadataEntry TryGetRowWithGuid(string guid)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE guidFolder = @guidFolder";
            command.Parameters.Add("@guidFolder", guid);
            
            
            command.Connection = localMetadataConnection;
            SqlCeDataReader reader = null;
            reader = command.ExecuteReader();
            if (reader != null)
            {
                FTPMetadataEntry meta = null;
                while (reader.Read())
                {
                    meta = new FTPMetadataEntry(reader["id"].ToString(), (string)reader["relativeName"], (long)reader["lmt"], (long)reader["length"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"], (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"], (reader["hash"] as string));
                }
                return meta;
            }
            return null; 
        }

        /// <summary>
        /// Builds a file object for every row that is not a folder and not flagged deleted. Rows
        /// that fail to convert are dropped silently, and the extension is passed as "".
        /// </summary>
        public override List<SyncFile> GetAllSyncFiles()
        {
            List<SyncFile> fileList = new List<SyncFile>();

            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir AND isDeleted = @isDeleted";
            command.Parameters.Add("@isDir", false);
            command.Parameters.Add("@isDeleted", false);
            command.Connection = localMetadataConnection;
            SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    FTPSyncFile file = new FTPSyncFile((long)reader["id"], new DateTime((long)reader["lmt"]), (string)reader["relativeName"], currentProvider, "", (long)reader["length"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), (bool)reader["isChanged"], (reader["guidFolder"]!= DBNull.Value ? (string)reader["guidFolder"] :""));
                    fileList.Add(file);
                }
                catch (Exception )
                {
                }
            }
            return fileList;
        }

        /// <summary>
        /// Lists the non-deleted folders directly under relativeName. Direct children are found by
        /// prefix match plus an exact slash count, the same scheme QueryFilesAndFolders uses.
        /// </summary>
        public override List<SyncFolder> GetLayerSyncFolders(string relativeName)
        {
            int slashNum = ZalneRioUtility.CountChar(relativeName, '/');

            List<SyncFolder> folderList = new List<SyncFolder>();

            SqlCeCommand command = new SqlCeCommand();
            if (relativeName != null)
            {
                // The root already ends with "/", so its prefix is "/" with length 1 instead of
                // "//" with length 2.
                if (relativeName == "/")
                {
                    command.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND isDir = @isDir AND SUBSTRING(relativeName, 1, @length) = @relativeName";
                    command.Parameters.Add("@relativeName", relativeName);
                    command.Parameters.Add("@length", relativeName.Length);
                }
                else
                {
                    command.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND isDir = @isDir AND SUBSTRING(relativeName, 1, @length) = @relativeName";
                    command.Parameters.Add("@relativeName", relativeName + "/");
                    command.Parameters.Add("@length", relativeName.Length + 1);
                }
            }
            else
            {
                command.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted, isDir = @isDir";
            }
            command.Parameters.Add("@isDeleted", false);
            command.Parameters.Add("@isDir", true);
            command.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default);
                while (reader.Read())
                {
                    // Under the root, "/docs" has one slash and is kept, while "/docs/a" has two
                    // and is skipped.
                    if (relativeName == "/")
                    {
                        // root
                        if (ZalneRioUtility.CountChar((string)reader["relativeName"], '/') != 1)
                            continue;
                    }
                    else
                    {
                        if (relativeName == (string)reader["relativeName"])
                        {
                            continue;
                        }
                        // This is to exclude nested folders
                        // CountChar counts the slashes in the entry's relative name. If it is not the count of relativeName plus one, the entry is too deep. 
                        if (ZalneRioUtility.CountChar((string)reader["relativeName"], '/') != slashNum + 1)
                            continue;
                    }

                    FTPSyncFolder folder = new FTPSyncFolder((string)reader["relativeName"], currentProvider, false, (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                    folderList.Add(folder);

                }
                return folderList;
            }
            catch (Exception)
            {
                // Any database or cast error returns the folders gathered so far instead of
                // throwing.
                return folderList;
            }
        }

        /// <summary>
        /// Returns every folder row, including ones flagged deleted, since only isDir is filtered.
        /// Errors return what was gathered so far.
        /// </summary>
        public override List<SyncFolder> GetAllSyncFolders()
        {
            List<SyncFolder> folderList = new List<SyncFolder>();

            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir";
            command.Parameters.Add("@isDir", true);
            command.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default);
                while (reader.Read())
                {
                    FTPSyncFolder folder = new FTPSyncFolder((string)reader["relativeName"], currentProvider, false, (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                    folderList.Add(folder);

                }
                return folderList;
            }
            catch (Exception)
            {
                return folderList;
            }
        }


        /// <summary>
        /// Sets guidFolder for the exact path; GetRelativeNameFromGuid and TryGetRowWithGuid look
        /// rows up by this value later.
        /// </summary>
        public override void SetGuid(string guidFolder, string relativeName)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE docEntry SET guidFolder = @guidFolder WHERE relativeName = @relativeName";
            command.Parameters.Add("@relativeName", relativeName);
            command.Parameters.Add("@guidFolder", guidFolder);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();

        }

        /// <summary>
        /// Returns all rows flagged changed, including soft-deleted, renamed and moved ones. hash
        /// is not selected, so each entry gets null for it.
        /// </summary>
        public override List<FTPMetadataEntry> GetChangedMetadataEntry()
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT id, relativeName, lmt, length, isDir, isShared, isDeleted, onServer, clientPath, isRenamed, isMoved, oriRelativeName FROM docEntry WHERE isChanged = @isChanged";
            command.Parameters.Add("@isChanged", true);
            command.Connection = localMetadataConnection;

            SqlCeDataReader reader = command.ExecuteReader();
            List<FTPMetadataEntry> entries = new List<FTPMetadataEntry>();
            while (reader.Read())
            {
                FTPMetadataEntry entry = new FTPMetadataEntry(reader["id"].ToString(), (string)reader["relativeName"], (long)reader["lmt"], (long)reader["length"], (bool)reader["isDir"], (bool)reader["isShared"], (bool)reader["isDeleted"], (bool)reader["onServer"], (string)reader["clientPath"], (bool)reader["isRenamed"], (bool)reader["isMoved"],null);
                entry.OriRelativeName = (reader["oriRelativeName"] as string);
                entries.Add(entry);
            }

            return entries;
        }

        /// <summary>
        /// Returns the first path carrying this guid, or null when none does.
        /// </summary>
        internal string GetRelativeNameFromGuid(string guid)
        {            
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT relativeName FROM docEntry WHERE guidFolder = @guidFolder";
            command.Parameters.Add("@guidFolder", guid);
            command.Connection = localMetadataConnection;
            object o = command.ExecuteScalar();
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
        /// Returns the stored path when an entry named name exists under destPath, or null.
        /// ExecuteScalar yields only the first column, so isDir is not returned.
        /// </summary>
        public string FileOrFolderExist(string name, string destPath)
        {            
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT relativeName, isDir FROM docEntry WHERE relativeName = @relativeName";
            // Path.Combine joins with a backslash on Windows, which is then turned into "/":
            // "/docs" and "a.txt" become "/docs/a.txt".
            command.Parameters.Add("@relativeName", System.IO.Path.Combine(destPath, name).Replace('\\', '/'));
            command.Connection = localMetadataConnection;
            object o = command.ExecuteScalar();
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
        /// Returns the first folder row with this exact path that converts, or null.
        /// </summary>
        public SyncFolder GetSyncFolder(string relativeName)
        {
            SqlCeCommand com = new SqlCeCommand();
            com.CommandText = "SELECT * FROM docEntry WHERE isDir = @isDir AND relativeName = @relativeName";
            com.Parameters.Add("@isDir",true);
            com.Parameters.Add("@relativeName", relativeName);
            com.Connection = localMetadataConnection;
            SqlCeDataReader reader = com.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    return new FTPSyncFolder((string)reader["relativeName"], currentProvider, false, (long)reader["lmt"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                }
                catch (Exception )
                {
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets onServer for the exact path; GetDeletedEntry only reports entries whose cached
        /// onServer is true.
        /// </summary>
        public void SetOnServer(string relativeName, bool value)
        {
            SqlCeCommand com = new SqlCeCommand();
            com.CommandText = "UPDATE docEntry SET onServer = @onServer WHERE relativeName = @relativename";
            com.Parameters.Add("@onServer", value);
            com.Parameters.Add("@relativeName", relativeName);
            com.Connection = localMetadataConnection;
            com.ExecuteNonQuery();

        }

        /// <summary>
        /// Splits every entry under "parent/" into files and folders, at any depth and including
        /// deleted ones. An empty parent gives the prefix "/", which matches every absolute path.
        /// </summary>
        public void GetChildrenOf(string parentRelativeName, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            fileList = new List<SyncFile>();
            folderList = new List<SyncFolder>();
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT * FROM docEntry WHERE SUBSTRING(relativeName, 1, @length) = @relativeName";
            command.Parameters.Add("@relativeName", parentRelativeName + "/");
            command.Parameters.Add("@length", parentRelativeName.Length + 1);
            command.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (!(bool)reader["isDir"])
                    {
                        // file
                        FTPSyncFile file = new FTPSyncFile((long)reader["id"], new DateTime((long)reader["lmt"]), (string)reader["relativeName"], currentProvider, GetExtType((string)reader["relativeName"], ""), (long)reader["length"], (bool)reader["isShared"], ParseCategories((string)reader["category"]), (bool)reader["isChanged"], reader["guidFolder"] as string);
                        fileList.Add(file);
                    }
                    else
                    {
                        // This is a folder
                        FTPSyncFolder folder = new FTPSyncFolder((string)reader["relativeName"], currentProvider, false, (long)reader["lmt"],
                             (bool)reader["isShared"], ParseCategories((string)reader["category"]), false);
                        folderList.Add(folder);
                    }

                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Case-insensitive substring search on names under parentFolder, or under every path when
        /// parentFolder is not an FTPSyncFolder. An empty or null search string returns two empty
        /// lists.
        /// </summary>
        public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            FTPSyncFolder pFolder = parentFolder as FTPSyncFolder;
            fileList = new List<SyncFile>();
            folderList = new List<SyncFolder>();

            if (string.IsNullOrEmpty(searchString))
            {
                return;
            }

            if (pFolder == null)
            {
                this.GetChildrenOf("", out fileList, out folderList);
            }
            else
            {
                this.GetChildrenOf(pFolder.FolderPath, out fileList, out folderList);
            }

            for (int i = 0; i < fileList.Count; i++)
            {
                if (fileList[i].FileName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    fileList.Remove(fileList[i]);
                    // Stepping back after a removal rechecks the element that shifted into slot i,
                    // so adjacent non-matches are not skipped.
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
        /// Lists the direct children of folder, or of the root when folder is null, filtered by
        /// category, and sums file sizes into TotalStore. With ignoreFolder set, every non-deleted
        /// entry at any depth is returned and folder is ignored.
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
            string relativeName;
            if (folder == null)
            {
                // For root
                relativeName = "/";
            }
            else
            {
                // Not for root
                relativeName = folder.FolderPath;
            }
            int slashNum = ZalneRioUtility.CountChar(relativeName, '/');

            SqlCeCommand command = new SqlCeCommand();
            if (ignoreFolder)
            {
                command.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted";
            }
            else
            {
                if (relativeName == "/")
                {
                    command.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND SUBSTRING(relativeName, 1, @length) = @relativeName";
                    command.Parameters.Add("@length", relativeName.Length);
                    command.Parameters.Add("@relativeName", relativeName);

                }
                else
                {
                    command.CommandText = "SELECT * FROM docEntry WHERE isDeleted = @isDeleted AND SUBSTRING(relativeName, 1, @length) = @relativeName";
                    command.Parameters.Add("@length", relativeName.Length + 1);
                    command.Parameters.Add("@relativeName", relativeName + "/");
                }
            }
            command.Parameters.Add("@isDeleted", false);
            command.Connection = localMetadataConnection;
            SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                // When ignoreFolder is true, relativeName is always "/" here, and the &&
                // !ignoreFolder test keeps deeper entries instead of skipping them.
                if (relativeName == "/")
                {
                    // It is root
                    if (ZalneRioUtility.CountChar((string)reader["relativeName"], '/') != 1 && !ignoreFolder)
                    {
                        // Only at the root, deeper entries still add their length to TotalStore
                        // before being skipped, whatever their category; folder rows add their
                        // stored length too.
                        TotalStore += (long)reader["length"];
                        continue;
                    }
                }
                else
                {
                    if (relativeName == (string)reader["relativeName"])
                    {
                        continue;
                    }

                    // This is to exclude nested folders
                    // CountChar counts the slashes in the entry's relative name. If it is not the count of relativeName plus one, the entry is too deep. 
                    if (ZalneRioUtility.CountChar((string)reader["relativeName"], '/') != slashNum + 1 && !ignoreFolder)
                        continue;
                }


                if ((bool)reader["isDir"])
                {
                    // This is a folder
                    List<string> catList = ParseCategories((string)reader["category"]);

                    // Only add requested categories
                    if (category != null && !catList.Contains(category.Id.ToString()))
                        continue;

                    SyncFolder document = new FTPSyncFolder((string)reader["relativeName"], currentProvider, false, (long)reader["lmt"], (bool)reader["isShared"], catList, false);
                    folders.Add(document);
                }
                else
                {
                    // This is a file
                    string ext = "";
                    List<string> catList = ParseCategories((string)reader["category"]);
                    // GetExtTypeAndCategory may change catList, so the category filter below tests
                    // the list it returns rather than the stored one.
                    GetExtTypeAndCategory((string)reader["relativeName"], ref ext, ref catList);

                    // Only add requested categories
                    if (category != null && !catList.Contains(category.Id.ToString()))
                        continue;

                    // Only files that pass the category filter add their length here.
                    TotalStore += (long)reader["length"];
                    SyncFile document = new FTPSyncFile((long)reader["id"], new DateTime((long)reader["lmt"]), (string)reader["relativeName"], currentProvider, ext, (long)reader["length"], (bool)reader["isShared"], catList, (bool)reader["isChanged"], (reader["guidFolder"]!= DBNull.Value ? (string)reader["guidFolder"] :""));
                    files.Add(document);
                }

            }

        }

        /// <summary>
        /// Sums length over every file row, including soft-deleted ones, since only isDir is
        /// filtered; returns 0 for an empty table.
        /// </summary>
        public override long GetTotalStorageSize()
        {
            SqlCeCommand com = new SqlCeCommand();
            com.CommandText = "SELECT length FROM docEntry WHERE isDir = @isDir";
            com.Parameters.Add("@isDir", false);
            com.Connection = localMetadataConnection;
            SqlCeDataReader reader = com.ExecuteReader();
            long totalStore = 0;

                while (reader.Read())
                {
                    totalStore = totalStore + ((long)reader["length"]);
                }
            return totalStore;
        }
    }
}//end namespace
