/*
 * Keeps a local mirror of a Google Docs account in step with the server, with a per-provider
 * metadata store as the shared record of both sides. A sync run chains three background workers.
 * Local enumeration turns flagged store rows and edited local copies into LF* change lists. Server
 * enumeration, skipped when SoloStart is set, compares the document feed with the store to fill
 * the GD* lists. The execution worker settles conflicting updates and then applies deletes,
 * inserts, updates, renames and moves, with file uploads running as up to ten concurrent
 * BackgroundWorkers throttled by two AutoResetEvents and interlocked counters. The client-side
 * insert, rename, move and delete methods only write flagged rows to the store, leaving the server
 * calls to the next run.
 */
using Google.GData.Extensions;
using Google.GData.AccessControl;
using Google.GData.Documents;
using Google.Documents;
using Google.GData.Client;
using Google.GData.Client.ResumableUpload;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Xml;





namespace GarraNor
{
    /// <summary>
    /// Sync engine for one Google Docs account: it owns the metadata store, the local storage
    /// folder under storagePath and the authenticated DocumentsRequest, and every method below
    /// works through these three.
    /// </summary>
    public sealed class GoogleSyncEngine : BaseSyncEngine
    {
       
        #region private field
        /// <summary>
        /// Base server address read once from the GoogleDocsAddress app setting; the hand-built
        /// URIs for upload sessions, the metadata feed and folder contents start with it.
        /// </summary>
        private static readonly string docsAddress = System.Configuration.ConfigurationManager.AppSettings["GoogleDocsAddress"];
        /// <summary>
        /// OAuth2 tokens passed into OAuth2Parameters by InitializeService and customUploadMethod;
        /// InitializeService returns false without connecting when either one is null or empty. The
        /// refresh token comes in through the constructor's password argument and through
        /// UpdateCredential.
        /// </summary>
        private string accessToken;
        private string refreshToken;
        private DateTime tokenExpiry;
        /// <summary>
        /// Created lazily: InitializeService builds it, and most server calls first check it for
        /// null and call InitializeService.
        /// </summary>
        private DocumentsService service;
        private RequestSettings settings;
        private DocumentsRequest docRequest;
        /// <summary>
        /// Server listing cached by enumerateGDDirectory and reused by ServerMoveFileAndFolder,
        /// which fetches a first page of at most 100 entries itself when the cache is empty; the
        /// completion handler clears it after each run.
        /// </summary>
        private Feed<Document> documentsFeed = null;
        /// <summary>
        /// ServerUploadFile uploads only while this is true; getImportAndExportFormat sets it to
        /// true when the metadata feed reports the upload_any feature.
        /// </summary>
        private bool uploadAny = true;
        private string proxySetting;
        private string accountName;//used as the identity of the provider
        private Stream streamToken;

        public GoogleDocsMetadataStore GoogleDocsMetadataStore;
        /// <summary>
        /// Server snapshot built by enumerateGDDirectory, one entry per document or folder in the
        /// feed; it is set to null when the feed request fails, which makes doGDMetadataComparison
        /// skip all server-side changes.
        /// </summary>
        List<GoogleDocsMetadataEntry> googleDocsEnumeratedResultList;

        #region "for local -> provider"

        /// <summary>
        /// Store rows carrying pending local flags (inserted, deleted, renamed, moved), read at the
        /// start of each local enumeration and sorted into the LF lists by doLFMetadataComparison.
        /// </summary>
        List<GoogleDocsMetadataEntry> changedEntry;
        /// <summary>
        /// GD lists hold changes found on the server that must be applied to the local store; each
        /// holds entries built from the server feed.
        /// </summary>
        List<GoogleDocsMetadataEntry> GDInsertList;
        List<GoogleDocsMetadataEntry> GDUpdateList;
        List<GoogleDocsMetadataEntry> GDDeleteList;
        List<GoogleDocsMetadataEntry> GDRenameList;
        List<GoogleDocsMetadataEntry> GDMoveList;
        /// <summary>
        /// LF lists hold local changes that must be sent to the server; insertToSP, updateToSP and
        /// renameToSP set their list to null when done, so clearAllChangeList must recreate them
        /// before the next enumeration adds to them.
        /// </summary>
        List<GoogleDocsMetadataEntry> LFInsertList;
        List<GoogleDocsMetadataEntry> LFUpdateList;
        List<GoogleDocsMetadataEntry> LFDeleteList;
        List<GoogleDocsMetadataEntry> LFRenameList;
        List<GoogleDocsMetadataEntry> LFMoveList;

        /// <summary>
        /// Work list for downloadToLF; each PendingDownload carries a source key, a target path and
        /// whether it is a folder.
        /// </summary>
        List<PendingDownload> LFDownloadList;

        #endregion
        #endregion
        #region "Event"
        public override event BaseSyncEngine.SyncCompletedHandler SyncCompleted;
        #endregion

        #region sync full support file type

        private enum DownloadType
        {
            Insert,
            Update
        }
        /// <summary>
        /// Immutable pair of mime types read from an importFormat or exportFormat element of the
        /// metadata feed; the private setters leave the constructor as the only writer.
        /// </summary>
        private sealed class GoogleDocsFormat
        {
            string source;

            string target;
            #region standard format fields

            public string Source
            {
                get
                {
                    return source;
                }
                private set
                {
                    source = value;
                }
            }

            public string Target
            {
                get
                {
                    return target;
                }
                private set
                {
                    target = value;
                }
            }
#endregion

           

            public GoogleDocsFormat(string Source, string Target)
            {
                this.Source = Source;
                this.Target = Target;
            }
        }
#region import/export fields
        /// <summary>
        /// Filled by getImportAndExportFormat on the first InitializeService call where either list
        /// is still null; CanUpload searches ImportFormat by source mime type.
        /// </summary>
        private List<GoogleDocsFormat> ImportFormat;
        private List<GoogleDocsFormat> ExportFormat;
        #endregion
        #endregion

        /// <summary>
        /// Set by every finished upload worker so that a dispatcher blocked on a full queue
        /// (asyncCapacity at 0) can start the next worker.
        /// </summary>
        AutoResetEvent asyncQueueEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the worker whose completion brings asyncCompletedCount up to totalAsync;
        /// insertToSP and downloadToLF block on it until all their workers have finished.
        /// </summary>
        AutoResetEvent asyncCompleteEvent = new AutoResetEvent(false);
        /// <summary>
        /// Free worker slots: reset to 10 before each batch, decremented for each worker started
        /// and incremented for each one that completes.
        /// </summary>
        int asyncCapacity;
        int asyncCompletedCount;
        /// <summary>
        /// Number of file workers a batch expects: it starts at the list's full count and loses one
        /// for each folder, which is handled inline rather than by a worker.
        /// </summary>
        int totalAsync;

        /// <summary>
        /// Storage total reported by the metadata store; QueryFilesAndFolders refreshes it and
        /// GetStorageSize returns it.
        /// </summary>
        public long TotalStorage;
#region ctor
        /// <summary>
        /// Sets up paths, the metadata store and the three workers of a sync run; no server
        /// connection is made here, since docRequest is created later by InitializeService.
        /// </summary>
        public GoogleSyncEngine(string localPath, StorageProvider provider, string password, string token, string proxySetting, DateTime tokenExpiryDate)
        {
            this.CurrentProvider = provider;
            this.proxySetting = proxySetting;
            this.accessToken = token;
            // Local files live under localPath/Storage/<provider name>/<account name>, with
            // backslashes turned into forward slashes; for example localPath C:\data, provider
            // Docs and account acct give C:/data/Storage/Docs/acct.
            this.storagePath = Path.Combine(Path.Combine(localPath, "Storage"), Path.Combine(CurrentProvider.Name, CurrentProvider.AccountName)).Replace('\\', '/');
            this.refreshToken = password;
            this.tokenExpiry = tokenExpiryDate;
            documentsFeed = null;
            // The store file is named <provider>-Metadata-<account>.sdf inside
            // localPath/Metadata_plus, so each account on each provider gets its own store.
            this.metadataPath = Path.Combine(Path.Combine(localPath, "Metadata_plus"), provider.Name + "-Metadata-" + provider.AccountName + ".sdf");

            GoogleDocsMetadataStore = new GoogleDocsMetadataStore(metadataPath, CurrentProvider);

            // First stage of a run: reads flagged store rows and changed local copies into the LF
            // lists.
            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork += new DoWorkEventHandler(localFilesBgEnumerator_DoWork);
            localFilesBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(localFilesBgEnumerator_RunWorkerCompleted);

            // Second stage: lists the server and fills the GD lists; its completion starts the
            // execution worker.
            providerBgEnumerator = new BackgroundWorker();
            providerBgEnumerator.DoWork += new DoWorkEventHandler(googleDocsBgEnumerator_DoWork);
            providerBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(googleDocsBgEnumerator_RunWorkerCompleted);

            // Final stage: settles conflicts and applies all change lists, reporting per-file
            // progress and raising SyncCompleted when done.
            executeChangesBgWorker = new BackgroundWorker();
            executeChangesBgWorker.DoWork += new DoWorkEventHandler(executeChangesBgWorker_DoWork);
            executeChangesBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(executeChangesBgWorker_RunWorkerCompleted);
            executeChangesBgWorker.ProgressChanged += new ProgressChangedEventHandler(executeChangesBgWorker_ProgressChanged);
            // Needed because ReportProgress, used by insertToSP and by the upload completion
            // handler, throws InvalidOperationException on a worker that does not report progress.
            executeChangesBgWorker.WorkerReportsProgress = true;
            // Temp holds copies opened without being synced and TempMove is reserved beside it;
            // local enumeration skips both when scanning the synced guid folders.
            ZalneRioUtility.CreateLocalFolder(Path.Combine(storagePath, "Temp"), false);
            ZalneRioUtility.CreateLocalFolder(Path.Combine(storagePath, "TempMove"), false);

        }

        #endregion
        #region Background related methods
        /// <summary>
        /// Forwards a single upload result (an UploadedSignal) to listeners together with the
        /// current error and notification lists, while the run is still going.
        /// </summary>
        private void executeChangesBgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            SyncCompleted(this, ErrorList, NotificationList, e.UserState as UploadedSignal);
        }
        /// <summary>
        /// Runs on a pool thread; the flagged rows must be read before comparison, since
        /// doLFMetadataComparison sorts changedEntry into LFDeleteList, LFInsertList, LFRenameList
        /// and LFMoveList, while enumerateLFDirectory adds edited local copies to LFUpdateList.
        /// </summary>
        private void localFilesBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            changedEntry = GoogleDocsMetadataStore.GetChangedMetadataEntry();
            enumerateLFDirectory();
            
