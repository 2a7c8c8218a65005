/*
 * Keeps a local storage folder and an FTP server account in step through a local metadata store,
 * and answers the file browser's queries and edits against that store. A pass chains three
 * BackgroundWorkers. localFilesBgEnumerator collects locally marked changes and edited downloaded
 * copies. providerBgEnumerator walks the server and compares it with the stored metadata, and is
 * skipped when SoloStart is set. executeChangesBgWorker settles conflicts, applies the differences
 * in both directions and raises SyncCompleted. The LF and DB change lists are shared by these
 * workers, so clearAllChangeList must give them fresh lists before a pass adds to them. The client
 * rename, move, insert and delete methods only call the metadata store, while server calls come
 * from the pass or from the open, synchronize and stream methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.ComponentModel;
using GarraNor.Properties;
using System.Diagnostics;
using System.Threading;
using System.Net;

namespace GarraNor
{
    public class FTPSyncEngine : BaseSyncEngine
    {
        Stream streamToken = null;
        /// <summary>
        /// FTP client built by InitializeService from ipaddress, the account name, password and
        /// ssl. OpenFile, GetServerStream and SynchronizeFile create it when it is still null.
        /// </summary>
        private FTP storage;
        /// <summary>
        /// May carry a ":port" suffix; the constructor strips it before using the host in
        /// storagePath, but InitializeService passes the whole value to the client.
        /// </summary>
        private string ipaddress;
        private bool ssl;
        public override event SyncCompletedHandler SyncCompleted;
        public FTPMetadataStore FTPMetadataStore;
        /// <summary>
        /// Entries the metadata store reports as changed, loaded at the start of each local
        /// enumeration and split into the LF lists by doLFMetadataComparison.
        /// </summary>
        private List<FTPMetadataEntry> changedEntry;
        /// <summary>
        /// Flat list of every server entry from the latest walk, rebuilt at the start of each
        /// provider pass and compared against the store afterwards.
        /// </summary>
        private List<FTPMetadataEntry> ftpEnumeratedResultList = null;
        /// <summary>
        /// DB lists hold differences found on the server and are applied to the store and local
        /// copies by the methods ending in ToLF; insertToLF and updateToLF set their list to null
        /// once done.
        /// </summary>
        private List<FTPMetadataEntry> DBInsertList = null;
        private List<FTPMetadataEntry> DBUpdateList, DBDeleteList, DBRenameList, DBMoveList;
        /// <summary>
        /// LF lists hold local changes and are applied to the server by the methods ending in ToSP;
        /// insertToSP, updateToSP and renameToSP set their list to null once done.
        /// </summary>
        private List<FTPMetadataEntry> LFInsertList = null;
        private List<FTPMetadataEntry> LFUpdateList, LFDeleteList, LFRenameList, LFMoveList;

        /// <summary>
        /// Filled through the out parameter of FTPMetadataStore.QueryFilesAndFolders and returned
        /// by GetStorageSize, so it stays 0 until a query has reached the store.
        /// </summary>
        public long TotalStorage = 0L;

        /// <summary>
        /// Bookkeeping for asynchronous operations: asyncOperation_RunWorkerCompleted raises the
        /// completed count and capacity on every completion, and signals asyncCompleteEvent once
        /// the count equals totalAsync.
        /// </summary>
        private int asyncCapacity;
        private int asyncCompletedCount;
        private int totalAsync;

        /// <summary>
        /// Both events start unsignalled and reset themselves after releasing one waiter;
        /// asyncOperation_RunWorkerCompleted is the code that sets them.
        /// </summary>
        AutoResetEvent asyncQueueEvent = new AutoResetEvent(false);
        AutoResetEvent asyncCompleteEvent = new AutoResetEvent(false);
       
        

        private enum DownloadType { Insert, Update };
        

        /// <summary>
        /// Builds the local paths, opens the metadata store and wires the three pass workers; no
        /// server connection is made here.
        /// </summary>
        public FTPSyncEngine(string localPath, StorageProvider provider, string password, Stream token, string proxySetting, string ip, bool ssl)
        {
            if (!String.IsNullOrEmpty(proxySetting))
            {
                WebProxy webProxy = GetProxy(proxySetting) as WebProxy;
                if (webProxy != null)
                    SetProxySetting(webProxy);
            }
            CurrentProvider = provider;
            this.ipaddress = ip;
            this.ssl = ssl; 
            // Only the host goes into the folder path, so a value such as "host:2121" gives the
            // folder name "host".
            string hostWithoutPort = (ip.Contains(":")) ? ip.Substring(0, ip.IndexOf(":")) : ip;
            // Produces localPath/Storage/<provider name>/<host>/<account> with every backslash
            // turned into a forward slash, e.g. localPath "C:\d", provider "FTP", host "h",
            // account "u" gives "C:/d/Storage/FTP/h/u".
            storagePath = Path.Combine(Path.Combine(localPath, "Storage"), Path.Combine(Path.Combine(CurrentProvider.Name, hostWithoutPort), CurrentProvider.AccountName)).Replace('\\','/');
            this.password = password;
            
            // One metadata file per provider and account, named
            // "<provider>-Metadata-<account>.sdf" inside the Metadata_plus folder.
            metadataPath = Path.Combine(Path.Combine(localPath, "Metadata_plus"), provider.Name + "-Metadata-" + provider.AccountName + ".sdf");
            FTPMetadataStore = new FTPMetadataStore(metadataPath, CurrentProvider);

            // The RunWorkerCompleted handlers chain the workers: the local enumerator starts the
            // provider enumerator or, with SoloStart, the change executor directly.
            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork += new DoWorkEventHandler(localFilesBgEnumerator_DoWork);
            localFilesBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(localFilesBgEnumerator_RunWorkerCompleted);

            providerBgEnumerator = new BackgroundWorker();
            providerBgEnumerator.DoWork += new DoWorkEventHandler(ftpBgEnumerator_DoWork);
            providerBgEnumerator.WorkerSupportsCancellation = true;
            providerBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ftpBgEnumerator_RunWorkerCompleted);

            executeChangesBgWorker = new BackgroundWorker();
            executeChangesBgWorker.DoWork += new DoWorkEventHandler(executeChangesBgWorker_DoWork);
            executeChangesBgWorker.WorkerSupportsCancellation = true;
            executeChangesBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(executeChangesBgWorker_RunWorkerCompleted);
            // Progress reports carry an UploadedSignal per uploaded file, forwarded to listeners
            // by executeChangesBgWorker_ProgressChanged.
            executeChangesBgWorker.ProgressChanged += new ProgressChangedEventHandler(executeChangesBgWorker_ProgressChanged);
            executeChangesBgWorker.WorkerReportsProgress = true;

            // ClearTempFolder and enumerateLFDirectory list the subfolders of Temp with
            // Directory.GetDirectories, which throws if the folder is missing.
            ZalneRioUtility.CreateLocalFolder(Path.Combine(storagePath, "Temp"),false);
        }

        /// <summary>
        /// insertToSP reports progress after each file upload; the signal is passed through
        /// SyncCompleted with the current error and notification lists, so a listener sees a
        /// non-null signal during a pass and null only when the pass ends.
        /// </summary>
        void executeChangesBgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            SyncCompleted(this, ErrorList, NotificationList, e.UserState as UploadedSignal);
        }

        /// <summary>
        /// Local half of a pass: announces that the engine is busy, loads the changed store
        /// entries, scans the downloaded copies for edits, then sorts the changed entries into the
        /// LF lists.
        /// </summary>
        void localFilesBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));

            // Find new changes

            changedEntry = FTPMetadataStore.GetChangedMetadataEntry();

            // enumerateLFDirectory fills LFUpdateList, while doLFMetadataComparison reads
            // changedEntry loaded just above; both must finish before this worker completes and
            // the next worker starts.
            enumerateLFDirectory();
            doLFMetadataComparison();


        }

        /// <summary>
        /// With SoloStart set the server walk is skipped and only local changes are applied; the
        /// IsBusy checks stop a worker being started while it is still running.
        /// </summary>
        void localFilesBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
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
        /// Server half of a pass: resets the index counter shown to the user and walks the server.
        /// Any exception from the walk or comparison records one connection error, and since the
        /// comparison sits in the same try block, it does not run after a failed walk.
        /// </summary>
        void ftpBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {

            currentIndexed = 0;
            this.OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));

            try
            {
                // A new list each pass keeps entries from an earlier walk out of this comparison.
                ftpEnumeratedResultList = new List<FTPMetadataEntry>();
                enumerateFTPDirectory("");
                doFTPMetadataComparison();
            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError(Resources.failedToConnectServer, CurrentProvider, Operation.FTP, null));
            }
        }

        /// <summary>
        /// Sorts the walked entries against the store: a path with no stored row goes to
        /// DBInsertList, and a row whose Lmt or Length differs goes to DBUpdateList. For example, a
        /// stored Lmt of 100 and length 5 against a server Lmt of 100 and size 7 counts as an
        /// update. The store then works out which stored entries were not seen.
        /// </summary>
        private void doFTPMetadataComparison()
        {
            FTPMetadataEntry tempEntry;

            FTPMetadataStore.LoadOldMetadataList();
            foreach (FTPMetadataEntry enumeratedEntry in ftpEnumeratedResultList)
            {
                tempEntry = FTPMetadataStore.TryGetRow(enumeratedEntry.RelativeName);
                if (tempEntry == null)
                {
                    DBInsertList.Add(enumeratedEntry);
                }
                else
                {
                    // Lmt on the server side is the listing's CreateTime in ticks, set in
                    // enumerateFTPDirectory.
                    if ((tempEntry.Lmt != enumeratedEntry.Lmt) || tempEntry.Length != enumeratedEntry.Length)
                    {
                        DBUpdateList.Add(enumeratedEntry);
                    }
                }
            }
            // Replaces DBDeleteList with the store's result rather than adding to it.
            DBDeleteList = FTPMetadataStore.GetDeletedEntry(ftpEnumeratedResultList);

        }

        /// <summary>
        /// Walks the remote tree depth-first, starting from the root passed as "". Paths are built
        /// as "/dir/file".
        /// </summary>
        private void enumerateFTPDirectory(string path)
        {
            // Raised once per directory listed, so the shown count moves in steps of one folder's
            // contents.
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));

            // A listing that fails ends the walk: ftpBgEnumerator_DoWork reports it and skips the
            // comparison, so the entries are not taken as deleted on the server.
            List<FileStruct> list = storage.GetFilesDetailList(path);
            if(list != null)
            foreach (FileStruct ftpFile in list)
            {
                // Counts every listed entry, folders included.
                currentIndexed++;
                if (ftpFile.IsDirectory)
                {
                    // Constructor positions follow those in enumerateLFDirectory: a folder on the
                    // server, not deleted, renamed or moved, with an empty client path and no
                    // hash. It is added before the recursive call, so each folder precedes its
                    // children in the list.
                    ftpEnumeratedResultList.Add(new FTPMetadataEntry(null, path + "/" + ftpFile.Name, ftpFile.CreateTime.Ticks, ftpFile.size, true, true, false, true,"",false,false,null));
                    enumerateFTPDirectory(path + "/" + ftpFile.Name);
                }
                else
                {
                    // Same shape as the folder entry except the folder flag is false.
                    ftpEnumeratedResultList.Add(new FTPMetadataEntry(null, path + "/" + ftpFile.Name, ftpFile.CreateTime.Ticks, ftpFile.size, false, true, false, true, "", false, false, null));
                }
            }
        }

        /// <summary>
        /// Cleans each '/'-separated segment with ZalneRioUtility.RemoveIllegalChar and joins them
        /// again. A leading slash survives as an empty first segment, e.g. "/x/y" splits into "",
        /// "x", "y", builds "/x/y/" and returns "/x/y"; an empty string returns "".
        /// </summary>
        private string eliminateIllegalPathString(string relativeName)
        {
            string[] folders = relativeName.Split('/');
            StringBuilder result = new StringBuilder();
            foreach (string s in folders)
            {
                result.AppendFormat("{0}/", ZalneRioUtility.RemoveIllegalChar(s));
            }
            // Drops the '/' appended after the last segment.
            result.Remove(result.Length-1, 1);

            return result.ToString();
        }

        /// <summary>
        /// Runs the change executor once the server walk is over, whether or not the walk recorded
        /// an error.
        /// </summary>
        void ftpBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        { 
            if (!executeChangesBgWorker.IsBusy)
            {
                executeChangesBgWorker.RunWorkerAsync();
            }
        }

        void executeChangesBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The two enumeration workers are disposed once their work has been handed to this
            // worker.
            if (providerBgEnumerator != null) providerBgEnumerator.Dispose();
            if (localFilesBgEnumerator != null) localFilesBgEnumerator.Dispose();

            // A local edit and a remote change to the same entry can both appear in one pass; this
            // loop keeps only one side. When the local copy's last-write time is at least as new
            // as the remote entry's time, the remote update is dropped. Otherwise the local update
            // is dropped and the inner loop stops.
            if (LFUpdateList != null && DBUpdateList != null)
                for (int i=0; i<LFUpdateList.Count; i++)
                    for (int j = 0; j < DBUpdateList.Count; j++)
                    {
                        // Entries are matched by name without regard to case.
                        if (string.Compare(LFUpdateList[i].RelativeName, DBUpdateList[j].RelativeName, true) != 0)
                            continue;
                        // For example, a local Lmt of 500 against a remote Lmt of 400 keeps the
                        // local edit and drops the remote update; 300 against 400 drops the local
                        // edit instead.
                        if (LFUpdateList[i].Lmt >= DBUpdateList[j].Lmt)
                        {
                            DBUpdateList.Remove(DBUpdateList[j]);
                            // Stepping j back keeps the element that moved into the removed slot
                            // from being skipped.
                            j--;
                        }
                        else
                        {
                            LFUpdateList.Remove(LFUpdateList[i]);
                            // Stepping i back and breaking makes the outer loop revisit the same
                            // index, which now holds the next local entry.
                            i--;
                            break;
                        }
                            
                            
                    }

            // Changes apply in this order: deletes, inserts, updates, renames, moves, each going
            // to the server before the local side. Each method with a body returns at once when
            // its list is null or empty.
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
        /// Ends a pass: clears the progress counters, tells bindings to refresh and raises
        /// SyncCompleted with a null signal, which marks the end of the pass for listeners.
        /// </summary>
        void executeChangesBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            currentIndexed = 0;
            currentUploaded = 0;
            OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));

            if (ftpEnumeratedResultList != null)
            {
                ftpEnumeratedResultList.GetEnumerator().Dispose();
            }

            if (SyncCompleted != null)
            {
                SyncCompleted(this, ErrorList, NotificationList, null);
            }
        }

        /// <summary>
        /// Gives every change list a new empty instance. The comparison methods call Add on these
        /// lists, and several apply methods set their list to null, so without this a later pass
        /// would hit a null list.
        /// </summary>
        protected override void clearAllChangeList()
        {
            LFInsertList = new List<FTPMetadataEntry>();
            LFUpdateList = new List<FTPMetadataEntry>();
            LFDeleteList = new List<FTPMetadataEntry>();
            LFRenameList = new List<FTPMetadataEntry>();
            LFMoveList = new List<FTPMetadataEntry>();
            DBInsertList = new List<FTPMetadataEntry>();
            DBUpdateList = new List<FTPMetadataEntry>();
            DBDeleteList = new List<FTPMetadataEntry>();
            DBRenameList = new List<FTPMetadataEntry>();
            DBMoveList = new List<FTPMetadataEntry>();
        }

        /// <summary>
        /// Returns empty lists for a folder of another account or for a provider other than the
        /// current one. Otherwise the store answers the query and reports the total size, which is
        /// copied to StorageSize. When ignoreFolder is set, the folder is dropped before these
        /// checks.
        /// </summary>
        public override void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder)
        {
            if (ignoreFolder)
            {
                folder = null;
            }
            if (folder != null)
            {
                if (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name)
                {
                    files = new List<SyncFile>();
                    folders = new List<SyncFolder>();
                    return;
                }
            }
            // A null provider is treated as the current one.
            if (provider == CurrentProvider || provider == null)
            {
                FTPMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders, ignoreFolder, out TotalStorage);
            }
            else
            {
                files = new List<SyncFile>();
                folders = new List<SyncFolder>();
                return;
            }

            // Only reached on the store path, so the early returns leave StorageSize as it was.
            StorageSize = TotalStorage;
        }


        protected override long GetStorageSize()
        {
            return TotalStorage;
        }

        /// <summary>
        /// A folder from another account gives empty results; a null folder is passed straight to
        /// the store.
        /// </summary>
        public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            if (folder != null && (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name))
            {
                syncFiles = new List<SyncFile>();
                syncFolders = new List<SyncFolder>();
                return;
            }
            FTPMetadataStore.SearchFileAndFolderEntry(keyword, folder, out syncFiles, out syncFolders);
        }

        /// <summary>
        /// Finds or fetches a local copy of a server file and opens it. A file with no guid is
        /// downloaded into a new folder under Temp. A sync guid points to the folder
        /// storagePath/&lt;guid&gt;, and any other guid points to Temp/&lt;guid&gt;. The chosen
        /// guid is stored against the file's server path, and the local path is returned whether or
        /// not a program was started.
        /// </summary>
        public override string OpenFile(SyncFile syncFile, bool openWith)
        {
            string srcPath = null;

            string pid = GetFileSyncGuid(syncFile);

            bool synced = false;
            bool download = false;
            if (string.IsNullOrEmpty(pid))
            {
                srcPath = System.IO.Path.Combine(storagePath, "Temp");
                download = true;
            }
            else if (GuidManager.IsSyncGuid(pid))
            {
                if (System.IO.Directory.Exists(System.IO.Path.Combine(storagePath, pid)))
                {
                    srcPath = System.IO.Path.Combine(storagePath, pid);
                    // A guid folder that lost its file has it downloaded again.
                    srcPath = GetFileInGuidFolder(srcPath) ?? storagePath;
                }
                else
                {
                    srcPath = storagePath;
                    download = true;
                }

                synced = true;
            }
            else
            {
                if (System.IO.Directory.Exists(System.IO.Path.Combine(System.IO.Path.Combine(storagePath, "Temp"), pid)))
                {
                    srcPath = System.IO.Path.Combine(System.IO.Path.Combine(storagePath, "Temp"), pid);
                    string fileInGuidFolder = GetFileInGuidFolder(srcPath);
                    srcPath = fileInGuidFolder == null ? srcPath : fileInGuidFolder;
                }
                else
                {
                    srcPath = System.IO.Path.Combine(storagePath, "Temp");
                    download = true;
                }
            }

            // File.Exists is false for a folder path, so every case above that left srcPath
            // pointing at a folder ends in a download.
            if (!System.IO.File.Exists(srcPath))
            {
                download = true;
            }

            if (download)
            {

                // Keeps the kind of the copy: a synchronized file gets a new synced guid folder
                // under storagePath, any other file a non-synced one.
                if (synced)
                {
                    pid = GuidManager.GenSyncedGuid();
                    srcPath = System.IO.Path.Combine(srcPath, pid);
                }
                else
                {
                    pid = GuidManager.GenNonSyncedGuid();
                    srcPath = System.IO.Path.Combine(srcPath, pid);
                }

                ZalneRioUtility.CreateLocalFolder(srcPath, false);

                string folderPath = srcPath;
                // Illegal characters are removed from the file name before it is placed in the
                // guid folder.
                srcPath = System.IO.Path.Combine(folderPath, ZalneRioUtility.RemoveIllegalChar(System.IO.Path.GetFileName(syncFile.FileName)));

                // A name without an extension gets the file's Type, e.g. "report" with Type "pdf"
                // becomes "report.pdf".
                if (!System.IO.Path.HasExtension(srcPath))
                {
                    srcPath = srcPath + "." + syncFile.Type;
                }
                // Rejects a file name whose full path resolves outside the new guid folder; the
                // exception is thrown before anything is downloaded or stored.
                if (!IsDirectChildOf(folderPath, srcPath))
                {
                    throw new IOException("Invalid file name: " + syncFile.FileName);
                }
                if (storage == null)
                {
                    InitializeService();
                }
                    
                storage.Download(System.IO.Path.GetDirectoryName(srcPath), (((FTPSyncFile)syncFile).FilePath));
                // ClearTempFolder later checks a Temp folder for a "<guid>.meta" file and reads
                // the remote time from it.
                FTPMetadataStore.SetGuid(pid, (((FTPSyncFile)syncFile).FilePath));
                ClientFileMetadataManager.SetMetadata(srcPath, pid);
            }

            if (System.IO.File.Exists(srcPath))
            {
                // With openWith set, rundll32 runs the shell32 OpenAs_RunDLL entry, which shows
                // the Windows "Open with" dialog for the path.
                if (openWith)
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo("rundll32.exe");
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = true;

                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    startInfo.Arguments = "shell32.dll, OpenAs_RunDLL " + srcPath;

                    Process.Start(startInfo);
                }
                else
                {
                    Process.Start(srcPath);
                }
            }

            return srcPath;
        }

        /// <summary>
        /// Compares the folder that holds filePath with folderPath after both are made absolute and
        /// stripped of trailing separators, ignoring case. For folder "C:\s\g", "C:\s\g\a.txt"
        /// gives true, while "C:\s\g\..\a.txt" resolves to parent "C:\s" and gives false.
        /// </summary>
        private static bool IsDirectChildOf(string folderPath, string filePath)
        {
            string parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filePath));
            string folder = System.IO.Path.GetFullPath(folderPath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            return parent != null && string.Equals(parent.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), folder, StringComparison.OrdinalIgnoreCase);
        }

        public override void ClientRenameFileAndFolder(string oriRelativeName, string newName)
        {
            // Keeps the entry in its parent folder, e.g. "/docs/a.txt" renamed to "b.txt" gives
            // "/docs/b.txt" after backslashes become slashes.
            string newRelativeName = Path.Combine(Path.GetDirectoryName(oriRelativeName), newName).Replace('\\', '/');
            FTPMetadataStore.RenameFTPEntry(oriRelativeName, newRelativeName);
        }

        public override SyncFolder GetSyncFolder(string relativeName)
        {
            return FTPMetadataStore.GetSyncFolder(relativeName);
        }

        public override void ClientMoveFileAndFolder(string oldRelativeName, string destRelativeName)
        {
            // Keeps the name and changes the parent, e.g. "/a/x.txt" moved to "/b" gives
            // "/b/x.txt".
            string destinationRelativeName = Path.Combine(destRelativeName, Path.GetFileName(oldRelativeName)).Replace('\\', '/');
            FTPMetadataStore.MoveFTPEntry(oldRelativeName, destinationRelativeName);
        }

        /// <summary>
        /// Only marks entries in the store; server deletion happens during a sync pass in
        /// deleteToSP. For a folder, the folder and every file and folder returned by GetChildrenOf
        /// are marked. Objects of other types are ignored.
        /// </summary>
        public override void ClientDeleteFileAndFolder(object obj)
        {
            if (obj is FTPSyncFolder)
            {
                FTPSyncFolder syncFolder = obj as FTPSyncFolder;
                FTPMetadataStore.MarkDeleteFTPEntry(syncFolder.FolderPath);
                List<SyncFile> files;
                List<SyncFolder> folders;
                FTPMetadataStore.GetChildrenOf(syncFolder.FolderPath, out files, out folders);
                foreach (FTPSyncFile file in files)
                {
                    FTPMetadataStore.MarkDeleteFTPEntry(file.FilePath);
                }
                foreach (FTPSyncFolder subFolder in folders)
                {
                    FTPMetadataStore.MarkDeleteFTPEntry(subFolder.FolderPath);
                }
            }
            else if (obj is FTPSyncFile)
            {
                FTPSyncFile syncFile = obj as FTPSyncFile;
                FTPMetadataStore.MarkDeleteFTPEntry(syncFile.FilePath);
            }
        }

        public override void UnSynchronizeFile(SyncFile syncFile)
        {
            FTPSyncFile ftpSyncFile = syncFile as FTPSyncFile;
            // The guid is read before RemoveGuid because the local folder path is built from it
            // afterwards.
            string guid = FTPMetadataStore.GetFileSyncGuid(ftpSyncFile.FilePath);
            FTPMetadataStore.RemoveGuid(ftpSyncFile.FilePath);
            string fileGuidFolder = Path.Combine(storagePath, guid);
            if (!string.IsNullOrEmpty(guid) && System.IO.Directory.Exists(fileGuidFolder))
            {
                try
                {
                    // A folder that cannot be deleted is left in place without an error.
                    ZalneRioUtility.DeleteDirectory(fileGuidFolder);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// An existing local directory is recorded with its client path, along with every
        /// non-hidden file and folder below it, while a hidden one is skipped. Any other folderName
        /// is taken as the name of a new folder under syncFolderWithoutTitle, with an empty client
        /// path. Both use the current time as Lmt, and the two flags after the empty string are the
        /// reverse of those insertToLF uses for entries found on the server.
        /// </summary>
        public override void ClientInsertFolder(string folderName, SyncFolder syncFolderWithoutTitle)
        {
            string newRelativeName;

            if (Directory.Exists(folderName))
            {
                if (ZalneRioUtility.IsHidden(folderName))
                {
                    return;
                }

                newRelativeName = "";

                if (syncFolderWithoutTitle == null)
                {
                    // With no parent the folder goes to the root, e.g. "C:\in\Pics" becomes
                    // "/Pics".
                    newRelativeName = ("/" + Path.GetFileName(folderName)).Replace('\\', '/');
                }
                else
                {
                    newRelativeName = Path.Combine(((FTPSyncFolder)syncFolderWithoutTitle).FolderPath, Path.GetFileName(folderName)).Replace('\\', '/');
                }

                FTPMetadataStore.InsertFTPEntry(newRelativeName, DateTime.Now.Ticks, 0, true, false, "", true, false, folderName,null);
                InsertSubFilesAndDirectories(folderName, newRelativeName);
            }
            else
            {
                newRelativeName = Path.Combine(((FTPSyncFolder)syncFolderWithoutTitle).FolderPath, folderName).Replace('\\', '/');
                FTPMetadataStore.InsertFTPEntry(newRelativeName, DateTime.Now.Ticks, 0, true, false, "", true, false, "",null);
            }


        }

        public override SyncFile GetSyncFile(string key)
        {
            return FTPMetadataStore.GetSyncFile(key);
        }

        /// <summary>
        /// Downloads the server file named by key into a new TempMove/&lt;guid&gt; folder, reads it
        /// into memory and deletes the folder again. The returned MemoryStream is positioned at its
        /// start and does not depend on the deleted file.
        /// </summary>
        public override System.IO.Stream GetServerStream(string key)
        {
            try
            {
                if (storage == null)
                    InitializeService();

                // The file is downloaded into a folder of its own and read into the returned
                // MemoryStream.
                string filename = Path.GetFileName(key);
                string tempFolder = Path.Combine(Path.Combine(storagePath, "TempMove"), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempFolder);
                storage.Download(tempFolder, key);
                MemoryStream result = new MemoryStream(File.ReadAllBytes(Path.Combine(tempFolder, filename)));
                Directory.Delete(tempFolder, true);
                return result;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Removes Temp/&lt;guid&gt; folders whose copy no longer needs keeping: one without a
        /// "&lt;guid&gt;.meta" file, or one whose local file is not newer than the time recorded in
        /// the meta file. For example, a local write time of 900 against a recorded 900 deletes the
        /// folder, while 950 keeps it. After a deletion the guid is removed from the store entry
        /// that held it.
        /// </summary>
        public override void ClearTempFolder()
        {
            string srcPath = ZalneRioUtility.Combine(storagePath, "Temp");

            string[] tempFolders = Directory.GetDirectories(srcPath);

            foreach (string tempFolder in tempFolders)
            {
                bool shouldDelete = false;

                long localLMT = 0;
                long localLength = 0;
                long remoteLMT = 0;
                long remoteLength = 0;

                string guid = Path.GetFileName(tempFolder);
                string fileAbsPath = "";

                string[] fileList = Directory.GetFiles(tempFolder);
                if (!File.Exists(Path.Combine(tempFolder, guid)+".meta"))
                {
                    shouldDelete = true;
                }

                // When a folder holds several visible files, the last one listed sets localLMT and
                // fileAbsPath.
                foreach (string localFile in fileList)
                {
                    if (!ZalneRioUtility.IsHidden(localFile))
                    {
                        FileInfo fileInfo = new FileInfo(localFile);
                        localLMT = fileInfo.LastWriteTime.Ticks;
                        localLength = fileInfo.Length;
                        fileAbsPath = localFile;
                    }
                    if (ZalneRioUtility.IsHidden(localFile) && (Path.GetFileName(localFile) == Path.GetFileName(tempFolder) + ".meta"))
                    {
                        ClientFileMetadataManager.GetMetadata(localFile, out remoteLength, out remoteLMT);
                    }
                }

                // A folder with no visible file leaves localLMT at 0, which is never greater than
                // remoteLMT, so it is deleted.
                if (localLMT <= remoteLMT)
                {
                    shouldDelete = true;
                }

                if (shouldDelete)
                {
                    try
                    {
                        // An IOException here skips RemoveGuid, so both the folder and the store's
                        // guid stay for a later call.
                        ZalneRioUtility.DeleteDirectory(tempFolder);

                        FTPMetadataEntry dbEntry = FTPMetadataStore.TryGetRowWithGuid(guid);

                        if (dbEntry != null)
                            FTPMetadataStore.RemoveGuid(dbEntry.RelativeName);
                    }
                    catch (IOException)
                    {
                    }
                
                }


                
            }
        }

        public override void ClientInsertFile(string localAbsoluteName, string destAbsoluteName)
        {
            FileInfo fileDetail = new FileInfo(localAbsoluteName);

            // The new entry sits under destAbsoluteName, which is a path in the account, e.g.
            // "C:\f\a.txt" into "/docs" gives "/docs/a.txt". It keeps the local file's time,
            // length and client path, and insertToSP later uploads it from that client path.
            FTPMetadataStore.InsertFTPEntry(Path.Combine(destAbsoluteName, fileDetail.Name).Replace('\\', '/'), fileDetail.LastWriteTime.Ticks, fileDetail.Length, false, false, "", true, false, localAbsoluteName,null);
        }

        public override string GetFileSyncGuid(SyncFile syncFile)
        {
            return FTPMetadataStore.GetFileSyncGuid(((FTPSyncFile)syncFile).FilePath);
        }

        /// <summary>
        /// The download runs on its own worker. The guid is saved before the download, and a failed
        /// download removes it and its folder again, so the file shows unsynchronized.
        /// </summary>
        public override void SynchronizeFile(SyncFile syncFile)
        {
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += new DoWorkEventHandler(delegate(object sender, DoWorkEventArgs e)
            {
                FTPSyncFile remoteFile = syncFile as FTPSyncFile;
                string guid = GuidManager.GenSyncedGuid();
                // The guid is recorded before the download so the file already shows as
                // synchronized while the download runs.
                FTPMetadataStore.SetGuid(guid, remoteFile.FilePath);
                Directory.CreateDirectory(Path.Combine(storagePath, guid));
                // The folder storagePath/<guid> is what enumerateLFDirectory scans for edits; the
                // file name inside it is cleaned of illegal characters.
                string dstPath = Path.Combine(Path.Combine(storagePath, guid), ZalneRioUtility.RemoveIllegalChar(remoteFile.FileName));
                try
                {
                    if (storage == null)
                        InitializeService();
                    storage.Download(Path.GetDirectoryName(dstPath).Replace('\\', '/'), remoteFile.FilePath);
                    ClientFileMetadataManager.SetMetadata(dstPath, guid);
                }
                catch
                {
                    FTPMetadataStore.RemoveGuid(remoteFile.FilePath);
                    ZalneRioUtility.DeleteDirectory(Path.Combine(storagePath, guid));
                }
            });
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// A null folder returns the root layer "/"; otherwise the layer below the given folder.
        /// </summary>
        public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            if (selectedFolder == null)
            {
                return FTPMetadataStore.GetLayerSyncFolders("/");
            }
            else
            {
                return FTPMetadataStore.GetLayerSyncFolders(((FTPSyncFolder)selectedFolder).FolderPath);
            }

        }

        public override List<SyncFile> GetSyncFiles()
        {
            return FTPMetadataStore.GetAllSyncFiles();
        }

        /// <summary>
        /// The store-wide delete runs first, then the per-entry removal. GetSyncFolders(null)
        /// returns only the root layer, and deeper folders are reached through the recursion in
        /// RemoveIndividualCategory.
        /// </summary>
        public override void RemoveAllCategoryOf(int categoryId)
        {
            FTPMetadataStore.DeleteAllCategory(categoryId);

            List<SyncFile> allFiles = GetSyncFiles();
            List<SyncFolder> allFolders = GetSyncFolders(null);

            foreach (SyncFile file in allFiles)
            {
                RemoveIndividualCategory(((FTPSyncFile)file).FilePath, categoryId, false);
            }
            foreach (SyncFolder folder in allFolders)
            {
                RemoveIndividualCategory(((FTPSyncFolder)folder).FolderPath, categoryId, true);
            }
        }

        /// <summary>
        /// For a folder, the category is removed from the folder and then, recursively, from every
        /// folder and file whose ParentFolderPath equals its path. Each level loads the full folder
        /// and file lists from the store.
        /// </summary>
        public override void RemoveIndividualCategory(string relativeName, int categoryId, bool isDir)
        {
            if (isDir)
            {
                FTPMetadataStore.DeleteCategory(relativeName, categoryId);
                List<SyncFolder> folders = FTPMetadataStore.GetAllSyncFolders();
                FTPSyncFolder folder = null;
                foreach (SyncFolder fd in folders)
                {
                    folder = fd as FTPSyncFolder;
                    if (folder.ParentFolderPath == relativeName)
                        RemoveIndividualCategory(folder.FolderPath, categoryId, true);
                }

                List<SyncFile> files = GetSyncFiles();
                FTPSyncFile rootFile = null;
                foreach (SyncFile file in files)
                {
                    rootFile = file as FTPSyncFile;
                    if (rootFile.ParentFolderPath == relativeName)
                        RemoveIndividualCategory(rootFile.FilePath, categoryId, false);
                }

            }
            else
            {
                FTPMetadataStore.DeleteCategory(relativeName, categoryId);
            }
        }

        /// <summary>
        /// Sets the category on the entry and, for a folder, recurses through every folder and file
        /// whose ParentFolderPath equals its path. Each level loads the full folder and file lists.
        /// </summary>
        public override void SetCategory(string relativeName, int categoryId, bool isFolder)
        {
            FTPMetadataStore.SetCategory(relativeName, categoryId);

            if (isFolder)
            {
                List<SyncFolder> folders = FTPMetadataStore.GetAllSyncFolders();
                FTPSyncFolder folder = null;
                foreach (SyncFolder fd in folders)
                {
                    folder = fd as FTPSyncFolder;
                    if (folder.ParentFolderPath == relativeName)
                        SetCategory(folder.FolderPath, categoryId, true);
                }

                List<SyncFile> files = GetSyncFiles();
                FTPSyncFile rootFile = null;
                foreach (SyncFile file in files)
                {
                    rootFile = file as FTPSyncFile;
                    if (rootFile.ParentFolderPath == relativeName)
                        SetCategory(rootFile.FilePath, categoryId, false);
                }

            }
            else
            {
                FTPMetadataStore.SetCategory(relativeName, categoryId);
            }
        }

        /// <summary>
        /// The client takes the password held at this moment, so a password changed later through
        /// UpdateCredential reaches the server only when the client is created again.
        /// </summary>
        protected override bool InitializeService()
        {
            storage = new FTP(ipaddress, CurrentProvider.AccountName, password, ssl);
            return true;
        }

        public override void UpdateCredential(string password)
        {
            this.password = password;
        }

        public override void StopSync()
        {
        }

        public override void CloseMetadataConnection()
        {
            FTPMetadataStore.CloseStoreConnection();
        }

        /// <summary>
        /// Builds LFUpdateList from edited local copies. Each guid folder under storagePath is
        /// checked first, then each folder under Temp. The guid is the name of the edited file's
        /// parent folder, and it maps back to a path in the account. Every entry takes the local
        /// file's write time, length and full path, with the other fields copied from the store
        /// row.
        /// </summary>
        protected override void enumerateLFDirectory()
        {
            Thread.Sleep(500);

            LFUpdateList = new List<FTPMetadataEntry>();
            string[] folders = Directory.GetDirectories(storagePath);
            foreach (string folder in folders)
            {
                // Temp is scanned by the second loop, and TempMove only holds short-lived
                // downloads from GetServerStream; names are compared without regard to case.
                if (String.Compare(Path.GetFileName(folder), "Temp", true) == 0 || String.Compare(Path.GetFileName(folder), "TempMove", true) == 0)
                {
                    continue;
                }
                FileInfo fInfo = isFileUpdated(folder);
                if (fInfo != null)
                {
                    string relativeName = FTPMetadataStore.GetRelativeNameFromGuid(Path.GetFileName(Path.GetDirectoryName(fInfo.FullName)));
                    // A folder whose guid no longer maps to any entry is skipped.
                    if (relativeName == null)
                        continue;
                    FTPMetadataEntry row = FTPMetadataStore.TryGetRow(relativeName);
                    if (row != null)
                        LFUpdateList.Add(new FTPMetadataEntry(row.Id, relativeName, fInfo.LastWriteTime.Ticks, fInfo.Length, false, row.IsShared, row.IsDeleted, row.OnServer, fInfo.FullName,row.IsRenamed,row.IsMoved,row.Hash));
                }
            }

            folders = Directory.GetDirectories(Path.Combine(storagePath, "Temp"));
            foreach (string folder in folders)
            {
                FileInfo fInfo = isFileUpdated(folder);
                if (fInfo != null)
                {
                    string relativeName = FTPMetadataStore.GetRelativeNameFromGuid(Path.GetFileName(Path.GetDirectoryName(fInfo.FullName)));
                    if (relativeName == null)
                        continue;
                    FTPMetadataEntry row = FTPMetadataStore.TryGetRow(relativeName);
                    LFUpdateList.Add(new FTPMetadataEntry(row.Id, relativeName, fInfo.LastWriteTime.Ticks, fInfo.Length, false, row.IsShared, row.IsDeleted, row.OnServer, fInfo.FullName,row.IsRenamed,row.IsMoved,row.Hash));
                }
            }
        }

        /// <summary>
        /// Sorts changed entries by their flags. A deleted entry goes only to LFDeleteList, even if
        /// it never reached the server. An entry not on the server goes to LFInsertList. An entry
        /// on the server can go to both LFRenameList and LFMoveList.
        /// </summary>
        protected override void doLFMetadataComparison()
        {
            foreach (FTPMetadataEntry entry in changedEntry)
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
            }
        }

        /// <summary>
        /// Each finished operation frees one unit of capacity and wakes one waiter on
        /// asyncQueueEvent; the last one also wakes the waiter on asyncCompleteEvent.
        /// </summary>
        void asyncOperation_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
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
        /// Records every server entry found new in the store with an empty client path and the
        /// server's time, size and hash. No file is downloaded here.
        /// </summary>
        protected override void insertToLF()
        {
            if (DBInsertList == null || DBInsertList.Count == 0)
            {
                return;
            }

            foreach (FTPMetadataEntry entry in DBInsertList)
            {
                FTPMetadataStore.InsertFTPEntry(entry.RelativeName, entry.Lmt, entry.Length, entry.IsFolder, entry.IsShared, "", false, true, "",entry.Hash);
            }
            DBInsertList = null;
        }

        /// <summary>
        /// Creates new folders on the server first, then uploads new files into their parent
        /// folders. currentUploaded is reset even when there is nothing to do. A false result from
        /// the server records no error and leaves the store entry as it was.
        /// </summary>
        protected override void insertToSP()
        {

            currentUploaded = 0;

            if (LFInsertList == null || LFInsertList.Count == 0)
            {
                return;
            }


            // Sorting by client path length puts parent folders ahead of their children, so each
            // MakeDir call runs after its parent exists. For example, "C:\x\a" (length 6) comes
            // before "C:\x\a\b" (length 8). Paths of equal length, such as the empty client path
            // of folders made in the window, are ordered by their path in the account.
            LFInsertList.Sort(delegate(FTPMetadataEntry pi1, FTPMetadataEntry pi2)
            {
                if (pi1.ClientPath.Length == pi2.ClientPath.Length)
                    return pi1.RelativeName.Length.CompareTo(pi2.RelativeName.Length);
                else if (pi1.ClientPath.Length < pi2.ClientPath.Length)
                    return -1;
                return 1;
            });


            foreach (FTPMetadataEntry entry in LFInsertList)
            {
                if (!entry.IsFolder)
                {
                    continue;
                }
                else
                {
                    totalAsync--;
                    try
                    {
                        // A folder is created by its full path in the account, so its parent must
                        // already exist, as the sort above arranges.
                        bool success = storage.MakeDir(entry.RelativeName);

                        if (success)
                        {
                            currentUploaded++;
                            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));

                            FTPMetadataStore.ResetFlags(entry.RelativeName);
                            FTPMetadataStore.UpdateFTPEntry(entry.RelativeName, entry.Lmt, entry.Length, true, entry.Hash);
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Resources.failedToCreateFolder, CurrentProvider, Operation.INSERT, entry.ClientPath));
                    }
                }
            }
            

            foreach (FTPMetadataEntry entry in LFInsertList)
            {
                if (entry.IsFolder)
                {
                    continue;
                }
                else
                { 
                    try
                    {
                        // The target folder comes from the entry's path, e.g. "/docs/a.txt" gives
                        // "\docs" and then "/docs".
                        string remoteFolder = Path.GetDirectoryName(entry.RelativeName).Replace("\\","/");

                        bool success = storage.Upload(remoteFolder, entry.ClientPath);

                        if (success)
                        {
                            currentUploaded++;
                            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                            executeChangesBgWorker.ReportProgress(0, new UploadedSignal(entry.RelativeName, true));




                            // The flags are reset before the entry takes the local time and
                            // length.
                            FTPMetadataStore.ResetFlags(entry.RelativeName);
                            FTPMetadataStore.UpdateFTPEntry(entry.RelativeName, entry.Lmt, entry.Length, true, entry.Hash);
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Resources.failedToUpload, CurrentProvider, Operation.INSERT, entry.RelativeName));
                    }
                }
            }

            LFInsertList = null;
        }

        /// <summary>
        /// Applies server updates. An entry with a guid has a local copy, so the new version is
        /// downloaded into storagePath/&lt;guid&gt; and the local metadata is refreshed. An entry
        /// without a guid only has its store row updated. The list is sorted by path and reversed,
        /// so children such as "/a/b" come before "/a".
        /// </summary>
        protected override void updateToLF()
        {
            if (DBUpdateList == null || DBUpdateList.Count == 0)
            {
                return;
            }

            DBUpdateList.Sort(delegate(FTPMetadataEntry x, FTPMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });

            DBUpdateList.Reverse();

            foreach (FTPMetadataEntry entry in DBUpdateList)
            {
                string guid = FTPMetadataStore.GetFileSyncGuid(entry.RelativeName);
                if (!string.IsNullOrEmpty(guid))
                {
                    if (!System.IO.Directory.Exists(ZalneRioUtility.Combine(storagePath, guid)))
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(storagePath , guid));
                    }
                    string fullPath = System.IO.Path.Combine(System.IO.Path.Combine(storagePath, guid), System.IO.Path.GetFileName(entry.RelativeName));
                    try
                    {
                        // A false result or an exception is recorded as an error, and the store
                        // row keeps its old time and length.
                        bool success = storage.Download(Path.GetDirectoryName(fullPath), entry.RelativeName);
                       
                        FileInfo downloadedFile = new FileInfo(fullPath);
                        if (success && downloadedFile != null)
                        {
                            FTPMetadataStore.UpdateFTPEntry(entry.RelativeName, entry.Lmt, entry.Length, true, entry.Hash);
                            ClientFileMetadataManager.UpdateMetadata(guid, fullPath);
                        }
                        else
                        {
                            ErrorList.Add(new SyncError(Resources.failedToUpdateDesktop, CurrentProvider, Operation.DOWNLOAD, entry.RelativeName));
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Resources.failedToUpdateDesktop, CurrentProvider, Operation.DOWNLOAD, entry.RelativeName));
                    }
                }
                else
                {
                    FTPMetadataStore.UpdateFTPEntry(entry.RelativeName, entry.Lmt, entry.Length, true, entry.Hash);
                }
            }
            DBUpdateList = null;
        }

        /// <summary>
        /// Uploads each edited local copy into its server folder. On success the local metadata and
        /// the store row take the local time and length. A false result records no error.
        /// </summary>
        protected override void updateToSP()
        {
            if (LFUpdateList == null || LFUpdateList.Count == 0)
            {
                return;
            }

            foreach (FTPMetadataEntry entry in LFUpdateList)
            {
                try
                {
                    string remoteFolder = Path.GetDirectoryName(entry.RelativeName).Replace("\\","/");
                    bool success = storage.Upload(remoteFolder, entry.ClientPath);
                    if (success)
                    {
                        ClientFileMetadataManager.UpdateMetadata(FTPMetadataStore.GetFileSyncGuid(entry.RelativeName), entry.ClientPath);
                        FTPMetadataStore.UpdateFTPEntry(entry.RelativeName, entry.Lmt, entry.Length, true, entry.Hash);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(Resources.failedToUpdate, CurrentProvider, Operation.UPDATE, entry.RelativeName));
                }

            }
            LFUpdateList = null;
        }

        /// <summary>
        /// Does the same work as one updateToSP iteration, with the entry taken from e.Argument.
        /// </summary>
        void updateToDBWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            FTPMetadataEntry entry = e.Argument as FTPMetadataEntry;

            try
            {
                string remoteFolder = Path.GetDirectoryName(entry.RelativeName).Replace("\\", "/");
                bool success = storage.Upload(remoteFolder, entry.ClientPath);
                if (success)
                {
                    ClientFileMetadataManager.UpdateMetadata(FTPMetadataStore.GetFileSyncGuid(entry.RelativeName), entry.ClientPath);
                    FTPMetadataStore.UpdateFTPEntry(entry.RelativeName, entry.Lmt, entry.Length, true, entry.Hash);
                }
            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError(Resources.failedToUpdate, CurrentProvider, Operation.UPDATE, entry.RelativeName));
            }
        }

        /// <summary>
        /// Removes store entries for paths no longer on the server, children first because of the
        /// reversed sort. Local copies are not touched here. An exception is recorded with its own
        /// message.
        /// </summary>
        protected override void deleteToLF()
        {
            if (DBDeleteList == null || DBDeleteList.Count == 0)
            {
                return;
            }

            DBDeleteList.Sort(delegate(FTPMetadataEntry x, FTPMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });

            DBDeleteList.Reverse();

            foreach (FTPMetadataEntry entry in DBDeleteList)
            {
                try
                {
                    FTPMetadataStore.DeleteFTPEntry(entry.RelativeName, entry.Id);
                }
                catch (Exception e)
                {
                    ErrorList.Add(new SyncError(e.Message, CurrentProvider, Operation.REMOVE, entry.RelativeName));
                }
            }
        }

        /// <summary>
        /// Deletes marked entries children first, e.g. "/a/b" sorts after "/a", so after the
        /// reverse it is deleted before "/a". An entry that never reached the server only needs its
        /// store row removed.
        /// </summary>
        protected override void deleteToSP()
        {
            if (LFDeleteList == null || LFDeleteList.Count == 0)
            {
                return;
            }
            LFDeleteList.Sort(delegate(FTPMetadataEntry x, FTPMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });

            LFDeleteList.Reverse();

            
            foreach (FTPMetadataEntry entry in LFDeleteList)
            {
                try
                {
                    bool success;
                    if (!entry.OnServer)
                        success = true;
                    else
                        success = storage.DeleteFTP(entry.RelativeName, entry.IsFolder);
                    if (success)
                    {
                        FTPMetadataStore.DeleteFTPEntry(entry.RelativeName, entry.Id);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(Resources.unableToDelete, CurrentProvider, Operation.DELETE, entry.RelativeName));
                }
            }
        }

        protected override void renameToLF()
        {
        }

        /// <summary>
        /// Renames on the server by passing the old full path and only the new name. On success the
        /// flags and the stored original name are cleared. On failure the store entry is renamed
        /// back to its original name. Entries run in reverse path order.
        /// </summary>
        protected override void renameToSP()
        {
            if (LFRenameList == null || LFRenameList.Count == 0)
            {
                return;
            }
            else
            {
                LFRenameList.Sort(delegate(FTPMetadataEntry x, FTPMetadataEntry y)
                {
                    return x.RelativeName.CompareTo(y.RelativeName);
                });

                LFRenameList.Reverse();

                foreach (FTPMetadataEntry entry in LFRenameList)
                {
                    try
                    {
                        bool success;
                        success = storage.Rename(entry.OriRelativeName, Path.GetFileName(entry.RelativeName));

                        if (success)
                        {
                            FTPMetadataStore.ResetFlags(entry.RelativeName);
                            FTPMetadataStore.RemoveOriRelativeName(entry.RelativeName, entry.IsFolder);
                            
                        }
                        else
                        {
                            FTPMetadataStore.ResetFlags(entry.RelativeName);
                            FTPMetadataStore.RenameFTPEntry(entry.RelativeName, entry.OriRelativeName);
                            FTPMetadataStore.RemoveOriRelativeName(entry.OriRelativeName, entry.IsFolder);
                            // Sends a refused rename to the catch below, so it is recorded like
                            // any other failure.
                            throw new Exception();
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Resources.failedToRename, CurrentProvider, Operation.RENAME, entry.RelativeName));
                    }
                }
                LFRenameList = null;
            }
        }

        protected override void moveToLF()
        {
        }

        /// <summary>
        /// Moves on the server by renaming the old full path to the new full path, in ascending
        /// path order. A false result records no error and leaves the flags set.
        /// </summary>
        protected override void moveToSP()
        {
            if (LFMoveList == null || LFMoveList.Count == 0)
            {
                return;
            }
            else
            {
                LFMoveList.Sort(delegate(FTPMetadataEntry x, FTPMetadataEntry y)
                {
                    return x.RelativeName.CompareTo(y.RelativeName);
                });

                foreach (FTPMetadataEntry entry in LFMoveList)
                {
                    try
                    {
                        bool success;
                        // The server entry is renamed from its old path to the new one.
                        success = storage.Rename(entry.OriRelativeName, entry.RelativeName);

                        if (success)
                        {
                            FTPMetadataStore.ResetFlags(entry.RelativeName);
                            FTPMetadataStore.RemoveOriRelativeName(entry.RelativeName, entry.IsFolder);
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Resources.failedToMove, CurrentProvider, Operation.MOVE, entry.RelativeName));
                    }
                }

            }
        }


        /// <summary>
        /// Splits the proxy address on ':' and throws when it yields fewer than two parts; nothing
        /// else is done with the proxy here.
        /// </summary>
        protected override void SetProxySetting(System.Net.WebProxy webProxy)
        {
            string[] splitSetting = webProxy.Address.OriginalString.Split(':');
            if (splitSetting.Length < 2)
                throw new Exception("proxy setting error");
        }

        /// <summary>
        /// Creates a local folder for each new server folder not yet present under storagePath and
        /// adds an Inserted notification for it. The returned count includes folders that already
        /// existed, e.g. three new folder entries with one already present create two folders and
        /// return 3.
        /// </summary>
        private int generateFolderTree()
        {
            //create folder tree
            int createdFolders = 0;

            foreach (FTPMetadataEntry entry in DBInsertList)
            {
                if (entry.IsFolder)
                {
                    string path = ZalneRioUtility.Combine(storagePath, entry.RelativeName);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                        NotificationList.Add(new Notification(entry.RelativeName, CurrentProvider, Directory.GetLastWriteTime(path), NotificationStatus.Inserted));
                    }
                    createdFolders++;
                }
            }

            return createdFolders;
        }

        /// <summary>
        /// Records a local tree depth-first, with a folder's subfolders before its files and hidden
        /// entries skipped. Every entry uses the current time as Lmt. Files are recorded with
        /// length 0 and their client path, so insertToSP uploads them from disk.
        /// </summary>
        private void InsertSubFilesAndDirectories(string clientPath, string parentDir)
        {
            string[] folderPaths = Directory.GetDirectories(clientPath);
            foreach (string f in folderPaths)
            {
                if(ZalneRioUtility.IsHidden(f))
                    continue;

                string remotePath = Path.Combine(parentDir, Path.GetFileName(f)).Replace('\\','/');
                FTPMetadataStore.InsertFTPEntry(remotePath, DateTime.Now.Ticks, 0, true, false, "", true, false, f,null);

                InsertSubFilesAndDirectories(f, remotePath);
            }

            string[] filePaths = Directory.GetFiles(clientPath);
            foreach (string f in filePaths)
            {
                if(ZalneRioUtility.IsHidden(f))
                    continue;

                string remotePath = Path.Combine(parentDir, Path.GetFileName(f)).Replace('\\','/');
                FTPMetadataStore.InsertFTPEntry(remotePath, DateTime.Now.Ticks, 0, false, false, "", true, false, f,null);
            }
        }
    }
}
