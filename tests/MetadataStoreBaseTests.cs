/*
 * Checks the metadata-store base class through a small subclass over a SQL Server Compact file in
 * the temp folder. The first test builds a store on a new file, inserts a row, closes it and opens
 * the same file again. It uses a static field to count how many times the table was created. The
 * second test reaches the base's category parsing and extension lookup through public wrappers.
 * Each test takes a fresh file name from a new Guid, so the tests share no file.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using GarraNor;
using Xunit;

namespace Tests
{
    public class MetadataStoreBaseTests
    {
        [Fact]
        public void ANewStoreGetsItsTableOnceAndAnExistingOneIsOpenedAsItIs()
        {
            string sdf = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N") + ".sdf");
            // Read before building so the check below counts only this test's creations; the field
            // is static and grows with every TableStore that creates its table.
            int created = TableStore.Created;
            var store = new TableStore(sdf);
            store.Insert("/Docs/Report.TXT", true);
            store.CloseStoreConnection();

            // Opening the existing file must not run initializeTable again, so Created ends only
            // one above its starting value. The row was stored in mixed case and is found by a
            // lowercase name, so the lookup relies on the table's comparison ignoring case.
            var reopened = new TableStore(sdf);
            Assert.Equal(created + 1, TableStore.Created);
            Assert.True(reopened.IsDir("/docs/report.txt"));
        }

        [Fact]
        public void AFilesTypeAndBuiltInCategoryComeFromItsName()
        {
            var store = new TableStore(Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N") + ".sdf"));
            string type = "";
            // "7," parses to the single entry "7", as the expected list shows. The image category
            // is appended after it, and the extension comes back lowercased.
            List<string> categories = store.Categories("7,");
            store.TypeAndCategory("holiday.JPG", ref type, ref categories);
            Assert.Equal("jpg", type);
            Assert.Equal(new[] { "7", ((int)Category.Image).ToString() }, categories);

            // A name with no extension leaves the given type as it was, and the empty list gets
            // the document category.
            type = "spreadsheet";
            categories = store.Categories("");
            store.TypeAndCategory("budget", ref type, ref categories);
            Assert.Equal("spreadsheet", type);
            Assert.Equal(new[] { ((int)Category.Document).ToString() }, categories);
        }

        class Entry : BaseProviderMetadataEntry { }

        /// <summary>
        /// A store with the stores' own table shape; the members the tests do not reach answer
        /// nothing.
        /// </summary>
        class TableStore : BaseProviderMetadataStore<Entry>
        {
            /// <summary>
            /// Counts initializeTable calls across all instances.
            /// </summary>
            public static int Created;

            public TableStore(string sdf) : base(sdf) { }

            /// <summary>
            /// Opens the connection before creating the table; Insert and IsDir later run on this
            /// same connection without opening it.
            /// </summary>
            protected override void initializeTable()
            {
                Created++;
                localMetadataConnection.Open();
                Execute("Create table docEntry (id bigint not null PRIMARY KEY IDENTITY(1,1), relativeName nvarchar (256) not null, isDir bit not null)", null, false);
            }

            public void Insert(string name, bool isDir) { Execute("INSERT INTO docEntry (relativeName, isDir) VALUES (@relativeName, @isDir)", name, isDir); }

            public bool IsDir(string name)
            {
                var command = new SqlCeCommand { CommandText = "SELECT isDir FROM docEntry WHERE relativeName = @relativename", Connection = localMetadataConnection };
                command.Parameters.Add("@relativeName", name);
                return (bool)command.ExecuteScalar();
            }

            /// <summary>
            /// Adds both parameters to every command, including the create statement, which uses
            /// neither.
            /// </summary>
            void Execute(string sql, string name, bool isDir)
            {
                var command = new SqlCeCommand { CommandText = sql, Connection = localMetadataConnection };
                command.Parameters.Add("@relativeName", name);
                command.Parameters.Add("@isDir", isDir);
                command.ExecuteNonQuery();
            }

            public List<string> Categories(string list) { return ParseCategories(list); }
            public void TypeAndCategory(string name, ref string type, ref List<string> categories) { GetExtTypeAndCategory(name, ref type, ref categories); }

            /// <summary>
            /// The remaining overrides return null, zero or nothing; no test here calls them.
            /// </summary>
            public override List<Entry> GetDeletedEntry(List<Entry> newMetadataList) { return null; }
            public override void LoadOldMetadataList() { }
            public override List<Entry> GetChangedMetadataEntry() { return null; }
            public override string GetCategory(string primaryKey) { return null; }
            public override void SetCategory(string primaryKey, int categoryId) { }
            public override void DeleteCategory(string primaryKey, int categoryId) { }
            public override void SetGuid(string guidFolder, string primaryKey) { }
            public override void RemoveGuid(string primaryKey) { }
            public override Entry TryGetRowWithGuid(string guid) { return null; }
            public override List<SyncFolder> GetAllSyncFolders() { return null; }
            public override void ResetFlags(string primaryKey) { }
            public override string GetFileSyncGuid(string primaryKey) { return null; }
            public override List<SyncFile> GetAllSyncFiles() { return null; }
            public override List<SyncFolder> GetLayerSyncFolders(string parentKey) { return null; }
            public override void SearchFileAndFolderEntry(string search, SyncFolder parent, out List<SyncFile> files, out List<SyncFolder> folders) { files = null; folders = null; }
            public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder, out long totalStore) { files = null; folders = null; totalStore = 0; }
            public override long GetTotalStorageSize() { return 0; }
        }
    }
}