            doLFMetadataComparison();
            
        }
        private void localFilesBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
           
            // With SoloStart set, the server listing is skipped and only local changes are
            // executed; otherwise the server stage runs next. The IsBusy checks stop a second
            // start from throwing while a worker is still running.
            if (SoloStart == false)
            {
                if (providerBgEnumerator.IsBusy == false)
                {
                    providerBgEnumerator.RunWorkerAsync();
                }
            }
            else
            {
                if (executeChangesBgWorker.IsBusy == false)
                {
                    executeChangesBgWorker.RunWorkerAsync();
                }
            }
        }
        /// <summary>
        /// Server stage: the index counter restarts at zero so the UI can follow how many feed
        /// entries have been processed.
        /// </summary>
        private void googleDocsBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            currentIndexed = 0;
            enumerateGDDirectory();
            
            doGDMetadataComparison();
           
          

        }
       
        private void googleDocsBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (executeChangesBgWorker.IsBusy == false)
            {
                executeChangesBgWorker.RunWorkerAsync();
            }
        }
       
        /// <summary>
        /// Runs the execution stage. When the same resource was updated on both sides, the copy
        /// with the greater Lmt is kept and the other update is dropped.
        /// </summary>
        private void executeChangesBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //how to solve conflict
            if (LFUpdateList != null && GDUpdateList != null)
            {
                if (LFUpdateList.Count > 0 && GDUpdateList.Count > 0)
                {
                    for (int i = 0; i < LFUpdateList.Count; i++)
                    {
                        GoogleDocsMetadataEntry LFEntry = LFUpdateList[i];
                        for (int j = 0; j < GDUpdateList.Count; j++)
                        {
                            GoogleDocsMetadataEntry GDEntry = GDUpdateList[j];
                            // Example: local Lmt 200 against server Lmt 150 removes the server
                            // entry, so only the upload happens; with both at 150 the else branch
                            // removes the local entry, so ties go to the server copy.
                            if (LFEntry.ResourceId == GDEntry.ResourceId)
                            {
                                // Each removal steps its index back, so the entry that moved into
                                // the freed slot is still checked.
                                if (LFEntry.Lmt > GDEntry.Lmt)
                                {
                                    GDUpdateList.Remove(GDEntry);
                                    j--;
                                }
                                else
                                {
                                    LFUpdateList.Remove(LFEntry);
                                    i--;
                                    break;
                                }
                            }

                        }

                    }
                }

            }

            if (LFInsertList.Count > 0 || LFUpdateList.Count > 0 || LFDeleteList.Count > 0 || LFRenameList.Count > 0 || LFMoveList.Count > 0
                || GDInsertList.Count > 0 || GDUpdateList.Count > 0 || GDDeleteList.Count > 0 || GDRenameList.Count > 0 || GDMoveList.Count > 0)
            {
            }

            // Deletes run first so that inserts and renames do not act on items already removed;
            // within each kind, server-to-local changes go to the store before local changes go to
            // the server.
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
        /// <summary>
        /// Ends the run: progress counters are zeroed and announced, the cached feed is dropped,
        /// and SyncCompleted is raised with no UploadedSignal to mark the end of the run rather
        /// than a single upload.
        /// </summary>
        private void executeChangesBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            currentIndexed = 0;
            currentUploaded = 0;
            OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
            //clear feed
            if (documentsFeed != null)
            {
                documentsFeed.Entries.GetEnumerator().Dispose();
                // With the cache gone, the next ServerMoveFileAndFolder call fetches a fresh
                // listing instead of using this run's feed.
                documentsFeed = null;
            }
            if (googleDocsEnumeratedResultList != null)
            {
                googleDocsEnumeratedResultList.GetEnumerator().Dispose();
            }
            if (SyncCompleted != null)
            {
                SyncCompleted(this, ErrorList, NotificationList,null);
            }
        }

       
        #endregion
        /// <summary>
        /// Shared completion handler for upload and download workers; it returns a slot to the
        /// dispatcher and signals the waiting batch once the last expected worker has finished.
        /// </summary>
        private void asyncOperation_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Workers that return before setting a result, such as the empty-file case, leave it
            // null and send no progress signal, yet still count as completed below.
            if (e.Result != null)
            {
                executeChangesBgWorker.ReportProgress(0, e.Result);
            }
            // Handlers of workers started off the UI thread run on pool threads at the same time,
            // so the counters change atomically.
            int completed = Interlocked.Increment(ref asyncCompletedCount);
            Interlocked.Increment(ref asyncCapacity);
            asyncQueueEvent.Set();
            // Example: with 3 folders and 5 files, totalAsync ends at 5, so the fifth completion
            // sets asyncCompleteEvent and releases the waiting insertToSP.
            if (totalAsync == completed)
            {
                asyncCompleteEvent.Set();
            }
        }
        /// <summary>
        /// Records new server items in the metadata store only; no file content is downloaded here,
        /// as local copies are made later by OpenFile or SynchronizeFile.
        /// </summary>
        protected override void insertToLF()
        {
            if (GDInsertList == null || GDInsertList.Count == 0)
            {
                Debug.Print("No insertion need to be made from server to local");
                return;
            }

            foreach (GoogleDocsMetadataEntry gdChange in GDInsertList)
            {
                // Folders are recognised by their resource id containing "folder", as in a
                // folder:… id from the feed.
                bool isFolder = gdChange.ResourceId.Contains("folder");
                GoogleDocsMetadataStore.InsertGoogleDocEntry(gdChange.ResourceId, gdChange.ParentId, gdChange.Lmt, gdChange.FileName, isFolder, gdChange.Type, gdChange.Length, gdChange.IsShared, "", false, true, "");

            }

        }
        /// <summary>
        /// Creates new local folders and files on the server in two passes: folders one at a time
        /// on this thread, then files through a throttled pool of workers, blocking until every
        /// file worker has reported back.
        /// </summary>
        protected override void insertToSP()
        {
            currentUploaded = 0;
            if (LFInsertList == null || LFInsertList.Count == 0)
            {
                Debug.Print("No insertion need to be made to server");
                return;
            }

            // Sorting by path length puts each folder before anything inside it, because a
            // parent's path is strictly shorter than its children's; folders are therefore created
            // before their children, whose parent ids are rewritten to the real server id before
            // they are sent.
            LFInsertList.Sort(delegate(GoogleDocsMetadataEntry pi1, GoogleDocsMetadataEntry pi2)
            {
                if (pi1.ClientPath.Length == pi2.ClientPath.Length)
                    return 0;
                else if (pi1.ClientPath.Length < pi2.ClientPath.Length)
                    return -1;
                else
                    return 1;
            });
            // Batch state for the file pass: 10 free slots, nothing completed, and an expected
            // count that the folder pass below reduces by one per folder.
            asyncQueueEvent.Reset();
            asyncCompleteEvent.Reset();
            asyncCapacity = 10;
            asyncCompletedCount = 0;
            totalAsync = LFInsertList.Count;


            foreach (GoogleDocsMetadataEntry lfChange in LFInsertList)
            {
                GoogleDocsMetadataEntry lfEntry = lfChange;
              
                bool isCreated = false;
                // Folder pass: files are skipped here, and each folder takes itself out of
                // totalAsync because it is created inline and never reaches the completion
                // handler.
                if (lfEntry.IsFolder == false)
                {
                   continue;
                }
                //create the folder

                totalAsync--;
                DocumentEntry newEntry = new DocumentEntry();
                newEntry.IsFolder = true;
                newEntry.Title.Text = lfEntry.FileName;
                String parentId = lfEntry.ParentId;
                DocumentEntry resultEntry = null;

                try
                {
                    // An empty parent id means the folder belongs at the account root, so the
                    // insert goes to the base documents feed instead of the parent's folder feed.
                    if (parentId != "")
                        resultEntry = docRequest.Service.Insert<DocumentEntry>(new Uri(String.Format(DocumentsListQuery.foldersUriTemplate, parentId)), newEntry);
                    else
                        resultEntry = docRequest.Service.Insert<DocumentEntry>(new Uri(DocumentsListQuery.documentsBaseUri), newEntry);
                    isCreated = true;
                }
                catch (Exception e)
                {
                    // A folder that fails is recorded as an error and its temporary id is not
                    // replaced, so its children keep that temporary parent id.
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToCreateFolder, CurrentProvider, Operation.Insert, lfEntry.ClientPath));

                }

                if (isCreated)
                {
                    currentUploaded++;
                    OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                    // The signal carries both the temporary local id and the server's id so
                    // listeners can re-key the item.
                    executeChangesBgWorker.ReportProgress(0, new UploadedSignal(lfEntry.ResourceId, true, resultEntry.ResourceId));
                    // The store row and every pending child in LFInsertList are moved from the
                    // temporary Guid id to the server id; clearing the flags afterwards stops the
                    // next run from inserting the folder again.
                    GoogleDocsMetadataStore.CommitResourceId(lfEntry.ResourceId, resultEntry.ResourceId);
                    //update other's parentId
                    CommitLFInsertListResourceId(lfEntry.ResourceId, resultEntry.ResourceId);//the new resource ID

                    GoogleDocsMetadataStore.ResetFlags(resultEntry.ResourceId);

                }

            }

            // File pass: every non-folder entry gets its own BackgroundWorker whose completion
            // runs asyncOperation_RunWorkerCompleted.
            foreach (GoogleDocsMetadataEntry lfChange in LFInsertList)
            {
                GoogleDocsMetadataEntry lfEntry = lfChange;

                if (lfEntry.IsFolder == true)
                {
                    continue;
                }

                // Throttle: once 10 workers are running, the loop blocks until a worker finishes
                // and sets asyncQueueEvent. Example: with 25 files, the 11th waits for the first
                // completion before starting.
                if (asyncCapacity == 0)
                {
                    asyncQueueEvent.WaitOne();
                    asyncQueueEvent.Reset();
                }
                BackgroundWorker asyncOperation = new BackgroundWorker();
                asyncOperation.DoWork += new DoWorkEventHandler(insertToGDWorker_DoWork);
                asyncOperation.RunWorkerCompleted += new RunWorkerCompletedEventHandler(asyncOperation_RunWorkerCompleted);
                asyncOperation.RunWorkerAsync(lfEntry);
                Interlocked.Decrement(ref asyncCapacity);

            }
            // When the list held only folders, totalAsync is 0 and no worker will set the
            // completion event, so waiting is skipped.
            if (totalAsync != 0)
            {
                asyncCompleteEvent.WaitOne();
            }
            // Clearing the list marks the inserts as handled; clearAllChangeList must recreate it
            // before the next enumeration.
            LFInsertList = null;
        }
        /// <summary>
        /// Uploads one local file on a worker thread and passes the outcome back as an
        /// UploadedSignal through e.Result; folders have already been created by insertToSP.
        /// </summary>
        private void insertToGDWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            GoogleDocsMetadataEntry lfEntry = e.Argument as GoogleDocsMetadataEntry;

            if (lfEntry.IsFolder == true)
            {
                return;//folders are created before the files
            }
            bool isCreated = false;
            String entryId=null;
            //create the file

            try
            {
                // Zero-length files are refused with their own error and no upload is tried; the
                // worker still completes, so the batch count stays correct.
                if (new FileInfo(lfEntry.ClientPath).Length == 0)
                {
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.noEmptyFileToGoogleDocs, CurrentProvider, Operation.Insert, lfEntry.ClientPath));
                    return;
                }
                // Returns the new server resource id, or null when no upload took place.
                entryId= ServerUploadFile(lfEntry.ClientPath, lfEntry.ParentId);

                if (entryId !=null)
                {
                    isCreated = true;
                }

            }
            catch (Exception ex)
            {
                ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpload, CurrentProvider, Operation.Insert, lfEntry.ClientPath));
            }

            if (isCreated)
            {
                currentUploaded++;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                // This signal carries only the temporary id; the server id is written straight
                // into the store below.
                e.Result = new UploadedSignal(lfEntry.ResourceId, true);
                GoogleDocsMetadataStore.CommitResourceId(lfEntry.ResourceId, entryId);

                GoogleDocsMetadataStore.ResetFlags(entryId);
            }
            else
            {
                // A failed upload still yields a result so the completion handler reports progress
                // for it.
                e.Result = new UploadedSignal(null, false);
            }
        }
        /// <summary>
        /// Applies server updates to the store and refreshes the local copy of each file that has a
        /// synced guid folder; files without one only get their store row updated.
        /// </summary>
        protected override void updateToLF()
        {
            if (GDUpdateList == null || GDUpdateList.Count == 0)
            {
                Debug.Print("No update need to be made in client");
                return;
            }

            foreach (GoogleDocsMetadataEntry gdChange in GDUpdateList)
            {

                // Only rows whose guid GuidManager accepts as a sync guid have a kept local copy
                // under storagePath/<guid>; other rows skip the download.
                string guid = GoogleDocsMetadataStore.GetFileSyncGuid(gdChange.ResourceId);
                if (GuidManager.IsSyncGuid(guid))
                {
                    if (!Directory.Exists(ZalneRioUtility.Combine(storagePath, guid)))
                    {
                        Directory.CreateDirectory(Path.Combine(storagePath, guid));//need to create the folder
                    }
                    // The file name has illegal characters removed and gets the entry's type as
                    // its extension when it has none; for example a spreadsheet named Budget with
                    // type xls becomes <guid>/Budget.xls.
                    string absolutePath = Path.Combine(Path.Combine(storagePath, guid), ZalneRioUtility.RemoveIllegalChar(gdChange.FileName));
                    if (!Path.HasExtension(absolutePath))
                    {
                        absolutePath = absolutePath + "." + gdChange.Type;
                    }

                    try
                    {
                        // The server stream is opened first, so a failed request leaves the local
                        // file as it was.
                        using (Stream serverStream = GetServerStream(gdChange.ResourceId))
                        {
                            using (Stream clientStream = File.Create(absolutePath))
                            {
                                ZalneRioUtility.CopyStream(serverStream, clientStream);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdateDesktop, CurrentProvider, Operation.Update, gdChange.FileName));
                        continue; //if the insertion fails we dont commit into the local metadata table
                    }
                    // Records the new size and timestamp of the local copy so that the next local
                    // scan does not treat this download as a local edit.
                    ClientFileMetadataManager.UpdateMetadata(guid, absolutePath);
                }
                // A failed download skips this line through continue, so the store keeps its old
                // values and the update is seen again on the next run.
                GoogleDocsMetadataStore.UpdateGoogleDocEntry(gdChange.ResourceId, gdChange.ParentId, gdChange.Lmt, gdChange.FileName, gdChange.IsShared,false);
            }


        }
        /// <summary>
        /// Uploads the new content of each locally edited file through a resumable upload session,
        /// then refreshes the store row from the server's copy.
        /// </summary>
        protected override void updateToSP()
        {
            if (LFUpdateList == null || LFUpdateList.Count == 0)
            {
                Debug.Print("No update need to be made in server");
                return;
            }
            DocumentEntry fileResource = null;
            GDataRequestFactory gf = docRequest.Service.RequestFactory as GDataRequestFactory;
            for (int i = 0; i < LFUpdateList.Count; i++)
            {
                GoogleDocsMetadataEntry lfChange = LFUpdateList[i];
                try
                {

                    // A local copy deleted since the scan is skipped silently.
                    if (!File.Exists(lfChange.ClientPath))
                        continue;
                    // The upload reads a hidden copy named <name>.tmp in the same folder rather
                    // than the file itself, so the original stays free for the user while the
                    // upload runs; an older copy of that name is deleted first.
                    string tempFile = ZalneRioUtility.Combine(Path.GetDirectoryName(lfChange.ClientPath), Path.GetFileNameWithoutExtension(lfChange.ClientPath) + ".tmp");
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                    File.Copy(lfChange.ClientPath, tempFile, true);
                    File.SetAttributes(tempFile, FileAttributes.Hidden);

                    // The current entry is fetched first because its ETag goes into If-Match, so
                    // the server accepts the new content only against the version that was just
                    // read.
                    string resId = DocumentsListQuery.documentsBaseUri + "/" + lfChange.ResourceId;
                    fileResource = docRequest.Service.Get(resId) as DocumentEntry;

                    using (FileStream FS = File.OpenRead(tempFile))
                    {
                        var uploader = new ResumableUploader();
                        Authenticator authenticator = new ClientLoginAuthenticator("ZalneRio", ServiceNames.Documents,
                docRequest.Service.Credentials);

                        // The edit-media link aimed at the document's create-session address is
                        // turned by the library into the URI that opens a resumable edit session.
                        var link = new AtomLink("application/atom+xml", ResumableUploader.EditMediaRelation);
                        link.HRef = docsAddress + "/feeds/upload/create-session/default/private/full/" + HttpUtility.UrlEncode(lfChange.ResourceId);

                        var uri = ResumableUploader.GetResumableEditUri(new AtomLinkCollection { link });

                        var request = WebRequest.Create(uri) as HttpWebRequest;
                        // The session request carries no body (ContentLength 0); the X-Upload
                        // headers announce the mime type and byte length of the content that will
                        // follow.
                        request.Method = "PUT";
                        request.Headers.Add("GData-Version", "3.0");
                        request.Headers.Add("Authorization", "GoogleLogin auth=" + docRequest.Service.QueryClientLoginToken());
                        request.Headers.Add("If-Match", fileResource.Etag);
                        request.ContentType = ZalneRioUtility.GetMimeType(lfChange.ClientPath);
                       
                        request.Headers.Add("X-Upload-Content-Type", ZalneRioUtility.GetMimeType(lfChange.ClientPath));
                        request.Headers.Add("X-Upload-Content-Length", FS.Length.ToString());
                        request.ContentLength = 0;

                        var response = (request.GetResponse() as HttpWebResponse);
                        // The server returns the session address in the Location header; all file
                        // bytes are sent to that address by the uploader below.
                        Uri sessionUri = new Uri(response.Headers.Get("Location"));
                        response.Close();

                         DateTime lastEndTime =  DateTime.Now;
                        if (sessionUri != null)
                        {
                            var resumableResponse = uploader.UploadStream("PUT", sessionUri, authenticator, FS, request.ContentType, null) as HttpWebResponse;
                            resumableResponse.Close();

                            // The entry is fetched again from the ACL feed so that its sharing
                            // data, new timestamp, title and parent can be stored.
                            fileResource = docRequest.Retrieve<Document>(new Uri(DocumentsListQuery.documentsAclUri + "/" + lfChange.ResourceId)).DocumentEntry;

                            bool isShared = false;

                            extractShareData(fileResource, out isShared);

                            // The server's Updated ticks become the stored Lmt, so the server and
                            // the store agree and the next comparison finds no difference.
                            GoogleDocsMetadataStore.UpdateGoogleDocEntry(lfChange.ResourceId, getParentId(fileResource), fileResource.Updated.Ticks, fileResource.Title.Text, isShared, false);


                            // Refreshes the local metadata of the copy so that the edit just
                            // uploaded is not picked up as a change again.
                            ClientFileMetadataManager.UpdateMetadata(GoogleDocsMetadataStore.GetFileSyncGuid(lfChange.ResourceId), lfChange.ClientPath);


                        }
                    }

                }

                catch (Exception ex)
                {
                    // Any failure, whether in copying, the ETag check or the upload, skips only
                    // this file; its store row is left unchanged.
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdate, CurrentProvider, Operation.Update, lfChange.FileName));
                }


            }
            LFUpdateList = null;


        }
        /// <summary>
        /// Removes store rows for items that no longer appear on the server; local copies are not
        /// deleted here.
        /// </summary>
        protected override void deleteToLF()
        {
            if (GDDeleteList == null || GDDeleteList.Count == 0)
            {
                Debug.Print("No deletion need to be made from server to local");
                return;
            }
            foreach (GoogleDocsMetadataEntry gdChange in GDDeleteList)
            {
                GoogleDocsMetadataStore.DeleteGoogleDocEntry(gdChange.ResourceId);
            }
        }
        /// <summary>
        /// Deletes locally removed items on the server, then drops their store rows; a failed
        /// server delete leaves the row in the store.
        /// </summary>
        protected override  void deleteToSP()
        {
            if (LFDeleteList == null || LFDeleteList.Count == 0)
            {
                Debug.Print("No deletion need to be made to server");
                return;
            }

            foreach (GoogleDocsMetadataEntry lfChange in LFDeleteList)
            {
                bool isDeleted;
                if (lfChange.OnServer == false)
                {
                    isDeleted = true;//if it hasn't been uploaded to server yet, then we just delete it from the metadata table
                }
                else
                {
                    // ServerDeleteFileAndFolder reports its own error and returns false on
                    // failure.
                    isDeleted = ServerDeleteFileAndFolder(lfChange.ResourceId, lfChange.FileName);
                }

                if (isDeleted)
                {
                    GoogleDocsMetadataStore.DeleteGoogleDocEntry(lfChange.ResourceId);
                }
            }
        }


        /// <summary>
        /// Copies server-side renames into the store; the two false arguments leave the row without
        /// local rename flags.
        /// </summary>
        protected override void renameToLF()
        {
            if (GDRenameList == null || GDRenameList.Count == 0)
            {
                Debug.Print("No rename need to be made from server to local");
                return;
            }

            foreach (GoogleDocsMetadataEntry gdChange in GDRenameList)
            {
                GoogleDocsMetadataStore.RenameGoogleDocEntry(gdChange.ResourceId, gdChange.FileName, false, false);
            }

        }
        /// <summary>
        /// Sends local renames to the server and clears the row's flags on success.
        /// </summary>
        protected override  void renameToSP()
        {
            if (LFRenameList == null || LFRenameList.Count == 0)
            {
                Debug.Print("No rename need to be made to server");
                return;
            }

            foreach (GoogleDocsMetadataEntry lfChange in LFRenameList)
            {
                bool isRenamed=false;
                try
                {
                    isRenamed = ServerRenameFileAndFolder(lfChange.ResourceId, lfChange.FileName);
                }
                catch (Exception e)
                {
                    // When the server rejects the rename with the read-only message, the store
                    // takes back the server's title and its flags are cleared, so the local name
                    // is given up instead of being retried; the error is reported in both cases.
                    if (e.Message == Properties.Resources.cannotUpdateReadOnly)
                    {
                        Document document = docRequest.Retrieve<Document>(new Uri(DocumentsListQuery.documentsBaseUri + "/" + lfChange.ResourceId));

                        GoogleDocsMetadataStore.RenameGoogleDocEntry(lfChange.ResourceId, document.Title, false,false);
                        GoogleDocsMetadataStore.ResetFlags(lfChange.ResourceId);
                    }
                    ErrorList.Add(new SyncError(Properties.Resources.failedToRename, CurrentProvider, Operation.Rename, lfChange.FileName));
                    continue;
                }
                if (isRenamed)
                {
                    GoogleDocsMetadataStore.ResetFlags(lfChange.ResourceId);
                }

            }
            LFRenameList = null;
        }
        /// <summary>
        /// Copies server-side moves into the store as new parent ids, without setting local flags.
        /// </summary>
        protected override void moveToLF()
        {
            if (GDMoveList == null || GDMoveList.Count == 0)
            {
                Debug.Print("No move need to be made from server to local");
                return;
            }

            foreach (GoogleDocsMetadataEntry gdChange in GDMoveList)
            {
                GoogleDocsMetadataStore.MoveGoogleDocEntry(gdChange.ResourceId, gdChange.ParentId, false, false);
            }
        }
        /// <summary>
        /// Sends local moves to the server; unlike the other methods, the error shown is the
        /// exception's own message.
        /// </summary>
        protected override void moveToSP()
        {
            if (LFMoveList == null || LFMoveList.Count == 0)
            {
                Debug.Print("No move need to be made to server");
                return;
            }

            foreach (GoogleDocsMetadataEntry lfChange in LFMoveList)
            {
                bool isMoved = false;
                try
                {
                    isMoved = ServerMoveFileAndFolder(lfChange.ResourceId, lfChange.ParentId);
                }
                catch (Exception e)
                {
                    ErrorList.Add(new SyncError(e.Message, CurrentProvider, Operation.Move, lfChange.FileName));
                    continue;
                }
                if (isMoved)
                {
                    GoogleDocsMetadataStore.ResetFlags(lfChange.ResourceId);
                }
            }
        }

        /// <summary>
        /// Downloads pending items into local paths: folders first, in sorted path order on this
        /// thread, then files through the same throttled worker pool as insertToSP.
        /// </summary>
        [Obsolete("deprecated, not complete")]
        private void downloadToLF()
        {
            if (LFDownloadList == null || LFDownloadList.Count == 0)
            {
                Debug.Print("No download need to be made ");
                return;
            }
            asyncQueueEvent.Reset();
            asyncCompleteEvent.Reset();
            asyncCapacity = 10;
            asyncCompletedCount = 0;
            totalAsync = LFDownloadList.Count;
            // Sorting by the target path puts a parent folder's path before the paths inside it,
            // so folders are created top-down; SortedList.Add throws ArgumentException if two
            // entries share a path.
            System.Collections.Generic.SortedList<string, PendingDownload> sortedByPath = new System.Collections.Generic.SortedList<string, PendingDownload>();

            foreach (PendingDownload downloadEntry in LFDownloadList)
            {
                PendingDownload downloadEntry_ = downloadEntry;
                sortedByPath.Add(downloadEntry_.DownloadedPath, downloadEntry_);
            }

            foreach (KeyValuePair<string, PendingDownload> sortedPair in sortedByPath)
            {
                KeyValuePair<string, PendingDownload> sortedPair_ = sortedPair;
                PendingDownload downloadEntry = sortedPair_.Value;
                if (downloadEntry.IsFolder == false)
                {
                    continue;
                }

                totalAsync--;
                // Only the last segment of the path has illegal characters removed; the directory
                // part is used as given.
                string path = ZalneRioUtility.Combine(Path.GetDirectoryName(downloadEntry.DownloadedPath),
                    ZalneRioUtility.RemoveIllegalChar(Path.GetFileName(downloadEntry.DownloadedPath)));

                ZalneRioUtility.CreateLocalFolder(path, false);
            }
            foreach (KeyValuePair<string, PendingDownload> sortedPair in sortedByPath)
            {
                KeyValuePair<string, PendingDownload> sortedPair_ = sortedPair;
                PendingDownload downloadEntry = sortedPair_.Value;
                if (downloadEntry.IsFolder == true)
                {
                    continue;
                }

                if (asyncCapacity == 0)
                {
                    asyncQueueEvent.WaitOne();
                    asyncQueueEvent.Reset();
                }
                BackgroundWorker asyncOperation = new BackgroundWorker();
                asyncOperation.DoWork += new DoWorkEventHandler(downloadToLFWorker_DoWork);
                asyncOperation.RunWorkerCompleted += new RunWorkerCompletedEventHandler(asyncOperation_RunWorkerCompleted);
                asyncOperation.RunWorkerAsync(downloadEntry);
                Interlocked.Decrement(ref asyncCapacity);
            }

            if (totalAsync != 0)
            {
                asyncCompleteEvent.WaitOne();
            }
            LFDownloadList = null;
        }
        /// <summary>
        /// Worker body for one file download: the export format is added as an extension when the
        /// target path has none, then the content is written through DownloadFile.
        /// </summary>
        private void downloadToLFWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            PendingDownload lfEntry = e.Argument as PendingDownload;
            try
            {
                if (docRequest == null)
                {
                    InitializeService();
                }
                Document doc = docRequest.Retrieve<Document>(new Uri(DocumentsListQuery.documentsBaseUri + "/" + lfEntry.SourceKey));

                string downloadPath = lfEntry.DownloadedPath;
                if (!Path.HasExtension(downloadPath))
                {
                    downloadPath = downloadPath + "." + getExportFormat(doc);
                }
                string filePath = DownloadFile(lfEntry.SourceKey, downloadPath);
            }
            catch (Exception downloadEx)
            {
                // The reported path is relative to storagePath, with forward slashes.
                ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToMove, CurrentProvider, Operation.Delete, lfEntry.DownloadedPath.Substring(storagePath.Length).Replace('\\', '/')));
                return;
            }

        }

        /// <summary>
        /// Replaces all ten change lists with empty ones; enumeration adds to them without null
        /// checks, so this must run before each sync run.
        /// </summary>
        protected override void clearAllChangeList()
        {
                LFInsertList = new List<GoogleDocsMetadataEntry>();
                LFUpdateList = new List<GoogleDocsMetadataEntry>();
                LFDeleteList = new List<GoogleDocsMetadataEntry>();
                LFRenameList = new List<GoogleDocsMetadataEntry>();
                LFMoveList = new List<GoogleDocsMetadataEntry>();
                GDInsertList = new List<GoogleDocsMetadataEntry>();
                GDUpdateList = new List<GoogleDocsMetadataEntry>();
                GDDeleteList = new List<GoogleDocsMetadataEntry>();
                GDRenameList = new List<GoogleDocsMetadataEntry>();
                GDMoveList = new List<GoogleDocsMetadataEntry>();
        }

        /// <summary>
        /// Lists files and folders from the store, not the server. ignoreFolder drops the folder
        /// filter, and a folder belonging to another account or provider yields two empty lists.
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
            if (provider == CurrentProvider || provider == null)
            {
                GoogleDocsMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders, ignoreFolder, out TotalStorage);
                // The condition is always true, so TotalStorage always ends up with the store's
                // total size and not the value returned by the query.
                if (TotalStorage == 0 || TotalStorage != 0)
                {
                    TotalStorage = GoogleDocsMetadataStore.GetTotalStorageSize();
                }
            }
            else
            {
                files = new List<SyncFile>();
                folders = new List<SyncFolder>();
                return;
            }
            StorageSize = TotalStorage;

        }

        protected override  long GetStorageSize()
        {
            return TotalStorage;
        }
        /// <summary>
        /// The folder check is needed here because the store's search ignores the provider: a
        /// folder from another account gives empty results.
        /// </summary>
        public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            if (folder != null && (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name))
            {
                syncFiles = new List<SyncFile>();
                syncFolders = new List<SyncFolder>();
                return;
            }
            GoogleDocsMetadataStore.SearchFileAndFolderEntry(keyword, (GoogleDocsSyncFolder)folder, out syncFiles, out syncFolders);//this method does not take provider into account
           
        }

        /// <summary>
        /// Opens a file, downloading it first when no usable local copy exists, and returns the
        /// local path used. Synced files live under storagePath/&lt;guid&gt;, unsynced ones under
        /// storagePath/Temp/&lt;guid&gt;.
        /// </summary>
        public override string OpenFile(SyncFile syncFile, bool openWith)
        {
            string absolutePath = null;
            string guid = GetFileSyncGuid(syncFile);
            bool synced = false;
            bool copyOut = false;
            if (string.IsNullOrEmpty(guid))//no local copy is recorded, the file has to be copied out
            {
                absolutePath = Path.Combine(storagePath, "Temp");
                copyOut = true;

            }
            else if (GuidManager.IsSyncGuid(guid))
            {
                // A synced guid whose folder still exists uses the first visible file in it; a
                // missing folder or file sends the code to the download branch, which creates a
                // fresh synced guid folder.
                if (Directory.Exists(Path.Combine(storagePath, guid)))
                {
                    absolutePath = Path.Combine(storagePath, guid);
                    // A guid folder that lost its file has it downloaded again.
                    absolutePath = GetFileInGuid(absolutePath) ?? storagePath;

                }
                else
                {
                    absolutePath = storagePath;
                    copyOut = true;//sdf shows synced, however, the system is not synced.
                }
                synced = true;
            }
            else
            {
                // Guids that are not sync guids point to earlier temporary copies under Temp; such
                // a copy is reused when its folder still holds a file.
                if (Directory.Exists(Path.Combine(Path.Combine(storagePath, "Temp"), guid)))
                {
                    absolutePath = Path.Combine(Path.Combine(storagePath, "Temp"), guid);
                    absolutePath = GetFileInGuid(absolutePath) ?? Path.Combine(storagePath, "Temp");
                }
                else
                {
                    absolutePath = Path.Combine(storagePath, "Temp");
                    copyOut = true;
                }
            }
            // The path is a directory, not a file, whenever no copy was found, so this check turns
            // every such case into a download.
            if (!File.Exists(absolutePath))
            {
                copyOut = true;
            }
            if (copyOut)
            {
                if (synced == true)
                {
                    guid = GuidManager.GenSyncedGuid();
                    absolutePath = Path.Combine(absolutePath, guid);
                }
                else
                {
                    guid = GuidManager.GenNonSyncedGuid();
                    absolutePath = Path.Combine(absolutePath, guid);
                }
                ZalneRioUtility.CreateLocalFolder(absolutePath, false);
                absolutePath = Path.Combine(absolutePath, ZalneRioUtility.RemoveIllegalChar(syncFile.FileName));
                if (!Path.HasExtension(absolutePath))
                {
                    absolutePath = absolutePath + "." + syncFile.Type;
                }
                // The content is streamed in 8 KB chunks straight into the new file.
                using (Stream serverStream = GetServerStream(((GoogleDocsSyncFile)syncFile).ResourceId))
                {
                    using (Stream clientStream = File.Create(absolutePath))
                    {
                        byte[] buffer = new byte[8192];
                        int receiveCount;
                        while ((receiveCount = serverStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            clientStream.Write(buffer, 0, receiveCount);
                        }
                    }
                }
                // The new guid is saved against the resource id, and the file's local metadata is
                // written, so that the next OpenFile finds this copy and later scans can compare
                // against it.
                GoogleDocsMetadataStore.SetGuid(guid, ((GoogleDocsSyncFile)syncFile).ResourceId);
                ClientFileMetadataManager.SetMetadata(absolutePath, guid);
            }
            if (File.Exists(absolutePath))
            {
                // openWith shows the Windows Open With dialog through rundll32; otherwise the file
                // opens with its default program.
                if (openWith)
                {
                    Process.Start(new ProcessStartInfo("rundll32.exe") { CreateNoWindow = true, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal, Arguments = "shell32.dll, OpenAs_RunDLL " + absolutePath });
                }
                else
                {
                    Process.Start(absolutePath);
                }
            }
            return absolutePath;
        }
        /// <summary>
        /// Only marks the store row as deleted; the server delete happens in deleteToSP on the next
        /// run. Any object that is not a GoogleDocsSyncFolder is treated as a GoogleDocsSyncFile.
        /// </summary>
        public override void ClientDeleteFileAndFolder(object obj)
        {
            if (obj is GoogleDocsSyncFolder)
            {
                GoogleDocsSyncFolder folder = obj as GoogleDocsSyncFolder;
                GoogleDocsMetadataStore.MarkDeleteGoogleDocEntry(folder.ResourceId);
            }
            else
            {

                GoogleDocsSyncFile file = obj as GoogleDocsSyncFile;
                GoogleDocsMetadataStore.MarkDeleteGoogleDocEntry(file.ResourceId);
            }
        }

        /// <summary>
        /// Adds a local folder, and everything under it, to the store as pending inserts; hidden
        /// folders are ignored.
        /// </summary>
        public override void ClientInsertFolder(string folderPath, SyncFolder syncFolder)
        {
            GoogleDocsSyncFolder parentFolder = syncFolder as GoogleDocsSyncFolder;
            if (Directory.Exists(folderPath))
            {
                if (ZalneRioUtility.IsHidden(folderPath))
                {
                    return;
                }
                string resourceId = Guid.NewGuid().ToString();
                string parentId = syncFolder == null ? "" : parentFolder.ResourceId;

                GoogleDocsMetadataStore.InsertGoogleDocEntry(resourceId, parentId, 0, Path.GetFileName(folderPath), true, "", 0, false, "", true, false, folderPath);

                InsertSubFilesAndDirectories(folderPath, resourceId);
            }
            else
            {
                // When the path is not an existing directory, the row is written under the
                // selected folder's own resource id and parent instead of a new id.
                string parentId = parentFolder.ParentId;
                GoogleDocsMetadataStore.InsertGoogleDocEntry(parentFolder.ResourceId, parentId, 0, Path.GetFileName(folderPath), true, "", 0, false, "", true, false, folderPath);
            }
        }

        /// <summary>
        /// Marks a rename in the store with both rename flags set; renameToSP sends it on the next
        /// run.
        /// </summary>
        public override void ClientRenameFileAndFolder(string resourceId, string newName)
        {
            GoogleDocsMetadataStore.RenameGoogleDocEntry(resourceId, newName, true, true);
        }

        /// <summary>
        /// Adds one existing, non-hidden local file to the store as a pending insert, using its
        /// last write time as Lmt and its size as length.
        /// </summary>
        public override void ClientInsertFile(string sourceAbsoluteName, string parentId)
        {
            if (!File.Exists(sourceAbsoluteName))
            {
                return;
            }
            if (ZalneRioUtility.IsHidden(sourceAbsoluteName))
            {
                return;
            }
            FileInfo fileInfo = new FileInfo(sourceAbsoluteName);
            GoogleDocsMetadataStore.InsertGoogleDocEntry(Guid.NewGuid().ToString(), parentId, fileInfo.LastWriteTime.Ticks, fileInfo.Name, false, "", fileInfo.Length, false, "", true, false, sourceAbsoluteName);
        }

        public override SyncFolder GetSyncFolder(string resourceId)
        {
            return GoogleDocsMetadataStore.GetSyncFolder(resourceId);
        }
        /// <summary>
        /// Removes temporary copies under Temp that have not been edited since they were written,
        /// and forgets their guid in the store; edited copies are kept.
        /// </summary>
        public override void ClearTempFolder()
        {
            string tempStoragePath = ZalneRioUtility.Combine(storagePath, "Temp");

            string[] levelDirInGuid = Directory.GetDirectories(tempStoragePath);
            foreach (string guidDir in levelDirInGuid)
            {
                bool isOldMetadata = false;
                long localLmt = 0;
                long size = 0;
                long newLmt = 0;
                long newSize = 0;
                string guid = System.IO.Path.GetFileName(guidDir);
                string fileName = "";
                string[] guidDirectories = Directory.GetFiles(guidDir);
                // A guid folder without its hidden <guid>.meta file is treated as stale.
                if (!File.Exists(Path.Combine(guidDir, guid) + ".meta"))
                {
                    isOldMetadata = true;
                }

                // The last visible file gives the local timestamp and size; the hidden .meta file
                // gives the size and timestamp recorded when the copy was written.
                foreach (string guidFile in guidDirectories)
                {
                    if (!ZalneRioUtility.IsHidden(guidFile))
                    {
                        FileInfo fileInfo = new FileInfo(guidFile);
                        localLmt = fileInfo.LastWriteTime.Ticks;
                        size = fileInfo.Length;
                        fileName = guidFile;
                    }
                    if (ZalneRioUtility.IsHidden(guidFile) && (Path.GetFileName(guidFile) == Path.GetFileName(guidDir) + ".meta"))
                    {
                        ClientFileMetadataManager.GetMetadata(guidFile, out newSize, out newLmt);
                    }
                }
                // Example: meta time 100 and file time 100 means untouched, so the folder is
                // deleted; a file edited to 150 is kept. A folder with no visible file keeps
                // localLmt 0 and is deleted.
                if (localLmt <= newLmt)
                {
                    isOldMetadata = true;
                }

                if (isOldMetadata)
                {
                    try
                    {
                        // Deletion errors are ignored, so a folder that cannot be removed is
                        // simply tried again on the next cleanup.
                        ZalneRioUtility.DeleteDirectory(guidDir);
                        GoogleDocsMetadataEntry entry = this.GoogleDocsMetadataStore.TryGetRowWithGuid(Path.GetFileName(guid));
                        this.GoogleDocsMetadataStore.RemoveGuid(entry.ResourceId);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a resource on the server and returns whether it worked; failures are added to
        /// ErrorList rather than thrown.
        /// </summary>
        public bool ServerDeleteFileAndFolder(string resourceId, string name)
        {
            try
            {
                // The "*" ETag deletes whatever version the server holds, without a version check.
                docRequest.Service.Delete(new Uri(DocumentsListQuery.documentsBaseUri + "/" + resourceId), "*");
                return true;
            }
            catch (Exception e)
            {
                ErrorList.Add(new SyncError(GarraNor.Properties.Resources.unableToDelete, this.CurrentProvider, Operation.Delete, name));
            }
            return false;
        }
        /// <summary>
        /// Opens the source file and hands the stream to the stream overload; a file that has
        /// disappeared throws FileNotFoundException with the sourceFileChanged message.
        /// </summary>
        private string customUploadMethod(string sourceAbsoluteName, string parentId)
        {
            if (!File.Exists(sourceAbsoluteName))
            {
                throw new FileNotFoundException(GarraNor.Properties.Resources.sourceFileChanged, sourceAbsoluteName);
            }

            using (Stream fileStream = File.OpenRead(sourceAbsoluteName))
            {
                return customUploadMethod(fileStream, sourceAbsoluteName, parentId);
            }
        }

        /// <summary>
        /// Uploads a stream as a new document without conversion and returns the server's resource
        /// id. This overload disposes the stream it receives.
        /// </summary>
        private string customUploadMethod(Stream fileStream, string sourceAbsoluteName, string parentId)
        {
            using (fileStream)
            {
                if (docRequest == null)
                {
                    InitializeService();
                }

                OAuth2Parameters parameters = new OAuth2Parameters()
                {
                    ClientId = GoogleAppConstants.CONSUMER_KEY,
                    ClientSecret = GoogleAppConstants.CONSUMER_SECRET,
                    RedirectUri = GoogleAppConstants.REDIRECT_URL,
                    AccessToken = accessToken,
                    RefreshToken = refreshToken
                };
                // OAuth2 authenticator that the resumable uploader uses to sign the content
                // requests sent to the session address.
                Authenticator authenticator = new OAuth2Authenticator("ZalneRio", parameters);
                var uploader = new ResumableUploader(4);
                var createMediaLink = new AtomLink("application/atom+xml", ResumableUploader.CreateMediaRelation);
                createMediaLink.HRef = docsAddress + "/feeds/upload/create-session/default/private/full";
                var resumableCreateUri = ResumableUploader.GetResumableCreateUri(new AtomLinkCollection { createMediaLink });

                HttpWebRequest uploadResumeRequest;
                // Without a parent the session is created at the account root; otherwise it is
                // created in the parent's contents feed. convert=false keeps the file in its own
                // format.
                if (parentId == "")
                {
                    uploadResumeRequest = authenticator.CreateHttpWebRequest("POST", new Uri(resumableCreateUri.AbsoluteUri + "?convert=false"));
                }
                else
                {
                    uploadResumeRequest = authenticator.CreateHttpWebRequest("POST", new Uri(resumableCreateUri.AbsoluteUri + "/" + parentId + "/contents" + "?convert=false"));
                }
                DocumentEntry resultDocEntry;


                // The Atom entry sent as the request body gives the new document its title, the
                // source file's name with extension.
                resultDocEntry = new DocumentEntry
                {
                    Title = { Text = Path.GetFileName(sourceAbsoluteName) }
                };

                uploadResumeRequest.Method = "POST";
                uploadResumeRequest.Headers.Add("GData-Version", "3.0");
                uploadResumeRequest.Headers.Add("Authorization", "GoogleLogin auth=" + docRequest.Service.QueryClientLoginToken());
                uploadResumeRequest.ContentType = "application/atom+xml";
                uploadResumeRequest.Headers.Add("X-Upload-Content-Type", ZalneRioUtility.GetMimeType(sourceAbsoluteName));
                // The X-Upload headers announce the mime type and total length of the content; the
                // body itself carries only the entry XML.
                uploadResumeRequest.Headers.Add("X-Upload-Content-Length", fileStream.Length.ToString());

                // The entry is first written to a memory stream and then copied into the request
                // body.
                Stream newStream = uploadResumeRequest.GetRequestStream();
                Stream entryXml = new MemoryStream();

                resultDocEntry.SaveToXml(entryXml);

                entryXml.Position = 0;
                ZalneRioUtility.CopyStream(entryXml, newStream);
                newStream.Close();
                entryXml.Close();



                var resumeResponse = uploadResumeRequest.GetResponse() as HttpWebResponse;
                // The session address comes back in the Location header, and the file bytes are
                // sent there by the uploader.
                var uploadUrl = new Uri(resumeResponse.Headers.Get("Location"));
                resumeResponse.Close();

                if (uploadUrl != null)
                {
                    using (var response = uploader.UploadStream("PUT", uploadUrl, authenticator, fileStream, uploadResumeRequest.ContentType,null) as HttpWebResponse)
                    {
                        string responsePath = response.ResponseUri.AbsolutePath;
                        string ID = null;

                        // The id is taken from the final response URI: the text after contents/ (9
                        // characters) or after full/ (5). Example: a path ending in
                        // /contents/file%3Aabc gives file%3Aabc, decoded to file:abc.
                        if (responsePath.Contains("contents"))
                        {
                            ID = responsePath.Substring(responsePath.IndexOf("contents") + 9);
                        }
                        else
                        {
                            ID = responsePath.Substring(responsePath.IndexOf("full") + 5);
                        }
                        ID = HttpUtility.UrlDecode(ID);
                        return ID;
                    }
                }

            }
           return null;
        }
        /// <summary>
        /// The argument must be a GoogleDocsSyncFile, as it is cast to reach its resource id.
        /// </summary>
        public override string GetFileSyncGuid(SyncFile syncFile)
        {
           return GoogleDocsMetadataStore.GetFileSyncGuid(((GoogleDocsSyncFile)syncFile).ResourceId);

        }
        /// <summary>
        /// Stops keeping a local copy: the guid mapping is removed from the store first, then the
        /// guid folder is deleted, ignoring any deletion error.
        /// </summary>
        public override void UnSynchronizeFile(SyncFile syncFile)
        {
            GoogleDocsSyncFile gdSyncFile = syncFile as GoogleDocsSyncFile;
            string guid = GoogleDocsMetadataStore.GetFileSyncGuid(gdSyncFile.ResourceId);
            GoogleDocsMetadataStore.RemoveGuid(gdSyncFile.ResourceId);
            string path = Path.Combine(storagePath, guid);

            if (!string.IsNullOrEmpty(guid) && Directory.Exists(path))
            {
                try
                {

                    ZalneRioUtility.DeleteDirectory(path);

                }

                catch (Exception ex)
                {

                }
            }
        }
        /// <summary>
        /// Makes a kept local copy on a background thread: a new synced guid folder, the downloaded
        /// content, a hidden .meta file and the guid saved against the resource id.
        /// </summary>
        public override void SynchronizeFile(SyncFile syncFile)
        {
            BackgroundWorker storeFileToLocalWorker = new BackgroundWorker();
            storeFileToLocalWorker.DoWork += new DoWorkEventHandler
                (delegate(object sender, DoWorkEventArgs e)
                {
                    GoogleDocsSyncFile gdSyncFile = syncFile as GoogleDocsSyncFile;
                    string guid = GuidManager.GenSyncedGuid();
                    Directory.CreateDirectory(Path.Combine(storagePath, guid));
                    string absolutePath = Path.Combine(Path.Combine(storagePath, guid), ZalneRioUtility.RemoveIllegalChar(gdSyncFile.FileName));
                    if (!Path.HasExtension(absolutePath))
                    {
                        absolutePath = absolutePath + "." + gdSyncFile.Type;
                    }
                    using (Stream clientStream = File.Create(absolutePath))
                    {
                        using (Stream serverStream = GetServerStream(gdSyncFile.ResourceId))
                        {
                            ZalneRioUtility.CopyStream(serverStream, clientStream);
                        }
                    }

                    FileInfo fileInfo = new FileInfo(absolutePath);
                    // The .meta file stores length;ticks of the copy as written, for example
                    // 2048;637000000000000000; ClearTempFolder and later change checks compare the
                    // file against these values.
                    string metadataFile = Path.Combine(Path.GetDirectoryName(absolutePath), guid + ".meta");//symbol of the size and lmt of the file when last sync
                    File.WriteAllText(metadataFile, fileInfo.Length + ";" + fileInfo.LastWriteTime.Ticks);
                    File.SetAttributes(metadataFile, FileAttributes.Hidden);
                    GoogleDocsMetadataStore.SetGuid(guid, gdSyncFile.ResourceId);
                });
            storeFileToLocalWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns a readable stream of a document's content. The kind comes from the resource id
        /// prefix: file: ids are downloaded as stored, drawing: ids are exported as PDF, and
        /// everything else uses the format chosen by getExportFormat.
        /// </summary>
        public override System.IO.Stream GetServerStream(string resourceId)
        {
            if (docRequest == null)
            {
                InitializeService();
            }
            Uri entryUri = new Uri(DocumentsListQuery.documentsBaseUri + "/" + resourceId);
            Document remoteDocument = docRequest.Retrieve<Document>(entryUri);

            Stream fileData = null;
            // Filename
            String title = remoteDocument.Title;

            // Download, splitting up based on the type of document
            string exportFormat = null;
            if (remoteDocument.ResourceId.Substring(0, 4) == "file")
            {
                fileData = docRequest.Download(remoteDocument, null);
            }
            else if (remoteDocument.ResourceId.Substring(0, 7) == "drawing")
            {
                fileData = docRequest.Download(remoteDocument, "pdf");
                title += ".pdf";
            }
            else
            {
                exportFormat = getExportFormat(remoteDocument);
                fileData = docRequest.Download(remoteDocument, exportFormat);
            }
            return fileData;
        }
        /// <summary>
        /// With no folder selected, the folders whose parent id is empty, that is the top level,
        /// are returned; otherwise the direct children of the chosen folder.
        /// </summary>
        public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            List<SyncFolder> result;
            if (selectedFolder == null)
            {
                //look for the root folder
                result = GoogleDocsMetadataStore.GetLayerSyncFolders("");
                

            }
            else
            {
                //look for the folders below it
                result = GoogleDocsMetadataStore.GetLayerSyncFolders(((GoogleDocsSyncFolder)selectedFolder).ResourceId);
            }
            return result;

        }
        public override SyncFile GetSyncFile(string resourceId)
        {

            return GoogleDocsMetadataStore.GetSyncFile(resourceId);
        }
        public override List<SyncFile> GetSyncFiles()
        {
            List<SyncFile> result = this.GoogleDocsMetadataStore.GetAllSyncFiles();
            return result;

        }

        /// <summary>
        /// Proxy settings go onto docRequest, so InitializeService calls this only after creating
        /// it; a null proxy leaves the request as it is.
        /// </summary>
        protected override void SetProxySetting(WebProxy webProxy)
        {
            if (webProxy == null)
            {
                return;
            }
            docRequest.Proxy = webProxy;
        }

        #region category
        /// <summary>
        /// Removes a category from every item: each file directly, and each top-level folder with
        /// its whole subtree through the recursive call.
        /// </summary>
        public override void RemoveAllCategoryOf(int categoryId)
        {
            List<SyncFile> syncFiles = GetSyncFiles();
            List<SyncFolder> syncFolders = GetSyncFolders(null);
            foreach (SyncFile syncFile in syncFiles)
            {

                // Files and folders are matched by resource id.
                RemoveIndividualCategory((syncFile as GoogleDocsSyncFile).ResourceId, categoryId, false);

            }
            foreach (SyncFolder syncFolder in syncFolders)
            {
                RemoveIndividualCategory((syncFolder as GoogleDocsSyncFolder).ResourceId, categoryId, true);
            }
        }
        /// <summary>
        /// For a folder, the category is removed from the folder and then, recursively, from every
        /// folder and file whose parent id equals it; each level reloads the full folder and file
        /// lists from the store.
        /// </summary>
        public override void RemoveIndividualCategory(string resourceId, int categoryId, bool isFolder)
        {
            if (isFolder)
            {
                GoogleDocsMetadataStore.DeleteCategory(resourceId, categoryId);
                List<SyncFolder> subFolders = GetAllSyncFolders();
                GoogleDocsSyncFolder subFolder = null;
                foreach (SyncFolder syncFolder in subFolders)
                {
                    subFolder = syncFolder as GoogleDocsSyncFolder;
                    if (subFolder.ParentId == resourceId)
                    {
                        RemoveIndividualCategory(subFolder.ResourceId, categoryId, true);

                    }
                }
                List<SyncFile> subFiles = GetSyncFiles();
                GoogleDocsSyncFile subFile = null;
                foreach (SyncFile syncFile in subFiles)
                {
                    subFile = syncFile as GoogleDocsSyncFile;
                    if (subFile.ParentId == resourceId)
                    {
                        RemoveIndividualCategory(subFile.ResourceId, categoryId, false);
                    }
                }

            }
            else
            {
                GoogleDocsMetadataStore.DeleteCategory(resourceId, categoryId);
            }
        }
        /// <summary>
        /// Sets a category the same way RemoveIndividualCategory clears one: on the item itself
        /// and, for a folder, on all descendants found through parent ids.
        /// </summary>
        public override void SetCategory(string resourceId, int categoryId, bool isFolder)
        {
            if (isFolder)
            {
                GoogleDocsMetadataStore.SetCategory(resourceId, categoryId);
                List<SyncFolder> subFolders = GetAllSyncFolders();
                GoogleDocsSyncFolder subFolder = null;
                foreach (SyncFolder syncFolder in subFolders)
                {
                    subFolder = syncFolder as GoogleDocsSyncFolder;
                    if (subFolder.ParentId == resourceId)
                    {
                        SetCategory(subFolder.ResourceId, categoryId, true);

                    }
                }
                List<SyncFile> subFiles = GetSyncFiles();
                GoogleDocsSyncFile subFile = null;
                foreach (SyncFile syncFile in subFiles)
                {
                    subFile = syncFile as GoogleDocsSyncFile;
                    if (subFile.ParentId == resourceId)
                    {
                        SetCategory(subFile.ResourceId, categoryId, false);
                    }
                }

            }
            else
            {
                GoogleDocsMetadataStore.SetCategory(resourceId, categoryId);
            }
        }

        #endregion

        /// <summary>
        /// Builds the authenticated request object from the stored tokens and loads the import and
        /// export formats once. Returns false when tokens are missing or setup throws.
        /// </summary>
        protected override bool InitializeService()
        {
            try
            {
                if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken)) return false;

                // The error list starts empty each time the service is initialized, so errors from
                // an earlier run are dropped.
                ErrorList = new List<SyncError>();
                OAuth2Parameters parameters = new OAuth2Parameters()
                {
                    ClientId = GoogleAppConstants.CONSUMER_KEY,
                    ClientSecret = GoogleAppConstants.CONSUMER_SECRET,
                    RedirectUri = GoogleAppConstants.REDIRECT_URL,
                    AccessToken = accessToken,
                    RefreshToken = refreshToken,
                    Scope = GoogleAppConstants.SCOPE

                };
                settings = new RequestSettings("ZalneRio", parameters);
                docRequest = new DocumentsRequest(settings);//this is used in upload/download etc
                if (!String.IsNullOrEmpty(proxySetting))
                {

                    // The proxy string is turned into a WebProxy by GetProxy; anything that is not
                    // a WebProxy is ignored.
                    WebProxy webProxy = GetProxy(proxySetting) as WebProxy;

                    if (webProxy != null) this.SetProxySetting(webProxy);

                }


                if (ImportFormat == null || ExportFormat == null)
                {
                    getImportAndExportFormat();
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToConnectServer, CurrentProvider, Operation.ConnectingToServer, null));
                // On failure the completion handler is called directly so that listeners still get
                // SyncCompleted with the connection error, even though no worker finished.
                executeChangesBgWorker_RunWorkerCompleted(null, null);
                return false;
            }
        }

        /// <summary>
        /// Only swaps the stored refresh token; the new value is used the next time
        /// InitializeService or customUploadMethod build their OAuth2 parameters.
        /// </summary>
        public override void UpdateCredential(string password)
        {

            this.refreshToken = password;
        }

        public override void CloseMetadataConnection()
        {
            GoogleDocsMetadataStore.CloseStoreConnection();
        }

        public override void StopSync()
        {
        }

        /// <summary>
        /// Finds edited local copies: each guid folder under storagePath (except Temp and TempMove)
        /// and each guid folder under Temp is checked by isFileUpdated, and a changed file becomes
        /// an LFUpdateList entry.
        /// </summary>
        protected override void enumerateLFDirectory()
        {
            Thread.Sleep(500);
            string[] levelAbove = Directory.GetDirectories(storagePath);
            foreach (string guidDir in levelAbove)
            {
                if (string.Compare(Path.GetFileName(guidDir), "Temp", true) == 0 || string.Compare(Path.GetFileName(guidDir), "TempMove", true) == 0)
                {
                    continue;
                }
                // isFileUpdated returns the changed file or null; the resource id is found from
                // the name of the guid folder holding the file.
                FileInfo fileInfo = isFileUpdated(guidDir);
                if (fileInfo != null)
                {
                    // Folders whose guid is no longer in the store are skipped.
                    string resourceId = GoogleDocsMetadataStore.GetResourceIdFromGuid(Path.GetFileName(Path.GetDirectoryName(fileInfo.FullName)));
                    if (resourceId == null)
                    {
                        continue;
                    }
                    GoogleDocsMetadataEntry entry = GoogleDocsMetadataStore.TryGetRow(resourceId);
                    if (entry != null)
                        LFUpdateList.Add(new GoogleDocsMetadataEntry(resourceId, entry.ParentId, fileInfo.LastWriteTime.Ticks, fileInfo.Name, fileInfo.Length, false, false, false, true, fileInfo.FullName, false, false));
                }
            }

            // Temporary copies under Temp take part too, so edits to files opened without syncing
            // are also uploaded.
            string[] tempDir = Directory.GetDirectories(Path.Combine(storagePath, "Temp"));
            foreach (string tempGuidDir in tempDir)
            {

                FileInfo fileInfo = isFileUpdated(tempGuidDir);
                if (fileInfo != null)
                {
                    string resourceId = GoogleDocsMetadataStore.GetResourceIdFromGuid(Path.GetFileName(Path.GetDirectoryName(fileInfo.FullName)));
                    if (resourceId == null)
                    {
                        continue;
                    }
                    GoogleDocsMetadataEntry entry = GoogleDocsMetadataStore.TryGetRow(resourceId);
                    LFUpdateList.Add(new GoogleDocsMetadataEntry(resourceId, entry.ParentId, fileInfo.LastWriteTime.Ticks, fileInfo.Name, fileInfo.Length, false, false, false, true, fileInfo.FullName, false, false));
                }
            }
        }
        /// <summary>
        /// Sorts flagged store rows: deleted rows go to deletion, rows never uploaded go to
        /// insertion, and rows already on the server can be both renamed and moved in the same run.
        /// </summary>
        protected override void doLFMetadataComparison()
        {

            foreach (GoogleDocsMetadataEntry entry in changedEntry)
            {
                if (entry.IsDeleted)
                {
                    LFDeleteList.Add(entry);
                }
                else if (entry.OnServer == false)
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
        /// Moves a resource by changing its folder links, returning false both when the source is
        /// not in the cached feed and when any call throws.
        /// </summary>
        private bool ServerMoveFileAndFolder(string sourceResourceId, string destResourceId)
        {
            try
            {
                Document file = null;
                // The cached feed is reused when server enumeration ran this cycle; otherwise only
                // its first 100 entries are searched.
                if (documentsFeed == null)
                {
                    documentsFeed = docRequest.Get<Document>(new Uri(DocumentsListQuery.documentsAclUri + "?max-results=100&showfolders=true"));
                }

                foreach (Document doc in documentsFeed.Entries)
                {
                    if (doc.ResourceId == sourceResourceId)
                    {
                        file = doc;


                        break;
                    }
                }
                if (file != null)
                {
                    string sourceParentId = getParentId(file.DocumentEntry);
                    // Empty destination: the link to the current parent is removed, leaving the
                    // item at the root. No parent yet: it is only added to the destination.
                    // Otherwise the old link is removed and the new one added.
                    if (destResourceId == "")
                    {
                        moveToRoot(sourceResourceId, sourceParentId);
                    }
                    else if (file.ParentFolders.Count == 0)
                    {
                        MoveResourceToFolder(destResourceId, sourceResourceId);
                    }
                    else
                    {
                        moveToRoot(sourceResourceId, sourceParentId);
                        MoveResourceToFolder(destResourceId, sourceResourceId);
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                return false;
            }
            return false;

        }
        /// <summary>
        /// A document counts as shared when any ACL entry has a scope other than user, group or
        /// domain, or when it has more than one ACL entry. Example: an owner-only list has 1 entry
        /// and is not shared; owner plus one reader gives 2 and is shared.
        /// </summary>
        private void extractShareData(DocumentEntry docEntry, out bool isShared)
        {
            var feedLink = docEntry.FindExtension("feedLink", "http://schemas.google.com/g/2005") as FeedLink;

            int index = 0;
            foreach (AtomEntry entry in feedLink.Feed.Entries)
            {
                index++;
                string scopeValue;
                ShareUser.ScopeType scopeType;
                ShareUser.RoleValue roleValue;

                extractShareData(entry, out scopeValue, out scopeType, out roleValue);
                if (scopeType == ShareUser.ScopeType.Default)
                {
                    isShared = true;
                    return;
                }
            }
            if (index > 1)
            {
                isShared = true;
                return;

            }
            else
                isShared = false;
        }

        /// <summary>
        /// Starts the upload through customUploadMethod when uploadAny is true, initializing the
        /// service first if needed; it returns null when uploadAny is false, and exceptions pass to
        /// the caller.
        /// </summary>
        private string ServerUploadFile(string sourceAbsoluteName, string parentId)
        {
            if (docRequest == null)
            {
                InitializeService();
            }

            try
            {
                #region  upload file(primary)

                if (parentId != "")//upload the source file into target location, parentID
                {

                    if (uploadAny)
                    {
                        return customUploadMethod(sourceAbsoluteName, parentId);
                    }
                }
                else//the root directory, parentID="", no directory required
                {

                    if (uploadAny)
                    {
                        return customUploadMethod(sourceAbsoluteName, parentId);
                    }
                }
                #endregion

            }
            catch (Exception e)
            {
                throw e;
            }

            return null;
        }

        /// <summary>
        /// Recursively adds every non-hidden subfolder and file under currentDir to the store as
        /// pending inserts, giving each folder a fresh Guid id that its own children use as their
        /// parent id.
        /// </summary>
        private void InsertSubFilesAndDirectories(string currentDir, string parentKey)
        {
            string[] subDirs = Directory.GetDirectories(currentDir);
            foreach (string subDir in subDirs)
            {
                if (ZalneRioUtility.IsHidden(subDir))
                {
                    continue;
                }
                string resourceId = Guid.NewGuid().ToString();

                GoogleDocsMetadataStore.InsertGoogleDocEntry(resourceId, parentKey, 0, Path.GetFileName(subDir), true, "", 0, false, "", true, false, subDir);
                InsertSubFilesAndDirectories(subDir, resourceId);
            }

            string[] subFiles = Directory.GetFiles(currentDir);
            foreach (string subFile in subFiles)
            {
                if (ZalneRioUtility.IsHidden(subFile))
                {
                    continue;
                }
                FileInfo fileInfo = new FileInfo(subFile);
                GoogleDocsMetadataStore.InsertGoogleDocEntry(Guid.NewGuid().ToString(), parentKey, fileInfo.LastWriteTime.Ticks, fileInfo.Name, false, "", fileInfo.Length, false, "", true, false, subFile);

            }
        }
        /// <summary>
        /// Collects a folder and all its descendants: the folder whose id equals id is added, and
        /// each child found triggers a call that adds that child and, in turn, its own children.
        /// </summary>
        private void getSubFolders(string id, List<SyncFolder> allFolders, ref List<SyncFolder> subFolders)
        {
            foreach (GoogleDocsSyncFolder folder in allFolders)
            {
                if (folder.ParentId == id)
                {
                    getSubFolders(folder.ResourceId, allFolders, ref subFolders);
                }
                if (folder.ResourceId == id)
                {
                    subFolders.Add(folder);
                }
            }
        }
        /// <summary>
        /// Renames on the server by fetching the entry, setting its title and sending an update;
        /// returns false when the fetch gives no DocumentEntry.
        /// </summary>
        private bool ServerRenameFileAndFolder(string resourceId, string newName)
        {

            DocumentEntry fileResource = null;
            if (docRequest == null)
            {
                InitializeService();
            }
            fileResource = docRequest.Service.Get(DocumentsListQuery.documentsBaseUri + "/" + resourceId) as DocumentEntry;

            if (fileResource != null)
            {
                fileResource.Title.Text = newName;
                docRequest.Service.Update(fileResource);
                return true;
            }
            else
                return false;

        }


        /// <summary>
        /// After a folder is created on the server, every pending insert that pointed to its
        /// temporary id is repointed to the real id, so later uploads target the right parent.
        /// </summary>
        private void CommitLFInsertListResourceId(string tempResourceId, string finalResourceId)
        {

            foreach (GoogleDocsMetadataEntry lfInsertEntry in LFInsertList)
            {
                if (lfInsertEntry.ParentId == tempResourceId)
                {
                    lfInsertEntry.ParentId = finalResourceId;
                }

            }

        }
        /// <summary>
        /// Deleting the item's entry from its parent's contents feed removes only the folder link;
        /// the item itself stays on the server.
        /// </summary>
        private void moveToRoot(string sourceResourceId, string sourceParentId)
        {
            Uri deleteUri = new Uri(docRequest.BaseUri + "/" + sourceParentId + "/contents/" + sourceResourceId);

            docRequest.Delete(deleteUri, "*");
        }
        /// <summary>
        /// Adds a resource to a folder by posting an Atom entry with its id to the folder's
        /// contents feed; only HTTP 201 Created counts as success.
        /// </summary>
        private bool MoveResourceToFolder(string destParentId, string sourceResourceId)
        {
            string xmlContents = "<?xml version='1.0' encoding='UTF-8'?><entry xmlns=\"http://www.w3.org/2005/Atom\"><id>https://docs.google.com/feeds/default/private/full/" + sourceResourceId + "</id></entry>";
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] xmlBytes = encoding.GetBytes(xmlContents);


            HttpWebRequest request = WebRequest.Create
                (new Uri(docsAddress + "/feeds/default/private/full/" + destParentId + "/contents")) as HttpWebRequest;

            request.ContentLength = xmlBytes.Length;
            request.Method = "POST";
            request.Headers.Add("GData-Version: 3.0");
            request.Headers.Add("Authorization: GoogleLogin auth=" + docRequest.Service.QueryClientLoginToken());
            request.ContentType = "application/atom+xml";

            Stream requestStream = request.GetRequestStream();
            requestStream.Write(xmlBytes, 0, xmlBytes.Length);
            requestStream.Close();

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Reads the importFormat and exportFormat elements of the account metadata feed into the
        /// format lists. Reading stops at the upload_any feature element, so format elements after
        /// it are not collected.
        /// </summary>
        private void getImportAndExportFormat()
        {
            ImportFormat = new List<GoogleDocsFormat>();
            ExportFormat = new List<GoogleDocsFormat>();

            var feedUri = docsAddress + "/feeds/metadata/default";
            var feed = docRequest.Service.Get(feedUri);


            foreach (IExtensionElementFactory element in feed.ExtensionElements)
            {
                if (!(element is XmlExtension))
                {
                    continue;
                }
                XmlExtension xml = element as XmlExtension;
                if (xml.XmlName == "importFormat")
                {
                    string source = xml.Node.Attributes["source"].InnerText;

                    string target = xml.Node.Attributes["target"].InnerText;

                    ImportFormat.Add(new GoogleDocsFormat(source, target));
                }
                else if (xml.XmlName == "exportFormat")
                {
                    string source = xml.Node.Attributes["source"].InnerText;

                    string target = xml.Node.Attributes["target"].InnerText;

                    ExportFormat.Add(new GoogleDocsFormat(source, target));
                }
                else if (xml.XmlName == "feature")
                {
                    if (xml.Node.InnerText == "upload_any")
                    {
                        uploadAny = true;
                        return;
                    }
                }

            }
        }
        /// <summary>
        /// Fetches the feed by hand and looks for upload_any in the raw text; without it, import
        /// and export formats are parsed with XPath, taking source and target by attribute
        /// position.
        /// </summary>
        [Obsolete("for testing purpose only")]
        private void retrieveGoogleFeed()
        {
            var request = WebRequest.Create(new Uri(DocumentsListQuery.documentsAclUri + "?max-results=100&showfolders=true")) as HttpWebRequest;

            request.Method = "GET";
            request.Headers.Add("GData-Version: 3.0");
            request.Headers.Add("Authorization: GoogleLogin auth=" + docRequest.Service.QueryClientLoginToken());
            var response = request.GetResponse() as HttpWebResponse;

            Stream stream = response.GetResponseStream();
            Encoding encoding = Encoding.GetEncoding(response.CharacterSet);
            StreamReader reader = new StreamReader(stream, encoding);

            string buffer = "";
            char[] cbuffer = new char[256];
            int bytesRead = reader.Read(cbuffer, 0, 256);
            while (bytesRead > 0)
            {
                string temp = new string(cbuffer, 0, bytesRead);
                buffer += temp;
                bytesRead = reader.Read(cbuffer, 0, 256);
            }
            if (buffer.Contains("upload_any"))
            {
                uploadAny = true;
            }
            else
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(buffer);

                XmlNamespaceManager namespaceMgr = new XmlNamespaceManager(xmldoc.NameTable);
                namespaceMgr.AddNamespace("docs", "http://schemas.google.com/docs/2007");
                XmlNodeList import = xmldoc.SelectNodes("//docs:importFormat", namespaceMgr);
                foreach (XmlNode importFormat in import)
                {
                    string source = importFormat.Attributes[0].InnerText;
                    string target = importFormat.Attributes[1].InnerText;
                    ImportFormat.Add(new GoogleDocsFormat(source, target));
                }

                XmlNodeList export = xmldoc.SelectNodes("//docs:exportFormat", namespaceMgr);
                foreach (XmlNode exportFormat in export)
                {
                    string source = exportFormat.Attributes[0].InnerText;
                    string target = exportFormat.Attributes[1].InnerText;
                    ExportFormat.Add(new GoogleDocsFormat(source, target));
                }

                stream.Close();
                response.Close();
            }

        }
        /// <summary>
        /// Reads one ACL entry. Role and scope may come as plain XML extensions or as typed AclRole
        /// and AclScope objects, so both forms are handled. Roles other than writer and reader map
        /// to Owner; scope types other than user, group and domain map to Default.
        /// </summary>
        private void extractShareData(AtomEntry aclEntry, out string scopeValue, out ShareUser.ScopeType scopeType, out ShareUser.RoleValue roleValue)
        {
            var role = aclEntry.FindExtension("role", "http://schemas.google.com/acl/2007") as XmlExtension;
            var scope = aclEntry.FindExtension("scope", "http://schemas.google.com/acl/2007") as XmlExtension;

            string roleScope;
            string scopesType;
            string value = null;
            if (role == null)
            {
                ExtensionList extensions = aclEntry.FindExtensions("role", "http://schemas.google.com/acl/2007");
                AclRole extension = extensions.First() as AclRole;
                roleScope = extension.Value;
            }
            else
            {
                roleScope = role.Node.Attributes["value"].Value;
            }
            if (scope == null)
            {
                ExtensionList extensions = aclEntry.FindExtensions("scope", "http://schemas.google.com/acl/2007");
                AclScope extension = extensions.First() as AclScope;
                scopesType = extension.Type;
                value = extension.Value;
            }
            else
            {
                try
                {
                    // A scope without a value attribute, such as a default scope, leaves the value
                    // null.
                    if (scope.Node.Attributes["value"] != null)
                    {
                        value = scope.Node.Attributes["value"].Value;
                    }
                    scopesType = scope.Node.Attributes["type"].Value;
                }
                catch
                {
                    scopesType = scope.Node.Attributes["type"].Value;
                    value = null;
                }
            }
            if (roleScope == "writer")
            {
                roleValue = ShareUser.RoleValue.Writer;
            }
            else if (roleScope == "reader")
            {
                roleValue = ShareUser.RoleValue.Reader;
            }
            else
            {
                roleValue = ShareUser.RoleValue.Owner;
            }

            if (scopesType == "user")
            {
                scopeType = ShareUser.ScopeType.User;
            }
            else if (scopesType == "group")
            {
                scopeType = ShareUser.ScopeType.Group;
            }
            else if (scopesType == "domain")
            {
                scopeType = ShareUser.ScopeType.Domain;
            }
            else
            {
                scopeType = ShareUser.ScopeType.Default;
            }
            scopeValue = value;


        }
        /// <summary>
        /// Lists every document and folder in the server feed into googleDocsEnumeratedResultList,
        /// updating the indexed counter for each entry.
        /// </summary>
        private void enumerateGDDirectory()//only used for singlesync
        {
            try
            {
            documentsFeed = docRequest.Get<Document>(new Uri(DocumentsListQuery.documentsAclUri + "?showfolders=true"));
            }
            catch (Exception e)
            {
                ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToConnectServer, CurrentProvider, Operation.ConnectingToServer, ""));
                // With no listing, doGDMetadataComparison builds no server-side changes.
                googleDocsEnumeratedResultList = null;
                return;
            }
            googleDocsEnumeratedResultList = new List<GoogleDocsMetadataEntry>();
            foreach (Document doc in documentsFeed.Entries)
            {
                currentIndexed++;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
                bool isShared;
                extractShareData(doc.DocumentEntry, out isShared);
                string type = getExportFormat(doc);
                // Each entry stores its parent id, Updated ticks as Lmt, title, used quota bytes
                // as length, export type and shared state, matching the fields compared in
                // doGDMetadataComparison.
                googleDocsEnumeratedResultList.Add(new GoogleDocsMetadataEntry(doc.ResourceId, getParentId(doc.DocumentEntry), doc.Updated.Ticks, doc.Title, (long)doc.QuotaBytesUsed, type, isShared));
            }
        }
        /// <summary>
        /// Compares the server snapshot with the store: unknown ids become inserts, name changes
        /// newer than the stored Lmt become renames, and for matching names a changed parent
        /// becomes a move and a newer Lmt or changed sharing an update.
        /// </summary>
        private void doGDMetadataComparison()
        {
            GoogleDocsMetadataEntry localEntry = null;

            // The store loads its previous rows here; GetDeletedEntry below uses them to find ids
            // missing from the server list.
            GoogleDocsMetadataStore.LoadOldMetadataList();

            if (googleDocsEnumeratedResultList == null)
            {

                return;
            }
            string debugString = null;
            
            foreach (GoogleDocsMetadataEntry serverEntry in googleDocsEnumeratedResultList)
            {
                debugString = serverEntry.FileName;
                localEntry = GoogleDocsMetadataStore.TryGetRow(serverEntry.ResourceId);
                if (localEntry == null)//not exist in metadata table, need to do insert
                {
                    GDInsertList.Add(serverEntry);
                    continue;
                }

                //handling the rename case
                if (serverEntry.FileName != localEntry.FileName)
                {
                    // A name change with a server Lmt no newer than the stored one is ignored, and
                    // the rename branch does not check for moves or updates of that item in the
                    // same run.
                    if (serverEntry.Lmt > localEntry.Lmt)
                    {
                        GDRenameList.Add(serverEntry);
                        if(LFRenameList.Contains(serverEntry)) //remove the change if it is updated on both side
                        {
                            LFRenameList.Remove(localEntry);
                        }


                    }
                }
                else
                {
                    // A server-side move is skipped while the item also has a local move pending,
                    // so the local move is the one applied.
                    if (localEntry.ParentId != serverEntry.ParentId)
                    {
                        if (localEntry.IsMoved == false)
                            GDMoveList.Add(serverEntry);
                    }
                    if (localEntry.Lmt < serverEntry.Lmt || localEntry.IsShared != serverEntry.IsShared)
                    {
                        GDUpdateList.Add(serverEntry);
                    }
                }
            }

            // Items in the store but missing from the server snapshot become deletions; the list
            // replaces the one created by clearAllChangeList.
            GDDeleteList = GoogleDocsMetadataStore.GetDeletedEntry(googleDocsEnumeratedResultList);
        }

        /// <summary>
        /// Returns the id of the item's parent folder, or an empty string for root items. With
        /// several parents, the one with the lexicographically smallest link is chosen, and the id
        /// is the unescaped part of the link starting at folder.
        /// </summary>
        private string getParentId(DocumentEntry docEntry)
        {
            if (docEntry.ParentFolders.Count == 0)
            {
                return "";
            }
            else
            {
                string minAbsoluteUri = docEntry.ParentFolders[0].AbsoluteUri;
                foreach (AtomLink atomLink in docEntry.ParentFolders)
                {
                    if (string.Compare(atomLink.AbsoluteUri, minAbsoluteUri) < 0)
                    {
                        minAbsoluteUri = atomLink.AbsoluteUri;
                    }
                }
                return Uri.UnescapeDataString(minAbsoluteUri.Substring(docEntry.ParentFolders[0].AbsoluteUri.IndexOf("folder")));
            }
        }
        /// <summary>
        /// Replaces each of the nine characters \ / : * | &lt; &gt; ? and the double quote with an
        /// underscore; for example a:b?c becomes a_b_c.
        /// </summary>
        private string eliminateInvalidSymbols(string input)
        {
            return input.Replace("\\", "_")
            .Replace("/", "_")
            .Replace(":", "_")
            .Replace("*", "_")
            .Replace("|", "_")
            .Replace("<", "_")
            .Replace(">", "_")
            .Replace("?", "_")
            .Replace("\"", "_");
        }

        /// <summary>
        /// Chooses the format a document is exported in. For documents, spreadsheets and
        /// presentations, an extension already in the title is kept when the type allows it,
        /// otherwise the type's default is used. Example: a spreadsheet named Budget.csv gives csv;
        /// Budget alone gives xls.
        /// </summary>
        private string getExportFormat(Document doc)//to find the format to convert for sync
        {
            if (doc.ResourceId.Contains("drawing"))
            {
                return Document.DownloadType.pdf.ToString();
            }
            string extensionGuess=null;
            int index = doc.DocumentEntry.Title.Text.LastIndexOf(".");
            if(index!=-1)
            {
                extensionGuess=doc.DocumentEntry.Title.Text.Substring(index+1).ToLower();
            }
            // Types not listed here give an empty format.
            switch (doc.Type)
            {
                case Document.DocumentType.Document:
                   if(extensionGuess!=null)
                   {
                       if (extensionGuess == "doc"
                       || extensionGuess == "html"
                       || extensionGuess == "jpeg"
                       || extensionGuess == "odt"
                       || extensionGuess == "pdf"
                       || extensionGuess == "png"
                       || extensionGuess == "rtf"
                       || extensionGuess == "svg"
                       || extensionGuess == "txt"
                       || extensionGuess == "zip" 
                         )
                           return extensionGuess;
                   }
                   return Document.DownloadType.doc.ToString();
                case Document.DocumentType.Spreadsheet:
                   if (extensionGuess != null)
                   {
                       if (extensionGuess == "xls"
                       || extensionGuess == "csv"
                       || extensionGuess == "pdf"
                       || extensionGuess == "odf"
                       || extensionGuess == "tsv"
                       || extensionGuess == "html"
                       )
                           return extensionGuess;
                   }
                   return Document.DownloadType.xls.ToString();
                case Document.DocumentType.Presentation:
                   if (extensionGuess != null)
                   {
                       if (extensionGuess == "pdf"
                       || extensionGuess == "png"
                       || extensionGuess == "ppt"
                       || extensionGuess == "swf"
                       || extensionGuess == "txt"
                       )
                           return extensionGuess;
                   }
                   return Document.DownloadType.ppt.ToString();
                case Document.DocumentType.PDF:
                    return Document.DownloadType.pdf.ToString();
                case Document.DocumentType.Drawing:
                    return Document.DownloadType.pdf.ToString();
                default:
                    return "";
            }
        }
        /// <summary>
        /// True when the file's mime type matches the source of an import format from the metadata
        /// feed; ImportFormat must already be loaded.
        /// </summary>
        private bool CanUpload(string relativeName)
        {
            String mimeType = ZalneRioUtility.GetMimeType(relativeName);
            GoogleDocsFormat format = ImportFormat.Find(delegate(GoogleDocsFormat importFormat) { return importFormat.Source == mimeType; });
            if (format == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records a local move in the store with both move flags set; moveToSP sends it on the
        /// next run.
        /// </summary>
        public override void ClientMoveFileAndFolder(string sourceResourceId, string destResourceId)
        {
            GoogleDocsMetadataStore.MoveGoogleDocEntry(sourceResourceId, destResourceId,true,true);
        }
        /// <summary>
        /// Downloads into Temp under the document's title with illegal characters removed, adding
        /// the export format as an extension when the title has none, and returns the final path.
        /// </summary>
        public string DownloadFile(string resourceId)
        {
            if (docRequest == null)
            {
                InitializeService();
            }
            Document doc = docRequest.Retrieve<Document>(new Uri(DocumentsListQuery.documentsBaseUri + "/" + resourceId));

            string downloadPath = Path.Combine(Path.Combine(storagePath, "Temp"), ZalneRioUtility.RemoveIllegalChar(doc.Title));
            if (!Path.HasExtension(downloadPath))
            {
                downloadPath = downloadPath + "." + getExportFormat(doc);
            }
            Directory.CreateDirectory(Path.Combine(storagePath, "Temp"));
            return DownloadFile(resourceId, downloadPath);
        }
        public string DownloadFile(string resourceId, string absolutePath)
        {

            // The target path first goes through GetUniqueFileName, and the returned path may
            // differ from the one requested.
            absolutePath = ZalneRioUtility.GetUniqueFileName(absolutePath);
            using (Stream fileStream = File.Create(absolutePath))
            {
                using (Stream serverStream = GetServerStream(resourceId))
                {
                    ZalneRioUtility.CopyStream(serverStream, fileStream);
                }
            }

            return absolutePath;
        }

        public List<SyncFolder> GetAllSyncFolders()
        {
            return GoogleDocsMetadataStore.GetAllSyncFolders();
        }

        public void MarkIsShared(string resourceId, bool isShared)
        {
            GoogleDocsMetadataStore.MarkIsSharedGoogleDocEntry(resourceId, isShared);
        }
        /// <summary>
        /// Makes the document's sharing match shareUsers in one batch request: existing users with
        /// a changed role or scope type get an update, new users get an insert, and original
        /// entries left unmatched get a delete.
        /// </summary>
        public void ShareWith(IEnumerable<ShareUser> shareUsers, string resourceId)
        {
            Document document = null;
            if (string.IsNullOrEmpty(resourceId))
            {
                throw new Exception(Properties.Resources.fileNotOnGoogleDocs);
            }
            else
            {
                // document is always null at this point, so the service is initialized before each
                // share.
                if (document == null)
                    InitializeService();

                document = docRequest.Retrieve<Document>(new Uri(DocumentsListQuery.documentsAclUri + "/" + resourceId));
                if (document == null)
                {

                }
                else
                {

                    // The current ACL entries are copied into a list; each user matched below is
                    // removed from it, so what is left at the end is the set to delete.
                    var feedLink = document.DocumentEntry.FindExtension("feedLink", "http://schemas.google.com/g/2005") as FeedLink;
                    var originalAclList = new List<AtomEntry>();
                    foreach (AtomEntry entry in feedLink.Feed.Entries)
                    {
                        originalAclList.Add(entry);
                    }

                    var uri = new Uri(DocumentsListQuery.documentsBaseUri + "/" + resourceId + "/acl/batch");
                    var acl = new AtomFeed(uri, docRequest.Service);

                    // First scenario: if the acl item was updated in the list of users to share
                    foreach (ShareUser user in shareUsers)
                    {
                        var insert = true;   // whether this entry is new or update
                        var entry = new AclEntry();

                        var scope = new AclScope();

                        // The scope type is the lowercase enum name (user, group, domain or
                        // default) and the scope value is the user's e-mail address.
                        scope.Type = user.Scope.ToString().ToLower();
                        scope.Value = user.Email;
                        string roleString;
                        if (user.Role == ShareUser.RoleValue.Writer)
                        {
                            roleString = "writer";
                        }
                        else if (user.Role == ShareUser.RoleValue.Reader)
                        {
                            roleString = "reader";
                        }
                        else
                        {
                            roleString = "owner";
                        }
                        entry.Role = new AclRole(roleString);

                        entry.Scope = scope;
                        for (int i = 0; i < originalAclList.Count; i++)
                        {
                            ShareUser.ScopeType originalType;
                            ShareUser.RoleValue originalRole;
                            string originalScopeValue;
                            extractShareData(originalAclList[i], out originalScopeValue, out originalType, out originalRole);
                            // Users are matched on scope value alone; a matched user with a
                            // non-null value is updated only when the type or role text differs,
                            // and is removed from the list either way.
                            if (originalScopeValue == scope.Value)
                            {
                                // the user already exists in the share list of the doc
                                insert = false;

                                if (originalScopeValue != null)
                                {
                                    // The batch update addresses the existing ACL entry by an id
                                    // built from the encoded resource id, the scope type and the
                                    // original value joined by an encoded colon.
                                    if (originalType.ToString().ToLower() != scope.Type || originalRole.ToString().ToLower() != roleString)
                                    {
                                        string idString = "https://docs.google.com/feeds/default/private/full/" + HttpUtility.UrlEncode(resourceId) + "/acl/" + scope.Type.ToString().ToLower() + "%3A" + originalScopeValue;
                                        GDataBatchEntryData batchData = new GDataBatchEntryData(GDataBatchOperationType.update);
                                        entry.BatchData = batchData;
                                        AtomId id = new AtomId(idString);
                                        entry.Id = id;
                                        acl.Entries.Add(entry);

                                    }
                                    originalAclList.RemoveAt(i);

                                    break;
                                }
                            }
                        }
                        
                        if (insert == true)
                        {
                            // Inserted entries get a fresh Guid as the batch id so that each
                            // result in the batch response can be matched to its request.
                            var batchData = new GDataBatchEntryData(System.Guid.NewGuid().ToString(), GDataBatchOperationType.insert);
                            entry.BatchData = batchData;

                            acl.Entries.Add(entry);

                        }

                    }

                    // Second scenario: the remaining original entries are no longer shared with, so they are deleted
                    foreach (AtomEntry entry in originalAclList)
                    {
                        ShareUser.ScopeType originalType;
                        ShareUser.RoleValue originalRole;
                        string originalScopeValue;
                        extractShareData(entry, out originalScopeValue, out originalType, out originalRole);

                        // Each remaining original entry is rebuilt with its scope, role and id so
                        // that the batch can delete it.
                        var originalEntry = new AclEntry();
                        var originalScope = new AclScope();

                        originalScope.Type = originalType.ToString().ToLower();
                        originalScope.Value = originalScopeValue;

                        string roleString;
                        if (originalRole == ShareUser.RoleValue.Writer)
                        {
                            roleString = "writer";
                        }
                        else if (originalRole == ShareUser.RoleValue.Reader)
                        {
                            roleString = "reader";
                        }
                        else
                        {
                            roleString = "owner";
                        }
                        originalEntry.Role = new AclRole(roleString);


                        originalEntry.Scope = originalScope;

                        string idString = "https://docs.google.com/feeds/default/private/full/" + HttpUtility.UrlEncode(resourceId) + "/acl/" + originalType.ToString().ToLower() + "%3A" + originalScopeValue;
                        GDataBatchEntryData deleteBatchData = new GDataBatchEntryData(GDataBatchOperationType.delete);
                        originalEntry.BatchData = deleteBatchData;
                        var id = new AtomId(idString);
                        originalEntry.Id = id;
                        acl.Entries.Add(originalEntry);
                    }
                    try
                    {
                        // The whole batch is sent in one call; any failure is rethrown as a single
                        // failedToShare exception.
                        docRequest.Service.Batch(acl, new Uri(DocumentsListQuery.documentsBaseUri + "/" + HttpUtility.UrlEncode(resourceId) + "/acl/batch"));
                    }
                    catch
                    {
                        throw new Exception(GarraNor.Properties.Resources.failedToShare);
                    }
                }
            }

        }
        /// <summary>
        /// Turns each ACL entry of a document into a ShareUser with its scope value, role and scope
        /// type; the entry must have been fetched with its ACL feed link.
        /// </summary>
        public List<ShareUser> GetShareUsers(DocumentEntry entry)
        {
            var feedLink = entry.FindExtension("feedLink", "http://schemas.google.com/g/2005") as FeedLink;
            ShareUser shareUser = null;
            var shareUsers = new List<ShareUser>();
            foreach (AtomEntry aclEntry in feedLink.Feed.Entries)
            {

                string scopeValue;
                ShareUser.ScopeType scopeType;
                ShareUser.RoleValue roleValue;
                extractShareData(aclEntry, out scopeValue, out scopeType, out roleValue);
                shareUser = new ShareUser(scopeValue, roleValue, scopeType);
                shareUsers.Add(shareUser);
            }
            return shareUsers;
        }

        /// <summary>
        /// Returns the first non-hidden file in a guid folder, skipping the hidden .meta file, or
        /// null when the folder holds no visible file.
        /// </summary>
        public string GetFileInGuid(string absolutePath)
        {
            DirectoryInfo localDir = new DirectoryInfo(absolutePath);
            FileInfo[] files = localDir.GetFiles();
            foreach (FileInfo fileInfo in files)
            {
                if (ZalneRioUtility.IsHidden(fileInfo.FullName))
                {
                    continue;
                }
                return fileInfo.FullName;
            }
            return null;


        }

        /// <summary>
        /// Fetches a document's entry, including its ACL data, initializing the service first if
        /// needed; any failure returns null.
        /// </summary>
        public Google.GData.Documents.DocumentEntry GetDocumentEntry(string resourceId)
        {
            Google.GData.Documents.DocumentEntry docEntry=null;
            try
            {
            if (docRequest == null)
            {
                InitializeService();
            }

                docEntry = docRequest.Service.Get(Google.GData.Documents.DocumentsListQuery.documentsAclUri + "/" +resourceId) as Google.GData.Documents.DocumentEntry;

               
            }
            catch (Exception e)
            {

            }

            return docEntry;

        }
    }
}
