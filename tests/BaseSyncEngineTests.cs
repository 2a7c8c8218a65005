/*
 * Tests behaviour that BaseSyncEngine gives every engine, through BareEngine, a subclass that
 * exposes the protected isFileUpdated and GetProxy. Its InitializeService counts each call and
 * signals Started, so a test can see when the worker started by ApplyChanges has begun and hold it
 * until Release is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using GarraNor;
using Xunit;

namespace Tests
{
    public class BaseSyncEngineTests
    {
        [Fact]
        public void ACachedFileCountsAsUpdatedOnlyAfterAnEditSinceItsSidecarWasWritten()
        {
            string guid = GuidManager.GenSyncedGuid();
            // The file lies in a folder named by a synced GUID, the per-file layout the engine
            // checks. The outer random folder keeps runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "bse-" + Guid.NewGuid().ToString("N"), guid);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "report.txt");
            File.WriteAllText(file, "first");
            var engine = new BareEngine();

            // Before SetMetadata writes the sidecar, the file counts as updated. Once the sidecar
            // exists, GetFileInGuidFolder finds the file itself and the file no longer counts as
            // updated.
            Assert.NotNull(engine.IsFileUpdated(folder));
            ClientFileMetadataManager.SetMetadata(file, guid);
            Assert.Equal(file, engine.GetFileInGuidFolder(folder));
            Assert.Null(engine.IsFileUpdated(folder));

            File.AppendAllText(file, " edit");
            // Moving the write time a minute ahead makes the edit later than the sidecar, however
            // quickly these lines run.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
            Assert.Equal(file, engine.IsFileUpdated(folder).FullName);
            // UpdateMetadata records the new state, so the same content is no longer an edit.
            ClientFileMetadataManager.UpdateMetadata(guid, file);
            Assert.Null(engine.IsFileUpdated(folder));
            // Deleted locally: only the sidecar is left, and that is no edit.
            File.Delete(file);
            Assert.Null(engine.IsFileUpdated(folder));
        }

        [Fact]
        public void OnlyAnHttpProxySettingGivesAProxyWithItsCredentials()
        {
            var engine = new BareEngine();
            var proxy = (WebProxy)engine.Proxy("type=1&server=http://proxy.local&port=8080&username=ann&password=pw&proxytpe=3");
            Assert.Equal(new Uri("http://proxy.local:8080"), proxy.Address);
            Assert.Equal("ann", ((NetworkCredential)proxy.Credentials).UserName);
            // The settings page stores the username and password escaped.
            proxy = (WebProxy)engine.Proxy("type=1&server=proxy.local&port=8080&username=ann&password=" + Uri.EscapeDataString("p=w&1") + "&proxytpe=3");
            Assert.Equal("p=w&1", ((NetworkCredential)proxy.Credentials).Password);

            // With proxytpe=1 instead of 3, or with an empty setting, no proxy is built.
            Assert.Null(engine.Proxy("type=1&server=proxy.local&port=8080&proxytpe=1"));
            Assert.Null(engine.Proxy(""));
        }

        [Fact]
        public void ApplyChangesRunsAgainOnlyOnceTheRunBeforeHasEnded()
        {
            var engine = new BareEngine();
            // The second call comes before the first run has ended, so it must not start a run of
            // its own. Initialized staying at 1 shows this.
            engine.ApplyChanges();
            engine.ApplyChanges();
            Assert.True(engine.Started.Wait(5000));
            Assert.Equal(1, engine.Initialized);
            // Releasing lets InitializeService return false, which ends the run. The engine must
            // report not busy before the third call can start a second run.
            engine.Release.Set();
            SpinWait.SpinUntil(() => !engine.IsEngineBusy, 5000);
            engine.ApplyChanges();
            // The spin's outcome is not asserted; the Assert after it is the check, so a timeout
            // shows up as a count of 1.
            SpinWait.SpinUntil(() => engine.Initialized == 2, 5000);
            Assert.Equal(2, engine.Initialized);
        }

        /// <summary>
        /// The smallest engine: InitializeService blocks until released and answers false, so no
        /// further worker starts.
        /// </summary>
        class BareEngine : BaseSyncEngine
        {
            /// <summary>
            /// Set when InitializeService is entered, so the test knows the worker thread has
            /// begun.
            /// </summary>
            public readonly ManualResetEventSlim Started = new ManualResetEventSlim();
            /// <summary>
            /// Kept unset by the test to hold the run open, then set to let it end.
            /// </summary>
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();
            /// <summary>
            /// Incremented with Interlocked because InitializeService runs on the worker thread
            /// while the test reads the count.
            /// </summary>
            public int Initialized;

            public BareEngine()
            {
                // Fills the base class's three BackgroundWorker fields with new instances.
                providerBgEnumerator = new System.ComponentModel.BackgroundWorker();
                localFilesBgEnumerator = new System.ComponentModel.BackgroundWorker();
                executeChangesBgWorker = new System.ComponentModel.BackgroundWorker();
            }

            public FileInfo IsFileUpdated(string dir) { return isFileUpdated(dir); }
            public IWebProxy Proxy(string setting) { return GetProxy(setting); }

            protected override bool InitializeService()
            {
                Interlocked.Increment(ref Initialized);
                Started.Set();
                // The five-second cap keeps a failed test from leaving the worker blocked if
                // Release is never set.
                Release.Wait(5000);
                return false;
            }
            /// <summary>
            /// From here on the overrides do nothing or return null or 0, so only the base class's
            /// own logic is exercised.
            /// </summary>
            protected override void clearAllChangeList() { }
            protected override void insertToSP() { }
            protected override void insertToLF() { }
            protected override void updateToSP() { }
            protected override void updateToLF() { }
            protected override void deleteToSP() { }
            protected override void deleteToLF() { }
            protected override void renameToSP() { }
            protected override void renameToLF() { }
            protected override void moveToSP() { }
            protected override void moveToLF() { }
            protected override void enumerateLFDirectory() { }
            protected override void doLFMetadataComparison() { }
            protected override void SetProxySetting(WebProxy webProxy) { }
            protected override long GetStorageSize() { return 0; }
            public override void CloseMetadataConnection() { }
            public override void StopSync() { }
            public override List<SyncFile> GetSyncFiles() { return null; }
            public override SyncFile GetSyncFile(string key) { return null; }
            public override SyncFolder GetSyncFolder(string key) { return null; }
            public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder) { return null; }
            public override void ClientInsertFile(string sourceKey, string destKey) { }
            public override void ClientInsertFolder(string folderName, SyncFolder syncFolderWithoutTitle) { }
            public override void ClientMoveFileAndFolder(string sourceId, string destId) { }
            public override void ClientDeleteFileAndFolder(object obj) { }
            public override void ClientRenameFileAndFolder(string primaryKey, string newName) { }
            public override void UpdateCredential(string password) { }
            public override string OpenFile(SyncFile syncFile, bool openWith) { return null; }
            public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders) { syncFiles = null; syncFolders = null; }
            public override Stream GetServerStream(string key) { return null; }
            public override void SetCategory(string primaryKey, int categoryId, bool isDir) { }
            public override void RemoveIndividualCategory(string primaryKey, int categoryId, bool isDir) { }
            public override void RemoveAllCategoryOf(int categoryId) { }
            public override string GetFileSyncGuid(SyncFile syncFile) { return null; }
            public override void SynchronizeFile(SyncFile syncFile) { }
            public override void UnSynchronizeFile(SyncFile syncFile) { }
            public override void ClearTempFolder() { }
            public override void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder) { files = null; folders = null; }
        }
    }
}
