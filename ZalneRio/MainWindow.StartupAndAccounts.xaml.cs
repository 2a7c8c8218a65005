/*
 * Starts the main window. It sets up a tray icon, the auto-updater, the local folder tree under
 * LocalApplicationData and the category store, then builds one sync engine per stored account.
 * Account setup first reconciles the local account store with the list fetched from the single
 * sign-on service. Stale rows are deleted and current ones inserted or updated, then an engine and
 * a provider radio button are created for each row, and a sync round starts. Sync rounds also come
 * from a 20-minute timer and, per engine, from a watcher on the Storage folder. Each round first
 * runs a validation on a BackgroundWorker and starts engines in its completion handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Linq;
using AutoUpdaterDotNET;
using GarraNor.SingleSignOn;
using GarraNor.Properties;
using System.Configuration;



namespace GarraNor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        string _currentMailId = string.Empty;
        bool _IsuserValidForUpdates = true;
        bool doneSearchRender = true;
        /// <summary>
        /// Colour strings keyed 1 to 16, filled once by AddColors from the constructor.
        /// </summary>
        Dictionary<int, string> colors = new Dictionary<int, string>();
        /// <summary>
        /// Set in the Loaded handler to the same resource string that is written into the search
        /// box, so the two start equal.
        /// </summary>
        string searchBoxPlaceholderText = string.Empty;

        /// <summary>
        /// Created with the other field initializers, before the constructor body runs.
        /// EnumerateAndSyncCloudAccounts uses it to fetch the signed-in user's cloud accounts.
        /// </summary>
        GarraNor.SingleSignOn.
           SingleSignOnClient client = new GarraNor.
           SingleSignOn.SingleSignOnClient();

        /// <summary>
        /// The order of steps matters. LOCALPATH and the folders must exist before the category
        /// store and engines are built. engineList must exist before EnumerateAndSyncCloudAccounts
        /// adds engines to it. The engines must exist before their temp folders are cleared. Any
        /// exception jumps to the catch at the end, so every later step is skipped and the window
        /// stays partly set up.
        /// </summary>
        public MainWindow(string[] args)
        {
            try
            {
                InitializeComponent();
                this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));

                // Setting up the first time logging
                bool isFirst = Boolean.TryParse(UserConfigManager.AppSettings["IsFirstTimeLoggedIn"].Value, out IsFirstTimeLoggedIn);
                // TryParse already writes false into the out field when the setting cannot be
                // parsed, so an unparsable value leaves IsFirstTimeLoggedIn false either way.
                if (!isFirst)
                {
                    IsFirstTimeLoggedIn = false;
                }

                // If it cannot show the main window, just return. Dont start sync.
                if (!CanIShowMainWindow(args))
                {
                    // IsClosed is set before Close. No folders, engines, watcher or timer are
                    // created for a window that is not shown.
                    IsClosed = true;
                    this.Close();
                    return;
                }

                AddColors();
                this.deleteBtn.Visibility = System.Windows.Visibility.Hidden;
                this.Email = Settings.Default.FirstName.Trim();
                activated = false;


                // The tray icon comes from Windows Forms. Its icon is read from an embedded
                // resource through a pack URI in this assembly.
                ni = new System.Windows.Forms.NotifyIcon();
                string filePath = "Icon/Decoration/ZalneRioicon.ico";
                Uri iconUri = new Uri("pack://application:,,,/ZalneRio;component/" + filePath, UriKind.RelativeOrAbsolute);
                System.IO.Stream iconStream = System.Windows.Application.GetResourceStream(iconUri).Stream;
                ni.Icon = new System.Drawing.Icon(iconStream);
                ni.Visible = true;
                // Double-clicking the tray icon shows the window again and restores it from
                // minimised to normal size.
                ni.DoubleClick += delegate(object sender, EventArgs args1)
                {
                    this.Show();
                    this.WindowState = System.Windows.WindowState.Normal;
                };

                // The updater is pointed at the ReleaseFolder value from the application
                // configuration file. This is a different source from UserConfigManager, which
                // supplies the first-login flag.
                string releaseFolder = System.Configuration.ConfigurationManager.AppSettings["ReleaseFolder"];
                AutoUpdater.Start(releaseFolder);

                LOCALPATH = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/").Replace('\\', '/');
                ZalneRioUtility.CreateLocalFolder(LOCALPATH, true);
                ZalneRioUtility.CreateLocalFolder(Path.Combine(LOCALPATH, "Storage"), false);
                ZalneRioUtility.CreateLocalFolder(Path.Combine(LOCALPATH, "Metadata_plus"), true);
                ZalneRioUtility.CreateLocalFolder(Path.Combine(LOCALPATH, "Exa_plus"), true);

                // The category store is a file inside LOCALPATH, so the folder created above must
                // exist first.
                categoryManager = new CategoryManager(Path.Combine(LOCALPATH, "ZalneRio_plus.sdf"));
                this.args = args;
                syncFiles = new ObservableCollectionEx<SyncFile>();
                syncFolders = new ObservableCollectionEx<SyncFolder>();
                engineList = new List<BaseSyncEngine>();
                FolderStack = new Stack<SyncFolder>();
                // Runs after enumeration, so every engine built from the account store clears its
                // temp folder once at start.
                EnumerateAndSyncCloudAccounts();
                foreach (BaseSyncEngine engine in engineList)
                {
                    engine.ClearTempFolder();
                }
                // Add folder watchers
                localPathWatcher = new FileSystemWatcher(Path.Combine(LOCALPATH, "Storage"));
                localPathWatcher.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite;
                localPathWatcher.Changed += new FileSystemEventHandler(localPathWatcher_Changed);
                localPathWatcher.Deleted += new FileSystemEventHandler(localPathWatcher_Changed);
                
                localPathWatcher.IncludeSubdirectories = true;
                localPathWatcher.EnableRaisingEvents = true;

                DisplayProviderInformation();
                notificationList = new ObservableCollectionEx<Notification>();
                // This constructor overload starts the timer right away, and each tick calls
                // startSyncAllAccounts on this window's dispatcher. The round started earlier by
                // EnumerateAndSyncCloudAccounts touches syncTimer and notificationList in its
                // completion handler. That handler is posted back to the UI thread, so it normally
                // runs only after this constructor has created them.
                syncTimer = new DispatcherTimer(TimeSpan.FromMinutes(20.0), DispatcherPriority.Normal, startSyncAllAccounts, this.Dispatcher);
                // The search worker is only wired up here. Its DoWork and completion handlers run
                // when the search starts it.
                searchWorker = new BackgroundWorker();
                searchWorker.DoWork += searchWorker_DoWork;
                searchWorker.RunWorkerCompleted += searchWorker_RunWorkerCompleted;
                // IsTesting keeps its default when the key is absent. A value other than "true" or
                // "false" makes Convert.ToBoolean throw, and the catch below handles it.
                if (ConfigurationManager.AppSettings["IsTesting"] != null)
                {
                    IsTesting = Convert.ToBoolean(ConfigurationManager.AppSettings["IsTesting"]);
                }
            }
            catch (Exception exc)
            {
                // Every startup failure ends here. The message is shown and the constructor
                // returns normally.
                System.Windows.MessageBox.Show("Startup error: " + exc.Message);
            }
        }

        /// <summary>
        /// Called once from the constructor. A second call would throw ArgumentException, because
        /// Dictionary.Add rejects keys that already exist.
        /// </summary>
        private void AddColors()
        {
            this.colors.Add(1, "#5BA3E0");
            this.colors.Add(2, "#E38853");
            this.colors.Add(3, "#78A34F");
            this.colors.Add(4, "#BE70B4");
            this.colors.Add(5, "#E3A11F");
            this.colors.Add(6, "#C4C4C4");

            this.colors.Add(7, "#FF00AA");
            this.colors.Add(8, "#FF00FF");
            this.colors.Add(9, "#FFFF00");
            this.colors.Add(10, "#D4FF7F");
            this.colors.Add(11, "#00FFFF");
            this.colors.Add(12, "#55FFFF");
            this.colors.Add(13, "#FF7FFF");
            this.colors.Add(14, "#FF7F55");
            this.colors.Add(15, "#FFAAD4");
            this.colors.Add(16, "#7FAAFF");
        }

 

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
        }

        private void ZalneRioWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // args were saved by the constructor, so parsing waits until the window has loaded and
            // its controls exist.
            this.ParseArguments(args);
            this.searchDirectoryText.Text = Properties.Resources.searchInAllAccounts;
            this.searchBoxPlaceholderText = Properties.Resources.searchInAllAccounts;
        }

        /// <summary>
        /// Runs on a watcher thread for Changed and Deleted events. It maps the file's path under
        /// Storage to the engine that owns that folder and starts an apply-changes sync for that
        /// engine only.
        /// </summary>
        void localPathWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Created events are skipped here, so only modifications and deletions start a sync.
            if(e.ChangeType == WatcherChangeTypes.Created) {
                return;
            }
            try
            {
                // The cut length is one longer than the watched root (LOCALPATH already ends in
                // '/'), so the separator after Storage is dropped too. Only the length is used, so
                // the case of "storage" does not matter. For example,
                // ".../ZalneRio/Storage\Google\acct\a.txt" becomes "Google\acct\a.txt".
                string relativeFilePath = e.FullPath.Substring((LOCALPATH + "/storage").Length);
                // Below the Storage root the watcher reports Windows paths, so segments are split
                // on '\'. For example, "Google\acct\a.txt" gives ["Google", "acct", "a.txt"].
                string[] pathArray = relativeFilePath.Split(new char[] { '\\' });

                // A file lying directly in Storage yields a single segment and belongs to no
                // account, so it is ignored.
                if (pathArray.Length < 2)
                {
                    return;
                }

                string provider = relativeFilePath.Split(new char[] { '\\' })[0];
                string accountName = relativeFilePath.Split(new char[] { '\\' })[1];
                // An FTP account's storage is FTP\<server>\<account>.
                if (provider == StorageProvider.FTP.Name)
                {
                    // An FTP path with only two segments makes pathArray[2] throw, and the empty
                    // catch below swallows it, so no sync starts.
                    accountName = pathArray[2];
                }

                // The first segment is passed as the provider and the second (for FTP the third)
                // as the account. An event for a folder that matches no engine is ignored.
                BaseSyncEngine engine = getEngine(accountName, provider);

                if (engine != null)
                {
                    // true selects ApplyChanges rather than a full StartSync.
                    StartSyncSingleEngine(engine, true);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Starts one engine. When applyChanges is true it calls ApplyChanges, otherwise StartSync.
        /// The validation call is only made while isZalneRioPlus is false, so after one successful
        /// validation later calls skip it.
        /// </summary>
        private void StartSyncSingleEngine(BaseSyncEngine engine, bool applyChanges)
        {
            BackgroundWorker validateWorker = new BackgroundWorker();
            validateWorker.DoWork += (sender, e) =>
            {
                if (!this.isZalneRioPlus)
                {
                    ValidateManager validateManager = new ValidateManager();
                    this.isZalneRioPlus = validateManager.Validate();
                }
            };

            // The watcher calls this method from a thread-pool thread. The completion handler then
            // runs without the UI synchronization context, which is why the sync button is updated
            // through its Dispatcher.
            validateWorker.RunWorkerCompleted += (sender, e) =>
                {
                    // A busy engine is left alone, so overlapping file events for one account do
                    // not start a second sync on it.
                    if (engine.IsEngineBusy)
                    {
                        return;
                    }

                    // A new error list is created before the engine starts. Earlier errors are
                    // dropped when a single engine syncs.
                    errorList = new List<SyncError>();

                    Image syncImage = null;
                    this.syncBtn.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        this.syncBtn.ToolTip = Properties.Resources.syncing;
                        syncImage = UIUtilities.FindVisualChild<Image>(this.syncBtn);
                        if (syncImage != null)
                        {
                            syncImage.Source = UIUtilities.GetImageSourceFromRelativePath("Icon/decoration/syncing.png");
                        }
                    }));
                    if (applyChanges)
                    {
                        engine.ApplyChanges();
                    }
                    else
                    {
                        engine.StartSync();
                    }
                };
            validateWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs from the timer tick and, with null arguments, from EnumerateAndSyncCloudAccounts.
        /// The arguments are not used. Engines start in the completion handler, which runs on the
        /// UI thread when this is called from there.
        /// </summary>
        void startSyncAllAccounts(object obj, EventArgs e)
        {
            
            
            BackgroundWorker validateWorker = new BackgroundWorker();
            validateWorker.DoWork += (sender, dowork) =>
                {
                    if (!this.isZalneRioPlus)
                    {
                        ValidateManager validateManager = new ValidateManager();
                        this.isZalneRioPlus = validateManager.Validate();
                    }
                };

            validateWorker.RunWorkerCompleted += (sender, dowork) =>
            {
                // An unpaid plan is offered the upgrade once per start, not on every round.
                if (!this.isZalneRioPlus && !this.upgradeOffered)
                {
                    this.upgradeOffered = true;
                    UpgradePopUp upgradePopUp = new UpgradePopUp { Owner = this };
                    upgradePopUp.messageFromAPI(Properties.Resources.upgradeMessage);
                    upgradePopUp.Show();
                }
                // With no accounts, the round ends after the upgrade check and the timer is left
                // as it was.
                if (engineList.Count == 0)
                {
                    return;
                }
                if (!enginesAreBusy)
                {
                    // The timer is switched off before the engines start, so its next tick does
                    // not begin another round during this one.
                    syncTimer.IsEnabled = false;

                    Image syncImage = null;
                    // The error button icon is reset only when an earlier round left an error list
                    // with no entries. On the first round errorList is null, so this step is
                    // skipped.
                    if (errorList != null && errorList.Count == 0)
                    {
                        ErrorBtn.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                Image errorImage = this.findVisualChild<Image>(ErrorBtn);
                                errorImage.Source = UIUtilities.GetImageSourceFromRelativePath("Icon/decoration/Epoint.png");
                            }));
                    }
                    // Errors and notifications from the previous round are dropped before the new
                    // round begins.
                    errorList = new List<SyncError>();
                    notificationList.Clear();

                    this.syncBtn.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        this.syncBtn.ToolTip = Properties.Resources.syncing;
                        syncImage = UIUtilities.FindVisualChild<Image>(this.syncBtn);
                        if (syncImage != null)
                        {
                            syncImage.Source = UIUtilities.GetImageSourceFromRelativePath("Icon/decoration/syncing.png");
                        }
                    }));
                    foreach (BaseSyncEngine engine in engineList)
                    {
                        engine.StartSync();
                        // Subscribed once per engine, however many rounds run.
                        engine.SyncCompleted -= engine_SyncCompleted;
                        engine.SyncCompleted +=
                            new BaseSyncEngine.SyncCompletedHandler(engine_SyncCompleted);
                    }
                }
            };
            validateWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The error, notification and signal arguments are ignored. The handler only asks the
        /// window to refresh its layout, through the Dispatcher because engines may raise the event
        /// from another thread.
        /// </summary>
        void engine_SyncCompleted(object sender, List<SyncError> errorList, List<Notification> notificationList, UploadedSignal e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.UpdateLayout();
                }));
        }

        /// <summary>
        /// Builds engines from the rows stored for the signed-in email. For a row whose engine
        /// already exists, it refreshes the engine's credential, except for BoxNet, which is left
        /// as it is. A new engine gets syncEngine_ProgressChanged on SyncCompleted, a place in
        /// engineList and an unchecked provider button. Each row has its own try, so one bad row
        /// shows a message and the remaining rows still load.
        /// </summary>
        private void enumerateProviders()
        {
            SecurityManager securityManager = new SecurityManager(LOCALPATH);
            DataTable registeredAccounts = securityManager.GetRegisteredAccountDetails(Settings.Default.email);

            foreach (DataRow accountRow in registeredAccounts.Rows)
            {
                try
                {
                    string userName = accountRow["username"].ToString();
                    string password = accountRow["password"].ToString();
                    // The token column is cast straight to a byte array. A row whose token is not
                    // binary throws and is skipped by the catch below.
                    byte[] credentials = (byte[])accountRow["token"];
                    TimeZone localZone = TimeZone.CurrentTimeZone;
                    string proxy = accountRow["proxy"].ToString();
                    if (accountRow["provider"].ToString() == StorageProvider.Google.Name)
                    {
                        // A Google row needs a parseable TokenExpiry. Otherwise DateTime.Parse
                        // throws and the account is skipped.
                        DateTime tokenExpiry = DateTime.Parse(accountRow["TokenExpiry"].ToString());

                        bool exists = false;
                        BaseSyncEngine syncEngine = this.getEngine(userName, StorageProvider.Google.Name);
                        if (syncEngine != null)
                        {
                            syncEngine.UpdateCredential(password);
                            exists = true;
                        }

                        if (!exists)
                        {
                            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.Google);
                            provider.DisplayName = accountRow["DisplayName"].ToString();
                            provider.AccountName = userName;
                            string token = ZalneRioUtility.GetStringFromBytes(credentials);
                            GoogleSyncEngine google = new GoogleSyncEngine(this.LOCALPATH, provider,
                                password, token, proxy, tokenExpiry);

                            google.SyncCompleted += this.syncEngine_ProgressChanged;
                            this.engineList.Add(google);

                            this.includeServiceProviderButton(provider, false);
                        }
                    }
                    else if (accountRow["provider"].ToString() == StorageProvider.BoxNet.Name)
                    {
                        bool exists = false;
                        BaseSyncEngine syncEngine = this.getEngine(userName, StorageProvider.BoxNet.Name);
                        if (syncEngine != null)
                        {
                            exists = true;
                        }

                        if (!exists)
                        {
                            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.BoxNet);
                            provider.AccountName = userName;
                            provider.DisplayName = accountRow["DisplayName"].ToString();
                            string token = ZalneRioUtility.GetStringFromBytes(credentials);
                            // The split is on every colon. For example, "abc::xyz" gives ["abc",
                            // "", "xyz"], so "abc" goes in as the token and "xyz" as the last
                            // argument. A token with no colon gives one element, and string.Empty
                            // is passed instead.
                            string[] doubleColons = token.Split(new char[] { ':', ':' });
                            BoxNetSyncEngine box = new BoxNetSyncEngine(this.LOCALPATH, provider, password,
                                doubleColons[0], userName, Settings.Default.email, doubleColons.Length > 2 ? doubleColons[2] : string.Empty);

                            box.SyncCompleted += this.syncEngine_ProgressChanged;
                            this.engineList.Add(box);

                            this.includeServiceProviderButton(provider, false);
                        }
                    }
                    else if (accountRow["provider"].ToString() == StorageProvider.DropBox.Name)
                    {
                        bool exists = false;
                        BaseSyncEngine syncEngine = this.getEngine(userName, StorageProvider.DropBox.Name);
                        if (syncEngine != null)
                        {
                            syncEngine.UpdateCredential(password);
                            exists = true;
                        }

                        if (!exists)
                        {
                            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.DropBox);
                            provider.DisplayName = accountRow["DisplayName"].ToString();
                            provider.AccountName = userName;
                            DropBoxSyncEngine dropbox = new DropBoxSyncEngine(this.LOCALPATH, provider,
                                password, ZalneRioUtility.GetStream(credentials), proxy);

                            dropbox.SyncCompleted += this.syncEngine_ProgressChanged;
                            this.engineList.Add(dropbox);

                            this.includeServiceProviderButton(provider, false);
                        }
                    }
                    else if (accountRow["provider"].ToString() == StorageProvider.SugarSync.Name)
                    {
                        bool exists = false;
                        BaseSyncEngine syncEngine = this.getEngine(userName, StorageProvider.SugarSync.Name);
                        if (syncEngine != null)
                        {
                            syncEngine.UpdateCredential(password);
                            exists = true;
                        }

                        if (!exists)
                        {
                            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.SugarSync);
                            provider.DisplayName = accountRow["DisplayName"].ToString();
                            provider.AccountName = userName;
                            SugarSyncEngine sugar = new SugarSyncEngine(this.LOCALPATH, provider,
                                password, ZalneRioUtility.GetStringFromBytes(credentials));
                            sugar.SyncCompleted += this.syncEngine_ProgressChanged;
                            this.engineList.Add(sugar);

                            this.includeServiceProviderButton(provider, false);

                        }
                    }
                    else if (accountRow["provider"].ToString() == StorageProvider.FTP.Name)
                    {
                        bool exists = false;
                        BaseSyncEngine syncEngine = this.getEngine(userName, StorageProvider.FTP.Name);
                        if (syncEngine != null)
                        {
                            syncEngine.UpdateCredential(password);
                            exists = true;
                        }

                        if (!exists)
                        {
                            // The ssl column must read "True" or "False" (any case) for
                            // bool.Parse. Any other value throws, and the row's catch skips the
                            // account after a message.
                            string sslstring = accountRow["ssl"].ToString();
                            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.FTP);
                            provider.AccountName = userName;
                            // FTP accounts show the user name as their label, not a DisplayName
                            // column. The server comes from the ipaddress column.
                            provider.DisplayName = userName;
                            FTPSyncEngine ftp = new FTPSyncEngine(this.LOCALPATH, provider,
                                password, ZalneRioUtility.GetStream(credentials), proxy, accountRow["ipaddress"].ToString(),bool.Parse(sslstring));
                            ftp.SyncCompleted += this.syncEngine_ProgressChanged;
                            this.engineList.Add(ftp);

                            this.includeServiceProviderButton(provider, false);

                        }
                    }
                }
                catch (Exception exe)
                {
                    MessageBox.Show("Start up: " + exe.Message);
                }
            }
        }

        /// <summary>
        /// Reconciles the local store with the accounts the single sign-on service lists for this
        /// email, then builds engines and starts a round. Any failure after the fetch is swallowed
        /// by the outer catch, and then no round starts.
        /// </summary>
        private void EnumerateAndSyncCloudAccounts()
        {
            try
            {
                SingleSignOnZalneRioUser[] cloudAccounts = null;
                try
                {
                    // If the fetch throws, the accounts already stored locally are loaded without
                    // being reconciled. The method returns before startSyncAllAccounts, so no
                    // round starts from here.
                    cloudAccounts = this.client.GetAllCloudAccounts(Settings.Default.email);
                }
                catch (Exception)
                {
                    // Since the web service is not up, we are directly enumerating the providers.
                    this.enumerateProviders();
                    return;
                }
                
                SecurityManager securityManager = new SecurityManager(this.LOCALPATH);
                string email = Settings.Default.email;
                DataTable registeredAccounts = securityManager.GetRegisteredAccountDetails(Settings.Default.email);
                IEnumerable<DataRow> queryingRegisteredAccounts = registeredAccounts.Rows.Cast<DataRow>();
                foreach (DataRow item in queryingRegisteredAccounts)
                {
                    // Username and provider are compared case-insensitively. A local row with no
                    // matching remote account is treated as removed from the service.
                    if (cloudAccounts.FirstOrDefault(x => x.sCloudaccountName.ToLower() == item["username"].ToString().ToLower() &&
                        x.sCloudstorageProvider.ToLower() == item["provider"].ToString().ToLower()) == null)
                    {
                        // delete the enginge from list.
                        try
                        {
                            // Rows with provider "zalnerio" are never removed, either as engines
                            // or from the local store.
                            if (item["provider"].ToString().ToLower() != "zalnerio")
                            {
                                // At startup engineList is still empty, so no engine is found and
                                // only the local row is deleted. This step only removes an engine
                                // when the method runs after engines have been built.
                                BaseSyncEngine engine = this.engineList.FirstOrDefault(x => x.CurrentProvider.Name.ToLower() == item["provider"].ToString().ToLower() &&
                                    x.CurrentProvider.AccountName.ToLower() == item["username"].ToString().ToLower());

                                if (engine != null)
                                {
                                    this.RemoveAccount(engine.CurrentProvider);
                                }

                            }

                        }
                        catch (Exception)
                        {
                        }



                        DeleteCloudAccountFromLocalDB(item, securityManager);
                    }


                }

                // Refresh the registered accounts.
                IEnumerable<DataRow> queryRowsofRegisteredAccounts = securityManager.GetRegisteredAccountDetails(Settings.Default.email).Rows.Cast<DataRow>();

                // Add new accounts and update the state of existing accounts
                foreach (SingleSignOnZalneRioUser cloudAccount in cloudAccounts)
                {
                    this.AddUpdateCloudAccountToLocalDB(cloudAccount, queryRowsofRegisteredAccounts);
                }
                // Engines are built only after the local store has been updated, so new accounts
                // get engines and refreshed credentials reach existing ones.
                this.enumerateProviders();
                this.startSyncAllAccounts(null, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps the service's provider name, case-insensitively, to a StorageProvider. An unknown
        /// name leaves provider null. For FTP the server address comes from the account's token
        /// field. The security manager opens the same folder as LOCALPATH, built from the same
        /// special-folder path.
        /// </summary>
        private void GetSecurityManagerAndProvider(SingleSignOnZalneRioUser cloudAccount, out string ipAddress, out StorageProvider provider, out SecurityManager securityManager)
        {
            ipAddress = string.Empty;
            provider = null;
            securityManager = new SecurityManager(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/");
            if (cloudAccount.sCloudstorageProvider.ToLower() == "box")
            {
                provider = StorageProvider.BoxNet;

            }
            else if (cloudAccount.sCloudstorageProvider.ToLower() == "dropbox")
            {
                provider = StorageProvider.DropBox;

            }
            else if (cloudAccount.sCloudstorageProvider.ToLower() == "sugarsync")
            {
                provider = StorageProvider.SugarSync;

            }
            else if (cloudAccount.sCloudstorageProvider.ToLower() == "google")
            {
                provider = StorageProvider.Google;
                // This sets AccountName on the StorageProvider.Google object itself, not on a new
                // provider.
                provider.AccountName = cloudAccount.sCloudaccountName;

            }
            else if (cloudAccount.sCloudstorageProvider.ToLower() == "zalnerioprovider")
            {
                provider = StorageProvider.ZalneRioprovider;
            }
            else if (cloudAccount.sCloudstorageProvider.ToLower() == "ftp")
            {
                provider = StorageProvider.FTP;
                ipAddress = cloudAccount.stoken;
            }
        }

        /// <summary>
        /// Returns null for unrecognised names, including "zalnerio". Callers exclude that name
        /// before calling.
        /// </summary>
        private StorageProvider GetProvider(string name)
        {
            StorageProvider provider = null;
            // Matching ignores case, so "Box" and "box" both give BoxNet.
            switch (name.ToLower())
            {
                case "box":
                    {
                        provider = StorageProvider.BoxNet;
                        break;
                    }
                case "dropbox":
                    {
                        provider = StorageProvider.DropBox;
                        break;
                    }
                case "sugarsync":
                    {
                        provider = StorageProvider.SugarSync;
                        break;
                    }
                case "google":
                    {
                        provider = StorageProvider.Google;
                        break;
                    }
                case "zalnerioprovider":
                    {
                        provider = StorageProvider.ZalneRioprovider;
                        break;
                    }
                case "ftp":
                    {
                        provider = StorageProvider.FTP;
                        break;
                    }
            }
            return provider;
        }

        private void DeleteCloudAccountFromLocalDB(DataRow dataRow, SecurityManager securityManager)
        {
            try
            {
                // "zalnerio" rows are kept in the local store.
                if (dataRow["provider"].ToString().ToLower() != "zalnerio")
                {
                    // Failures in the delete are swallowed, so one row that cannot be deleted does
                    // not stop the reconciliation loop.
                    securityManager.DeleteAccount(dataRow["username"].ToString(), this.GetProvider(dataRow["provider"].ToString()));

                }
                else
                {
                    return;
                }
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Inserts a remote account that has no local row, or updates the row that matches it by
        /// username and provider, ignoring case. If the provider is unrecognised, provider is null,
        /// provider.Name throws, and the catch skips the account.
        /// </summary>
        private void AddUpdateCloudAccountToLocalDB(SingleSignOnZalneRioUser cloudAccount, IEnumerable<DataRow> rows)
        {
            string ipaddress;
            StorageProvider provider = null;
            SecurityManager securityManager;
            this.GetSecurityManagerAndProvider(cloudAccount, out ipaddress, out provider, out securityManager);
            try
            {
                DataRow rowToUpdate = rows
                .FirstOrDefault(x => x["username"].ToString().ToLower() == cloudAccount.sCloudaccountName.ToLower() &&
                x["provider"].ToString().ToLower() == cloudAccount.sCloudstorageProvider.ToLower());
                string emailId = string.Empty;
                // For Dropbox the stored email is taken from the token secret field. Every other
                // provider uses the account name.
                if (provider.Name.ToLower() == "dropbox")
                {
                    emailId = cloudAccount.stokenSecret;
                }
                else
                {
                    emailId = cloudAccount.sCloudaccountName;
                }
                string authtokenSecret = string.Empty;
                string cloudToken = cloudAccount.stoken;
                string cloudTokenSecret = cloudAccount.stokenSecret;
                DateTime tokenExpiry = DateTime.MinValue;
                // The FTP secret arrives encrypted and is stored decrypted. authtokenSecret is
                // stored for every account that is neither Google nor Box.
                if (cloudAccount.sCloudstorageProvider.ToLower() == "ftp")
                {
                    authtokenSecret = ZalneRioUtility.Decrypt(cloudAccount.stokenSecret);
                }
                else
                {
                    authtokenSecret = cloudAccount.stokenSecret;
                }


                // The Google helper may replace the token, the secret and the expiry through its
                // ref parameters. Only the Google branches below use those refreshed values.
                if (cloudAccount.sCloudstorageProvider.ToLower() == "google")
                {
                    GoogleSyncEngineToken.GoogleTokenHelper.updateToken(cloudAccount.sZalneriouserId, cloudAccount.sCloudaccountName, provider, cloudAccount.sZalneRioUserName, emailId,
                            ref cloudToken, ref cloudTokenSecret, ref tokenExpiry, cloudAccount.sIdDeviceType);
                }

                // Inserted tokens are stored as ASCII bytes. The stored expiry is real only for
                // Google and DateTime.MinValue for every other provider.
                if (rowToUpdate == null)
                {
                    if (cloudAccount.sCloudstorageProvider.ToLower() == "google")
                    {
                        securityManager.InsertAccount(cloudAccount.sCloudaccountName, cloudTokenSecret, provider,
                        System.Text.Encoding.ASCII.GetBytes(cloudToken), ipaddress, false, cloudAccount.sZalneRioUserName, emailId, tokenExpiry);
                    }
                    else if(cloudAccount.sCloudstorageProvider.ToLower()=="box"){
                        // For Box, cloudToken and cloudTokenSecret still hold the service's raw
                        // values, because only Google goes through the helper.
                        securityManager.InsertAccount(cloudAccount.sCloudaccountName, cloudTokenSecret, provider,
                       System.Text.Encoding.ASCII.GetBytes(cloudToken), ipaddress, false, cloudAccount.sZalneRioUserName, emailId, DateTime.MinValue);
                    }
                    else
                    {
                        securityManager.InsertAccount(cloudAccount.sCloudaccountName, authtokenSecret, provider,
                                 System.Text.Encoding.ASCII.GetBytes(cloudAccount.stoken), ipaddress, false, cloudAccount.sZalneRioUserName, emailId, DateTime.MinValue);
                    }
                }
                else
                {
                    if (cloudAccount.sCloudstorageProvider.ToLower() == "box")
                    {


                        // A Box update passes an empty string where other providers pass the
                        // expiry text.
                        securityManager.UpdateAccount(cloudAccount.sCloudaccountName, cloudTokenSecret,
                            provider,
                    ZalneRioUtility.GetByte(cloudToken), "");
                    }
                    else
                    {
                        // A Google account keeps the token and secret the helper refreshed.
                        securityManager.UpdateAccount(cloudAccount.sCloudaccountName, (provider.Name.ToLower() == "google") ? cloudTokenSecret : authtokenSecret,
                            provider,
                        ZalneRioUtility.GetByte(cloudToken), (provider.Name.ToLower() == "google") ? tokenExpiry.ToString() : string.Empty);
                    }
                }
            }
            catch (Exception)
            {

            }


        }

        /// <summary>
        /// Adds one radio button per engine to providersPanel, in the order the engines are
        /// created. Each button holds a 15-pixel icon and the display name. The provider is stored
        /// in Tag so that getProviderSelection can read it back. Radio buttons sharing a parent
        /// form one group in WPF, so checking one unchecks the others. Drops on a button go to the
        /// provider drag handlers.
        /// </summary>
        private void includeServiceProviderButton(StorageProvider provider, bool check)
        {
            StackPanel parentStackPanel = new StackPanel();
            parentStackPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            parentStackPanel.VerticalAlignment = VerticalAlignment.Bottom;
            Image image = new Image();
            image.Width = 15;
            image.Height = 15;
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri("pack://application:,,,/ZalneRio;component/" + provider.ImageIconPath);
            bi.EndInit();
            image.Source = bi;
            RadioButton radioProvider = new RadioButton();
            var info = Thread.CurrentThread.CurrentCulture.TextInfo;
            Label providerLabel = new Label();
            providerLabel.Content = (provider.DisplayName);
            radioProvider.Content = parentStackPanel;
            parentStackPanel.Children.Add(image);
            parentStackPanel.Children.Add(providerLabel);
            radioProvider.IsChecked = check;
            radioProvider.IsHitTestVisible = true;
            radioProvider.ToolTip = provider.DisplayName;
            if (provider != null)
            {
                radioProvider.Style = (Style)FindResource("providerButtonStyle");
                radioProvider.Tag = provider;
                radioProvider.Margin = new Thickness(15, 0, 0, 0);
                radioProvider.AllowDrop = true;
                radioProvider.PreviewDrop +=
                    new DragEventHandler(providerBtn_PreviewDrop);
                radioProvider.PreviewDragOver +=
                    new DragEventHandler(providerBtn_PreviewDragOver);
            }
            radioProvider.HorizontalAlignment = System.Windows.HorizontalAlignment. Left ;
            this.providersPanel.Children.Add(radioProvider);
            
        }

        

        /// <summary>
        /// Returns the Storage root when either argument is empty, and the matching engine's folder
        /// when one exists. Matching is exact and case-sensitive. For example, ("acct", "Google")
        /// returns that engine's storagePath, and an unknown account returns "".
        /// </summary>
        private string getStoragePath(string accountName, string provider)
        {
            if (accountName == "" || provider == "")
            {
                return Path.Combine(LOCALPATH,"Storage");
            }
            foreach (BaseSyncEngine engine in engineList)
            {
                if (engine.CurrentProvider.AccountName == accountName &&
                    engine.CurrentProvider.Name == provider)
                {
                    return engine.storagePath;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the provider of the checked radio button, or null when none is checked or the
        /// button has no Tag. As a side effect it colours the checked button's label dark cyan and
        /// all other labels black. Calling it therefore also refreshes the highlight.
        /// </summary>
        private StorageProvider getProviderSelection()
        {
            StorageProvider provider = null;
            UIElementCollection radioProviders = null;
            Action radiobuttonProvidersAction = null;
            if (this.providersPanel.Dispatcher.CheckAccess())
            {
                radioProviders = this.providersPanel.Children;
            }
            else
            {
                this.providersPanel.Dispatcher.BeginInvoke(DispatcherPriority.Background, radiobuttonProvidersAction = () =>
                {
                    radioProviders = this.providersPanel.Children;
                });
            }
            // Every child of the panel is cast to RadioButton by the foreach, so the panel is
            // expected to hold only the buttons added by includeServiceProviderButton.
            foreach (RadioButton radio in radioProviders)
            {
                bool result = (bool)radio.IsChecked;
                Label providerLabel = UIUtilities.FindVisualChild<Label>(radio);
                if (result == true)
                {
                    if (providerLabel != null)
                    {
                        providerLabel.Foreground = new SolidColorBrush(System.Windows.Media.Colors.DarkCyan);
                    }
                    if (radio.Tag == null)
                    {
                        provider = null;
                    }
                    else
                    {
                        provider = radio.Tag as StorageProvider;
                    }

                }
                else
                {
                    if (providerLabel != null)
                    {
                        providerLabel.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    }
                }
            }
            return provider;
        }

        /// <summary>
        /// The first checked radio button in the category panel decides the result. "allFiles"
        /// returns null, a built-in category name returns that category, and any other tag returns
        /// null. A checked "allFiles" still counts as a selection, so the custom menu is then not
        /// consulted.
        /// </summary>
        private CategoryObject getCategorySelection()
        {
            CategoryObject category = null;
            bool categorySelection = false;
            UIElementCollection collection = ((StackPanel)this.FindName("fileCategoryPanel")).Children;
            foreach (UIElement item in collection)
            {
                if (item is RadioButton)
                {
                    // The third entry from the end of the category panel is skipped.
                    if (collection.IndexOf(item) == (collection.Count - 3))
                    {
                        continue;
                    }
                    RadioButton radioCategory = item as RadioButton;
                    bool result = (bool)radioCategory.IsChecked;
                    if (result == true)
                    {
                        categorySelection = true;
                        string nameOfRadioCheck = radioCategory.Tag.ToString();
                        if (nameOfRadioCheck == "allFiles")
                        {
                            category = null;
                            break;
                        }
                        else if (nameOfRadioCheck == CategoryObjects.Document.Name)
                        {
                            category = CategoryObjects.Document;
                            break;
                        }
                        else if (nameOfRadioCheck == CategoryObjects.Image.Name)
                        {
                            category = CategoryObjects.Image;
                            break;
                        }
                        else if (nameOfRadioCheck == CategoryObjects.Music.Name)
                        {
                            category = CategoryObjects.Music;
                            break;
                        }
                        else if (nameOfRadioCheck == CategoryObjects.Video.Name)
                        {
                            category = CategoryObjects.Video;
                            break;
                        }
                        else if (nameOfRadioCheck == CategoryObjects.Other.Name)
                        {
                            category = CategoryObjects.Other;
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            // Check if custom category is selected
            if (!categorySelection && this.categoryDownBtn.ContextMenu != null)
            {
                foreach (MenuItem menu in this.categoryDownBtn.ContextMenu.Items)
                {
                    if (menu.IsChecked)
                    {
                        category = menu.DataContext as CategoryObject;
                    }
                }
            }
            return category;
        }
    }
}
