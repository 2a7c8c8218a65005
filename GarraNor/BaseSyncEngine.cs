using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.ComponentModel;

namespace GarraNor
{
    /// <summary>
    /// Base for one sync engine per storage account. Derived types supply the service calls and
    /// create the three workers not made here; the base only starts the chain by running
    /// initiateSyncWorker, which then starts localFilesBgEnumerator.
    /// </summary>
    public abstract class BaseSyncEngine: INotifyPropertyChanged
    {
        //to get warning related to when an event is not used, using the field causes the warning to go away.
        private PropertyChangedEventHandler _propertyChanged;
        protected string password;
        protected string metadataPath;
        protected List<SyncError> ErrorList;
        protected List<Notification> NotificationList;
        protected BackgroundWorker localFilesBgEnumerator;
        protected BackgroundWorker executeChangesBgWorker;
        protected BackgroundWorker initiateSyncWorker;
        protected BackgroundWorker providerBgEnumerator;
        protected long currentIndexed;
        protected long currentUploaded;

        public string storagePath;
        public delegate void SyncCompletedHandler(object sender, List<SyncError> errorList,List<Notification> notificationList,UploadedSignal e);
        private SyncCompletedHandler _syncCompleted;

        protected abstract bool InitializeService();

        //apply features
        protected abstract void insertToSP();
        protected abstract void insertToLF();
        protected abstract void updateToSP();
        protected abstract void updateToLF();
        protected abstract void deleteToSP();
        protected abstract void deleteToLF();
        protected abstract void renameToSP();
        protected abstract void renameToLF();
        protected abstract void moveToSP();
        protected abstract void moveToLF();
        //CRUD feature ends
        protected abstract void clearAllChangeList();
        protected abstract void enumerateLFDirectory();
        protected abstract void doLFMetadataComparison();
        protected abstract void SetProxySetting(System.Net.WebProxy webProxy);
        protected abstract long GetStorageSize();
        public abstract void CloseMetadataConnection();
        public abstract void StopSync();

        /// <summary>
        /// Subscription is lock-free, so handlers can be added or removed from any thread without
        /// losing a concurrent change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler propertyChanged = _propertyChanged;
                PropertyChangedEventHandler comparand;

                do
                {
                    comparand = propertyChanged;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Combine(comparand, value);
                    // If another thread replaced the list after it was read, CompareExchange
                    // returns that newer list and the loop retries against it; it ends only when
                    // the swap lands on the value it read.
                    propertyChanged = Interlocked.CompareExchange(ref _propertyChanged, combined, comparand);
                }
                while (propertyChanged != comparand);
            }

