/*
 * Keeps a local storage folder and a local metadata database for one cloud account in step with
 * that account's remote tree, using the BoxApi.V2 client. A sync pass runs as a chain of three
 * BackgroundWorkers. The local enumerator fills the LF lists from changed cached files and from
 * metadata rows flagged by the Client* methods. The cloud enumerator, skipped when SoloStart is
 * set, walks the remote tree and fills the BN lists. The execute worker settles update conflicts,
 * applies deletes, inserts, updates, renames and moves in both directions, then raises
 * SyncCompleted. The ten change lists and the manager client are shared instance state, and
 * manager is assigned only by ValidateRefreshToken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BoxApi.V2;
using BoxApi.V2.Model;
using BoxApi.V2.Model.Enum;
using System.ComponentModel;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using BoxApi.V2.Authentication.OAuth2;
using BoxApi.V2.Model.Fields;
using File = BoxApi.V2.Model.File;

namespace GarraNor
{
    /// <summary>
    /// Sync engine for one account. Client-side edits only flag rows in BoxNetMetadataStore, and
    /// the next sync pass turns those flags into server calls. Opened or synchronized files are
    /// cached in per-file guid folders under storagePath.
    /// </summary>
    public class BoxNetSyncEngine : BaseSyncEngine
    {
        #region global variables
        /// <summary>
        /// Fields requested on every file detail call, so the returned File carries SharedLink,
        /// ContentModifiedAt and Size, which enumeration, update and rename code read.
        /// SetFileAttributes fills it once, from the constructor.
        /// </summary>
        private List<FileField> fileAttributeList=new List<FileField>();
        /// <summary>
        /// Fields requested on every folder detail call; GetFolderDetails passes it, and
        /// enumerateBNDirectory reads SharedLink, ContentModifiedAt and Size from the result.
        /// </summary>
        private List<FolderField> folderAttributeList=new List<FolderField>();
        /// <summary>
        /// Authenticated API client. It stays null until ValidateRefreshToken obtains a token, and
        /// each successful refresh replaces it with a new instance. Server calls therefore depend
        /// on InitializeService, OpenFile or ShareWith having refreshed first.
        /// </summary>
        private BoxManager manager;
        /// <summary>
        /// Current access token. It starts as the constructor argument and is replaced on each
        /// refresh. GetSharedLink sends it as a bearer header and downloadBoxNetFile places it in
        /// the download URL.
        /// </summary>
        private string token;
        private string email;
        private string username;
        /// <summary>
        /// Joined to the access token with "::" when SaveToCloudAndLocalDB reports the account to
        /// the sign-on service.
        /// </summary>
        private string boxnetuserid;
        #region metadata
        /// <summary>
        /// Store over the .sdf database at metadataPath. It holds one row per file or folder with
        /// its parent id, timestamp, flags, local guid and categories.
        /// </summary>
        public BoxNetMetadataStore BoxNetMetadataStore;
        
        /// <summary>
        /// Flattened remote tree from the latest cloud pass. It is recreated before each walk and
        /// handed whole to GetDeletedEntry.
        /// </summary>
        private List<BoxNetMetadataEntry> boxNetEnumeratedResultList;
        /// <summary>
        /// Rows the store reports as changed on the client, read at the start of the local pass and
        /// sorted into the LF lists by doLFMetadataComparison.
        /// </summary>
        private List<BoxNetMetadataEntry> changedEntry;
        
        #region Combined change list
        //Box net Change List
        private List<BoxNetMetadataEntry> BNInsertList;
        /// <summary>
        /// Filled by doBNMetadataComparison (BNDeleteList is assigned from the store) and applied
        /// to the local store by the *ToLF methods.
        /// </summary>
        private List<BoxNetMetadataEntry> BNUpdateList;
        private List<BoxNetMetadataEntry> BNDeleteList;
        private List<BoxNetMetadataEntry> BNRenameList;
        private List<BoxNetMetadataEntry> BNMoveList;

        //Local File Change List
        private List<BoxNetMetadataEntry> LFInsertList;
        /// <summary>
        /// Applied to the server by the *ToSP methods. LFUpdateList comes from file timestamps in
        /// guid folders; the other four come from flagged rows.
        /// </summary>
        private List<BoxNetMetadataEntry> LFUpdateList;
        private List<BoxNetMetadataEntry> LFDeleteList;
        private List<BoxNetMetadataEntry> LFRenameList;
        private List<BoxNetMetadataEntry> LFMoveList;
        #endregion
        #endregion

        /// <summary>
        /// Written as an out value by the store's QueryFilesAndFolders and returned by
        /// GetStorageSize.
        /// </summary>
        public long TotalStorage;

        /// <summary>
        /// Raised with ErrorList and NotificationList when a pass ends, and also once per uploaded
        /// item with an UploadedSignal. Only the completed handler checks for null subscribers
        /// before raising it.
        /// </summary>
        public override event SyncCompletedHandler SyncCompleted;
        //SingleSignOnClient Service will be used to get and update the cloud account tokens
        GarraNor.SingleSignOn.SingleSignOnClient client = new GarraNor.SingleSignOn.SingleSignOnClient();
        #endregion

        #region Constructor
        /// <summary>
        /// Builds the storage and metadata paths, keeps the credentials and wires the three
        /// workers. It does not contact the server, so manager is still null when the constructor
        /// returns.
        /// </summary>
        public BoxNetSyncEngine(string localPath,StorageProvider provider,
            #region add more parameters
            string refreshtoken,string token,string username,string email,string boxnetuserid)
            #endregion
        {
            //only for box net
            this.token = token;
            //again, necessary, but no need for modification
            CurrentProvider = provider;
            // Example: localPath "C:\data", provider Name "P", AccountName "acct" gives
            // "C:\data\Storage\P\acct", and the Replace turns it into "C:/data/Storage/P/acct".
            storagePath = Path.Combine(Path.Combine(localPath, "Storage"), Path.Combine(CurrentProvider.Name, CurrentProvider.AccountName)).Replace('\\', '/');
            // ValidateRefreshToken reads the refresh token from password and overwrites it with
            // every new refresh token. UpdateCredential can also replace it.
            password = refreshtoken; //use password as the parameter to store refreshtoken
            this.username = username;
            this.email = email;
            this.boxnetuserid = boxnetuserid;

            // Both lists must be filled before any detail request; calling these setters again
            // would append duplicate fields.
            SetFileAttributes();
            SetFolderAttributes();
            
            // Example: the same arguments give "C:\data\Metadata_plus\P-Metadata-acct.sdf". Unlike
            // storagePath, its separators are not rewritten.
            metadataPath = Path.Combine(Path.Combine(localPath, "Metadata_plus"), provider.Name + "-Metadata-" + provider.AccountName + ".sdf");

            BoxNetMetadataStore = new BoxNetMetadataStore(metadataPath,CurrentProvider);
            
            #region necessary initialize code, no need for modification
            #region Local access Thread and completed logic setting
            // The workers are chained by their completion handlers: local enumeration, then cloud
            // enumeration, then execution of changes.
            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork += new DoWorkEventHandler(localFilesBgEnumerator_DoWork);
            localFilesBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(localFilesBgEnumerator_RunWorkerCompleted);
            #endregion
            #region Cloud Enumerator Thread and completed logic setting
            providerBgEnumerator = new BackgroundWorker();
            providerBgEnumerator.DoWork += new DoWorkEventHandler(boxNetBgEnumerator_DoWork);
            providerBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(boxNetBgEnumerator_RunWorkerCompleted);
            #endregion
            #region Excu Thread and completed logic setting
            executeChangesBgWorker = new BackgroundWorker();
            executeChangesBgWorker.DoWork += new DoWorkEventHandler(executeChangesBgWorker_DoWork);
            executeChangesBgWorker.RunWorkerCompleted+= new RunWorkerCompletedEventHandler(executeChangesBgWorker_RunWorkerCompleted);
            executeChangesBgWorker.ProgressChanged += new ProgressChangedEventHandler(executeChangesBgWorker_ProgressChanged);
            // insertToSP calls ReportProgress, which throws InvalidOperationException unless this
            // flag is true.
            executeChangesBgWorker.WorkerReportsProgress = true;
            #endregion
            #endregion

            // Temp holds guid folders for files opened without being synchronized.
            // enumerateLFDirectory and OpenFile read it, and ClearTempFolder prunes it.
            ZalneRioUtility.CreateLocalFolder(Path.Combine(storagePath, "Temp"), false);

        }
        #endregion



        /// <summary>
        /// setting the attribute list
        /// </summary>
        private void SetFileAttributes()
        {

            #region setting attributes here
            // Sha1 is requested only for files. Folders instead ask for FolderUploadEmail,
            // ItemCollection and SyncState.
            fileAttributeList.Add(FileField.ContentCreatedAt);
            fileAttributeList.Add(FileField.ContentModifiedAt);
            fileAttributeList.Add(FileField.CreatedAt);
            fileAttributeList.Add(FileField.CreatedBy);
            fileAttributeList.Add(FileField.Description);
            fileAttributeList.Add(FileField.Etag);
            fileAttributeList.Add(FileField.ItemStatus);
            fileAttributeList.Add(FileField.ModifiedAt);
            fileAttributeList.Add(FileField.ModifiedBy);
            fileAttributeList.Add(FileField.Name);
            fileAttributeList.Add(FileField.OwnedBy);
            fileAttributeList.Add(FileField.Parent);
            fileAttributeList.Add(FileField.PathCollection);
            fileAttributeList.Add(FileField.SequenceId);
            fileAttributeList.Add(FileField.Sha1);
            fileAttributeList.Add(FileField.SharedLink);
            fileAttributeList.Add(FileField.Size);
            #endregion
        }

        /// <summary>
        /// Called once from the constructor, like SetFileAttributes.
        /// </summary>
        private void SetFolderAttributes()
        {
            #region setting attributes here
            folderAttributeList.Add(FolderField.ContentCreatedAt);
            folderAttributeList.Add(FolderField.ContentModifiedAt);
            folderAttributeList.Add(FolderField.CreatedAt);
            folderAttributeList.Add(FolderField.CreatedBy);
            folderAttributeList.Add(FolderField.Description);
            folderAttributeList.Add(FolderField.Etag);
            folderAttributeList.Add(FolderField.FolderUploadEmail);
            folderAttributeList.Add(FolderField.ItemCollection);
            folderAttributeList.Add(FolderField.ItemStatus);
            folderAttributeList.Add(FolderField.ModifiedAt);
            folderAttributeList.Add(FolderField.ModifiedBy);
            folderAttributeList.Add(FolderField.Name);
            folderAttributeList.Add(FolderField.OwnedBy);
            folderAttributeList.Add(FolderField.Parent);
            folderAttributeList.Add(FolderField.PathCollection);
            folderAttributeList.Add(FolderField.SequenceId);
            folderAttributeList.Add(FolderField.SharedLink);
            folderAttributeList.Add(FolderField.Size);
            folderAttributeList.Add(FolderField.SyncState);
            #endregion 
        }

        #region Provider Part

        #region localBgworker method
        /*
         * First dowork and complete work are the same for all engines, don't modify it!
         * 
         */
        private void localFilesBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            // Notifies bindings to re-read IsEngineBusy at the start of a pass; the property's
            // value is not kept in this class.
            OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            // The flagged rows are read before the directory scan, and the scan fills LFUpdateList
            // before doLFMetadataComparison fills the other LF lists.
            changedEntry = BoxNetMetadataStore.GetChangedMetadataEntry();
            //local file enumeration
            enumerateLFDirectory();
            //local metadata comparison
            doLFMetadataComparison();            
        }

        /// <summary>
        /// Chooses the next stage once local enumeration finishes.
        /// </summary>
        private void localFilesBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // With SoloStart set, the cloud walk is skipped, so the execute step works only from
            // local changes and whatever the BN lists already hold.
            if (!SoloStart)
            {
                // RunWorkerAsync throws InvalidOperationException on a busy worker. The IsBusy
                // check instead leaves the running pass alone and starts nothing new.
                if (!providerBgEnumerator.IsBusy)
                    providerBgEnumerator.RunWorkerAsync();
            }
            else
            {
                if (!executeChangesBgWorker.IsBusy)
                    executeChangesBgWorker.RunWorkerAsync();
            }
        }


        /// <summary>
        /// Each subfolder of storagePath, other than Temp and TempMove, is a guid folder.
        /// isFileUpdated returns the changed file inside it, or null when nothing changed.
        /// </summary>
        protected override void enumerateLFDirectory()
        {
            Thread.Sleep(500);
            string[] dirs;
            dirs = Directory.GetDirectories(storagePath);
            foreach (string dir in dirs)
            {
                // The names are compared case-insensitively. Temp is scanned separately below, and
                // TempMove is never scanned.
                if (string.Compare(Path.GetFileName(dir), "Temp", true) == 0 || string.Compare(Path.GetFileName(dir), "TempMove", true) == 0)
                {   
                    #region temp and temp move folder is untrackable

                    #endregion
                }
                #region normal folder
                else
                {
                    // A guid folder whose file has not changed adds nothing.
                    var fileInfo = isFileUpdated(dir);
                    if (fileInfo != null)
                    {
                        // Example: ".../acct/g1/report.doc" has parent folder ".../acct/g1", so
                        // "g1" is the guid looked up. A guid bound to no row returns null and the
                        // file is skipped.
                        string id = BoxNetMetadataStore.GetIdFromGuid(Path.GetFileName(Path.GetDirectoryName(fileInfo.FullName)));
                        if (id == null)
                            continue;
                        var metaRow = BoxNetMetadataStore.TryGetRow(id);
                        // The new entry carries the file's LastWriteTime ticks as its timestamp
                        // and its full path as ClientPath. The remaining flags are copied from the
                        // stored row; a guid with no row is skipped.
                        if (metaRow != null)
                            LFUpdateList.Add(new BoxNetMetadataEntry(id, metaRow.DirId, fileInfo.LastWriteTime.Ticks, fileInfo.Name, false,
                                #region
                                 metaRow.IsShared,
                                #endregion
                                 metaRow.IsDeleted, metaRow.OnServer, fileInfo.FullName, metaRow.IsRenamed,
                                #region
                                 metaRow.IsMoved
                                #endregion 
                                                ));
                    }//end if
                }//end normal folder
                #endregion

            }//end for
            #region temp update
            // The Temp folder must exist or GetDirectories throws; the constructor creates it.
            dirs = Directory.GetDirectories(Path.Combine(storagePath, "Temp"));
            // Cached copies of non-synchronized files under Temp go through the same guid-to-id
            // lookup, so edits to them also become server updates.
            foreach (string dir in dirs)
            {
                var fileInfo = isFileUpdated(dir);
                if (fileInfo != null)
                {
                    string id = BoxNetMetadataStore.GetIdFromGuid(Path.GetFileName(Path.GetDirectoryName(fileInfo.FullName)));
                    if (id == null)
                        continue;
                    var metaRow = BoxNetMetadataStore.TryGetRow(id);
                    LFUpdateList.Add(new BoxNetMetadataEntry(id, metaRow.DirId, fileInfo.LastWriteTime.Ticks, fileInfo.Name, false,
                        #region
                         metaRow.IsShared,
                        #endregion
                         metaRow.IsDeleted, metaRow.OnServer, fileInfo.FullName, metaRow.IsRenamed,
                        #region
                         metaRow.IsMoved
                        #endregion 
                                        ));
                }//end if
            }//end for
            #endregion
        }

        /// <summary>
        /// Sorts flagged rows by priority. A deleted row goes only to the delete list, and a row
        /// never uploaded (OnServer false) goes only to inserts. An uploaded row can land in both
        /// the rename and move lists, or in neither.
        /// </summary>
        protected override void doLFMetadataComparison()
        {
            #region classify the list
            // Example: a row that is both deleted and not on the server goes only to LFDeleteList,
            // where deleteToSP just drops it.
            foreach(BoxNetMetadataEntry entry in changedEntry)
            {
                if (entry.IsDeleted)
                {
                    LFDeleteList.Add(entry);
                    continue;
                }
                if (!entry.OnServer)
                {
                    LFInsertList.Add(entry);
                    continue;
                }
                //else
                {
                    if(entry.IsRenamed)
                        LFRenameList.Add(entry);
                    if(entry.IsMoved)
                    {
                        LFMoveList.Add(entry);
                    }
                }
            }
            #endregion
        }

        #endregion

        #region cloud bgworker method
        /// <summary>
        /// Walks the whole remote tree from root id "0" after resetting the index counter. A null
        /// root means the connection failed. In that case the error is logged and SyncCompleted is
        /// raised here, and the completed handler still starts the execute worker afterwards.
        /// </summary>
        private void boxNetBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            // currentIndexed counts remote items visited; enumerateBNDirectory increments it and
            // announces it.
            currentIndexed = 0;
            //cloud file enumeration
            //note: use recursion
            
            Folder result = manager.GetFolder("0",null,null,null,null);//note: id may be replaced with root_id
            //check the connection
            if (result != null)
            {
                // The list is recreated before the walk. The comparison runs only after the walk
                // has finished, because GetDeletedEntry is given the complete list.
                boxNetEnumeratedResultList = new List<BoxNetMetadataEntry>();
                enumerateBNDirectory(result, false);
                //cloud metadata comparison
                doBNMetadataComparison();
            }
            else
            {
                // No comparison runs on this path, so the BN lists keep their earlier contents.
                ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToConnectServer,
                    CurrentProvider, Operation.Journaling, null));
                SyncCompleted(this, ErrorList, NotificationList, null);
            }
        }

        /// <summary>
        /// Starts execution whatever the outcome of the cloud pass.
        /// </summary>
        private void boxNetBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //this is the most silly logic, not suggested to use in engines.
            if (!executeChangesBgWorker.IsBusy)
                executeChangesBgWorker.RunWorkerAsync();
        }




        /// <summary>
        /// Depth-first walk. Each subfolder is fetched with full fields, added and recursed into
        /// before the current folder's files are processed. Sharing is inherited downward. Example:
        /// A has a shared link, its subfolder B has none, and a file f in B has none. Then B is
        /// marked shared through parentIsShared, and so is f.
        /// </summary>
        private void enumerateBNDirectory(Folder folder,bool parentIsShared)
        {
            // The change notification is raised once per folder visited, while currentIndexed
            // grows once per item.
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            foreach (Folder item in folder.Folders)
            {
                
                currentIndexed++;

                //detail information of subfolder
                var detailInfo = GetFolderDetails(item.Id);
                //determine whether the folder is shared
                bool shared = false;
                // Once a parent is shared, the subfolder's own SharedLink is not consulted.
                if (parentIsShared)
                    shared = true;
                else
                    shared = detailInfo.SharedLink == null ? false : true;
                //note: Heiarchy detail folder is used here
                boxNetEnumeratedResultList.Add(new BoxNetMetadataEntry(detailInfo.Name, detailInfo.ContentModifiedAt.Value.Ticks,
                    (long)detailInfo.Size, true, detailInfo.Id.ToString(), folder.Id.ToString(),
                    shared));
                //further folder enumeration
                var result = manager.GetFolder(item.Id,null,null,null,null);//note: id may be replaced with root_id
                enumerateBNDirectory(result, shared);
            }
            // Files come only after all subfolders of this folder have been walked.
            foreach (File item in folder.Files)
            {
                currentIndexed++;
                //detail information of subfolder
                var detailInfo = GetFileDetails(item.Id);

                //determine whether file is shared
                bool shared = false;
                // The parent's sharing is applied in the entry constructor below, through shared
                // || parentIsShared.
                if (detailInfo.SharedLink != null)
                    shared = true;

                //note: Heiarchy detail folder is used here
                boxNetEnumeratedResultList.Add(new BoxNetMetadataEntry(detailInfo.Name, detailInfo.ContentModifiedAt.Value.Ticks,
                    (long)detailInfo.Size, false, detailInfo.Id.ToString(), folder.Id.ToString(),
                    shared || parentIsShared));
            }
            
        }

        /// <summary>
        /// Classifies each remote entry by its first difference from the stored row, in this order:
        /// unknown id, name, parent, then timestamp or sharing. Example: the stored row has "a.txt"
        /// at 100. Remote "b.txt" at 150 is a rename. Remote "b.txt" at 100 joins no list, and its
        /// later checks are skipped.
        /// </summary>
        private void doBNMetadataComparison()
        {
            BoxNetMetadataEntry metaEntry = null;
            BoxNetMetadataStore.LoadOldMetadataList();
            foreach (BoxNetMetadataEntry item in boxNetEnumeratedResultList)
            {
                // A remote id with no stored row is new on the server and becomes a local insert.
                metaEntry = BoxNetMetadataStore.TryGetRow(item.Id);
                if(metaEntry==null)
                {
                    BNInsertList.Add(item);
                    continue;
                }
                // A name change is taken only when the remote timestamp is strictly newer. Either
                // way the continue skips the move and update checks for this pass.
                if (metaEntry.Name != item.Name)
                {
                    if (item.Lmt > metaEntry.Lmt)
                    {
                        BNRenameList.Add(item);
                        #region remove the renamed entry in localchangelist
                        if (LFRenameList.Contains(item))
                            LFRenameList.Remove(metaEntry);
                        #endregion
                    }

                    continue;
                }
                // A parent change counts as a move when the remote timestamp is equal or newer, so
                // a tie goes to the server here, unlike the rename check.
                if (metaEntry.DirId != item.DirId)
                {
                    if (item.Lmt >= metaEntry.Lmt)
                    {
                        BNMoveList.Add(item);
                        #region remove the conflict move entry
                        if (LFMoveList.Contains(item))
                            LFMoveList.Remove(item);
                        #endregion
                    }
                        
                    continue;
                }
                // Timestamp or sharing differences become updates. A row with no difference joins
                // no list.
                if (metaEntry.Lmt != item.Lmt || metaEntry.IsShared != item.IsShared)
                {
                    BNUpdateList.Add(item);
                    continue;
                }
            }//note: no deleted here, need further operation 
            // Stored rows are matched against the full remote list to find deletions, and the
            // result replaces the BNDeleteList instance.
            BNDeleteList= BoxNetMetadataStore.GetDeletedEntry(boxNetEnumeratedResultList);
        }
        #endregion

        #region Exec
        /// <summary>
        /// Drops one side of each update that both sides changed, then applies the changes in a
        /// fixed order: deletes, inserts, updates, renames, moves. Within each kind, the local
        /// store is changed before the server.
        /// </summary>
        private void executeChangesBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //note this situation
            #region filter the conflictting changes
            if (LFUpdateList != null && BNUpdateList != null)
            {
                // Each local update is compared with the remote updates by id.
                for (int i = 0; i < LFUpdateList.Count; i++)
                {
                    for (int j = 0; j < BNUpdateList.Count; j++)
                    {
                        if (LFUpdateList[i].Id == BNUpdateList[j].Id)
                        {
                            // The newer timestamp wins, and a tie goes to the local copy. Example:
                            // local 200 against remote 150 removes the remote update, so the local
                            // file is uploaded.
                            if (LFUpdateList[i].Lmt >= BNUpdateList[j].Lmt)
                            {
                                BNUpdateList.Remove(BNUpdateList[j]);
                                j--;
                            }
                            else
                            {
                                LFUpdateList.Remove(LFUpdateList[i]);
                                i--;
                            }
                            // Only the first remote entry with a matching id is considered for
                            // each local entry.
                            break;
                        }
                    }//end inner for

                }//end outer for
            }
            #endregion

            #region operation

            #region deleted change
            // Deletes run before inserts, so rows removed here are not seen by the later steps.
            deleteToLF();
            deleteToSP();
            #region insert change
            insertToLF();
            insertToSP();
            #endregion
            #region update change
            //update option is too complex!you have to check GetClientFile() and  GetServerstream() here
            updateToLF();
            updateToSP();
            #endregion
            #region rename change
            renameToLF();
            renameToSP();
            #endregion
            #region move change
            moveToLF();
            moveToSP();
            #endregion

            
            #endregion
            #endregion

        }
        //argument list
        private void executeChangesBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The counters are zeroed before the change notifications so bindings read zero.
            // ValidateRefreshToken and InitializeService also call this method directly with null
            // arguments after a connection failure.
            currentIndexed = 0;
            currentUploaded = 0;
            OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
            if (boxNetEnumeratedResultList!=null)
                boxNetEnumeratedResultList.GetEnumerator().Dispose();
            if (SyncCompleted != null)
                 SyncCompleted(this, ErrorList, NotificationList, null);
        }
        /// <summary>
        /// BackgroundWorker raises ProgressChanged through the context captured when RunWorkerAsync
        /// was called, so subscribers get the per-item signal there rather than on the worker
        /// thread.
        /// </summary>
        private void executeChangesBgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            SyncCompleted(this, ErrorList, NotificationList, e.UserState as UploadedSignal);//a signal is sent to modify the symbol
        }
        #endregion


        #region methods used by exec
        #region insert method
        /// <summary>
        /// Items new on the server become metadata rows only; no file content is downloaded here.
        /// The trailing arguments are fixed values.
        /// </summary>
        protected override void insertToLF()
        {
            if (BNInsertList == null || BNInsertList.Count == 0)
                return;
            #region insert implemntation
            foreach (BoxNetMetadataEntry item in BNInsertList)
            {
                //note:Store function should have default for all common metadata
                BoxNetMetadataStore.InsertBoxNetEntry(item.Id, item.DirId, item.Lmt, item.Length, item.IsDir,
                    item.Name, item.IsShared, "", false, true, "");
            }
            #endregion
            // Setting the list to null makes a repeat call return at once, until
            // clearAllChangeList creates new lists.
            BNInsertList = null;
        }
        /*
         * Sort the LFInsertlist in case the parent folder is not created on server timely
         */
        protected override void insertToSP()
        {
            
            // Uploads local inserts in two passes, folders first and then files. Folders are
            // ordered by ascending ClientPath length, so "/a" (2 characters) is created before
            // "/a/b" (4).
            if (LFInsertList == null || LFInsertList.Count == 0)
                return;
            #region insert implemntation
            //sort the list, this step is used to avoid the scenario that we can't find the parent dirid
            LFInsertList.Sort(delegate(BoxNetMetadataEntry pi1, BoxNetMetadataEntry pi2) // Anonymous Method (1.0)
            {
                // Paths of equal length compare as equal, and List.Sort is not stable, so their
                // relative order is not fixed.
                if (pi1.ClientPath.Length == pi2.ClientPath.Length)
                    return 0;
                if (pi1.ClientPath.Length < pi2.ClientPath.Length)
                    return -1;
                else
                    return 1;
            });//end sort
            #region each object
            // In the folder pass, a created folder's server id replaces its temporary key in the
            // store and in the parent ids of the inserts still pending.
            foreach (BoxNetMetadataEntry item in LFInsertList)
            {
                #region each file
                if (item.IsDir)
                {
                    //note: make sure uid (id) string is empty here
                    var parent = new Folder() { Id = item.DirId };
                    // The parent id is item.DirId, which CommitLFInsertListResourceId has already
                    // rewritten if the parent was created earlier in this loop.
                    var createdFolder = manager.CreateFolder(parent, item.Name, null);
                    if (createdFolder != null)
                    {
                        currentUploaded++;
                        OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));

                        // The temporary guid key of the row becomes the server id; ResetFlags is
                        // called with that server id afterwards.
                        BoxNetMetadataStore.CommitId(item.Id, createdFolder.Id);
                        #region commit dirid to other folder
                        CommitLFInsertListResourceId(item.Id, createdFolder.Id);
                        #endregion
                        //note: may be wrong that no modified item here
                        BoxNetMetadataStore.ResetFlags(createdFolder.Id);
                        // The signal carries the old key, a true flag and the new id, and is
                        // turned into a SyncCompleted call by the progress handler.
                        executeChangesBgWorker.ReportProgress(0, new UploadedSignal(item.Id, true, createdFolder.Id));
                    }
                    else
                    {
                        //Try to resolve the file or folder cannot find the parent dirId problem
                        try
                        {
                            // When CreateFolder returns null, an existing same-named folder under
                            // the parent is adopted instead. Int64.Parse throws FormatException if
                            // DirId is still a temporary guid key, and a null search result throws
                            // on .Id; both land in the catch and are logged.
                            var createdExceptionFolder = FindExistingSubFolder(item.ClientPath, Int64.Parse(item.DirId));
                            currentUploaded++;
                            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                            
                            BoxNetMetadataStore.CommitId(item.Id, createdExceptionFolder.Id);
                            #region commit dirid to other folder
                            CommitLFInsertListResourceId(item.Id, createdExceptionFolder.Id);
                            #endregion
                            //note: may be wrong that no modified item here
                            BoxNetMetadataStore.ResetFlags(createdExceptionFolder.Id);
                            executeChangesBgWorker.ReportProgress(0, new UploadedSignal(item.Id,true,createdExceptionFolder.Id));
                        }
                        catch (Exception ex)
                        {
                            ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToCreateFolder,
                    CurrentProvider, Operation.UploadFile, item.ClientPath));
                        }
                    }
                }//end if it's a file
                #endregion
            }//end for each object
            #endregion
            #region each file
            // In the file pass, directories are skipped. Each upload takes its parent id from the
            // stored row rather than from the list entry.
            foreach (BoxNetMetadataEntry item in LFInsertList)
            {
                if (item.IsDir)
                    continue;
                try
                {
                    File file = null;
                    
                    // A missing row makes entry null, and the resulting exception is caught and
                    // logged as an upload failure.
                    var entry = BoxNetMetadataStore.TryGetRow(item.Id);
                    using (Stream stream = System.IO.File.OpenRead(item.ClientPath))
                    {
                        // The file name sent to the server is the local file's name, not
                        // item.Name.
                        string partId = entry.DirId;
                        file = manager.CreateFile(partId, Path.GetFileName(item.ClientPath), stream,null);
                    }

                    if (file != null)
                    {
                        currentUploaded++;
                        OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                        
                        BoxNetMetadataStore.CommitId(item.Id, file.Id);
                        
                        BoxNetMetadataStore.ResetFlags(file.Id);
                        // File signals carry only the key and true, without the new id that folder
                        // signals include.
                        executeChangesBgWorker.ReportProgress(0, new UploadedSignal(item.Id,true));
                    }
                    else
                    {
                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpload, CurrentProvider, Operation.UploadFile, item.ClientPath));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as an unreadable local file, records an upload error and
                    // moves on to the next item.
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpload, CurrentProvider, Operation. UploadFile, item.ClientPath));
                }

            }//end for each file
            #endregion
            #endregion
            // The list is set to null only after both passes have finished.
            LFInsertList = null;
        }
        #endregion
        #region update method
        /*
         * The update method is lack of testing yet. the logic is simple, and update timestamp, size and name. Note that
         * the update may be conducted through guid folder.
         */
        protected override void updateToLF()
        {
            // Applies remote updates. An item with a local guid gets its cached copy downloaded
            // again into the guid folder, and then its row and metadata are updated. An item
            // without a guid has only its row updated. Example: id "55", name "r.txt" and guid
            // "g7" give storagePath/g7/r.txt.
            if (BNUpdateList == null || BNUpdateList.Count == 0)
                return;
            #region update
            string guid;
            FileInfo info;
            string localAbsolutePath;
            foreach (BoxNetMetadataEntry item in BNUpdateList)
            {
                // The guid marks a local cached copy of the item; an empty result means only the
                // row needs changing.
                guid = BoxNetMetadataStore.GetFileSyncGuid(item.Id.ToString());
                if(!string.IsNullOrEmpty(guid))
                {
                    if(!Directory.Exists(ZalneRioUtility.Combine(storagePath,guid)))
                        Directory.CreateDirectory(Path.Combine(storagePath, guid));
                    // CombineLocalFilePath keeps only the last path segment of the server name.
                    // For example "../x" becomes "x" inside the guid folder, and "." or ".."
                    // throws, which the catch below logs.
                    localAbsolutePath = CombineLocalFilePath(Path.Combine(storagePath, guid), item.Name);
                    try
                    {
                        // The part of the path after storagePath is passed; downloadBoxNetFile
                        // joins it with storagePath again.
                        info = downloadBoxNetFile(item.Id, localAbsolutePath.Substring(storagePath.Length), new DateTime(item.Lmt));
                        if (info != null)
                        {
                            //note: update the serverstream =flag value, and name
                            BoxNetMetadataStore.UpdateBoxNetEntry(item.Id, item.Lmt,
                            item.Length, item.Name, item.IsShared);
                            // The metadata manager records the new state of the downloaded file
                            // for this guid.
                            ClientFileMetadataManager.UpdateMetadata(guid, localAbsolutePath);
                        }
                        else
                            ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdateDesktop, CurrentProvider, Operation.DownloadFile, item.Name));
                    }
                    catch (Exception ex)
                    {
                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdateDesktop, CurrentProvider, Operation.DownloadFile, item.Name));
                    }
                }
                else
                    BoxNetMetadataStore.UpdateBoxNetEntry(item.Id, item.Lmt,
                    item.Length, item.Name, item.IsShared);
            }
            #endregion
            BNUpdateList = null;
            
        }
        /*
         * the update method is not tested yet
         */
        protected override void updateToSP()
        {
            // Uploads each locally changed file from a hidden ".tmp" copy beside it.
            // manager.Update then runs either a success callback or a failure callback that logs
            // an error. Example: ".../g7/r.txt" is copied to ".../g7/r.tmp", replacing any earlier
            // copy.
            if (LFUpdateList == null || LFUpdateList.Count == 0)
                return;
            #region update implementation
            File result = null;
            foreach(BoxNetMetadataEntry item in LFUpdateList)
            {
                        try
                        {
                            // The temporary name drops only the last extension, so "a.b.txt"
                            // becomes "a.b.tmp".
                            string tempFilePath = ZalneRioUtility.Combine(Path.GetDirectoryName(item.ClientPath),Path.GetFileNameWithoutExtension( item.ClientPath)+".tmp");
                            if (System.IO.File.Exists(tempFilePath))
                                System.IO.File.Delete(tempFilePath);
                            
                            System.IO.File.Copy(item.ClientPath, tempFilePath, true);
                            // The copy is marked hidden, and ClearTempFolder only treats
                            // non-hidden files as the cached file.
                            System.IO.File.SetAttributes(tempFilePath, FileAttributes.Hidden);
                            using (Stream stream = System.IO.File.OpenRead(tempFilePath)) 
                            {
                                // The upload reads the copy, while the name sent is the original
                                // file's name.
                                result = manager.CreateFile(item.Id,Path.GetFileName(item.ClientPath), stream, null);

                                // On success the row's flags are cleared, the file's metadata
                                // record is refreshed, and the row is rewritten from a fresh
                                // detail read of the server file.
                                manager.Update(r =>
                                    {
                                        currentUploaded++;
                                        OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                                
                                        BoxNetMetadataStore.ResetFlags(item.Id);
                                        ClientFileMetadataManager.UpdateMetadata(
                                    BoxNetMetadataStore.GetFileSyncGuid(item.Id),item.ClientPath);
                                        File fileDetail = GetFileDetails(item.Id);

                                        BoxNetMetadataStore.UpdateBoxNetEntry(fileDetail.Id, fileDetail.ContentModifiedAt.Value.Ticks,
                                   (long)fileDetail.Size, fileDetail.Name, fileDetail.SharedLink == null ? false : true);
                                    }, 
                                    e => {
                                        // A rejected update is logged under the original file name
                                        // and the loop continues.
                                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdate, CurrentProvider, Operation.UpdateFile,
                        Path.GetFileName(item.ClientPath)));
                                    }, result, null);
                                
                                
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdate, CurrentProvider, Operation.UpdateFile,
                        Path.GetFileName(item.ClientPath)));
                        }
            }
            #endregion
            LFUpdateList = null;
            
            
        }

        #endregion
        #region delete method
        /// <summary>
        /// Remote deletions only remove metadata rows; no local file or guid folder is touched
        /// here.
        /// </summary>
        protected override void deleteToLF()
        {
            if (BNDeleteList == null || BNDeleteList.Count == 0)
                return;
            #region delete procedure
            /*
             * Simply remove the metadata row
             */
            foreach (BoxNetMetadataEntry item in BNDeleteList)
            {
                BoxNetMetadataStore.DeleteBoxNetEntry(item.Id);//note_imp:old metadata should be minus here
            }

            #endregion
            BNDeleteList = null;
        }

        /// <summary>
        /// Deletes locally removed items on the server. An item that was never uploaded loses only
        /// its row. Otherwise a callback drops the row when the server delete succeeds, or logs an
        /// error when it fails.
        /// </summary>
        protected override void deleteToSP()
        {
            if (LFDeleteList == null || LFDeleteList.Count == 0)
                return;
            #region delete procedure
            /*
             * If it's in metadata, need to get the dirid when deleting server item
             */
            //sort the list, this step is used to avoid the scenario that we can't find the parent dirid
            LFInsertList.Sort(delegate(BoxNetMetadataEntry pi1, BoxNetMetadataEntry pi2) // Anonymous Method (1.0)
            {
                if (pi1.ClientPath.Length == pi2.ClientPath.Length)
                    return 0;
                if (pi1.ClientPath.Length < pi2.ClientPath.Length)
                    return 1;
                else
                    return -1;
            });//end sort
            //don't delete the folder in the local fze folder first


            Action<bool> callback;
            // The row is removed inside the callback, so it stays whenever the server delete
            // reports failure.
            foreach (BoxNetMetadataEntry item in LFDeleteList)
            {
                // An item that was never uploaded has no server id to delete.
                if (!item.OnServer)
                {
                    BoxNetMetadataStore.DeleteBoxNetEntry(item.Id);
                    continue;
                }

                // The lambda captures item, and serverDeleteFileAndFolder calls it with the
                // outcome for that item.
                callback = b =>
                  {
                      if (b == true)
                          BoxNetMetadataStore.DeleteBoxNetEntry(item.Id);
                      else
                          ErrorList.Add(new SyncError(GarraNor.Properties.Resources.unableToDelete,
                                                      CurrentProvider, Operation.RenameFile, item.Name));
                  };

                // The folder or file path is chosen from item.IsDir.
                serverDeleteFileAndFolder(item.Id, item.Name, item.IsDir, callback);
            }
                

            #endregion
            LFDeleteList = null;
        }

        #endregion
        #region rename method
        /// <summary>
        /// Remote renames rewrite only the row's name and timestamp. The two false arguments differ
        /// from the true, true passed by ClientRenameFileAndFolder.
        /// </summary>
        protected override void renameToLF()
        {
            if (BNRenameList == null || BNRenameList.Count == 0)
                return;
            #region rename procedure
            foreach (BoxNetMetadataEntry item in BNRenameList)
            {
                BoxNetMetadataStore.RenameBoxNetEntry(item.Id,item.Lmt,item.Name,false,false);//note_imp:old metadata should be minus here cause seems to be already processed here
            }
            
            #endregion
            BNRenameList = null;
        }

        /// <summary>
        /// Renames on the server by id. On success the flags are cleared and the server's current
        /// ContentModifiedAt ticks are stored as the row's timestamp; a failed rename is logged.
        /// Unlike its siblings, this method does not set its list to null afterwards.
        /// </summary>
        protected override void renameToSP()
        {
            if (LFRenameList == null || LFRenameList.Count == 0)
                return;
            #region rename procedure
            bool success = false;
            Folder relistedFolder;
            File relistedFile;
            //rename the traget folder/file
            foreach (BoxNetMetadataEntry item in LFRenameList)
            {

                // The id must parse as an Int64; a FormatException here is not caught in this
                // method.
                success = renameFileAndFolder(Int64.Parse(item.Id), item.Name, item.IsDir);

                if (success)
                {
                    // Flags are cleared before the detail read, so a failing detail request still
                    // leaves the rename marked as done.
                    BoxNetMetadataStore.ResetFlags(item.Id);
                    if(item.IsDir)
                    {
                        relistedFolder = GetFolderDetails(item.Id);
                        BoxNetMetadataStore.UpdateBoxNetEntry(item.Id, relistedFolder.ContentModifiedAt.Value.Ticks);
                    }
                    else
                    {
                        relistedFile = GetFileDetails(item.Id);
                        BoxNetMetadataStore.UpdateBoxNetEntry(item.Id, relistedFile.ContentModifiedAt.Value.Ticks);
                    }
                    
                }
                else
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToRename, CurrentProvider,
						Operation.RenameFile, item.Name));
            }
            
            #endregion
        }
        #endregion
        #region move method
        /// <summary>
        /// Remote moves only change the stored parent id of each row.
        /// </summary>
        protected override void moveToLF()
        {
            if (BNMoveList == null || BNMoveList.Count == 0)
                return;
            #region move procedure
            foreach (BoxNetMetadataEntry item in BNMoveList)
            {
                BoxNetMetadataStore.MoveBoxNetEntry(item.Id, item.DirId,false,false);//note_imp:old metadata should be minus here cause seems to be already processed here
            }
            
            #endregion
            BNMoveList = null;
        }

        /// <summary>
        /// Moves each item to its stored parent id on the server. A non-null result clears the
        /// row's flags, and a null result logs an error whose text ends with " Folder " or " File
        /// ".
        /// </summary>
        protected override void moveToSP()
        {
            if (LFMoveList == null || LFMoveList.Count == 0)
                return;
            #region move procedure
            Folder result = null;
            File file = null;
            foreach (BoxNetMetadataEntry item in LFMoveList)
            {
                #region MoveSPimplementation
                if (item.IsDir)
                {
                    // item.DirId is the destination folder id set by ClientMoveFileAndFolder.
                    result = manager.MoveFolder(item.Id, item.DirId,null,null);
                    if (result != null)
                        BoxNetMetadataStore.ResetFlags(item.Id);
                    else
                    {
                        // The row keeps its flags, so a failed move is found again on the next
                        // pass.
                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToMove
                        + " Folder ", CurrentProvider, Operation.Move, item.Name));
                    }
                    
                }
                else
                {
                    file = manager.MoveFile(item.Id, item.DirId,null,null);
                    if (file != null)
                        BoxNetMetadataStore.ResetFlags(item.Id);
                    else
                    {
                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToMove
                        + " File ", CurrentProvider, Operation.Move, item.Name));
                    }
                    
                }
                #endregion
            }
           
            #endregion
            LFMoveList = null;
        }
        #endregion
        #endregion
        #endregion

        #region method for framework

        #region clearlist
        /// <summary>
        /// The enumeration steps call Add on these lists, and most apply methods set their list to
        /// null, so this must run before each pass.
        /// </summary>
        protected override void clearAllChangeList()
        {
            LFInsertList = new List<BoxNetMetadataEntry>();
            LFUpdateList = new List<BoxNetMetadataEntry>();
            LFDeleteList = new List<BoxNetMetadataEntry>();
            LFRenameList = new List<BoxNetMetadataEntry>();
            LFMoveList = new List<BoxNetMetadataEntry>();

            BNInsertList = new List<BoxNetMetadataEntry>();
            BNUpdateList = new List<BoxNetMetadataEntry>();
            BNDeleteList = new List<BoxNetMetadataEntry>();
            BNRenameList = new List<BoxNetMetadataEntry>();
            BNMoveList = new List<BoxNetMetadataEntry>();
        }
        #endregion


        #region used to query fzeFiles and fzeFolders
		/// <summary>
		/// Returns empty lists when the folder or the provider belongs to a different account.
		/// Otherwise it delegates to the store, which also reports the total storage used.
		/// </summary>
		public override void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders,bool ignoreFolder)
        {
			// With ignoreFolder set, folder is treated as null, so the account check below is
			// skipped.
			if (ignoreFolder)
			{
				folder = null;
			}
            
			if (folder != null)
			{

				// The account is matched by both AccountName and provider Name.
				if (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name)
				{
					files = new List<SyncFile>();
					folders = new List<SyncFolder>();
					return;
				}
			}

            // A null provider counts as this engine's provider.
            if (provider == CurrentProvider || provider == null)
            {
                BoxNetMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders, ignoreFolder, out TotalStorage);
            }
            else
            {
                files = new List<SyncFile>();
                folders = new List<SyncFolder>();
                return;
            }

            // StorageSize is updated only on the path that queried the store.
            StorageSize = TotalStorage;
        }
        protected override long GetStorageSize()
        {
            return TotalStorage;
        }

        #endregion

        #region SearchFileAndFolder
        /// <summary>
        /// Empty results for a folder of another account; otherwise the keyword and folder go to
        /// the store, with a null folder passed through unchanged.
        /// </summary>
        public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
			
			if(folder!=null)
			{
				//Only Search in the current folder
				if (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name)
				{
					//it means the current folder is not belong to current engine, just return;
					syncFiles = new List<SyncFile>();
					syncFolders = new List<SyncFolder>();
					return;
				}
			}
            
            // The store fills both out lists.
            BoxNetMetadataStore.SearchFileAndFolderEntry(keyword, folder, out syncFiles, out syncFolders);
        }
        #endregion

        #region openFile
        /// <summary>
        /// Open a remote file
        /// </summary>
        /// <param name="syncFile">The file need to open</param>
        /// <returns>the local path of the file</returns>
        public override string OpenFile(SyncFile syncFile,bool openWith)
        {
            #region check the token
            // Finds or downloads a local copy of the file, then opens it with the default
            // application or the "Open with" dialog, and returns its path. Refreshing the token
            // first replaces manager, which GetServerStream uses.
            ValidateRefreshToken();
            #endregion
            string guid = null;
            string filePath = null;
            guid = GetFileSyncGuid(syncFile);
            bool isSync = false;
            bool downFlag = false;
            // No guid means the file has never been cached, so a new copy goes under Temp.
            if (string.IsNullOrEmpty(guid))
            {
                filePath = Path.Combine(storagePath, "Temp");
                downFlag = true;
            }
            else
            {
                // Synchronized guids live directly under storagePath, and non-synchronized ones
                // under Temp.
                if (GuidManager.IsSyncGuid(guid))//the file is in synchronized folder
                {
                    if (Directory.Exists(Path.Combine(storagePath, guid)))
                    {
                        filePath = Path.Combine(storagePath, guid);
                        // A guid folder that lost its file has it downloaded again.
                        filePath = GetFileInGuidFolder(filePath) ?? storagePath;
                    }
                    else
                    {
                        filePath = storagePath;
                        downFlag = true;
                    }
                    isSync = true;
                }
                else
                {
                    if (Directory.Exists(Path.Combine(Path.Combine(storagePath, "Temp"), guid)))//the file is in a common non_sync folder
                    {
                        filePath = Path.Combine(Path.Combine(storagePath, "Temp"), guid);
                        filePath = GetFileInGuidFolder(filePath) ?? Path.Combine(storagePath, "Temp");
                    }
                    else
                    {
                        filePath = Path.Combine(storagePath, "Temp");
                        downFlag = true;
                    }
                }
                
            }
            // File.Exists is false for a directory path, so falling back to a folder such as Temp
            // always leads to a download.
            if (!System.IO.File.Exists(filePath))
                downFlag = true;
            if (downFlag)//it's not in local, download it from server
            {
                if (isSync)
                {
                    // A new guid is created even when an old guid exists, and SetGuid below binds
                    // the new one to the file id. Example: guid "g3" whose folder is gone gives
                    // storagePath/<new guid>/name.
                    guid = GuidManager.GenSyncedGuid();
                    filePath = Path.Combine(filePath, guid);
                }
                else
                {
                    guid = GuidManager.GenNonSyncedGuid();
                    filePath = Path.Combine(filePath, guid);
                }
                ZalneRioUtility.CreateLocalFolder(filePath, false);
                // CombineLocalFilePath throws ArgumentException for an empty, "." or ".." file
                // name, and that exception leaves this method.
                filePath = CombineLocalFilePath(filePath, syncFile.FileName);
                if (!Path.HasExtension(filePath))
                {
                    // Example: FileName "notes" with Type "txt" gives ".../notes.txt".
                    filePath = filePath +"." + syncFile.Type;
                }
                using (var stream = GetServerStream(((BoxNetSyncFile)syncFile).Id))
                {
                    using (var file = System.IO.File.Create(filePath))
                    {
                        // The server stream is copied in 8192-byte blocks until Read returns 0.
                        byte[] buffer = new byte[8192];
                        int len;
                        while ((len = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            file.Write(buffer, 0, len);
                        }
                    }
                }
                BoxNetMetadataStore.SetGuid(guid, ((BoxNetSyncFile)syncFile).Id);
                ClientFileMetadataManager.SetMetadata(filePath, guid);
            }
            if (System.IO.File.Exists(filePath))
            {
                if (openWith)
                {
                    // Runs shell32's OpenAs_RunDLL through rundll32, which shows the Windows "Open
                    // with" dialog for the path.
                    Process.Start(new ProcessStartInfo("rundll32.exe")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Normal,
                        Arguments = "shell32.dll, OpenAs_RunDLL " + filePath
                    });
                }
                else
                {
                    // Opens the file with the application associated with its extension.
                    System.Diagnostics.Process.Start(filePath);
                }
            }
            return filePath;

        }
        #endregion

        #region methods used for USS

        #region Move
        /// <summary>
        /// Use this method to move a file or a folder, note that the move will only enter the metadata cache not the 
        /// main metadata. A ping should be immediately conducted here, and could be improved for future.
        /// </summary>
        /// <param name="sourceId">the moved item's id</param>
        /// <param name="destId">the destination folder's id</param>
        public override void ClientMoveFileAndFolder(string sourceId, string destId)
        {
            // Only marks the row as moved in the store; moveToSP performs the server move on the
            // next pass.
            BoxNetMetadataStore.MoveBoxNetEntry(sourceId,destId,true,true);
        }
        #endregion

        #region Delete
        /// <summary>
        /// Use this method to delete a file or a folder, note that the delete will only enter the metadata cache not the 
        /// main metadata. A ping should be immediately conducted here, and could be improved for future.
        /// </summary>
        /// <param name="obj">The deleted file or folder</param>
        public override void ClientDeleteFileAndFolder(object obj)
        {
            // A folder is marked deleted together with every item GetChildrenOf returns for it.
            // Objects of other types are ignored.
            if (obj is BoxNetSyncFolder)
            {
                BoxNetSyncFolder folder = obj as BoxNetSyncFolder;
                //delete the folder 
                BoxNetMetadataStore.MarkDeleteBoxNetEntry(folder.Id);
                //also remove all the subfolders and subfiles
                List<object> layerResult = new List<object>();
                // The list is passed by ref and filled with BoxNetSyncFile and BoxNetSyncFolder
                // objects.
                BoxNetMetadataStore.GetChildrenOf(ref layerResult, folder.Id);
                BoxNetSyncFile file = null;
                BoxNetSyncFolder subFolder = null;
                foreach (object item in layerResult)
                {
                    if (item is BoxNetSyncFile)
                    {
                        file = item as BoxNetSyncFile;
                        BoxNetMetadataStore.MarkDeleteBoxNetEntry(file.Id);
                    }
                    else
                    {
                        subFolder = item as BoxNetSyncFolder;
                        BoxNetMetadataStore.MarkDeleteBoxNetEntry(subFolder.Id);
                    }
                }
            }
            else if (obj is BoxNetSyncFile)
            {
                BoxNetSyncFile file = obj as BoxNetSyncFile;
                BoxNetMetadataStore.MarkDeleteBoxNetEntry(file.Id);
            }
        }
        #endregion

        #region Rename
        /// <summary>
        /// Use this method to rename a file or folder, note that the rename will only enter the metadata cache not the 
        /// main metadata. A ping should be immediately conducted here, and could be improved for future.
        /// </summary>
        /// <param name="id">The item that will be renamed</param>
        /// <param name="newName">The new name of the item</param>
        public override void ClientRenameFileAndFolder(string id,string newName)
        {
            // Stamps the row with the current local time ticks, which doBNMetadataComparison later
            // compares against server timestamps.
            BoxNetMetadataStore.RenameBoxNetEntry(id, DateTime.Now.Ticks, newName, true,true);
        }
        #endregion
        #region UnSynchronize
        public override void UnSynchronizeFile(SyncFile syncFile)
        {
            // The as cast gives null for other SyncFile types, and the Id access then throws
            // NullReferenceException.
            BoxNetSyncFile boxNetSyncFile = syncFile as BoxNetSyncFile;
            // The guid is read before RemoveGuid clears it, because the folder path is built from
            // it. A file without a guid has no local copy to remove.
            string guid = BoxNetMetadataStore.GetFileSyncGuid(boxNetSyncFile.Id);
            //Remove guid in database
            BoxNetMetadataStore.RemoveGuid(boxNetSyncFile.Id);
            //Remove guid folder
            string guidFolderPath = Path.Combine(storagePath, guid);
            // Errors while deleting are ignored, so the guid binding is cleared even when the
            // folder stays on disk.
            if (!string.IsNullOrEmpty(guid) && Directory.Exists(guidFolderPath))
            {
                try
                {
                    ZalneRioUtility.DeleteDirectory(guidFolderPath);
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion

        #region Client Insert
        /// <summary>
        /// An existing local folder gets a row with a new guid key under the given parent, or under
        /// root "0" when syncFolder is null, and then its whole tree is added. A path that no
        /// longer exists gets a single row built from syncFolder's own Id and DirId.
        /// </summary>
        public override void ClientInsertFolder(string folderPath, SyncFolder syncFolder)
        {
            if (Directory.Exists(folderPath))
            {
                // A hidden folder adds no rows at all, not even for its contents.
                if (ZalneRioUtility.IsHidden(folderPath))
                    return;//hidden folder is not allowed to insert

                var boxNetSyncFolder = syncFolder as BoxNetSyncFolder;
                // The guid key stays a temporary id until insertToSP replaces it with the server
                // id through CommitId.
                var id = syncFolder == null ? "0" : boxNetSyncFolder.Id;
                string key= Guid.NewGuid().ToString();
                BoxNetMetadataStore.InsertBoxNetEntry(
                    key, id,
                    0,
                    0,
                    true,
                    Path.GetFileName(folderPath),
                    false,
                    "",true, false, folderPath);
                InsertSubFilesAndDirectories(folderPath, key);
            }
            else
            {
                // The as cast gives null when syncFolder is not a BoxNetSyncFolder, and the DirId
                // access then throws.
                var boxNetSyncFolder = syncFolder as BoxNetSyncFolder;
                var id = syncFolder == null ? "0" : boxNetSyncFolder.DirId;
                BoxNetMetadataStore.InsertBoxNetEntry(
                    syncFolder == null ? Guid.NewGuid().ToString() : boxNetSyncFolder.Id, id,
                        0,
                        0,
                        true,
                        Path.GetFileName(folderPath),
                        false,
                        "", true, false, folderPath);
            }
            
        }
        #endregion

        #region GetSyncFileOrSyncFile
        public override SyncFile GetSyncFile(string key)
        {
            return BoxNetMetadataStore.GetSyncFile(key);
        }

        public override SyncFolder GetSyncFolder(string key)
        {
            return BoxNetMetadataStore.GetSyncFolder(key);
        }
        #endregion

        #region Get server stream
        /// <summary>
        /// Reads the whole file into memory and returns a new MemoryStream over a copy of the
        /// bytes, positioned at 0. The caller owns the returned stream and must dispose it.
        /// </summary>
        public override Stream GetServerStream(string id)
        {
            using (var stream = new MemoryStream())
            {
                manager.Read(id, stream);
                stream.Position = 0;
                byte[] buffer = stream.ToArray();
                MemoryStream fileStream = new MemoryStream(buffer);
                return fileStream;
            }
        }
        #endregion

        #region clear out client cache
        /// <summary>
        /// The files in client is cached in client storage folder. So need to clear out them
        /// after user working them done.
        /// </summary>
        public override void ClearTempFolder()
        {
            // Deletes each guid folder under Temp that has no "<guid>.meta" file, or whose visible
            // file is not newer than the time stored in that .meta. Example: a file written at
            // tick 500 with 600 recorded in .meta is deleted, while one edited at tick 700 is
            // kept. A deleted folder also loses its guid binding in the store.
            string tempFolder = ZalneRioUtility.Combine(storagePath, "Temp");
            string[] childFolders = Directory.GetDirectories(tempFolder);
            foreach (var childFolder in childFolders)
            {
                bool needToDelete = false;
                long localLmt=0;
                long remoteLmt=0;
                long length=0;
                long remoteLength=0;
                string guidFolderName=Path.GetFileName(childFolder);
                string localFilePath = "";
                string[] files = Directory.GetFiles(childFolder);
                //DETERMINE IF THEY NEED ANOTHER FILE LIKE GUID
                if (!System.IO.File.Exists(Path.Combine(childFolder, guidFolderName) + ".meta"))
                {
                    // Without the .meta file, the folder is deleted whatever its contents.
                    needToDelete = true;
                }
                // When several visible files exist, the last one listed sets localLmt.
                foreach (var file in files)
                {
                    if (!ZalneRioUtility.IsHidden(file))
                    {
                        FileInfo fInfo = new FileInfo(file);
                        localLmt = fInfo.LastWriteTime.Ticks;
                        length = fInfo.Length;
                        localFilePath = file;
                    }


                    if (ZalneRioUtility.IsHidden(file) && Path.GetFileName(file) == Path.GetFileName(childFolder) + ".meta")
                    {
                        ClientFileMetadataManager.GetMetadata(file, out remoteLength, out remoteLmt);
                    }
                }
                // A folder with no visible file keeps localLmt at 0, which is never greater than
                // remoteLmt, so it is deleted.
                if (localLmt <= remoteLmt)
                {
                    //file has not changed since it was cached
                    needToDelete = true;
                }
                if (needToDelete)
                {
                    try
                    {
                        ZalneRioUtility.DeleteDirectory(childFolder);

                        //remove collmunar things
                        BoxNetMetadataEntry entry = BoxNetMetadataStore.TryGetRowWithGuid(guidFolderName);
                        // The guid binding is removed only after the folder has been deleted, so a
                        // locked folder keeps both.
                        if (entry != null)
                            BoxNetMetadataStore.RemoveGuid(entry.Id.ToString());
                    }
                    catch (IOException ex)
                    {
                        // An IOException, such as a file still open, skips this folder; other
                        // exceptions leave the method.
                        continue;
                    }
                }

            }

        }
        #endregion

        #region Client Insert
        /// <summary>
        /// Don't call this method, unless you want to add a totally new file or folder in local
        /// </summary>
        /// <param name="sourceAbsoluteName">the absolute path of the file in local machine</param>
        /// <param name="dirId">the id of the parent folder in cloud</param>
        public override void ClientInsertFile(string sourceAbsoluteName, string dirId)
        {
            // The file must exist; FileInfo.Length throws FileNotFoundException otherwise. The row
            // gets a new guid key, which insertToSP later replaces with the server id.
            FileInfo fileInfo = new FileInfo(sourceAbsoluteName);
            BoxNetMetadataStore.InsertBoxNetEntry(
                    Guid.NewGuid().ToString(),
                    dirId,
                    fileInfo.LastWriteTime.Ticks,
                    fileInfo.Length,
                    false,
                    fileInfo.Name,
                    false,
                    "", true, false, sourceAbsoluteName);
        }
        #endregion
       
        #region GetFileSyncGuid
        public override string GetFileSyncGuid(SyncFile syncFile)
        {
            // The cast throws InvalidCastException for SyncFile types other than BoxNetSyncFile.
            return BoxNetMetadataStore.GetFileSyncGuid(((BoxNetSyncFile)syncFile).Id);
        }
        #endregion

        #region Sync File
        public override void SynchronizeFile(SyncFile syncFile)
        {
            // The download runs on a new BackgroundWorker and the method returns at once, with no
            // event raised when it finishes.
            BackgroundWorker bw = new BackgroundWorker();
            
            bw.DoWork += delegate(object sender, DoWorkEventArgs e)
                {
                    BoxNetSyncFile file = syncFile as BoxNetSyncFile;
                    // The guid is bound and its folder created before the download, so the file
                    // counts as synchronized while the copy is still being written.
                    string guid = GuidManager.GenSyncedGuid();
                    BoxNetMetadataStore.SetGuid(guid, file.Id);
                    Directory.CreateDirectory(Path.Combine(storagePath, guid));
                    try
                    {
                        // Characters illegal in file names are removed before the name is combined
                        // with the guid folder.
                        string localFileName = CombineLocalFilePath(Path.Combine(storagePath, guid), ZalneRioUtility.RemoveIllegalChar(file.FileName));
                        using (var fileStream = System.IO.File.Create(localFileName))
                        {
                            using (var serverStream = GetServerStream(file.Id))
                            {
                                ZalneRioUtility.CopyStream(serverStream, fileStream);
                            }

                        }
                        ClientFileMetadataManager.SetMetadata(localFileName, guid);
                    }
                    catch (Exception)
                    {
                        // A failed download leaves the file unsynchronized, with no guid folder.
                        BoxNetMetadataStore.RemoveGuid(file.Id);
                        ZalneRioUtility.DeleteDirectory(Path.Combine(storagePath, guid));
                    }
                };
            bw.RunWorkerAsync();
        }
        #endregion

        /// <summary>
        /// Returns one level of folders: children of root "0" when nothing is selected, otherwise
        /// children of the selected folder's Id.
        /// </summary>
        public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            if (selectedFolder == null)
            {
                return BoxNetMetadataStore.GetLayerSyncFolders("0");
            }

            return BoxNetMetadataStore.GetLayerSyncFolders(((BoxNetSyncFolder)selectedFolder).Id.ToString());
        }

        public override List<SyncFile> GetSyncFiles()
        {
            return BoxNetMetadataStore.GetAllSyncFiles();
        }

        /// <summary>
        /// Removes the category from every file and, recursively, from each top-level folder, so
        /// items inside those folders are reached through both paths.
        /// </summary>
        public override void RemoveAllCategoryOf(int categoryId)
        {
            var syncFiles = GetSyncFiles();
            var syncFolders = GetSyncFolders(null);
            foreach (var syncFile in syncFiles)
            {
                RemoveIndividualCategory((syncFile as BoxNetSyncFile).Id, categoryId, false);
            }
            foreach (var syncFolder in syncFolders)
            {
                RemoveIndividualCategory((syncFolder as BoxNetSyncFolder).Id, categoryId, true);
            }

        }

        protected override void SetProxySetting(WebProxy webProxy)
        {
            // Any call throws NotImplementedException.
            throw new NotImplementedException("Box.Net API dont have proxy setting");
        }
        /// <summary>
        /// Remove category of the category if the value i seqaul to the defined category
        /// </summary>
        /// <param name="id"></param>
        /// <param name="categoryId"></param>
        /// <param name="isDir"></param>
        public override void RemoveIndividualCategory(string id, int categoryId, bool isDir)
        {
            // For a folder, the category is removed from the folder itself, then from each folder
            // and file whose DirId is the folder's id, recursing into subfolders. Example: A holds
            // folder B, and B holds file f. The call for A finds B and recurses, and the call for
            // B then finds f. Each level reads every folder and file again.
            if (isDir)
            {
                BoxNetMetadataStore.DeleteCategory(id, categoryId);
                List<SyncFolder> syncFolders = GetAllSyncFolders();
                BoxNetSyncFolder currentFolder = null;
                foreach (var syncFolder in syncFolders)
                {
                    currentFolder = syncFolder as BoxNetSyncFolder;
                    if (currentFolder.DirId == id)
                    {
                        RemoveIndividualCategory(currentFolder.Id, categoryId, true);
                    }
                }

                var syncFiles = GetSyncFiles();
                BoxNetSyncFile currentFile = null;
                foreach (var syncFile in syncFiles)
                {
                    currentFile = syncFile as BoxNetSyncFile;
                    if (currentFile.DirId == id)
                    {
                        RemoveIndividualCategory(currentFile.Id, categoryId, false);
                    }
                }
            }
            else BoxNetMetadataStore.DeleteCategory(id, categoryId);
        }

        /// <summary>
        /// Set category to the file or folder(recursively if the specificed file is folder)
        /// </summary>
        /// <param name="id"></param>
        /// <param name="categoryId"></param>
        /// <param name="isDir"></param>
        public override void SetCategory(string id, int categoryId, bool isDir)
        {
            // Sets the category on the item, and for a folder recurses into every folder and file
            // whose DirId is the folder's id, like RemoveIndividualCategory.
            BoxNetMetadataStore.SetCategory(id, categoryId);
            if (isDir)
            {
                var syncFolders = GetAllSyncFolders();
                BoxNetSyncFolder currentFolder = null;
                foreach (var syncFolder in syncFolders)
                {
                    currentFolder = syncFolder as BoxNetSyncFolder;
                    if (currentFolder.DirId == id)
                    {
                        SetCategory(currentFolder.Id, categoryId, true);
                    }
                }

                var syncFiles = GetSyncFiles();
                BoxNetSyncFile currentFile = null;
                foreach (var syncFile in syncFiles)
                {
                    currentFile = syncFile as BoxNetSyncFile;
                    if (currentFile.DirId == id)
                    {
                        SetCategory(currentFile.Id, categoryId, false);
                    }
                }
            }
            else BoxNetMetadataStore.SetCategory(id, categoryId);
        }


        public override void CloseMetadataConnection()
        {
            // Closes the metadata store's connection to its .sdf database.
            BoxNetMetadataStore.CloseStoreConnection();
        }


        #endregion
        #region Private Method

        private void SaveToCloudAndLocalDB(OAuthToken token)
        {
            // The sign-on service gets the access token joined to the user id with "::", together
            // with the refresh token and email.
            client.UpdateCloudAccount(username, StorageProvider.BoxNet.Name,
               token.AccessToken + "::" + boxnetuserid,token.RefreshToken, email);

            // This local variable hides the manager field; it is a SecurityManager rooted in the
            // user's LocalApplicationData folder under "ZalneRio/".
            SecurityManager manager = new SecurityManager(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/");
            manager.UpdateAccount(CurrentProvider.AccountName, token.RefreshToken, CurrentProvider, ZalneRioUtility.GetByte(token.AccessToken), "");
        }
        /// <summary>
        /// The method will be used to check or refresh the access token
        /// </summary>
        private void ValidateRefreshToken()
        {
            //check the original refreshtoken
            TokenProvider provider = new TokenProvider(BoxNetConstants.CONSUMER_KEY, BoxNetConstants.CONSUMER_SECRET, null, BoxManagerOptions.None);
            OAuthToken newToken = null;
            try
            {
                // The refresh token kept in password is tried first. If that throws, the refresh
                // token stored by the sign-on service is tried, using the iOS consumer credentials
                // when that token came from an iOS device. On success the new tokens are saved and
                // manager is rebuilt. When the service returns no entry, newToken stays null, no
                // error is logged and manager is unchanged.
                newToken = provider.RefreshAccessToken(password);
            }
            catch (Exception ex)
            {
                try
                {
                    //get a new refreshtoken from service
                    var item = client.GetCloudTokenInfo(username, CurrentProvider.Name, email).FirstOrDefault();

                    // FirstOrDefault returns null for an empty result, and then nothing more is
                    // tried.
                    if (item != null)
                    {
                        
                        // The device type decides which consumer credentials can refresh that
                        // token.
                        if (item.sIdDeviceType == (int)DeviceType.IOS)
                        {
                            provider = new TokenProvider(BoxNetConstants.CONSUMER_KEY_IOS, BoxNetConstants.CONSUMER_SECRET_IOS, null, BoxManagerOptions.None);
                            newToken = provider.RefreshAccessToken(item.stokenSecret);
                        }
                        else
                            newToken = provider.RefreshAccessToken(item.stokenSecret);
                    }

                }
                catch (Exception)
                {
                    //service exception
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToConnectServer,
                CurrentProvider, Operation.Journaling, null));
                    // Both refresh paths have failed, so newToken stays null and manager is left
                    // unchanged. The completed handler is called directly to reset the counters
                    // and raise SyncCompleted with the error. It does not read sender or e, so
                    // nulls are accepted.
                    executeChangesBgWorker_RunWorkerCompleted(null, null);
                }
            }
            // Every field that depends on the token is updated together: password, token, both
            // stores and manager.
            if (newToken != null)
            {
                password = newToken.RefreshToken;//remember to refresh refreshtoken here, may cause problem if not refreshed
                token = newToken.AccessToken;
                //save to cloud and local database

                SaveToCloudAndLocalDB(newToken);

                // A new client is built around the new access token, replacing the previous
                // instance.
                manager = new BoxManager(newToken.AccessToken);
            }

        }
        /// <summary>
        /// The method will check the connection and test whether the authentication code is valid
        /// </summary>
        /// <returns>Is the service successfully returned the connection</returns>
        protected override bool InitializeService()
        {
            // Refreshes the token and probes the root folder. When manager is still null because
            // no refresh has ever succeeded, the probe throws NullReferenceException, which is
            // logged as a connection failure.
            try
            {
                ValidateRefreshToken();
                // A null root folder also means no usable connection.
                if (manager.GetFolder("0") != null)
                    return true;
                else
                return false;
            }
            catch (Exception ex)
            {
                ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToConnectServer,
                CurrentProvider, Operation.Journaling, null));
                executeChangesBgWorker_RunWorkerCompleted(null, null);
                return false;
            }
        }
        /// <summary>
        /// Used in the thread that ,when it stops, will
        /// be used whether the sync timer is still able to be activated
        /// </summary>
        public override void StopSync()
        {
            // Any call throws NotImplementedException.
            throw new NotImplementedException();
        }

        public override void UpdateCredential(string password)
        {
            // The next ValidateRefreshToken starts from this refresh token.
            this.password = password;
        }


        public List<SyncFolder> GetAllSyncFolders()
        {
            return BoxNetMetadataStore.GetAllSyncFolders();
        }

        #region download File usig System.net
        /// <summary>
        /// Downloads a file with WebClient into memory, writes it to storagePath plus relativeName,
        /// and returns its FileInfo. Any exception returns null. Example: address "A", token "T"
        /// and id "9" give "A/api/1.0/download/T/9".
        /// </summary>
        private FileInfo downloadBoxNetFile(string id, string relativeName, DateTime lastModified)
        {
            string localAbsolutePath = ZalneRioUtility.Combine(storagePath, relativeName); ;
            bool success = false;

            #region download unsing cnet library
            try
            {
                WebClient client = new WebClient();
                // The download address comes from the BoxDownloadAddress app setting; a missing
                // setting gives a URL starting with "/api".
                byte[] buffer = client.DownloadData(string.Format("{0}/api/1.0/download/{1}/{2}", System.Configuration.ConfigurationManager.AppSettings["BoxDownloadAddress"], token, id));
                using (var ms = new MemoryStream(buffer))
                {
                    using (var stream = System.IO.File.Create(localAbsolutePath))
                    {
                        ZalneRioUtility.CopyStream(ms, stream);
                    }
                    success = true;
                }

            }
            catch (Exception ex)
            {
                // Callers treat null as a failed download and log their own error.
                return null;
            }
            #endregion
            if (success)
            {
                return new FileInfo(localAbsolutePath);
            }
            else
                return null;
        }
        #endregion


        #region share to another account
        /// <summary>
        /// Connects first if no client exists. For a file, it creates a shared link and sends it by
        /// email on a background task. It returns true as soon as that task has started, so mail
        /// failures do not change the result. Folders always return false.
        /// </summary>
        public bool ShareWith(IEnumerable<ShareUser> shareUsers, string id, string shareOption, string body, bool isDir)
        {
            bool result = false;
            if(manager==null)
            {
                InitializeService();
            }
            #region folder is not supported
            // The folder branch is empty, so result stays false.
            if (isDir)
            {
            }
            #endregion
            else
            {
                #region file is now supported and working
                try
                {
                    string sharedLink = GetSharedLink(id, shareOption);
                    // Each recipient is mailed the same link, sent in the name of username.
                    Task.Factory.StartNew(() =>
                    {
                        for (int i = 0; i < shareUsers.Count(); i++)
                            EmailSender.SendMail(shareUsers.ElementAt(i).Email, sharedLink, username);
                    });
                    // An exception from GetSharedLink skips this line, so the method returns
                    // false.
                    result = true;
                }
                catch (Exception ex)
                {
                }
                #endregion
            }


            return result;
        }

        /// <summary>
        /// Sends a PUT to BoxApiAddress + "/2.0/files/{id}" with a bearer token and a JSON body
        /// that sets the link's access level. It returns shared_link.url from the JSON response,
        /// and any HTTP or parsing error propagates to the caller.
        /// </summary>
        public string GetSharedLink(string id, string accessType)
        {

            #region .net method
            string sharedLink=string.Empty;
            // The API address is read from the BoxApiAddress app setting.
            HttpWebRequest putRequest = HttpWebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["BoxApiAddress"] + "/2.0/files/" + id) as HttpWebRequest;
            putRequest.Headers.Add("Authorization: Bearer " + token);
            //"shared_link":{"access":"open"
            string parameters = "{\"shared_link\":{\"access\":\""+accessType+"\"}}";
            
            putRequest.Method = "PUT";
            // ContentLength is set from the string length, and the body below writes that many
            // bytes of the UTF-8 encoding.
            putRequest.ContentLength = parameters.Length;
            putRequest.ContentType = "application/json";
            UTF8Encoding encoder = new UTF8Encoding();
            
            using (Stream requestStream = putRequest.GetRequestStream())
            {
                requestStream.Write(encoder.GetBytes(parameters), 0, parameters.Length);
                requestStream.Close();
            }

            string result;
            using (HttpWebResponse response = putRequest.GetResponse() as HttpWebResponse)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                result = reader.ReadToEnd();
            // The response body is parsed as JSON, and the url value is read from its shared_link
            // object.
            JObject jsonobj = JObject.Parse(result);
            sharedLink = jsonobj["shared_link"]["url"].ToString();
            return sharedLink;
            #endregion
        }

        #region inefficient algorithm dicarded
        /// <summary>
        /// Walks allFolders, adding each folder whose DirId equals id and recursing into it, and
        /// also adding any folder whose own Id equals id.
        /// </summary>
        private void getSubFolders(string id, List<SyncFolder> allFolders,ref List<SyncFolder> subFolders)
        {
            foreach (BoxNetSyncFolder each in allFolders)
            {
                if (each.DirId.ToString() == id)
                {
                    subFolders.Add(each);
                    getSubFolders(each.Id.ToString(), allFolders, ref subFolders);
                }
                if (each.Id.ToString() == id)
                {
                    subFolders.Add(each);
                }
            }
        }

        
        #endregion
        #endregion
        #endregion
        #endregion
        /// <summary>
        /// Adds rows for a local tree, depth-first. Each visible subfolder gets a new guid key with
        /// parentKey as its parent and is walked with that key. Then each visible file gets a row
        /// with its LastWriteTime ticks and length. These guid keys link the tree until insertToSP
        /// replaces them with server ids.
        /// </summary>
        private void InsertSubFilesAndDirectories(string currentDir,string parentKey)
        {
            var dirs = Directory.GetDirectories(currentDir);
            foreach (string dir in dirs)
            {
                // A hidden directory is skipped together with everything inside it.
                if (ZalneRioUtility.IsHidden(dir))
                {
                    continue;
                }
                else
                {
                    string key = Guid.NewGuid().ToString();
                    BoxNetMetadataStore.InsertBoxNetEntry(
                        key, 
                        parentKey, 
                        0,
                        0,
                        true,
                        Path.GetFileName(dir),
                        false,
                        "", true, false, dir);
                    InsertSubFilesAndDirectories(dir, key);
                }
            }
            // Files are added after all subdirectories, so the rows of a folder's contents follow
            // its subtree.
            var files = Directory.GetFiles(currentDir);
            foreach (string file in files)
            {
                if(ZalneRioUtility.IsHidden(file))
                    continue;
                var fileInfo = new FileInfo(file);
                BoxNetMetadataStore.InsertBoxNetEntry(
                    System.Guid.NewGuid().ToString(),
                    parentKey,
                    fileInfo.LastWriteTime.Ticks,
                    fileInfo.Length,
                    false,
                    fileInfo.Name,
                    false,
                    "", true, false, file);
            }
        }

        #region serverDeleteFileAndFolder
        /// <summary>
        /// Deletes on the server and reports the outcome through callback. Success always reports
        /// true. On a folder error, when the store says the parent exists, a folder still on the
        /// server reports false. A GetFile that throws reports true, and a GetFile that returns
        /// normally makes no callback. When the parent no longer exists, the delete is reported as
        /// true.
        /// </summary>
        private void serverDeleteFileAndFolder(string id, string name, bool isDir, Action<bool> callback)
        {
            if (isDir)
            {
                manager.DeleteFolder(irestResponse =>
                {
                    callback(true);
                },
                error =>
                {
					// ParentExist is answered from the metadata store, not the server.
					bool parentExist = BoxNetMetadataStore.ParentExist(id);
					if (parentExist)
					{
						//If no return, refresh to see again
						if (isDir)
						{
							// Re-reading the folder after the error shows whether the delete
							// actually failed.
							var result = manager.GetFolder(id);
							if (result != null)
							{
								callback(false);
								return;//The folder is still existed in the server, skip it
							}
							else
							{
								try
								{
									// The callback(true) below runs only if this call throws.
									var existingFile = manager.GetFile(id);
									if (existingFile != null)
									{
										//It's the same id with file, skip it
									}
								}
								catch (Exception ex)
								{
									callback(true);
								}
							}
						}
					}
					else
					{
						//If parent folder not extisted in the server, it may be locally first deleted but unorder processing
						callback(true);

					}
					

                }, id);
            }
            else
            {
                manager.DeleteFile(() =>
                {
                    callback(true);
                }, error =>
                {
					// For a file, an error while the parent exists reports false; the isDir block
					// below never runs on this path.
					bool parentExist = BoxNetMetadataStore.ParentExist(id);
					if (parentExist)
					{
						// The row stays in the store, so the delete is tried again on a later
						// pass.
						callback(false);
						//If no return, refresh to see again
						if (isDir)
						{
							var result = manager.GetFolder(id);
							if (result != null)
								return;//The folder is still existed in the server, skip it
							else
							{
								try
								{
									var existingFile = manager.GetFile(id);
									if (existingFile != null)
									{
										//It's the same id with file, skip it
									}
								}
								catch (Exception ex)
								{
									callback(true);
								}
							}
						}
					}
					else
					{
						//If parent folder not extisted in the server, it may be locally first deleted but unorder processing
						callback(true);

					}
                }, id);
            }
        }
        #endregion

        #region renameFileAndFolder
        private bool renameFileAndFolder(long id, string newName, bool isDir)
        {
            // A non-null result from the API means success. Exceptions are not caught here and
            // reach renameToSP.
            if (isDir)
                return manager.RenameFolder(id.ToString(), newName) != null;
            else
                return manager.RenameFile(id.ToString(), newName) != null;
        }
        #endregion

        /// <summary>
        /// Only for Insert Method to call, replace the temporary parent id of the pending inserts with the created one
        /// </summary>
        /// <param name="tempId"></param>
        /// <param name="finalId"></param>
        private void CommitLFInsertListResourceId(string tempId, string finalId)
        {
            // Example: folder key "k1" was created as server id "123", so every pending insert
            // with DirId "k1" now points to "123".
            foreach (BoxNetMetadataEntry entry in LFInsertList)
            {
                if (entry.DirId == tempId)
                    entry.DirId = finalId;
            }
        }

        public void MarkIsShared(string id, bool isShared)
        {
            // Writes the shared flag directly to the store row.
            BoxNetMetadataStore.MarkIsSharedBoxNetEntry(id, isShared);
        }

        public Folder FindExistingSubFolder(string name, long parentId)
        {
            /*
             * Principle: The reason that the folder is removed is its parent folder is removed. The method here is to check five times of its parents. 
             */
            
            for (int i = 0; i < 5; i++)
            {
                var parentFolder=manager.GetFolder(parentId.ToString());
                if (parentFolder != null)
                {
                    // SingleOrDefault throws InvalidOperationException if more than one child
                    // matches the name, compared case-insensitively.
                    var subResult = parentFolder.Folders.SingleOrDefault(each => string.Compare(each.Name,name,true)==0);
                    if(subResult!=null)
                        return subResult;
                }
            }
            // Null after five attempts without a match or a parent listing.
            return null;
        }

        /// <summary>
        /// Builds the local path of a file with the given name directly inside the given folder
        /// </summary>
        private static string CombineLocalFilePath(string folder, string name)
        {
            // Example: "a/b.txt" becomes "b.txt". An empty name, ".", or ".." throws
            // ArgumentException.
            string fileName = Path.GetFileName(name);
            if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                throw new ArgumentException("Invalid file name.", "name");
            return Path.Combine(folder, fileName);
        }

        #region Detail Information Methods
        private File GetFileDetails(string id)
        {
            // Both detail methods request their full field lists so that SharedLink,
            // ContentModifiedAt and Size are filled in.
            return manager.GetFile(id, fileAttributeList);
        }
        private Folder GetFolderDetails(string id)
        {
            return manager.GetFolder(id,folderAttributeList);
        }
        #endregion


    }
}
