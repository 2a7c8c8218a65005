/*
 * Syncs one SugarSync account through a chain of three background workers. The first gathers
 * edited local copies and the changes the store marks as pending. Unless only local changes are
 * being sent, the second lists the server and compares it with the store. The third applies both
 * sets of changes, and ten lists carry them from step to step. Server changes update only the
 * store and synchronized copies; local changes are sent through the SugarSync client. Between runs
 * the window reads and edits the store directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using GarraNor.Properties;
using SSClient.Net.SugarSync;

namespace GarraNor
{
    /// <summary>
    /// Keeps a SugarSync account in step with its local store, in the shape of the Box engine:
    /// items are keyed by their SugarSync id, their parent by DirId ("0" the top level), and a
    /// local insert carries a temporary Guid key until the server gives it an id.
    /// </summary>
    public class SugarSyncEngine : BaseSyncEngine
    {
        // The program's SugarSync application keys, as AddNewAccount signs in with them.
        private const string AccessKey = "YOUR_SUGARSYNC_ACCESS_KEY";
        private const string PrivateKey = "YOUR_SUGARSYNC_PRIVATE_KEY";
        private const string AppId = "YOUR_SUGARSYNC_APP_ID";

        /// <summary>
        /// Null until InitializeService signs in, and set back to null when signing in fails;
        /// GetServerStream and SSShareEntry check it before using it.
        /// </summary>
        private SugarSyncClient client;
        private readonly string refreshToken;
        public SugarSyncMetadataStore SugarSyncMetadataStore;
        /// <summary>
        /// The total size from the last QueryFilesAndFolders call; 0 until the first call.
        /// </summary>
        public long TotalStorage;
        public override event SyncCompletedHandler SyncCompleted;

        /// <summary>
        /// A flat listing from the last server enumeration; each item's DirId is the id of the
        /// folder it was listed in.
        /// </summary>
        private List<SugarSyncMetadataEntry> serverEntries;
        /// <summary>
        /// Changes found on the server; the ...ToLF methods write them into the store and into
        /// synchronized copies.
        /// </summary>
        private List<SugarSyncMetadataEntry> SSInsertList, SSUpdateList, SSDeleteList, SSRenameList, SSMoveList;
        /// <summary>
        /// Changes found locally; the ...ToSP methods send them to the server.
        /// </summary>
        private List<SugarSyncMetadataEntry> LFInsertList, LFUpdateList, LFDeleteList, LFRenameList, LFMoveList;

        /// <summary>
        /// password signs the engine in to the account; token is the refresh token the account was
        /// added with.
        /// </summary>
        public SugarSyncEngine(string localPath, StorageProvider provider, string password, string token)
        {
            CurrentProvider = provider;
            this.password = password;
            refreshToken = token;
            // Example: localPath "C:\App" with account "acct" gives
            // "C:/App/Storage/SugarSync/acct", with forward slashes throughout.
            storagePath = Path.Combine(Path.Combine(localPath, "Storage"), Path.Combine(CurrentProvider.Name, CurrentProvider.AccountName)).Replace('\\', '/');
            metadataPath = Path.Combine(Path.Combine(localPath, "Metadata_plus"), provider.Name + "-Metadata-" + provider.AccountName + ".sdf");
            SugarSyncMetadataStore = new SugarSyncMetadataStore(metadataPath, CurrentProvider);

            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork += (sender, e) =>
            {
                // Raised when a run starts, so the window can show that the engine is busy.
                OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
                enumerateLFDirectory();
                doLFMetadataComparison();
            };
            // ApplyChanges (SoloStart) sends local changes only; a full sync lists the server first.
            localFilesBgEnumerator.RunWorkerCompleted += (sender, e) => (SoloStart ? executeChangesBgWorker : providerBgEnumerator).RunWorkerAsync();
            providerBgEnumerator = new BackgroundWorker();
            // The server step; its completion always starts the apply step, even after a listing
            // error.
            providerBgEnumerator.DoWork += (sender, e) => enumerateSSDirectory();
            providerBgEnumerator.RunWorkerCompleted += (sender, e) => executeChangesBgWorker.RunWorkerAsync();
            executeChangesBgWorker = new BackgroundWorker();
            // Progress reports carry one UploadedSignal per created item, so handlers hear of each
            // insert while the run is still going.
            executeChangesBgWorker.WorkerReportsProgress = true;
            executeChangesBgWorker.DoWork += (sender, e) => executeChanges();
            executeChangesBgWorker.ProgressChanged += (sender, e) => RaiseSyncCompleted(e.UserState as UploadedSignal);
            // The null signal marks the end of the run.
            executeChangesBgWorker.RunWorkerCompleted += (sender, e) => RaiseSyncCompleted(null);

            // OpenFile, ClearTempFolder and enumerateLFDirectory expect the Temp folder.
            ZalneRioUtility.CreateLocalFolder(Path.Combine(storagePath, "Temp"), false);
        }

        /// <summary>
        /// A null signal means the run has ended: the counters go back to 0 and IsEngineBusy is
        /// raised again. A non-null signal only passes one upload on. Handlers get the same
        /// ErrorList and NotificationList either way.
        /// </summary>
        private void RaiseSyncCompleted(UploadedSignal signal)
        {
            if (signal == null)
            {
                currentIndexed = 0;
                currentUploaded = 0;
                OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            }
            if (SyncCompleted != null)
                SyncCompleted(this, ErrorList, NotificationList, signal);
        }

        /// <summary>
        /// Signs in with the account's password. A refusal ends the run with a connection error.
        /// </summary>
        protected override bool InitializeService()
        {
            // A thrown exception and a false from Authenticate both end in the same connection
            // error.
            try
            {
                client = new SugarSyncClient(CurrentProvider.AccountName, password, AccessKey, PrivateKey, AppId);
                if (client.Authenticate())
                    return true;
            }
            catch (Exception)
            {
            }
            // Cleared so that later callers sign in again instead of using a client the server
            // refused.
            client = null;
            ErrorList.Add(new SyncError(Resources.failedToConnectServer, CurrentProvider, Operation.Login, null));
            // Handlers hear of the failure at once through the null signal.
            RaiseSyncCompleted(null);
            return false;
        }

        #region enumeration and comparison
        protected override void clearAllChangeList()
        {
            // Each list gets a new instance, so nothing from an earlier run carries over.
            SSInsertList = new List<SugarSyncMetadataEntry>();
            SSUpdateList = new List<SugarSyncMetadataEntry>();
            SSDeleteList = new List<SugarSyncMetadataEntry>();
            SSRenameList = new List<SugarSyncMetadataEntry>();
            SSMoveList = new List<SugarSyncMetadataEntry>();
            LFInsertList = new List<SugarSyncMetadataEntry>();
            LFUpdateList = new List<SugarSyncMetadataEntry>();
            LFDeleteList = new List<SugarSyncMetadataEntry>();
            LFRenameList = new List<SugarSyncMetadataEntry>();
            LFMoveList = new List<SugarSyncMetadataEntry>();
        }

        /// <summary>
        /// Each synchronized copy (storagePath/guid) and opened copy (storagePath/Temp/guid) that
        /// was edited since its sidecar was written becomes a local update of its item.
        /// </summary>
        protected override void enumerateLFDirectory()
        {
            // Temp and TempMove are matched regardless of case and left out; Temp's own subfolders
            // are then added as opened copies. Example: storagePath/sABC and storagePath/Temp/nDEF
            // are checked, but storagePath/Temp itself is not.
            IEnumerable<string> copies = Directory.GetDirectories(storagePath)
                .Where(dir => string.Compare(Path.GetFileName(dir), "Temp", true) != 0 && string.Compare(Path.GetFileName(dir), "TempMove", true) != 0)
                .Concat(Directory.GetDirectories(Path.Combine(storagePath, "Temp")));
            foreach (string copy in copies)
            {
                FileInfo edited = isFileUpdated(copy);
                // An unedited copy skips both store lookups; an edited copy whose guid no row has
                // is ignored.
                string id = edited == null ? null : SugarSyncMetadataStore.GetIdFromGuid(Path.GetFileName(copy));
                SugarSyncMetadataEntry row = id == null ? null : SugarSyncMetadataStore.TryGetRow(id);
                if (row != null)
                    LFUpdateList.Add(new SugarSyncMetadataEntry(id, row.DirId, edited.LastWriteTime.Ticks, edited.Length, row.Name, false, row.IsShared, false, true, edited.FullName, false, false));
            }
        }

        /// <summary>
        /// A deleted row is only a delete; a row not yet on the server is an insert; otherwise it
        /// may be both renamed and moved.
        /// </summary>
        protected override void doLFMetadataComparison()
        {
            foreach (SugarSyncMetadataEntry entry in SugarSyncMetadataStore.GetChangedMetadataEntry())
            {
                // The checks run in order, so a deleted row counts as a delete even if it never
                // reached the server; deleteToSP then just drops it.
                if (entry.IsDeleted)
                    LFDeleteList.Add(entry);
                else if (!entry.OnServer)
                    LFInsertList.Add(entry);
                else
                {
                    // These are separate checks, so one entry can be both renamed and moved.
                    if (entry.IsRenamed)
                        LFRenameList.Add(entry);
                    if (entry.IsMoved)
                        LFMoveList.Add(entry);
                }
            }
        }

        private void enumerateSSDirectory()
        {
            OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            try
            {
                // Reset before listing so that entries from an earlier run are not compared again.
                serverEntries = new List<SugarSyncMetadataEntry>();
                enumerateSSDirectory("0", false);
                // On any failure the comparison is skipped, so a partial listing never turns
                // unseen rows into server deletes.
                doSSMetadataComparison();
            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError(Resources.failedToConnectServer, CurrentProvider, Operation.Login, null));
            }
        }

        /// <summary>
        /// Lists the account depth first; everything below a public folder counts as shared.
        /// </summary>
        private void enumerateSSDirectory(string folderId, bool parentIsShared)
        {
            // currentIndexed counts every listed item; the window is told once per folder, after
            // that folder's items.
            foreach (SugarSyncItem item in client.List(folderId))
            {
                currentIndexed++;
                // Example: a file in a non-public folder that sits under a public folder is stored
                // as shared.
                bool shared = parentIsShared || item.IsPublic;
                serverEntries.Add(new SugarSyncMetadataEntry(item.Id, folderId, item.Modified.Ticks, item.Size, item.Name, item.IsFolder, shared, false, true, "", false, false));
                if (item.IsFolder)
                    enumerateSSDirectory(item.Id, shared);
            }
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
        }

        /// <summary>
        /// An unknown id is a server insert. A new name or parent is taken from the server unless
        /// the same change is pending locally; a new time, length or share state is an update.
        /// Rows the listing no longer has are server deletes.
        /// </summary>
        private void doSSMetadataComparison()
        {
            // Loads the store's snapshot before GetDeletedEntry compares it with serverEntries
            // below.
            SugarSyncMetadataStore.LoadOldMetadataList();
            foreach (SugarSyncMetadataEntry item in serverEntries)
            {
                SugarSyncMetadataEntry row = SugarSyncMetadataStore.TryGetRow(item.Id);
                if (row == null)
                {
                    SSInsertList.Add(item);
                    continue;
                }
                // A pending local rename or move is left for renameToSP or moveToSP to send
                // instead of being overwritten by the server's value. One item can land in the
                // rename, move and update lists at once.
                if (row.Name != item.Name && !row.IsRenamed)
                    SSRenameList.Add(item);
                if (row.DirId != item.DirId && !row.IsMoved)
                    SSMoveList.Add(item);
                // Example: a row with Lmt 100 against a server Lmt of 120 gives an update even
                // when nothing else differs.
                if (row.Lmt != item.Lmt || row.Length != item.Length || row.IsShared != item.IsShared)
                    SSUpdateList.Add(item);
            }
            // Rows missing from serverEntries become deletes; this replaces the list instead of
            // adding to it.
            SSDeleteList = SugarSyncMetadataStore.GetDeletedEntry(serverEntries);
        }
        #endregion

        #region applying the changes
        /// <summary>
        /// Where both sides changed the same file, the newer change wins and a tie goes to the local
        /// copy. Deletes run first, then inserts, updates, renames and moves, each taking the
        /// server's change before sending the local one.
        /// </summary>
        private void executeChanges()
        {
            // Iterates over a copy because the loop removes items from LFUpdateList, which a
            // foreach over the list itself would not allow. Example: a local Lmt of 500 against a
            // server Lmt of 400 drops the server update, so the edit is uploaded. At 400 against
            // 500 the local edit is dropped and updateToLF applies the server version. Only the
            // two update lists are weighed against each other here.
            foreach (SugarSyncMetadataEntry local in LFUpdateList.ToList())
            {
                SugarSyncMetadataEntry server = SSUpdateList.FirstOrDefault(item => item.Id == local.Id);
                if (server != null)
                {
                    if (local.Lmt >= server.Lmt)
                        SSUpdateList.Remove(server);
                    else
                        LFUpdateList.Remove(local);
                }
            }
            deleteToLF();
            deleteToSP();
            insertToLF();
            insertToSP();
            updateToLF();
            updateToSP();
            renameToLF();
            renameToSP();
            moveToLF();
            moveToSP();
        }

        protected override void deleteToLF()
        {
            // Each row the server no longer lists is removed from the store.
            foreach (SugarSyncMetadataEntry item in SSDeleteList)
                SugarSyncMetadataStore.DeleteSugarSyncEntry(item.Id);
        }

        /// <summary>
        /// An item gone from the server already, e.g. with its folder, counts as deleted.
        /// </summary>
        protected override void deleteToSP()
        {
            foreach (SugarSyncMetadataEntry item in LFDeleteList)
            {
                // The checks short-circuit. A row never sent to the server is simply dropped;
                // otherwise a successful delete, or a later Get that finds nothing, also drops the
                // row.
                if (!item.OnServer || client.Delete(item.Id) || client.Get(item.Id) == null)
                    SugarSyncMetadataStore.DeleteSugarSyncEntry(item.Id);
                else
                    ErrorList.Add(new SyncError(Resources.unableToDelete, CurrentProvider, Operation.UploadDelete, item.Name));
            }
        }

        protected override void insertToLF()
        {
            // Rows are written with the server's values and no local path; no file is downloaded
            // here, since OpenFile or SynchronizeFile makes the copy later.
            foreach (SugarSyncMetadataEntry item in SSInsertList)
                SugarSyncMetadataStore.InsertSugarSyncEntry(item.Id, item.DirId, item.Lmt, item.Length, item.IsDir, item.Name, item.IsShared, false, true, "");
        }

        /// <summary>
        /// Folders are created first, shortest local path first so that a parent is always on the
        /// server before its children; each created item's temporary key becomes its id in the
        /// store, and in its children's DirId.
        /// </summary>
        protected override void insertToSP()
        {
            // Example: folders "C:/x" and "C:/x/y" go first, in that order, and every file comes
            // after all the folders.
            foreach (SugarSyncMetadataEntry item in LFInsertList.OrderBy(item => item.IsDir ? 0 : 1).ThenBy(item => (item.ClientPath ?? "").Length))
            {
                // The parent is read again from the store instead of from the entry, so a parent
                // created earlier in this loop supplies its committed id.
                string dirId = SugarSyncMetadataStore.TryGetRow(item.Id).DirId;
                SugarSyncItem created = null;
                try
                {
                    if (item.IsDir)
                        created = client.CreateFolder(dirId, item.Name);
                    else
                    {
                        using (Stream content = File.OpenRead(item.ClientPath))
                            created = client.Upload(dirId, item.Name, content);
                    }
                }
                catch (Exception)
                {
                }
                // Exceptions are swallowed above, so a null result covers both a refused call and
                // a thrown one; the item is skipped with an error.
                if (created == null)
                {
                    ErrorList.Add(new SyncError(item.IsDir ? Resources.failedToCreateFolder : Resources.failedToUpload, CurrentProvider, Operation.UploadInsert, item.ClientPath));
                    continue;
                }
                currentUploaded++;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                // The id is committed before the row is updated, because the update and ResetFlags
                // look the row up by the new id.
                SugarSyncMetadataStore.CommitId(item.Id, created.Id);
                SugarSyncMetadataStore.UpdateSugarSyncEntry(created.Id, created.ParentId, created.Modified.Ticks, created.Size, created.Name, created.IsPublic);
                SugarSyncMetadataStore.ResetFlags(created.Id);
                // Carries the temporary key and the new id, so that the window can swap the key of
                // the item it shows.
                executeChangesBgWorker.ReportProgress(0, new UploadedSignal(item.Id, true, created.Id));
            }
        }

        /// <summary>
        /// A synchronized copy is downloaded again; every other item only takes the new values.
        /// </summary>
        protected override void updateToLF()
        {
            foreach (SugarSyncMetadataEntry item in SSUpdateList)
            {
                string guid = SugarSyncMetadataStore.GetFileSyncGuid(item.Id);
                // Example: a guid starting with "s" is downloaded again; an "n" copy in Temp, or
                // no copy at all, only gets its row updated.
                if (!item.IsDir && GuidManager.IsSyncGuid(guid))
                {
                    string copy = Path.Combine(Path.Combine(storagePath, guid), ZalneRioUtility.RemoveIllegalChar(item.Name));
                    try
                    {
                        // Recreates the guid folder if it has gone; File.Create overwrites the
                        // existing copy.
                        Directory.CreateDirectory(Path.GetDirectoryName(copy));
                        using (Stream file = File.Create(copy))
                            client.Download(item.Id, file);
                        // The sidecar is rewritten so that the downloaded copy is not taken for a
                        // local edit on the next run.
                        ClientFileMetadataManager.UpdateMetadata(guid, copy);
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Resources.failedToUpdateDesktop, CurrentProvider, Operation.DownloadUpdate, item.Name));
                        // Skipping the row update keeps the old Lmt, so the next server comparison
                        // finds the change again.
                        continue;
                    }
                }
                SugarSyncMetadataStore.UpdateSugarSyncEntry(item.Id, item.DirId, item.Lmt, item.Length, item.Name, item.IsShared);
            }
        }

        protected override void updateToSP()
        {
            foreach (SugarSyncMetadataEntry item in LFUpdateList)
            {
                try
                {
                    SugarSyncItem updated;
                    using (Stream content = File.OpenRead(item.ClientPath))
                        updated = client.UploadVersion(item.Id, content);
                    // The sidecar and the row take the uploaded state and the server's returned
                    // values, so neither side sees this change again on the next run.
                    ClientFileMetadataManager.UpdateMetadata(SugarSyncMetadataStore.GetFileSyncGuid(item.Id), item.ClientPath);
                    SugarSyncMetadataStore.UpdateSugarSyncEntry(item.Id, updated.ParentId, updated.Modified.Ticks, updated.Size, updated.Name, updated.IsPublic);
                }
                catch (Exception)
                {
                    // Any failure, including one while updating the store, is reported as a failed
                    // update.
                    ErrorList.Add(new SyncError(Resources.failedToUpdate, CurrentProvider, Operation.UploadUpdate, item.Name));
                }
            }
        }

        protected override void renameToLF()
        {
            // The store takes every value of the server item, not just its name; moveToLF does the
            // same for moves.
            foreach (SugarSyncMetadataEntry item in SSRenameList)
                SugarSyncMetadataStore.UpdateSugarSyncEntry(item.Id, item.DirId, item.Lmt, item.Length, item.Name, item.IsShared);
        }

        protected override void renameToSP()
        {
            foreach (SugarSyncMetadataEntry item in LFRenameList)
            {
                // The pending mark is cleared only after the server accepts; when the server
                // refuses, the row is left unchanged.
                if (client.Rename(item.Id, item.Name))
                    SugarSyncMetadataStore.ResetFlags(item.Id);
                else
                    ErrorList.Add(new SyncError(Resources.failedToRename, CurrentProvider, Operation.UploadRename, item.Name));
            }
        }

        protected override void moveToLF()
        {
            foreach (SugarSyncMetadataEntry item in SSMoveList)
                SugarSyncMetadataStore.UpdateSugarSyncEntry(item.Id, item.DirId, item.Lmt, item.Length, item.Name, item.IsShared);
        }

        protected override void moveToSP()
        {
            foreach (SugarSyncMetadataEntry item in LFMoveList)
            {
                // As with renames, the flags are cleared only when the server accepts the move.
                if (client.Move(item.Id, item.DirId))
                    SugarSyncMetadataStore.ResetFlags(item.Id);
                else
                    ErrorList.Add(new SyncError(Resources.failedToMove, CurrentProvider, Operation.UploadMove, item.Name));
            }
        }
        #endregion

        #region what the window reads
        public override void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder)
        {
            // ignoreFolder queries the whole account, and the store receives a null folder.
            if (ignoreFolder)
                folder = null;
            // A folder from another account gives empty lists. provider is compared by reference,
            // so a provider is accepted only when it is this engine's own instance.
            if ((folder != null && (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name))
                || (provider != null && provider != CurrentProvider))
            {
                files = new List<SyncFile>();
                folders = new List<SyncFolder>();
                return;
            }
            // The store fills TotalStorage, and StorageSize receives a copy of it.
            SugarSyncMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders, ignoreFolder, out TotalStorage);
            StorageSize = TotalStorage;
        }

        /// <summary>
        /// Answers from the last query without asking the server.
        /// </summary>
        protected override long GetStorageSize()
        {
            return TotalStorage;
        }

        public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            // Only the folder's account is checked here; a null folder searches the whole account.
            if (folder != null && (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name))
            {
                syncFiles = new List<SyncFile>();
                syncFolders = new List<SyncFolder>();
                return;
            }
            SugarSyncMetadataStore.SearchFileAndFolderEntry(keyword, folder, out syncFiles, out syncFolders);
        }

        public override List<SyncFile> GetSyncFiles()
        {
            return SugarSyncMetadataStore.GetAllSyncFiles();
        }

        public override SyncFile GetSyncFile(string key)
        {
            return SugarSyncMetadataStore.GetSyncFile(key);
        }

        public override SyncFolder GetSyncFolder(string key)
        {
            return SugarSyncMetadataStore.GetSyncFolder(key);
        }

        public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            // A null selection means the top level, which is listed under the id "0".
            return SugarSyncMetadataStore.GetLayerSyncFolders(selectedFolder == null ? "0" : ((SugarSyncFolder)selectedFolder).Id);
        }

        public override Stream GetServerStream(string key)
        {
            // Signs in lazily for callers outside a run.
            if (client == null)
                InitializeService();
            // The whole file is buffered in memory; Position is reset so that the caller reads
            // from the start.
            MemoryStream content = new MemoryStream();
            client.Download(key, content);
            content.Position = 0;
            return content;
        }
        #endregion

        #region what the window changes
        public override void ClientInsertFile(string sourceKey, string destKey)
        {
            FileInfo file = new FileInfo(sourceKey);
            // A new Guid string is the temporary key and destKey the parent's id; the row carries
            // the local path for insertToSP to upload.
            SugarSyncMetadataStore.InsertSugarSyncEntry(Guid.NewGuid().ToString(), destKey, file.LastWriteTime.Ticks, file.Length, false, file.Name, false, true, false, sourceKey);
        }

        /// <summary>
        /// A local folder is added with its non-hidden content under syncFolderWithoutTitle (the
        /// top level for null); any other name is the window's new folder, whose placeholder gives
        /// the key and the parent.
        /// </summary>
        public override void ClientInsertFolder(string folderName, SyncFolder syncFolderWithoutTitle)
        {
            SugarSyncFolder folder = syncFolderWithoutTitle as SugarSyncFolder;
            if (!Directory.Exists(folderName))
            {
                // Here the placeholder supplies both key and parent, and folderName serves as both
                // the name and the client path.
                SugarSyncMetadataStore.InsertSugarSyncEntry(folder.Id, folder.DirId, 0, 0, true, folderName, false, true, false, folderName);
                return;
            }
            // A hidden folder is skipped together with everything inside it.
            if (ZalneRioUtility.IsHidden(folderName))
                return;
            string key = Guid.NewGuid().ToString();
            // A null parent puts the folder at the top level, "0".
            SugarSyncMetadataStore.InsertSugarSyncEntry(key, folder == null ? "0" : folder.Id, 0, 0, true, Path.GetFileName(folderName), false, true, false, folderName);
            foreach (string dir in Directory.GetDirectories(folderName))
                ClientInsertFolder(dir, new SugarSyncFolder(key, null, null, CurrentProvider, 0, false, null, false));
            foreach (string file in Directory.GetFiles(folderName).Where(file => !ZalneRioUtility.IsHidden(file)))
                ClientInsertFile(file, key);
        }

        public override void ClientRenameFileAndFolder(string primaryKey, string newName)
        {
            SugarSyncMetadataStore.RenameSugarSyncEntry(primaryKey, newName);
        }

        public override void ClientMoveFileAndFolder(string sourceId, string destId)
        {
            SugarSyncMetadataStore.MoveSugarSyncEntry(sourceId, destId);
        }

        /// <summary>
        /// A folder is marked deleted with everything below it.
        /// </summary>
        public override void ClientDeleteFileAndFolder(object obj)
        {
            SugarSyncFolder folder = obj as SugarSyncFolder;
            if (folder != null)
            {
                // Only rows are marked here; nothing reaches the server until deleteToSP runs.
                SugarSyncMetadataStore.MarkDeleteSugarSyncEntry(folder.Id);
                foreach (object child in SugarSyncMetadataStore.GetChildrenOf(folder.Id))
                    SugarSyncMetadataStore.MarkDeleteSugarSyncEntry(child is SugarSyncFile ? ((SugarSyncFile)child).Id : ((SugarSyncFolder)child).Id);
            }
            else if (obj is SugarSyncFile)
                SugarSyncMetadataStore.MarkDeleteSugarSyncEntry(((SugarSyncFile)obj).Id);
        }

        /// <summary>
        /// Whether the id (null or "0") is the account's top level, which holds only the sync folders.
        /// </summary>
        public bool IsWorkSpaceEntry(string id)
        {
            return id == null || id == "0";
        }

        public override void UpdateCredential(string password)
        {
            // Takes effect at the next sign-in, because the existing client keeps the old
            // password.
            this.password = password;
        }

        /// <summary>
        /// The public link of the file, for the window to mail; null for a folder or when the server
        /// gives none.
        /// </summary>
        public string SSShareEntry(string id, bool isFolder)
        {
            if (isFolder)
                return null;
            if (client == null && !InitializeService())
                return null;
            // When a link is made, the row is marked shared right away, without waiting for the
            // next server listing.
            string link = client.PublishLink(id);
            SugarSyncMetadataEntry row = SugarSyncMetadataStore.TryGetRow(id);
            if (link != null && row != null)
                SugarSyncMetadataStore.UpdateSugarSyncEntry(id, row.DirId, row.Lmt, row.Length, row.Name, true);
            return link;
        }
        #endregion

        #region local copies
        public override string GetFileSyncGuid(SyncFile syncFile)
        {
            return SugarSyncMetadataStore.GetFileSyncGuid(((SugarSyncFile)syncFile).Id);
        }

        /// <summary>
        /// The file's local copy, downloaded when missing: a synchronized copy stays in
        /// storagePath/guid, any other copy goes to storagePath/Temp/guid.
        /// </summary>
        public override string OpenFile(SyncFile syncFile, bool openWith)
        {
            SugarSyncFile file = (SugarSyncFile)syncFile;
            string guid = GetFileSyncGuid(file);
            bool synced = GuidManager.IsSyncGuid(guid);
            // A missing guid gives no folder, so the file is downloaded.
            string folder = string.IsNullOrEmpty(guid) ? null : (synced ? Path.Combine(storagePath, guid) : Path.Combine(Path.Combine(storagePath, "Temp"), guid));
            // An existing copy is reused only when its guid folder is still on disk and holds a
            // file.
            string path = folder != null && Directory.Exists(folder) ? GetFileInGuidFolder(folder) : null;
            if (path == null)
            {
                // The new copy is of the same kind as the old guid; with no guid at all it becomes
                // an opened copy in Temp.
                guid = synced ? GuidManager.GenSyncedGuid() : GuidManager.GenNonSyncedGuid();
                folder = synced ? Path.Combine(storagePath, guid) : Path.Combine(Path.Combine(storagePath, "Temp"), guid);
                ZalneRioUtility.CreateLocalFolder(folder, false);
                path = Path.Combine(folder, ZalneRioUtility.RemoveIllegalChar(file.FileName));
                if (!Path.HasExtension(path))
                    path = path + "." + file.Type;
                using (Stream content = GetServerStream(file.Id))
                using (Stream copy = File.Create(path))
                    ZalneRioUtility.CopyStream(content, copy);
                // The guid and sidecar are written after the download, so later checks compare
                // against the downloaded state.
                SugarSyncMetadataStore.SetGuid(guid, file.Id);
                ClientFileMetadataManager.SetMetadata(path, guid);
            }
            if (openWith)
                Process.Start(new ProcessStartInfo("rundll32.exe") { UseShellExecute = true, Arguments = "shell32.dll, OpenAs_RunDLL " + path });
            else
                Process.Start(path);
            return path;
        }

        /// <summary>
        /// Downloads the file into a synchronized copy on a worker of its own.
        /// </summary>
        public override void SynchronizeFile(SyncFile syncFile)
        {
            BackgroundWorker download = new BackgroundWorker();
            download.DoWork += (sender, e) =>
            {
                SugarSyncFile file = (SugarSyncFile)syncFile;
                // A new synchronized guid is always made, whatever guid the file had before.
                string guid = GuidManager.GenSyncedGuid();
                string folder = Path.Combine(storagePath, guid);
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, ZalneRioUtility.RemoveIllegalChar(file.FileName));
                using (Stream content = GetServerStream(file.Id))
                using (Stream copy = File.Create(path))
                    ZalneRioUtility.CopyStream(content, copy);
                ClientFileMetadataManager.SetMetadata(path, guid);
                SugarSyncMetadataStore.SetGuid(guid, file.Id);
            };
            download.RunWorkerAsync();
        }

        public override void UnSynchronizeFile(SyncFile syncFile)
        {
            // Read before RemoveGuid, because the store no longer has the guid afterwards.
            string guid = GetFileSyncGuid(syncFile);
            SugarSyncMetadataStore.RemoveGuid(((SugarSyncFile)syncFile).Id);
            // Only a folder directly under storagePath is removed; an opened copy in Temp is left
            // for ClearTempFolder.
            if (!string.IsNullOrEmpty(guid) && Directory.Exists(Path.Combine(storagePath, guid)))
                ZalneRioUtility.DeleteDirectory(Path.Combine(storagePath, guid));
        }

        /// <summary>
        /// Removes each opened copy that was not edited since it was downloaded.
        /// </summary>
        public override void ClearTempFolder()
        {
            foreach (string copy in Directory.GetDirectories(Path.Combine(storagePath, "Temp")))
            {
                // An edited copy that still has its sidecar is kept, since its edit has yet to be
                // uploaded.
                if (isFileUpdated(copy) != null && File.Exists(Path.Combine(copy, Path.GetFileName(copy) + ".meta")))
                    continue;
                try
                {
                    // The folder is deleted before the guid is removed, so a failed delete leaves
                    // the row pointing at the copy.
                    ZalneRioUtility.DeleteDirectory(copy);
                    string id = SugarSyncMetadataStore.GetIdFromGuid(Path.GetFileName(copy));
                    if (id != null)
                        SugarSyncMetadataStore.RemoveGuid(id);
                }
                catch (IOException)
                {
                }
            }
        }
        #endregion

        #region categories
        /// <summary>
        /// A folder passes the category to everything below it.
        /// </summary>
        public override void SetCategory(string primaryKey, int categoryId, bool isDir)
        {
            SugarSyncMetadataStore.SetCategory(primaryKey, categoryId);
            if (isDir)
            {
                // Every item that GetChildrenOf returns gets the same category.
                foreach (object child in SugarSyncMetadataStore.GetChildrenOf(primaryKey))
                    SugarSyncMetadataStore.SetCategory(child is SugarSyncFile ? ((SugarSyncFile)child).Id : ((SugarSyncFolder)child).Id, categoryId);
            }
        }

        public override void RemoveIndividualCategory(string primaryKey, int categoryId, bool isDir)
        {
            SugarSyncMetadataStore.DeleteCategory(primaryKey, categoryId);
            if (isDir)
            {
                foreach (object child in SugarSyncMetadataStore.GetChildrenOf(primaryKey))
                    SugarSyncMetadataStore.DeleteCategory(child is SugarSyncFile ? ((SugarSyncFile)child).Id : ((SugarSyncFolder)child).Id, categoryId);
            }
        }

        public override void RemoveAllCategoryOf(int categoryId)
        {
            // isDir is false because every file and folder is visited anyway, so the children need
            // not be walked again.
            foreach (SyncFile file in GetSyncFiles())
                RemoveIndividualCategory(((SugarSyncFile)file).Id, categoryId, false);
            foreach (SyncFolder folder in SugarSyncMetadataStore.GetAllSyncFolders())
                RemoveIndividualCategory(((SugarSyncFolder)folder).Id, categoryId, false);
        }
        #endregion

        /// <summary>
        /// The SugarSync client takes no proxy.
        /// </summary>
        protected override void SetProxySetting(WebProxy webProxy)
        {
        }

        public override void CloseMetadataConnection()
        {
            SugarSyncMetadataStore.CloseStoreConnection();
        }

        /// <summary>
        /// Does nothing here; a run that is under way goes on to its end.
        /// </summary>
        public override void StopSync()
        {
        }
    }
}