            // Removing a handler that was never added leaves the list unchanged.
            remove
            {
                PropertyChangedEventHandler propertyChanged = _propertyChanged;
                PropertyChangedEventHandler comparand;

                do
                {
                    comparand = propertyChanged;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Remove(comparand, value);
                    propertyChanged = Interlocked.CompareExchange(ref _propertyChanged, combined, comparand);
                }
                while (propertyChanged != comparand);
            }
        }

        /// <summary>
        /// Handlers run on the calling thread; when called from initiateSyncWorker_DoWork that is a
        /// pool thread, so interface handlers must marshal themselves.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler propertyChanged = _propertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, e);
        }

        /// <summary>
        /// Same lock-free accessor pattern as PropertyChanged; virtual, so derived types may
        /// replace it.
        /// </summary>
        public virtual event SyncCompletedHandler SyncCompleted
        {
            add
            {
                SyncCompletedHandler syncCompleted = _syncCompleted;
                SyncCompletedHandler comparand;

                do
                {
                    comparand = syncCompleted;
                    SyncCompletedHandler combined = (SyncCompletedHandler)Delegate.Combine(comparand, value);
                    syncCompleted = Interlocked.CompareExchange(ref _syncCompleted, combined, comparand);
                }
                while (syncCompleted != comparand);
            }

            remove
            {
                SyncCompletedHandler syncCompleted = _syncCompleted;
                SyncCompletedHandler comparand;

                do
                {
                    comparand = syncCompleted;
                    SyncCompletedHandler combined = (SyncCompletedHandler)Delegate.Remove(comparand, value);
                    syncCompleted = Interlocked.CompareExchange(ref _syncCompleted, combined, comparand);
                }
                while (syncCompleted != comparand);
            }
        }

        //SoloStart =1 means apply changes
        protected bool SoloStart = false;

        #region view management
        
        private long storageSize;
        public CategoryObject CategorySelected;
        string color;
        double width;
        string storageSizeInString;
        StorageProvider provider;
        #endregion

        /// <summary>
        /// Only initiateSyncWorker is created here. providerBgEnumerator, localFilesBgEnumerator
        /// and executeChangesBgWorker must be set by the derived type before IsEngineBusy,
        /// StartSync or initiateSyncWorker_DoWork run, or those throw NullReferenceException.
        /// </summary>
        public BaseSyncEngine()
        {
            initiateSyncWorker = new BackgroundWorker();
            initiateSyncWorker.DoWork += new DoWorkEventHandler(initiateSyncWorker_DoWork);
        }
        /// <summary>
        ///Is the performance your synchronization is going to take considerable ammount of time and will you want to keep the applications user interface alive during the time.
        ///Busy denotes that thesynchronization is going on.
        /// </summary>
        public bool IsEngineBusy
        {
            get
            {
                // Evaluated left to right and stops at the first busy worker, so a busy
                // initiateSyncWorker answers true without touching the other three.
                if (initiateSyncWorker.IsBusy || providerBgEnumerator.IsBusy || localFilesBgEnumerator.IsBusy || executeChangesBgWorker.IsBusy)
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
        /// This tells you basically the amount of data in a folder, or namespace on which the synchronization is performed.
        /// </summary>
        public long StorageSize
        {
            get
            {
                return this.storageSize;
            }
            set
            {
                this.storageSize = value;
                // Raised on every set, even when the value is unchanged.
                OnPropertyChanged(new PropertyChangedEventArgs("StorageSize"));
            }
        }
        /// <summary>
        /// Current indexed basically indicates to you what is the current status of your indexing.
        /// When you synchronize huge amounts of data, this information will prove to be very useful.
        /// </summary>
        public long CurrentIndexed
        {
            // No change notice is raised here; code that updates currentIndexed must raise
            // PropertyChanged for "CurrentIndexed" itself for bound views to refresh.
            get
            {
                return this.currentIndexed;
            }
        }
        /// <summary>
        /// If you synchronize huge amounts of data, the synchronization may take very long times to complete, and the progress may become
        /// unclear, many questions as to what is going on may arise, what has been done, if its completed and what is going on?
        /// This method is going to tell you the current data that has been uploaded to cloud, so you can keep up the pace with the synchronization that is going on.
        /// </summary>
        public long CurrentUploaded
        {
            // Same as CurrentIndexed: no notice is raised by this getter.
            get
            {
                return this.currentUploaded;
            }
        }
        /// <summary>
        /// Apply changes applies the changes to the file system on cloud and local so consistency is maintained across the 
        /// local file system and the cloud.
        /// </summary>
        public void ApplyChanges()
        {
            // Only initiateSyncWorker is checked, so this can start while the other workers are
            // still running; StartSync checks all four.
            if (!initiateSyncWorker.IsBusy)
            {

                // Pending change lists are dropped before the new run is queued.
                clearAllChangeList();
                SoloStart = true;
                // New list objects rather than Clear, so lists already handed to a SyncCompleted
                // handler keep their contents.
                ErrorList = new List<SyncError>();
                NotificationList = new List<Notification>();
                try
                {
                    // RunWorkerAsync throws InvalidOperationException when the worker is already
                    // running; the second check narrows that window and the empty catch drops the
                    // exception, so the call returns without a signal.
                    if (!initiateSyncWorker.IsBusy)
                        this.initiateSyncWorker.RunWorkerAsync();
                }
                catch
                {
                }

            }
        }

        //Synchronize files and folders 
        public void StartSync()
        {
            if (!IsEngineBusy)
            {
                clearAllChangeList();
                // False marks a full sync, as opposed to the apply-only run ApplyChanges starts.
                SoloStart = false;
                ErrorList = new List<SyncError>();
                NotificationList = new List<Notification>();
                try
                {
                    // Same guard as in ApplyChanges, but over all four workers.
                    if (!IsEngineBusy)
                        this.initiateSyncWorker.RunWorkerAsync();
                }
                catch
                {


                }
            }
        }
        public StorageProvider CurrentProvider
        {
            get
            {
                return provider;
            }
            // Setting it raises no PropertyChanged, unlike the other public properties.
            protected set
            {
                provider = value;
            }
        }
        /// <summary>
        /// Runs on a pool thread. If InitializeService returns false, nothing further starts and
        /// nothing is raised from here.
        /// </summary>
        private void initiateSyncWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            
            if (InitializeService())
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsEngineBusy"));
                // Skips a second enumeration if one is still running from an earlier run.
                if (!this.localFilesBgEnumerator.IsBusy)
                    this.localFilesBgEnumerator.RunWorkerAsync();
                
            }
        }

        //Add following on June 26'14 for getting the file path in guid folder
        public string GetFileInGuidFolder(string absolutePath)
        {
            // Throws DirectoryNotFoundException if the folder is missing.
            DirectoryInfo dirInfo = new DirectoryInfo(absolutePath);
            FileInfo[] info = dirInfo.GetFiles();
            // Returns the first non-hidden file in enumeration order, which the file system does
            // not guarantee; null when the folder is empty or holds only hidden files.
            foreach (FileInfo fileInfo in info)
            {
                if (!ZalneRioUtility.IsHidden(fileInfo.FullName))
                    return fileInfo.FullName;
            }
            return null;
        }

        //Add following on June 26'14 for getting the file path in guid folder
        /// <summary>
        /// This method returns isUploadNeeded method ignoring hidden files in the specified directory to validate if the file is changed after it is synchronized.
        /// </summary>
        protected FileInfo isFileUpdated(string dir)
        {
            // Zero stands for "no stored metadata"; a folder with no file left (deleted locally)
            // reports no change.
            long newLen = 0, newLmt = 0, oldLen = 0, oldLmt = 0;
            // dir must not end with a separator: Path.GetFileName would then give an empty string
            // and the hidden metadata file would never match.
            string[] files = Directory.GetFiles(dir);
            string filename = null;
            // If several non-hidden files exist, the last one enumerated sets newLen, newLmt and
            // filename.
            foreach (string f in files)
            {
                if (!ZalneRioUtility.IsHidden(f))
                {
                    FileInfo info = new FileInfo(f);
                    newLen = info.Length;
                    newLmt = info.LastWriteTime.Ticks;
                    filename = f;
                }
                else if (ZalneRioUtility.IsHidden(f) && Path.GetFileNameWithoutExtension(f) == Path.GetFileName(dir))
                {
                    // Stored values come from the hidden file named after the folder, e.g. folder
                    // "abc" matches hidden "abc.meta".
                    ClientFileMetadataManager.GetMetadata(f, out oldLen, out oldLmt);
                }
            }
            // Any difference in size or in local last-write ticks counts as a change; e.g. equal
            // length 1024 but ticks moved by one second (10,000,000 ticks) returns the file.
            // Stored ticks must also be local LastWriteTime.
            if (filename != null && (newLen != oldLen || newLmt != oldLmt))
            {
                return new FileInfo(filename);
            }
            return null;
        }
        
        #region UI Properties/Methods

        public string Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
                // Raised on every set, even when the value is unchanged.
                OnPropertyChanged(new PropertyChangedEventArgs("Color"));
            }
        }
        public double Width
        {
            get
            {
                return width;
            }
            set
            {
                width = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Width"));
            }
        }
        public string StorageSizeInString
        {
            get
            {
                return storageSizeInString;
            }
            set
            {
                storageSizeInString = value;
                OnPropertyChanged(new PropertyChangedEventArgs("StorageSizeInString"));
            }
        }
        #endregion
        #region Saas sync end points

        public abstract List<SyncFile> GetSyncFiles();
        public abstract SyncFile GetSyncFile(string key);
        public abstract SyncFolder GetSyncFolder(string key);
        public abstract List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder);

        public abstract void ClientInsertFile(string sourceKey,string destKey);
        public abstract void ClientInsertFolder(string folderName, SyncFolder syncFolderWithoutTitle);
        public abstract void ClientMoveFileAndFolder(string sourceId, string destId);
        public abstract void ClientDeleteFileAndFolder(object obj);
        public abstract void ClientRenameFileAndFolder(string primaryKey, string newName);
        public abstract void UpdateCredential(string password);
        public abstract string OpenFile(SyncFile syncFile, bool openWith);
        public abstract void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders);
        public abstract  System.IO.Stream GetServerStream(string key);
        public abstract void SetCategory(string primaryKey, int categoryId, bool isDir);
        public abstract void RemoveIndividualCategory(string primaryKey, int categoryId, bool isDir);
        public abstract void RemoveAllCategoryOf(int categoryId);
        public abstract string GetFileSyncGuid(SyncFile syncFile);
        public abstract void SynchronizeFile(SyncFile syncFile);
        public abstract void UnSynchronizeFile(SyncFile syncFile);
        public abstract void ClearTempFolder();

        #region query files and folder
        public abstract void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder);
        #endregion

        #endregion
        protected System.Net.IWebProxy GetProxy(string proxySetting)
        {
            System.Net.WebProxy webProxy = new System.Net.WebProxy();
            int typeNumber = 0;
            // Null becomes empty so Split cannot throw; the empty case skips the parse below.
            string[] pairs = (proxySetting ?? "").Split(new char[] { '&' });
            string host = "";
            int port = 80;
            string usr = null;
            string pwd = null;
            string type = "-1";
            if (!string.IsNullOrEmpty(proxySetting))
            {
                foreach (string pair in pairs)
                {
                    // Only the text between the first and second '=' is used as the value. A known
                    // key with no '=' throws IndexOutOfRangeException, and int.Parse throws
                    // FormatException for a non-numeric type or port.
                    string[] keyValue = pair.Split(new char[] { '=' });
                    // Keys are matched case-sensitively; unknown keys are ignored.
                    switch (keyValue[0])
                    {
                        case "type":
                            typeNumber = int.Parse(keyValue[1]);
                            break;
                        case "server":
                            if (keyValue[1].Contains("http://") || keyValue[1].Contains("http:\\"))
                                host = keyValue[1].Substring(7);
                            else if (keyValue[1].Contains("https://") || keyValue[1].Contains("https:\\"))
                                host = keyValue[1].Substring(8);
                            else
                                host = keyValue[1];
                            break;
                        case "port":
                            // Port stays 80 when absent.
                            port = int.Parse(keyValue[1]);
                            break;
                        case "username":
                            if (keyValue[1] != null)
                                usr = Uri.UnescapeDataString(keyValue[1]);
                            break;
                        case "password":
                            if (keyValue[1] != null)
                                pwd = Uri.UnescapeDataString(keyValue[1]);
                            break;
                        // The type tested below comes only from the "proxytpe" key as spelled
                        // here; the "type" key only sets typeNumber.
                        case "proxytpe":
                            if (keyValue[1] != null)
                                type = keyValue[1];
                            break;
                    }
                }
                if (string.Compare(type, "3") == 0)
                {
                    webProxy.Address = new Uri("http://" + host + ":" + port.ToString());
                    // Credentials are set only when both username and password were supplied.
                    if (usr == null || pwd == null)
                        webProxy.Credentials = null;
                    else
                        webProxy.Credentials = new System.Net.NetworkCredential(usr, pwd);
                    return webProxy;
                }
                else
                {
                    return null;
                }

            }
            return null;
        }

    }
   
}
