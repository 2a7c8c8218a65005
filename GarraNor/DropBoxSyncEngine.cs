/*
 * Keeps a local cache of one Dropbox account in step with the server through SharpBox, with a
 * metadata store file holding the last known state of every entry. A sync pass chains three
 * BackgroundWorkers: the local worker gathers edited files and flagged store rows, the server
 * worker (skipped when SoloStart is set) walks the Dropbox tree and compares it with the store,
 * and the execute worker settles update conflicts and applies deletes, inserts, updates, renames
 * and moves in both directions. The ten change lists are fields shared by these workers and are
 * created by clearAllChangeList. The UI reaches the same store for queries, opening files,
 * renames, moves, deletes and categories, and hears about uploads and completion through
 * SyncCompleted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using AppLimit.CloudComputing.SharpBox;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;
using AppLimit.CloudComputing.SharpBox.DropBox;
using GarraNor.Properties;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Net;
using AppLimit.CloudComputing.SharpBox.Common.Net.Web;

namespace GarraNor
{
    /// <summary>
    /// Dropbox engine on top of BaseSyncEngine; storagePath, metadataPath, password, the three
    /// worker fields, ErrorList, NotificationList and the progress counters are declared in the
    /// base class, since this class is not partial.
    /// </summary>
    public class DropBoxSyncEngine : BaseSyncEngine
    {
        /// <summary>
        /// Serialized access token; InitializeService replaces the constructor's value with bytes
        /// read from SecurityManager before deserializing it.
        /// </summary>
        private Stream streamToken;

        private DropBoxCredentials credentials;
        private AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox.DropBoxConfiguration configuration;
        /// <summary>
        /// Open SharpBox session, null until InitializeService runs; OpenFile and SynchronizeFile
        /// open it on demand, while the enumeration and apply methods call it directly.
        /// </summary>
        private CloudStorage storage;
        /// <summary>
        /// Server root folder, fetched again at the start of each server enumeration and used as
        /// the start of the recursive walk.
        /// </summary>
        private ICloudDirectoryEntry root;

        /// <summary>
        /// Token deserialized from streamToken and passed to storage.Open.
        /// </summary>
        private ICloudStorageAccessToken accessToken;

        /// <summary>
        /// Backing delegate for SyncCompleted; invoked once per reported upload and once when the
        /// execute worker finishes.
        /// </summary>
        private SyncCompletedHandler syncCompletedEvent;

        #region Metadata
        /// <summary>
        /// Store over the .sdf file at metadataPath, shared by the workers and by every UI query
        /// and edit method.
        /// </summary>
        public DropBoxMetadataStore DropBoxMetadataStore;
        #endregion

        #region Use in DoWork
        /// <summary>
        /// Store rows reported as changed locally, read at the start of the local pass and sorted
        /// into the LF lists by doLFMetadataComparison.
        /// </summary>
        private List<DropBoxMetadataEntry> changedEntry;
        /// <summary>
        /// Flat list of every server file and folder found in one walk, in depth-first order with
        /// each folder before its contents.
        /// </summary>
        private List<DropBoxMetadataEntry> dropBoxEnumeratedResultList;

        /// <summary>
        /// DB lists hold server-side changes that are written into the store; LF lists hold local
        /// changes that are pushed to the server.
        /// </summary>
        private List<DropBoxMetadataEntry> DBInsertList;
        private List<DropBoxMetadataEntry> DBUpdateList;
        private List<DropBoxMetadataEntry> DBDeleteList;
        private List<DropBoxMetadataEntry> DBRenameList;
        private List<DropBoxMetadataEntry> DBMoveList;

        /// <summary>
        /// An entry can sit in both LFRenameList and LFMoveList when its row is both renamed and
        /// moved.
        /// </summary>
        private List<DropBoxMetadataEntry> LFInsertList;
        private List<DropBoxMetadataEntry> LFUpdateList;
        private List<DropBoxMetadataEntry> LFDeleteList;
        private List<DropBoxMetadataEntry> LFRenameList;
        private List<DropBoxMetadataEntry> LFMoveList;
        #endregion

        /// <summary>
        /// Total size filled as an out value by the store's query and returned by GetStorageSize;
        /// zero until the first query.
        /// </summary>
        public long TotalStorage;

        /// <summary>
        /// Lock-free add and remove: each reads the current delegate, builds the combined or
        /// reduced one, and swaps it in with CompareExchange only if the field still holds what was
        /// read, retrying otherwise so concurrent subscribers are not lost.
        /// </summary>
        public override event SyncCompletedHandler SyncCompleted
        {
            add
            {
                SyncCompletedHandler syncCompletedHandler = syncCompletedEvent;
                SyncCompletedHandler previousSyncCompletedHandler;
                do
                {
                    previousSyncCompletedHandler = syncCompletedHandler;
                    SyncCompletedHandler newSyncCompletedHandler = (SyncCompletedHandler)Delegate.Combine(previousSyncCompletedHandler, value);
                    syncCompletedHandler = Interlocked.CompareExchange<SyncCompletedHandler>(ref syncCompletedEvent, newSyncCompletedHandler, previousSyncCompletedHandler);
                } while ((object)syncCompletedHandler != (object)previousSyncCompletedHandler);
            }
            remove
            {
                SyncCompletedHandler syncCompletedHandler = syncCompletedEvent;
                SyncCompletedHandler previousSyncCompletedHandler;
                do
                {
                    previousSyncCompletedHandler = syncCompletedHandler;
                    SyncCompletedHandler newSyncCompletedHandler = (SyncCompletedHandler)Delegate.Remove(previousSyncCompletedHandler, value);
                    syncCompletedHandler = Interlocked.CompareExchange<SyncCompletedHandler>(ref syncCompletedEvent, newSyncCompletedHandler, previousSyncCompletedHandler);
                } while ((object)syncCompletedHandler != (object)previousSyncCompletedHandler);
            }
        }
        
        /// <summary>
        /// Sets the proxy, builds the account's storage and metadata paths, opens the store and
        /// wires the three workers; no server connection is made here.
        /// </summary>
        public DropBoxSyncEngine(string localPath, StorageProvider provider, string password, Stream token,string proxySetting)
        {
            // The proxy is applied only when GetProxy turns the setting into a WebProxy; any other
            // result leaves the global SharpBox settings as they are.
            if (!string.IsNullOrEmpty(proxySetting))
            {
                WebProxy webProxy = GetProxy(proxySetting) as WebProxy;
                if (webProxy != null)
                    SetProxySetting(webProxy);
            }

            streamToken = token;

            CurrentProvider = provider;
            // With localPath "C:\Data", provider Name "DropBox" and AccountName "acc", this gives
            // "C:/Data/Storage/DropBox/acc", since every backslash is replaced.
            storagePath = Path.Combine(Path.Combine(localPath, "Storage"), Path.Combine(CurrentProvider.Name, CurrentProvider.AccountName)).Replace('\\', '/');
            this.password = password;
            // Unlike storagePath this keeps native separators; the file name is
            // "<Name>-Metadata-<AccountName>.sdf" inside "Metadata_plus".
            metadataPath = System.IO.Path.Combine(System.IO.Path.Combine(localPath, "Metadata_plus"), provider.Name + "-Metadata-" + provider.AccountName + ".sdf");

            DropBoxMetadataStore = new DropBoxMetadataStore(metadataPath, CurrentProvider);

            // Local worker: its completion starts either the server worker or, when SoloStart is
            // set, the execute worker directly.
            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork += new DoWorkEventHandler(localFilesBgEnumerator_DoWork);
            localFilesBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(localFilesBgEnumerator_RunWorkerCompleted);

            // Server worker: supports cancellation and starts the execute worker when it
            // completes.
            providerBgEnumerator = new BackgroundWorker();
            providerBgEnumerator.DoWork += new DoWorkEventHandler(dropBoxBgEnumerator_DoWork);
            providerBgEnumerator.WorkerSupportsCancellation = true;
            providerBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(dropBoxBgEnumerator_RunWorkerCompleted);
            
            // Execute worker: reports progress so each uploaded file reaches SyncCompleted while
            // the pass is still running.
            executeChangesBgWorker = new BackgroundWorker();
            executeChangesBgWorker.DoWork += new DoWorkEventHandler(executeChangesBgWorker_DoWork);
            executeChangesBgWorker.WorkerSupportsCancellation = true;
            executeChangesBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(executeChangesBgWorker_RunWorkerCompleted);
            executeChangesBgWorker.ProgressChanged += new ProgressChangedEventHandler(executeChangesBgWorker_ProgressChanged);
            executeChangesBgWorker.WorkerReportsProgress = true;
            // The Temp folder is made here because OpenFile, enumerateLFDirectory and
            // ClearTempFolder list or write into it.
            ZalneRioUtility.CreateLocalFolder(Path.Combine(storagePath, "Temp"), false);
        }

        /// <summary>
        /// Runs on the worker's synchronization context for each ReportProgress call and forwards
        /// the UploadedSignal with the current error and notification lists.
        /// </summary>
        private void executeChangesBgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            syncCompletedEvent(this, ErrorList, NotificationList, e.UserState as UploadedSignal);
        }

        /// <summary>
        /// detect the active files
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void localFilesBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            // The changed rows must be loaded before doLFMetadataComparison, which iterates
            // changedEntry; enumerateLFDirectory runs between them and fills LFUpdateList.
            base.OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            changedEntry = DropBoxMetadataStore.GetChangedMetadataEntry();
            enumerateLFDirectory();
            doLFMetadataComparison();
        }

        /// <summary>
        /// When SoloStart is set the server walk is skipped and only local changes plus whatever
        /// the DB lists already hold are applied; the IsBusy checks keep RunWorkerAsync from being
        /// called on a worker that is still running.
        /// </summary>
        private void localFilesBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!SoloStart)
            {
                if (!providerBgEnumerator.IsBusy)
                {
                    providerBgEnumerator.RunWorkerAsync();
                }
            }
            else
            {
                if (!executeChangesBgWorker.IsBusy)
                {
                    executeChangesBgWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// detect the servers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dropBoxBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            // Progress counter restarts at zero for each server walk and grows by one per entry
            // visited.
            currentIndexed = 0;
            base.OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));

            try
            {
                // Any exception in the walk, including one from a session that was never opened,
                // becomes a single failedToConnectServer error; the worker still completes
                // normally and the execute worker still runs.
                root = storage.GetRoot();
                if (root != null)
                {
                    // A fresh list per walk, so entries from an earlier pass are not compared
                    // again.
                    dropBoxEnumeratedResultList = new List<DropBoxMetadataEntry>();
                    enumerateDBDirectory(root, false);
                    doDBMetadataComparison();
                }
            }
            catch
            {
                ErrorList.Add(new SyncError(Resources.failedToConnectServer, CurrentProvider, Operation.Instantiate, null));
            }
        }

        /// <summary>
        /// Loads the old metadata snapshot, then queues each server entry missing from the store as
        /// an insert and each whose Lmt or Length differs as an update; for example "/a.txt" stored
        /// with Lmt 100 and Length 5 but found with Length 6 is queued as an update. Deletes are
        /// whatever the store reports as absent from the enumerated list.
        /// </summary>
        private void doDBMetadataComparison()
        {
            DropBoxMetadataEntry oldEntry = null;

            DropBoxMetadataStore.LoadOldMetadataList();
            foreach (DropBoxMetadataEntry entry in dropBoxEnumeratedResultList)
            {
                oldEntry = DropBoxMetadataStore.TryGetRow(entry.RelativeName);
                if (oldEntry == null)
                {
                    // Relies on DBInsertList and DBUpdateList having been created by
                    // clearAllChangeList, since Add is called without creating them.
                    DBInsertList.Add(entry);
                }
                else
                {
                    if (oldEntry.Lmt != entry.Lmt || oldEntry.Length != entry.Length)
                    {
                        DBUpdateList.Add(entry);
                    }
                }
            }
            DBDeleteList = DropBoxMetadataStore.GetDeletedEntry(dropBoxEnumeratedResultList);
        }

        /// <summary>
        /// Depth-first walk that adds each folder before descending into it, so parents precede
        /// children in dropBoxEnumeratedResultList. A folder is shared when its parent is shared or
        /// its "icon" property is "folder_user" or "folder_public"; files take the parent's flag.
        /// </summary>
        private void enumerateDBDirectory(ICloudDirectoryEntry folder, bool parentIsShared)
        {
            //index each entry from the root directory
            base.OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));

            // The property change above fires once per folder visited, while currentIndexed grows
            // by one per entry inside it.
            foreach (ICloudFileSystemEntry entry in folder)
            {
                currentIndexed++;
                if (entry is ICloudDirectoryEntry)
                {
                    string icon = entry.GetPropertyValue("icon");
                    bool isShared = false;
                    if (parentIsShared)
                    {
                        isShared = true;
                    }
                    else
                    {
                        if (icon == "folder_user" || icon == "folder_public")
                        {
                            isShared = true;
                        }
                    }
                    // Arguments in order: no Id yet, cleaned path, server ticks, length, IsFolder
                    // true, shared flag, not deleted, on server, no client path, not renamed, not
                    // moved, no hash.
                    dropBoxEnumeratedResultList.Add(new DropBoxMetadataEntry(null, eliminateIllegalPathString(entry.GetPropertyValue("path")), entry.Modified.Ticks, entry.Length, true, isShared, false, true, "", false, false, null));
                    enumerateDBDirectory(entry as ICloudDirectoryEntry, isShared);
                }
                else
                {
                    dropBoxEnumeratedResultList.Add(new DropBoxMetadataEntry(null, eliminateIllegalPathString(entry.GetPropertyValue("path")), entry.Modified.Ticks, entry.Length, false, parentIsShared, false, true, "", false, false, null));
                }
            }
        }

        /// <summary>
        /// Cleans each '/'-separated segment of a server path and rejoins them; "/Docs/a.txt"
        /// splits into an empty first segment, "Docs" and "a.txt", each is cleaned and followed by
        /// '/', and the final slash is removed again.
        /// </summary>
        private string eliminateIllegalPathString(string relativeName)
        {
            string[] relativeNameArray = relativeName.Split('/');
            StringBuilder sb = new StringBuilder();
            foreach (string name in relativeNameArray)
            {
                sb.AppendFormat("{0}/", ZalneRioUtility.RemoveIllegalChar(name));
            }
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        /// <summary>
        /// Hash-driven walk: a folder whose "hash" property equals the stored Hash returns at once
        /// and skips its whole subtree; otherwise the folder is queued as an insert or update
        /// carrying the new hash, its subfolders are walked recursively and its files are compared
        /// by Length, Lmt and shared flag.
        /// </summary>
        private void GetChanges(ICloudDirectoryEntry folder, bool parentIsShared)
        {
            #region The change of directory it self
            string directoryHash = null;
            string sameDirectoryHash = null;

            // The loop exits on its first pass, so directoryHash is still null below and the hash
            // comparison runs for every folder reached.
            foreach (ICloudFileSystemEntry entry in folder)
            {
                break;
            }

            if (directoryHash == null)
            {
                directoryHash = folder.GetPropertyValue("hash");

                DropBoxMetadataEntry sameDirEntry = DropBoxMetadataStore.TryGetRow(folder.GetPropertyValue("path"));
                sameDirectoryHash = (sameDirEntry == null) ? null : sameDirEntry.Hash;
                // A folder whose hash matches the stored one is treated as unchanged together with
                // everything under it.
                if (directoryHash == sameDirectoryHash)
                {
                    return;
                }
                else
                {
                    if (sameDirEntry == null)
                    {
                        DBInsertList.Add(new DropBoxMetadataEntry(null, folder.GetPropertyValue("path"), folder.Modified.Ticks, folder.Length, true, parentIsShared, false, true, "", false, false, directoryHash));
                    }
                    else
                    {
                        DBUpdateList.Add(new DropBoxMetadataEntry(sameDirEntry.Id, folder.GetPropertyValue("path"), folder.Modified.Ticks, folder.Length, true, parentIsShared, false, true, "", false, false, directoryHash));

                    }
                }
            }
            #endregion

            #region The change of children
            foreach (ICloudFileSystemEntry entry in folder)
            {
                if (entry is ICloudDirectoryEntry)
                {
                    // The icon is read from the folder being walked, not from the child, so a
                    // child folder is marked shared when this folder or an ancestor carries a
                    // shared icon.
                    string icon = folder.GetPropertyValue("icon");
                    bool isShared = false;
                    if (parentIsShared)
                    {
                        isShared = true;
                    }
                    else
                    {
                        if (icon == "folder_user" || icon == "folder_public")
                        {
                            isShared = true;
                        }
                    }
                    GetChanges(entry as ICloudDirectoryEntry, isShared);
                }
                else//file
                {
                    DropBoxMetadataEntry fileEntry = DropBoxMetadataStore.TryGetRow(entry.GetPropertyValue("path"));
                    if (fileEntry == null)
                    {
                        DBInsertList.Add(new DropBoxMetadataEntry(null, entry.GetPropertyValue("path"), entry.Modified.Ticks, entry.Length, false, parentIsShared, false, true, "", false, false, null));
                    }
                    else
                    {
                        // Any one of length, modification ticks or shared flag differing queues an
                        // update that keeps the stored row's Id.
                        if (!(fileEntry.Length == entry.Length && fileEntry.Lmt == entry.Modified.Ticks && fileEntry.IsShared == parentIsShared))
                        {
                            DBUpdateList.Add(new DropBoxMetadataEntry(fileEntry.Id, entry.GetPropertyValue("path"), entry.Modified.Ticks, entry.Length, false, parentIsShared, false, true, "", false, false, null));
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// The server walk is finished, so the collected changes can be applied.
        /// </summary>
        private void dropBoxBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!executeChangesBgWorker.IsBusy)
            {
                executeChangesBgWorker.RunWorkerAsync();
            }
        }

        private void executeChangesBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The two enumerator workers are disposed once execution begins.
            if (providerBgEnumerator != null)
                providerBgEnumerator.Dispose();
            if (localFilesBgEnumerator != null)
                localFilesBgEnumerator.Dispose();

            // Resolves conflicts between local and server updates of the same entry before anything
            // is applied. When the local entry's Lmt is at least the server entry's Lmt, the server
            // entry is dropped and j steps back to re-read the shifted slot. Otherwise the local
            // entry is dropped, i steps back and the inner scan restarts for the next local entry.
            // The result is that at most one side keeps each contested change.
            if (LFUpdateList != null && DBUpdateList != null)
            {
                for (int i = 0; i < LFUpdateList.Count; i++)
                {
                    for (int j = 0; j < DBUpdateList.Count; j++)
                    {
                        // The comparison ignores case, so "/Docs/A.txt" and "/docs/a.txt" count as
                        // the same entry; on equal Lmt the local side wins.
                        if (string.Compare(LFUpdateList[i].RelativeName, DBUpdateList[j].RelativeName, true) != 0)
                            continue;
                        if (LFUpdateList[i].Lmt >= DBUpdateList[j].Lmt)
                        {
                            DBUpdateList.Remove(DBUpdateList[j]);
                            j--;
                        }
                        else
                        {
                            LFUpdateList.Remove(LFUpdateList[i]);
                            i--;
                            break;
                        }
                    }
                }
            }

            // Order of application: deletes, then inserts, updates, renames and moves, each
            // pushing local changes to the server before recording server changes in the store;
            // the conflict pass above must come first so no entry is both uploaded and downloaded.
            deleteToSP();
            deleteToLF();
            insertToSP();
            insertToLF();
            updateToSP();
            updateToLF();
            renameToSP();
            renameToLF();
            moveToSP();
            moveToLF();

        }

        /// <summary>
        /// Resets the counters and raises property changes so bound UI refreshes, then raises
        /// SyncCompleted with a null signal, which marks the end of the pass unlike the per-upload
        /// signals from ProgressChanged.
        /// </summary>
        private void executeChangesBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            currentIndexed = 0;
            currentUploaded = 0;
            base.OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            base.OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            base.OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
            if (dropBoxEnumeratedResultList!= null)
            {
                dropBoxEnumeratedResultList.GetEnumerator().Dispose();
            }

            if (syncCompletedEvent != null)
            {
                syncCompletedEvent(this, ErrorList, NotificationList, null);
            }
        }

        /// <summary>
        /// Creates all ten lists empty; doDBMetadataComparison and doLFMetadataComparison add to
        /// them without creating them, and the apply methods set several back to null after use.
        /// </summary>
        protected override void clearAllChangeList()
        {
            LFInsertList = new List<DropBoxMetadataEntry>();
            LFUpdateList = new List<DropBoxMetadataEntry>();
            LFDeleteList = new List<DropBoxMetadataEntry>();
            LFRenameList = new List<DropBoxMetadataEntry>();
            LFMoveList = new List<DropBoxMetadataEntry>();

            DBInsertList = new List<DropBoxMetadataEntry>();
            DBUpdateList = new List<DropBoxMetadataEntry>();
            DBDeleteList = new List<DropBoxMetadataEntry>();
            DBRenameList = new List<DropBoxMetadataEntry>();
            DBMoveList = new List<DropBoxMetadataEntry>();
        }

        /// <summary>
        /// query method for the UI
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="files"></param>
        /// <param name="folders"></param>
        public override void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder)
        {
            // With ignoreFolder the query runs at account level, as though no folder were
            // selected.
            if (ignoreFolder)
            {
                folder = null;
            }

            if (folder != null)
            {
                // A folder belonging to another provider or account yields two empty lists for
                // this engine.
                if (folder.Provider.AccountName != CurrentProvider.AccountName ||
                    folder.Provider.Name != CurrentProvider.Name)
                {
                    files = new List<SyncFile>();
                    folders = new List<SyncFolder>();
                    return;
                }
            }

            // Only a null provider or the engine's own provider object reaches the store; any
            // other provider gets empty lists and StorageSize is left unchanged.
            if (provider == CurrentProvider || provider == null)

                DropBoxMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders, ignoreFolder, out TotalStorage);
            else
            {
                files = new List<SyncFile>();
                folders = new List<SyncFolder>();
                return;
            }
            // StorageSize is set from the total the store just reported.
            StorageSize = TotalStorage;
        }

        /// <summary>
        /// Returns the total from the last QueryFilesAndFolders call, or zero if none has run.
        /// </summary>
        protected override long GetStorageSize()
        {
            return TotalStorage;
        }

        /// <summary>
        /// Searches the store only; a folder from another account yields empty results, and a null
        /// folder searches the whole account.
        /// </summary>
        public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            if (folder != null)
            {
                if (folder.Provider.AccountName != CurrentProvider.AccountName ||
                    folder.Provider.Name != CurrentProvider.Name)
                {
                    syncFiles = new List<SyncFile>();
                    syncFolders = new List<SyncFolder>();
                    return;
                }
            }

            DropBoxMetadataStore.SearchFileAndFolderEntry(keyword, folder, out syncFiles, out syncFolders);
        }

        /// <summary>
        /// Finds or downloads a local copy of a server file and opens it. An empty guid means no
        /// copy yet, so the file goes to a new folder under Temp; a synced guid points to
        /// storagePath/&lt;guid&gt;; any other guid points to Temp/&lt;guid&gt;. When no file is
        /// found, a new guid of the matching kind is made, the file is downloaded into that folder
        /// and the guid is stored. Returns the local path, or a folder path when nothing was found
        /// and the download produced no file.
        /// </summary>
        public override string OpenFile(SyncFile syncFile, bool openWith)
        {
            string tempPath = null;
            string syncGuid = GetFileSyncGuid(syncFile);
            bool isFileInSyncFolder = false;
            bool needToDownloadFromServer = false;

            if (string.IsNullOrEmpty(syncGuid))
            {
                // No guid yet, so the copy is treated as a temporary, non-synced one.
                tempPath = Path.Combine(storagePath, "Temp");
                needToDownloadFromServer = true;
            }
            else if (GuidManager.IsSyncGuid(syncGuid))
            {
                if (Directory.Exists(Path.Combine(storagePath, syncGuid)))
                {
                    tempPath = Path.Combine(storagePath, syncGuid);
                    // A guid folder that lost its file has it downloaded again.
                    tempPath = GetFileInGuidFolder(tempPath) ?? storagePath;
                }
                else
                {
                    tempPath = storagePath;
                    needToDownloadFromServer = true;
                }
                // Set whether or not the guid folder exists, so a re-download keeps the synced
                // kind of guid and lands under storagePath.
                isFileInSyncFolder = true;
            }
            else//SynGuid, not syc
            {
                if (Directory.Exists(Path.Combine(Path.Combine(storagePath, "Temp"), syncGuid)))
                {
                    tempPath = Path.Combine(Path.Combine(storagePath, "Temp"), syncGuid);
                    // A Temp guid folder without its file falls back to Temp itself and is
                    // downloaded again below.
                    tempPath = GetFileInGuidFolder(tempPath) ?? Path.Combine(storagePath, "Temp");
                }
                else
                {
                    tempPath = Path.Combine(storagePath, "Temp");
                    needToDownloadFromServer = true;
                }
            }

            // File.Exists is false for a directory, so every fallback to storagePath or Temp above
            // leads to a download.
            if (!File.Exists(tempPath))
            {
                needToDownloadFromServer = true;
            }

            if (needToDownloadFromServer)
            {
                if (isFileInSyncFolder)
                {
                    // A synced guid puts the new copy in storagePath/<guid>, a non-synced one in
                    // Temp/<guid>, matching where the lookups above search.
                    syncGuid = GuidManager.GenSyncedGuid();
                    tempPath = Path.Combine(tempPath, syncGuid);
                }
                else
                {
                    syncGuid = GuidManager.GenNonSyncedGuid();
                    tempPath = Path.Combine(tempPath, syncGuid);
                }

                ZalneRioUtility.CreateLocalFolder(tempPath, false);
                tempPath = Path.Combine(tempPath, syncFile.FileName);

                if (!Path.HasExtension(tempPath))
                {
                    // A name without an extension gets the file's Type appended; for FileName
                    // "report" and Type "pdf" the path ends in "<guid>/report.pdf".
                    tempPath = tempPath + "." + syncFile.Type;
                }


                if (storage == null)
                {
                    InitializeService();
                }

                // The download is given only the folder, so the open step below runs only if the
                // file it writes matches the name built into tempPath.
                storage.DownloadFile((syncFile as DropBoxSyncFile).FilePath, Path.GetDirectoryName(tempPath));
                // The guid is tied to the server path in the store, and the client metadata file
                // lets ClearTempFolder later compare the copy with its state at download.
                DropBoxMetadataStore.SetGuid(syncGuid, (syncFile as DropBoxSyncFile).FilePath);
                ClientFileMetadataManager.SetMetadata(tempPath, syncGuid);
            }

            if (File.Exists(tempPath))
            {
                if (openWith)
                {
                    // rundll32 with shell32's OpenAs_RunDLL shows the Windows "Open with" dialog
                    // for the file instead of opening it in the default program.
                    Process.Start(new ProcessStartInfo("rundll32.exe")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Normal,
                        Arguments = "shell32.dll, OpenAs_RunDLL " + tempPath
                    });
                }
                else
                {
                    Process.Start(tempPath);
                }
            }

            return tempPath;
        }//OpenFile

        /// <summary>
        /// Changes the store only; "/Docs/a.txt" renamed to "b.txt" becomes "/Docs/b.txt" once
        /// backslashes from Path.Combine are turned back into slashes, and the server rename
        /// happens when renameToSP later handles the row.
        /// </summary>
        public override void ClientRenameFileAndFolder(string oriRelativeName, string newName)
        {
            string newRelativeName = Path.Combine(Path.GetDirectoryName(oriRelativeName), newName).Replace('\\', '/');
            DropBoxMetadataStore.RenameDropBoxEntry(oriRelativeName, newRelativeName);
        }

        public override SyncFolder GetSyncFolder(string relativeName)
        {
            return DropBoxMetadataStore.GetSyncFolder(relativeName);
        }

        /// <summary>
        /// Keeps the entry's own name under the destination, so "/Docs/a.txt" moved to "/Old"
        /// becomes "/Old/a.txt"; the server move happens later in moveToSP.
        /// </summary>
        public override void ClientMoveFileAndFolder(string oldRelativeName, string destRelativeName)
        {
            string newRelativeName = Path.Combine(destRelativeName, Path.GetFileName(oldRelativeName)).Replace('\\', '/');
            DropBoxMetadataStore.MoveDropBoxEntry(oldRelativeName, newRelativeName);
        }

        /// <summary>
        /// Only marks rows as deleted; a folder's children returned by GetChildrenOf are marked
        /// too, and deleteToSP removes them from the server on the next pass. Objects of any other
        /// type are ignored.
        /// </summary>
        public override void ClientDeleteFileAndFolder(object obj)
        {
            if (obj is DropBoxSyncFolder)
            {
                DropBoxSyncFolder simpleFolder = obj as DropBoxSyncFolder;
                DropBoxMetadataStore.MarkDeleteDropBoxEntry(simpleFolder.FolderPath);
                List<SyncFile> files;
                List<SyncFolder> folders;
                DropBoxMetadataStore.GetChildrenOf(simpleFolder.FolderPath, out files, out folders);
                foreach (DropBoxSyncFile file in files)
                {
                    DropBoxMetadataStore.MarkDeleteDropBoxEntry(file.FilePath);
                }
                foreach (DropBoxSyncFolder folder in folders)
                {
                    DropBoxMetadataStore.MarkDeleteDropBoxEntry(folder.FolderPath);
                }
            }
            else if (obj is DropBoxSyncFile)
            {
                DropBoxSyncFile simpleFile = obj as DropBoxSyncFile;
                DropBoxMetadataStore.MarkDeleteDropBoxEntry(simpleFile.FilePath);
            }
        }

        public override void UnSynchronizeFile(SyncFile syncFile)
        {
            DropBoxSyncFile simpleFile=syncFile as DropBoxSyncFile;
            // The guid is read before RemoveGuid clears it from the row, so the guid folder can
            // still be located.
            string syncGuid = DropBoxMetadataStore.GetFileSyncGuid(simpleFile.FilePath);
            DropBoxMetadataStore.RemoveGuid(simpleFile.FilePath);
            string syncGuidFolderPath = Path.Combine(storagePath, syncGuid);
            if (!string.IsNullOrEmpty(syncGuid) && Directory.Exists(syncGuidFolderPath))
            {
                try
                {
                    // A failure to delete the local copy is ignored; the row has already lost its
                    // guid.
                    ZalneRioUtility.DeleteDirectory(syncGuidFolderPath);
                }
                catch (Exception )
                { 
                }
            }
        }

        /// <summary>
        /// When folderName is an existing local directory that is not hidden, it and its visible
        /// contents are recorded as new entries pointing at their local paths; otherwise folderName
        /// is taken as the name of an empty folder to create under syncFolderWithoutTitle.
        /// </summary>
        public override void ClientInsertFolder(string folderName, SyncFolder syncFolderWithoutTitle)
        {
            string createFolderPath;
            if (Directory.Exists(folderName))
            {
                if (ZalneRioUtility.IsHidden(folderName))
                {
                    return;
                }

                string relativeUrl = "";
                if (syncFolderWithoutTitle == null)
                {
                    // Without a parent folder the directory goes to the account root, for example
                    // "C:\Work\Docs" becomes "/Docs".
                    relativeUrl = ("/" + Path.GetFileName(folderName)).Replace('\\', '/');
                }
                else
                {
                    relativeUrl = Path.Combine(syncFolderWithoutTitle.FolderPath, Path.GetFileName(folderName)).Replace('\\', '/');
                }

                // Entries from the client get the flag pair opposite to the one insertToLF writes
                // for server entries, plus the local path that insertToSP uploads from.
                DropBoxMetadataStore.InsertDropBoxEntry(relativeUrl, DateTime.Now.Ticks, 0, true, false, "", true, false, folderName);
                InsertSubFilesAndDirectories(folderName, relativeUrl);
            }
            else
            {
                // This branch needs syncFolderWithoutTitle to be non-null, since its FolderPath is
                // the parent of the new folder.
                createFolderPath = Path.Combine(syncFolderWithoutTitle.FolderPath, folderName).Replace('\\', '/');
                DropBoxMetadataStore.InsertDropBoxEntry(createFolderPath, DateTime.Now.Ticks, 0, true, false, "", true, false, "");
            }
        }

        public override SyncFile GetSyncFile(string key)
        {
            return DropBoxMetadataStore.GetSyncFile(key);
        }

        /// <summary>
        /// Downloads a whole server file into memory and rewinds the stream for the caller; for key
        /// "/Docs/a.txt" the folder "/Docs" is looked up and "a.txt" read from it. Needs an open
        /// session; errors are passed on to the caller.
        /// </summary>
        public override Stream GetServerStream(string key)
        {
            try 
            {
                string fileName = Path.GetFileName(key);
                ICloudDirectoryEntry parentFolder = storage.GetFolder(Path.GetDirectoryName(key).Replace('\\', '/'));
                MemoryStream result = new MemoryStream();
                storage.DownloadFile(fileName, parentFolder, result);
                result.Position = 0;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Removes temporary copies that have not been edited: a Temp guid folder is deleted when
        /// it has no "&lt;guid&gt;.meta" file, or when the last visible file's write ticks are not
        /// above those saved in the meta file. With meta ticks 500, a copy still at 500 is deleted
        /// and one edited to 600 is kept. After deletion the guid is removed from the matching row;
        /// folders that raise IOException are left for a later call.
        /// </summary>
        public override void ClearTempFolder()
        {
            string path = ZalneRioUtility.Combine(storagePath, "Temp");
            string[] folders = Directory.GetDirectories(path);
            foreach (string folder in folders)
            {
                bool toDelete = false;

                long actualLMT = 0, metaLMT = 0;
                long actualLength = 0;
                long metaLength = 0;

                string currentGuid = Path.GetFileName(folder);
                string eachActualFileName = "";

                string[] insideFiles = Directory.GetFiles(folder);
                // The meta file is expected inside the guid folder under the guid's own name plus
                // ".meta".
                if (!File.Exists(Path.Combine(folder , currentGuid) + ".meta"))
                {
                    toDelete = true;
                }
                // With several visible files, the values of the last one listed are the ones
                // compared.
                foreach (string insideFile in insideFiles)
                {
                    if (!ZalneRioUtility.IsHidden(insideFile))
                    {
                        FileInfo info = new FileInfo(insideFile);
                        actualLMT = info.LastWriteTime.Ticks;
                        actualLength = info.Length;

                        eachActualFileName = insideFile;
                    }

                    if (ZalneRioUtility.IsHidden(insideFile) && Path.GetFileName(insideFile) == Path.GetFileName(folder) + ".meta")
                    {
                        ClientFileMetadataManager.GetMetadata(insideFile, out metaLength, out metaLMT);
                    }
                }
                // A folder holding only hidden files keeps actualLMT at zero, which is not above
                // metaLMT, so it is deleted.
                if (actualLMT <= metaLMT)
                {
                    toDelete = true;
                }

                if (toDelete)
                {
                    try
                    {
                        ZalneRioUtility.DeleteDirectory(folder);
                        DropBoxMetadataEntry guidEntry = DropBoxMetadataStore.TryGetRowWithGuid(currentGuid);
                        if (guidEntry != null)
                        {
                            DropBoxMetadataStore.RemoveGuid(guidEntry.RelativeName);
                        }
                    }
                    catch (IOException)
                    { }
                }
            }

        }

        public bool DeleteFileAndFolder(string primaryKey, string name)
        {
            throw new NotImplementedException();
        }

        public bool RenameFileAndFolder(string newAbsoluteName, string oldAbsoluteName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Records a local file under the destination folder with its own name, size and write
        /// time; "C:\x\a.txt" into "/Docs" becomes "/Docs/a.txt", uploaded by insertToSP on the
        /// next pass.
        /// </summary>
        public override void ClientInsertFile(string localAbsoluteName, string destAbsoluteName)
        {
            FileInfo info = new FileInfo(localAbsoluteName);
            DropBoxMetadataStore.InsertDropBoxEntry(Path.Combine(destAbsoluteName, info.Name).Replace('\\', '/'), info.LastWriteTime.Ticks, info.Length, false, false, "", true, false, localAbsoluteName);
        }

        /// <summary>
        /// Looks the guid up by server path, so the file must be a DropBoxSyncFile.
        /// </summary>
        public override string GetFileSyncGuid(SyncFile syncFile)
        {
            return DropBoxMetadataStore.GetFileSyncGuid((syncFile as DropBoxSyncFile).FilePath);
        }

        #region Use in SyncOnOff
        private enum DownloadType { Insert, Update }

        /// <summary>
        /// Downloads a server file into a new storagePath/&lt;guid&gt; folder on a separate worker
        /// and returns at once; nothing signals when the download ends.
        /// </summary>
        public override void SynchronizeFile(SyncFile syncFile)
        {
            BackgroundWorker downloadFile = new BackgroundWorker();
            downloadFile.DoWork += (sender, e) =>
                {
                    DropBoxSyncFile simpleFile = syncFile as DropBoxSyncFile;

                    string syncGuid = GuidManager.GenSyncedGuid();
                    // The guid is stored before downloading, so a failure has to remove it again
                    // in the catch block.
                    DropBoxMetadataStore.SetGuid(syncGuid, simpleFile.FilePath);
                    Directory.CreateDirectory(Path.Combine(storagePath, syncGuid));
                    // The local name has illegal characters removed, so it can differ from the
                    // server name.
                    string clientPath = Path.Combine(Path.Combine(storagePath, syncGuid), ZalneRioUtility.RemoveIllegalChar(simpleFile.FileName));

                    try
                    {
                        if (storage == null)
                        {
                            InitializeService();
                        }
                        storage.DownloadFile(simpleFile.FilePath, Path.GetDirectoryName(clientPath).Replace('\\', '/'));
                        ClientFileMetadataManager.SetMetadata(clientPath, syncGuid);
                    }
                    catch
                    {
                        // A failed download leaves the file unsynchronized, with no guid folder.
                        DropBoxMetadataStore.RemoveGuid(simpleFile.FilePath);
                        ZalneRioUtility.DeleteDirectory(Path.Combine(storagePath, syncGuid));
                    }
                };
            downloadFile.RunWorkerAsync();            
        }
        #endregion

        public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            // No selection means the root layer "/".
            if (selectedFolder == null)
            {
                return DropBoxMetadataStore.GetLayerSyncFolders("/");
            }
            else
            {
                return DropBoxMetadataStore.GetLayerSyncFolders((selectedFolder as DropBoxSyncFolder).FolderPath);
            }
        }

        public override List<SyncFile> GetSyncFiles()
        {
            return DropBoxMetadataStore.GetAllSyncFiles();
        }

        /// <summary>
        /// Clears the category in the store, then runs RemoveIndividualCategory over every file and
        /// every root-level folder, which recurse into subfolders.
        /// </summary>
        public override void RemoveAllCategoryOf(int categoryId)
        {
            DropBoxMetadataStore.DeleteAllCategory(categoryId);

            List<SyncFile> files = GetSyncFiles();
            List<SyncFolder> folders = GetSyncFolders(null);

            foreach (SyncFile file in files)
            {
                RemoveIndividualCategory(file.FilePath, categoryId, false);
            }
            foreach (SyncFolder folder in folders)
            {
                RemoveIndividualCategory(folder.FolderPath, categoryId, true);
            }
        }

        /// <summary>
        /// For a folder, clears its own category, then recurses into each folder and file whose
        /// ParentFolderPath equals relativeName; every level reloads the full folder and file
        /// lists, so work grows with folder count times tree size.
        /// </summary>
        public override void RemoveIndividualCategory(string relativeName, int categoryId, bool isDir)
        {
            if (isDir)
            {
                DropBoxMetadataStore.DeleteCategory(relativeName, categoryId);

                List<SyncFolder> folders = DropBoxMetadataStore.GetAllSyncFolders();
                DropBoxSyncFolder simpleFolder = null;
                foreach (SyncFolder folder in folders)
                {
                    simpleFolder = folder as DropBoxSyncFolder;
                    if (simpleFolder.ParentFolderPath == relativeName)
                    {
                        RemoveIndividualCategory(simpleFolder.FolderPath, categoryId, true);
                    }
                }

                List<SyncFile> files = GetSyncFiles();
                DropBoxSyncFile simpleFile = null;
                foreach (SyncFile file in files)
                {
                    simpleFile = file as DropBoxSyncFile;
                    if (simpleFile.ParentFolderPath == relativeName)
                    {
                        RemoveIndividualCategory(simpleFile.FilePath, categoryId, false);
                    }
                }
            }
            else
            {
                DropBoxMetadataStore.DeleteCategory(relativeName, categoryId);
            }
        }

        /// <summary>
        /// Sets the category on the entry and, for a folder, on every descendant, found by matching
        /// ParentFolderPath against the full folder and file lists at each level.
        /// </summary>
        public override void SetCategory(string relativeName, int categoryId, bool isFolder)
        {
            DropBoxMetadataStore.SetCategory(relativeName, categoryId);

            if (isFolder)
            {
                List<SyncFolder> folders = DropBoxMetadataStore.GetAllSyncFolders();
                DropBoxSyncFolder simpleFolder = null;
                foreach (SyncFolder folder in folders)
                {
                    simpleFolder = folder as DropBoxSyncFolder;
                    if (simpleFolder.ParentFolderPath == relativeName)
                    {
                        SetCategory(simpleFolder.FolderPath, categoryId, true);
                    }
                }

                List<SyncFile> files = GetSyncFiles();
                DropBoxSyncFile simpleFile = null;
                foreach (SyncFile file in files)
                {
                    simpleFile = file as DropBoxSyncFile;
                    if (simpleFile.ParentFolderPath == relativeName)
                    {
                        SetCategory(simpleFile.FilePath, categoryId, false);
                    }
                }
            }
            else
            {
                DropBoxMetadataStore.SetCategory(relativeName, categoryId);
            }
        }

        /// <summary>
        /// Opens the Dropbox session from the token stored for this account under
        /// LocalApplicationData/ZalneRio, with SharpBox's standard Dropbox configuration set to API
        /// V1. Returns true or lets the exception from reading, deserializing or opening reach the
        /// caller.
        /// </summary>
        protected override bool InitializeService()
        {
            bool result = false;
            SecurityManager manager = new SecurityManager(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"/ZalneRio/");
            byte[] tokenByte = manager.GetToken(CurrentProvider, CurrentProvider.AccountName);
            streamToken = ZalneRioUtility.GetStream(tokenByte);
            AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox.DropBoxConfiguration cfg = null;
            cfg = AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox.DropBoxConfiguration.GetStandardConfiguration();
            cfg.APIVersion = DropBoxAPIVersion.V1;
            storage = new CloudStorage();
            accessToken = storage.DeserializeSecurityToken(streamToken);
            storage.Open(cfg, accessToken);
            result = true;
            return result;
        }

        /// <summary>
        /// Stores the new password only; the open session and its token stay as they are.
        /// </summary>
        public override void UpdateCredential(string password)
        {
            this.password = password;
        }

        public override void StopSync()
        {
            throw new NotImplementedException();
        }

        public override void CloseMetadataConnection()
        {
            DropBoxMetadataStore.CloseStoreConnection();
        }

        #region 1. Enumeration Methods
        #region Enumerate phase
        /// <summary>
        /// Rebuilds LFUpdateList from edited local copies: after a 500 ms pause, each guid folder
        /// under storagePath (except Temp and TempMove) and each under Temp is checked with
        /// isFileUpdated, the guid is turned into a server path, and an update entry is added with
        /// the file's new ticks, length and full path while keeping the row's Id, flags and hash.
        /// </summary>
        protected override void enumerateLFDirectory()
        {
            System.Threading.Thread.Sleep(500);
            LFUpdateList = new List<DropBoxMetadataEntry>();
            string[] folders = Directory.GetDirectories(storagePath);

            foreach (string folder in folders)
            {
                if (string.Compare(Path.GetFileName(folder), "Temp", true) == 0
                    || string.Compare(Path.GetFileName(folder), "TempMove", true) == 0)
                { }
                else
                {
                    FileInfo updatedFile = isFileUpdated(folder);

                    if (updatedFile != null)
                    {
                        // The guid is the name of the folder that holds the edited file.
                        string relativeName = DropBoxMetadataStore.GetRelativeNameFromGuid(Path.GetFileName(Path.GetDirectoryName(updatedFile.FullName)));
                                      

                        // A guid that no row carries is skipped.
                        if (relativeName == null)
                        {
                            continue;
                        }
                        DropBoxMetadataEntry row = DropBoxMetadataStore.TryGetRow(relativeName);
                        if(row!=null)
                        LFUpdateList.Add(new DropBoxMetadataEntry(row.Id, relativeName, updatedFile.LastWriteTime.Ticks, updatedFile.Length, false, row.IsShared, row.IsDeleted, row.OnServer, updatedFile.FullName, row.IsRenamed, row.IsMoved, row.Hash));
                    }
                }
            }
            // Temp copies are checked too, so edits to files opened without syncing are also
            // uploaded.
            string[] filesinTempFolder=Directory.GetDirectories(Path.Combine(storagePath,"Temp"));
            foreach (string folder in filesinTempFolder)
            {
                FileInfo updatedFile = isFileUpdated(folder);

                if (updatedFile != null)
                {
                    string relativeName = DropBoxMetadataStore.GetRelativeNameFromGuid(Path.GetFileName(Path.GetDirectoryName(updatedFile.FullName)));

                    if (relativeName == null)
                    {
                        continue;
                    }
                    DropBoxMetadataEntry row = DropBoxMetadataStore.TryGetRow(relativeName);
                    LFUpdateList.Add(new DropBoxMetadataEntry(row.Id, relativeName, updatedFile.LastWriteTime.Ticks, updatedFile.Length, false, row.IsShared, row.IsDeleted, row.OnServer, updatedFile.FullName, row.IsRenamed, row.IsMoved, row.Hash));
                }
            }
        }//enumerateLFDirectory

        /// <summary>
        /// Sorts changed rows by priority: a deleted row goes only to LFDeleteList, a row not yet
        /// on the server only to LFInsertList, and a row on the server to LFRenameList, LFMoveList
        /// or both. Rows on the server that are neither renamed nor moved are left out, since
        /// content edits come from enumerateLFDirectory.
        /// </summary>
        protected override void doLFMetadataComparison()
        {
            foreach (DropBoxMetadataEntry entry in changedEntry)
            {
                if (entry.IsDeleted)
                {
                    LFDeleteList.Add(entry);
                }
                else if (!entry.OnServer)
                {
                    LFInsertList.Add(entry);
                }
                else
                {
                    if (entry.IsRenamed)
                    {
                        LFRenameList.Add(entry);

                    }
                    if (entry.IsMoved)
                    {
                        LFMoveList.Add(entry);
                    }
                }
            }//foreach
        }

        #endregion
        #endregion

        /// <summary>
        /// The proxy host, port and credentials are set on SharpBox's shared WebRequestManager, so
        /// they apply to every request it makes.
        /// </summary>
        protected override void SetProxySetting(WebProxy webProxy)
        {
            WebRequestManager.Instance.SetProxySettings(webProxy.Address.Host, webProxy.Address.Port, webProxy.Credentials);
        }

        #region Insert Methods
        private int asyncCapacity = 0;
        private int asyncCompletedCount = 0;
        private int totalAsync;

        private AutoResetEvent asyncQueueEvent = new AutoResetEvent(false);
        private AutoResetEvent asyncCompleteEvent = new AutoResetEvent(false);

        /// <summary>
        /// Counts a finished async operation, frees one slot and wakes any waiter on
        /// asyncQueueEvent; when the finished count equals totalAsync, asyncCompleteEvent is set as
        /// well.
        /// </summary>
        private void asyncOperation_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            asyncCompletedCount++;
            asyncCapacity++;
            asyncQueueEvent.Set();
            if (totalAsync == asyncCompletedCount)
            {
                asyncCompleteEvent.Set();
            }
        }

        /// <summary>
        /// Records each server insert in the store as a row on the server with no local path; no
        /// file is downloaded here, only later when a file is opened or synchronized. The list is
        /// then set to null.
        /// </summary>
        protected override void insertToLF()
        {
            if (DBInsertList == null || DBInsertList.Count == 0)
            {
                return;
            }

            foreach (DropBoxMetadataEntry entry in DBInsertList)
            {
                DropBoxMetadataStore.InsertDropBoxEntry(entry.RelativeName, entry.Lmt, entry.Length, entry.IsFolder, entry.IsShared,
                                                        "", false, true, "", entry.Hash);
            }
            DBInsertList = null;
        }

        /// <summary>
        /// Creates new folders on the server first and then uploads new files. Entries are sorted
        /// by ClientPath length so shorter local paths, which include parent folders, come first; a
        /// folder created from the client with no local directory has an empty path and sorts to
        /// the front. Each success clears the row's flags and stores the server's ticks and length;
        /// each failure adds an error and the loop goes on.
        /// </summary>
        protected override void insertToSP()
        {
            currentUploaded = 0;
            if (LFInsertList == null || LFInsertList.Count == 0)
            {
                return;
            }

            LFInsertList.Sort(delegate(DropBoxMetadataEntry pi1, DropBoxMetadataEntry pi2)
            {
                if (pi1.ClientPath.Length == pi2.ClientPath.Length)
                {
                    return 0;
                }
                else if (pi1.ClientPath.Length < pi2.ClientPath.Length)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            });


            #region Create Folder
            foreach (DropBoxMetadataEntry entry in LFInsertList)
            {
                if (!entry.IsFolder)
                {
                    continue;
                }
                totalAsync--;
                try
                {
                    // Needs an open session; an exception here, including from a null storage,
                    // becomes a failedToCreateFolder error.
                    ICloudDirectoryEntry createdFolder = storage.CreateFolder(entry.RelativeName);
                    if (createdFolder != null)
                    {
                        currentUploaded++;
                        base.OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                        DropBoxMetadataStore.ResetFlags(entry.RelativeName);
                        DropBoxMetadataStore.UpdateDropBoxEntry(entry.RelativeName, createdFolder.Modified.Ticks, createdFolder.Length, true, entry.Hash);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(
                                Resources.failedToCreateFolder, CurrentProvider, Operation.Create, entry.ClientPath));
                }
            }
            #endregion

            #region Add file
            foreach (DropBoxMetadataEntry dbEntry in LFInsertList)
            {
                if (dbEntry.IsFolder)
                {
                    continue;
                }
                #region General method
                try
                {
                    // Parent of the relative path with slashes restored, so "/Docs/a.txt" uploads
                    // into "/Docs".
                    string pathToUpload = Path.GetDirectoryName(dbEntry.RelativeName).Replace("\\", "/");
                    ICloudFileSystemEntry stream = storage.UploadFile(dbEntry.ClientPath, storage.GetFolder(pathToUpload));

                    if (stream != null)
                    {
                        currentUploaded++;
                        base.OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                        // This reaches subscribers through ProgressChanged as an UploadedSignal
                        // for the file just uploaded.
                        executeChangesBgWorker.ReportProgress(0, new UploadedSignal(dbEntry.RelativeName, true));
                        DropBoxMetadataStore.ResetFlags(dbEntry.RelativeName);
                        DropBoxMetadataStore.UpdateDropBoxEntry(dbEntry.RelativeName, stream.Modified.Ticks, stream.Length, true, dbEntry.Hash);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(
                        Resources.failedToUpload, CurrentProvider, Operation.Create, dbEntry.RelativeName));
                }
                #endregion
            }
            #endregion

            LFInsertList = null;
        }
        #endregion

        #region Update Methods
        /// <summary>
        /// Applies server edits: entries are sorted by path and reversed so deeper paths come
        /// first. A file with a guid has its copy in storagePath/&lt;guid&gt; overwritten by a
        /// download, and its row and client metadata updated; entries without a guid only get new
        /// ticks, length and hash in the store. Failed downloads become failedToUpdateDesktop
        /// errors.
        /// </summary>
        protected override void updateToLF()
        {
            if (DBUpdateList == null || DBUpdateList.Count == 0)
            {
                return;
            }

            DBUpdateList.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });
            DBUpdateList.Reverse();

            foreach (DropBoxMetadataEntry entry in DBUpdateList)
            {
                string syncGuid = DropBoxMetadataStore.GetFileSyncGuid(entry.RelativeName);
                if (!string.IsNullOrEmpty(syncGuid))//download it
                {
                    if (!Directory.Exists(ZalneRioUtility.Combine(storagePath, syncGuid)))
                    {
                        Directory.CreateDirectory(Path.Combine(storagePath, syncGuid));
                    }
                    // Only the synced location under storagePath is written here, not Temp.
                    string clientPath = Path.Combine(Path.Combine(storagePath, syncGuid), Path.GetFileName(entry.RelativeName));


                    try
                    {
                        storage.DownloadFile(entry.RelativeName, Path.GetDirectoryName(clientPath));
                        FileInfo info = new FileInfo(clientPath);
                        if (info != null)
                        {
                            DropBoxMetadataStore.UpdateDropBoxEntry(entry.RelativeName, entry.Lmt,
                                                entry.Length, true, entry.Hash);
                            ClientFileMetadataManager.UpdateMetadata(syncGuid, clientPath);
                        }
                        else
                        {
                            ErrorList.Add(new SyncError(Resources.failedToUpdateDesktop,
                                CurrentProvider, Operation.Download, entry.RelativeName));
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Resources.failedToUpdateDesktop,
                            CurrentProvider, Operation.Download, entry.RelativeName));
                    }
                }
                else
                {
                    DropBoxMetadataStore.UpdateDropBoxEntry(entry.RelativeName, entry.Lmt, entry.Length, true, entry.Hash);
                }
            }//foreach
            DBUpdateList = null;
        }

        /// <summary>
        /// Uploads each edited local copy into its server folder, reads the server entry back so
        /// the store keeps the server's ticks and length rather than the local ones, and refreshes
        /// the client metadata for the row's guid. Failures are recorded as failedToUpdate and the
        /// rest continue.
        /// </summary>
        protected override void updateToSP()
        {
            if (LFUpdateList == null || LFUpdateList.Count == 0)
            {
                return;
            }
            foreach (DropBoxMetadataEntry entry in LFUpdateList)
            {
                try
                {
                    ICloudFileSystemEntry result = storage.UploadFile(entry.ClientPath, Path.GetDirectoryName(entry.RelativeName).Replace('\\', '/'));
                    if (result != null)
                    {
                        ICloudFileSystemEntry uploadResult = storage.GetFile(entry.RelativeName, null);
                        ClientFileMetadataManager.UpdateMetadata(DropBoxMetadataStore.GetFileSyncGuid(entry.RelativeName), entry.ClientPath);
                        DropBoxMetadataStore.UpdateDropBoxEntry(entry.RelativeName, uploadResult.Modified.Ticks,
                            uploadResult.Length, true, entry.Hash);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(Resources.failedToUpdate, CurrentProvider, Operation.Update, entry.RelativeName));
                }
            }//foreach
            LFUpdateList = null;
        }

        /// <summary>
        /// Same steps as one iteration of updateToSP, for a single entry passed in e.Argument, so a
        /// worker can run one upload.
        /// </summary>
        private void updateToDBWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DropBoxMetadataEntry entry = e.Argument as DropBoxMetadataEntry;
            try
            {
                ICloudFileSystemEntry result = storage.UploadFile(entry.ClientPath, Path.GetDirectoryName(entry.RelativeName).Replace('\\', '/'));
                if (result != null)
                {
                    ICloudFileSystemEntry uploadResult = storage.GetFile(entry.RelativeName, null);
                    ClientFileMetadataManager.UpdateMetadata(DropBoxMetadataStore.GetFileSyncGuid(entry.RelativeName), entry.ClientPath);
                    DropBoxMetadataStore.UpdateDropBoxEntry(entry.RelativeName, uploadResult.Modified.Ticks,
                        uploadResult.Length, true, entry.Hash);
                }
            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError(Resources.failedToUpdate, CurrentProvider, Operation.Update, entry.RelativeName));
            }
        }
        #endregion

        #region Delete Methods
        /// <summary>
        /// Removes rows for entries deleted on the server; local files on disk are not touched
        /// here, and the list keeps its contents after the loop.
        /// </summary>
        protected override void deleteToLF()
        {
            if (DBDeleteList == null || DBDeleteList.Count == 0)
            {
                return;
            }

            // Since the tree directroy is deleted from collection and we should
            // remove any sub file BEFORE remove folder, we should sort folder by 
            // reverse by string compare 
            DBDeleteList.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });
            // After sorting, "/Docs" comes before "/Docs/a.txt", so reversing puts "/Docs/a.txt"
            // first.
            DBDeleteList.Reverse();

            foreach (DropBoxMetadataEntry entry in DBDeleteList)
            {
                try
                {
                    DropBoxMetadataStore.DeleteDropBoxEntry(entry.RelativeName);
                }
                catch (Exception e)
                {
                    ErrorList.Add(new SyncError(e.Message,
                        CurrentProvider, Operation.Delete, entry.RelativeName));
                }
            }
        }

        /// <summary>
        /// Deletes locally removed entries on the server, children first after the reverse sort. A
        /// row never sent to the server is dropped from the store straight away; any other row is
        /// dropped only after the server reports success, so a false result leaves it marked for
        /// the next pass.
        /// </summary>
        protected override void deleteToSP()
        {
            if (LFDeleteList == null || LFDeleteList.Count == 0)
            {
                return;
            }

            // Since the tree directroy is deleted from collection and we should
            // remove any sub file BEFORE remove folder, we should sort folder by 
            // reverse by string compare 
            LFDeleteList.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });
            LFDeleteList.Reverse();


            foreach (DropBoxMetadataEntry entry in LFDeleteList)
            {
                try
                {
                    bool result;
                    if (!entry.OnServer)
                    {
                        result = true;
                    }
                    else
                    {
                        result = storage.DeleteFileSystemEntry(entry.RelativeName);
                    }
                    if (result)
                    {
                        DropBoxMetadataStore.DeleteDropBoxEntry(entry.RelativeName);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(Resources.unableToDelete,
                        CurrentProvider, Operation.Remove, entry.RelativeName));
                }
            }
        }
        #endregion

        #region Rename Methods
        protected override void renameToLF()
        {
            if (DBRenameList == null || DBRenameList.Count == 0)
            {
                return;
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Renames each entry on the server from OriRelativeName to the new name, deepest paths
        /// first; "/Docs/a.txt" to "/Docs/b.txt" calls RenameFileSystemEntry("/Docs/a.txt",
        /// "b.txt"). On success the flags and original name are cleared; when the server returns
        /// false, the row is renamed back to its original name before the error is recorded.
        /// </summary>
        protected override void renameToSP()
        {
            if (LFRenameList == null || LFRenameList.Count == 0)
            {
                return;
            }

            // Since the tree directroy is deleted from collection and we should
            // remove any sub file BEFORE remove folder, we should sort folder by 
            // reverse by string compare 
            LFRenameList.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });
            LFRenameList.Reverse();


            foreach (DropBoxMetadataEntry entry in LFRenameList)
            {
                try
                {
                    bool result = storage.RenameFileSystemEntry(entry.OriRelativeName, Path.GetFileName(entry.RelativeName));
                    if (result)
                    {
                        DropBoxMetadataStore.ResetFlags(entry.RelativeName);
                        DropBoxMetadataStore.RemoveOriRelativeName(entry.RelativeName, entry.IsFolder);
                    }
                    else
                    {
                        DropBoxMetadataStore.ResetFlags(entry.RelativeName);
                        DropBoxMetadataStore.RenameDropBoxEntry(entry.RelativeName, entry.OriRelativeName);
                        DropBoxMetadataStore.RemoveOriRelativeName(entry.OriRelativeName, entry.IsFolder);
                        // Sends the rollback case into the catch block so it is also reported as
                        // failedToRename.
                        throw new Exception();
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(Resources.failedToRename,
                        CurrentProvider, Operation.Rename, entry.RelativeName));
                }
            }
            LFRenameList = null;
        }
        #endregion

        #region Move Methods
        protected override void moveToLF()
        {
            if (DBMoveList == null || DBMoveList.Count == 0)
            {
                return;
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Moves each entry on the server into the parent folder of its new path, sorted ascending
        /// so parents move before their children; "/Docs/a.txt" to "/Old/a.txt" moves into "/Old".
        /// A false result leaves the row's flags set so the move is tried again next pass.
        /// </summary>
        protected override void moveToSP()
        {
            if (LFMoveList == null || LFMoveList.Count == 0)
            {
                return;
            }
            LFMoveList.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });

            foreach (DropBoxMetadataEntry entry in LFMoveList)
            {
                try
                {
                    bool result = storage.MoveFileSystemEntry(entry.OriRelativeName, Path.GetDirectoryName(entry.RelativeName).Replace('\\', '/'));
                    if (result)
                    {
                        DropBoxMetadataStore.ResetFlags(entry.RelativeName);
                        DropBoxMetadataStore.RemoveOriRelativeName(entry.RelativeName, entry.IsFolder);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(Resources.failedToMove,
                        CurrentProvider, Operation.Move, entry.RelativeName));
                }
            }

        }
        #endregion
        #region Others
        /// <summary>
        /// Creates a local directory under storagePath for each server folder in DBInsertList,
        /// adding an Inserted notification only for directories it actually creates; the returned
        /// count includes folders that already existed.
        /// </summary>
        private int generateFolderTree()
        {
            int createdCount = 0;
            string path;
            foreach (DropBoxMetadataEntry entry in DBInsertList)
            {
                if (entry.IsFolder)
                {
                    path = ZalneRioUtility.Combine(storagePath, entry.RelativeName);
                    if (!System.IO.Directory.Exists(path))
                    {
                        System.IO.Directory.CreateDirectory(path);
                        NotificationList.Add(new Notification(entry.RelativeName, CurrentProvider, System.IO.Directory.GetLastWriteTime(path), NotificationStatus.Inserted));
                    }

                    createdCount++;
                }
            }
            return createdCount;
        }

        /// <summary>
        /// Records a local directory's visible subfolders, recursively, and then its visible files
        /// as new entries under parentDir, each with the current time, length 0 and its absolute
        /// local path for insertToSP to upload; hidden folders are skipped along with everything
        /// inside them.
        /// </summary>
        private void InsertSubFilesAndDirectories(string clientPath, string parentDir)
        {
            string[] folders = Directory.GetDirectories(clientPath);
            foreach (string folder in folders)
            {
                if (ZalneRioUtility.IsHidden(folder))
                {
                    continue;
                }
                string relativeUrl = Path.Combine(parentDir, Path.GetFileName(folder)).Replace('\\', '/');
                DropBoxMetadataStore.InsertDropBoxEntry(relativeUrl, DateTime.Now.Ticks, 0, true, false, "", true, false, folder);
                InsertSubFilesAndDirectories(folder, relativeUrl);
            }

            string[] files = Directory.GetFiles(clientPath);
            foreach (string file in files)
            {
                if (ZalneRioUtility.IsHidden(file))
                {
                    continue;
                }
                string createFilePath = Path.Combine(parentDir, Path.GetFileName(file)).Replace('\\', '/');
                DropBoxMetadataStore.InsertDropBoxEntry(createFilePath, DateTime.Now.Ticks, 0, false, false, "", true, false, file);
            }
        }
        #endregion
    }
}//namespace
