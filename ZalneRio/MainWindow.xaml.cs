/*
 * Lets the user browse, filter and edit files and folders from several cloud accounts, each served
 * by its own sync engine. Filter clicks, folder clicks and the back button clear the two shared
 * static collections and refill them from QueryFilesAndFolders, asking either every engine or only
 * the engine that owns the folder. FolderStack holds the folders entered, and folderBackBtn.Tag
 * holds the folder being shown. Engine progress callbacks collect errors, update the button icons
 * through the dispatcher, and replace locally made ids with committed ones. Adding an account or a
 * folder goes through a modal dialog or a placeholder row that is edited in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using GarraNor.SingleSignOn;
using System.Collections.ObjectModel;
namespace GarraNor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window, INotifyPropertyChanged
    {
        private const int IMB = 1024;
        private bool isZalneRioPlus;
        private bool upgradeOffered;
        private string selectedCategoryName;
        private bool IsDynamicTextBoxProcessing;
        private GridViewColumnHeader lastHeaderClicked;
        private ListSortDirection lastDirection;
        private bool activated;
        
        /// <summary>
        /// Rebuilds both shared collections for the current provider, category and folder
        /// selection. An event whose Source is a Button is ignored. Otherwise the sender picks the
        /// query. The providers panel resets navigation and queries every engine at the top level
        /// (null folder). Any other StackPanel keeps the selected folder and also sets each
        /// engine's CategorySelected. A MenuItem resets navigation and queries with the selected
        /// folder and a final argument of true. Any other sender returns after the collections have
        /// already been cleared.
        /// </summary>
        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SeleactAllDeselect = false;
                if (e.Source is System.Windows.Controls.Button)
                    return;
                StorageProvider providerSelection = this.getProviderSelection();
                // Runs before the query, so a Box account may be removed and re-added before its
                // files are listed.
                CheckForNewVersionAuthorization(providerSelection);
                CategoryObject categorySelection = this.getCategorySelection();
                SyncFolder selectedSyncFolder = this.getSelectedSyncFolder();
                syncFiles.Clear();
                syncFolders.Clear();
                // A category with an Id greater than 4 is shown on the custom-category button,
                // which is then checked. An Id of 4 or less, or no category, empties the button
                // and unchecks it.
                if (categorySelection != null && categorySelection.Id > 4)
                {
                    customCategoryBtn.Content = categorySelection.Name;
                    customCategoryBtn.IsChecked = new bool?(true);
                }
                else
                {
                    customCategoryBtn.Content = null;
                    customCategoryBtn.IsChecked = new bool?(false);
                }
                updateSearchBoxText(providerSelection);
                if (sender is System.Windows.Controls.StackPanel)
                {
                    System.Windows.Controls.StackPanel stackPanel = sender as System.Windows.Controls.StackPanel;
                    if (stackPanel == providersPanel)
                    {
                        // Changing provider returns to the top level, so the folder stack, the
                        // folder label and the back button's folder are all cleared.
                        FolderStack.Clear();
                        folderNameLbl.Text = null;
                        folderBackBtn.Tag = null;
                        foreach (BaseSyncEngine engine in engineList)
                        {
                            List<SyncFile> syncFileList;
                            List<SyncFolder> folders;
                            // Each engine's results are appended, so the listing merges every
                            // account that matches the provider selection.
                            engine.QueryFilesAndFolders(null, providerSelection, categorySelection, out syncFileList, out folders, false);
                            syncFiles.AddRange(syncFileList);
                            syncFolders.AddRange(folders);
                        }
                        DisplayProviderInformation(providerSelection);
                    }
                    else
                    {
                        if (categoryDownBtn.ContextMenu != null)
                        {
                            // Every entry in the category drop-down is unchecked, so only the
                            // panel's selection stays marked. Each entry is cast to MenuItem.
                            foreach (object obj in categoryDownBtn.ContextMenu.Items)
                                ((System.Windows.Controls.MenuItem)obj).IsChecked = false;
                        }
                        foreach (BaseSyncEngine engine in engineList)
                        {
                            List<SyncFile> syncFileList;
                            List<SyncFolder> folders;
                            engine.CategorySelected = categorySelection;
                            engine.QueryFilesAndFolders(selectedSyncFolder, providerSelection, categorySelection, out syncFileList, out folders, false);
                            syncFiles.AddRange(syncFileList);
                            syncFolders.AddRange(folders);
                        }
                        DisplayProviderInformation(providerSelection);
                    }
                }
                else
                {
                    if (!(sender is System.Windows.Controls.MenuItem))
                        return;
                    FolderStack.Clear();
                    folderNameLbl.Text = null;
                    folderBackBtn.Tag = null;
                    foreach (BaseSyncEngine engine in engineList)
                    {
                        List<SyncFile> syncFileList;
                        List<SyncFolder> folders;
                        // This is the only path that passes true as the last argument of
                        // QueryFilesAndFolders.
                        engine.QueryFilesAndFolders(selectedSyncFolder, providerSelection, categorySelection, out syncFileList, out folders, true);
                        syncFiles.AddRange(syncFileList);
                        syncFolders.AddRange(folders);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported by message only, and the collections keep whatever had
                // been added before the exception.
                MessageBox.Show(ex.Message);
            }
        }

        private void CheckForNewVersionAuthorization(StorageProvider provider)
        {
            if (provider == null)
                return;
            if (provider.Name != StorageProvider.BoxNet.DisplayName)
                return;
            SingleSignOnZalneRioUser[] zalneRioUserArray = client.GetAllCloudAccounts(Properties.Settings.Default.email);
            try
            {
                SingleSignOnZalneRioUser signOnZalneRioUser = zalneRioUserArray.Single(x => x.sCloudstorageProvider.Equals(StorageProvider.BoxNet.DisplayName) && x.sCloudaccountName.Equals(provider.AccountName));
                if (signOnZalneRioUser.stoken.Contains("::"))
                    return;
                MessageBoxResult messageBoxResult = MessageBox.Show("Please Re-Authorize your Box account.", "ZalneRio", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                if (messageBoxResult != MessageBoxResult.OK)
                    return;
                this.RemoveAccount(provider);
                this.OpenAddAccountBrowser(provider.Name);
            }
            catch (Exception)
            {
            }
        }

        private CategoryManager categoryManager;
        private List<BaseSyncEngine> engineList;
        private ObservableCollection<BaseSyncEngine> providerInformation;
        /// <summary>
        /// Static, so every window instance shares one file list and one folder list. Each
        /// navigation handler clears them and refills them in place.
        /// </summary>
        private static ObservableCollectionEx<SyncFile> syncFiles = new ObservableCollectionEx<SyncFile>();
        private static ObservableCollectionEx<SyncFolder> syncFolders = new ObservableCollectionEx<SyncFolder>();

        private string LOCALPATH;

        /// <summary>
        /// Collects errors from every progress callback. The error icon turns red whenever this
        /// list holds any entry, not only when the latest batch does.
        /// </summary>
        private List<SyncError> errorList = new List<SyncError>();
        private ObservableCollectionEx<Notification> notificationList = new ObservableCollectionEx<Notification>();

        private bool selectAllDeselect;
        private DispatcherTimer syncTimer;
        private FileSystemWatcher localPathWatcher;
        private string[] args;
        /// <summary>
        /// Holds the folders entered by clicking. The top entry is the current folder, and the back
        /// button pops entries to walk upward.
        /// </summary>
        private Stack<SyncFolder> FolderStack;
        private BackgroundWorker searchWorker;
        private bool IsTesting;
        public bool IsClosed;
        private WinForms.NotifyIcon ni;
        private bool IsFirstTimeLoggedIn;
        private System.Windows.Point startPoint;
        private bool canStartDrag;
        private List<SyncFile> dragFiles;
        private System.Windows.Input.Cursor fancyCursorYes;
        private System.Windows.Input.Cursor fancyCursorNo;

        /// <summary>
        /// Handles two kinds of callback. If an upload signal is present and successful, a
        /// committed id leads to commitId, and no committed id leads to removeRedDot on the file.
        /// Either way it returns without touching errors or icons. Otherwise it adds the reported
        /// errors, sets the error icon from the whole error list, and, when no engine is busy,
        /// restores the sync button and turns the file watcher and timer back on. It finishes with
        /// refreshAllList. The sender is cast to BaseSyncEngine to find the account involved.
        /// </summary>
        private void syncEngine_ProgressChanged(object sender, List<SyncError> syncErrorList, List<Notification> syncNotificationList, UploadedSignal e)
        {
            if (e != null)
            {
                if (e.Success)
                {
                    if (e.CommittedId != null)
                    {
                        commitId(e.Id, e.CommittedId, ((BaseSyncEngine)sender).CurrentProvider);
                    }
                    else
                    {
                        removeRedDot(e.Id, ((BaseSyncEngine)sender).CurrentProvider);
                    }
                }
                return;
            }
            if (syncErrorList.Count > 0)
            {
                foreach (SyncError error in syncErrorList)
                {
                    errorList.Add(error);
                }
            }
            if (errorList.Count == 0)
            {
                // BeginInvoke queues the image change on the button's own dispatcher, so the
                // callback does not wait and the Image is only touched by the thread that owns it.
                ErrorBtn.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
                    {
                        System.Windows.Controls.Image errorImg = this.findVisualChild<System.Windows.Controls.Image>(ErrorBtn);
                        errorImg.Source = UIUtilities.GetImageSourceFromRelativePath("Icon/decoration/Epoint.png");
                    }));
            }
            else
            {
                ErrorBtn.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
                {
                    System.Windows.Controls.Image errorImg = this.findVisualChild<System.Windows.Controls.Image>(ErrorBtn);
                    errorImg.Source = UIUtilities.GetImageSourceFromRelativePath("Icon/decoration/EpointRed.png");
                }));
            }
            if (!enginesAreBusy)
            {
                // Send priority runs ahead of the Background-priority icon updates queued above,
                // so the sync button is restored first.
                syncBtn.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, (Action)(() =>
                {
                    // This is the exact string syncBtn_Click compares against, so restoring it is
                    // what makes the button start a sync again.
                    syncBtn.ToolTip = GarraNor.Properties.Resources.syncNow;
                    System.Windows.Controls.Image syncImage = this.findVisualChild<System.Windows.Controls.Image>(syncBtn);
                    if(syncImage != null)
                        syncImage.Source = UIUtilities.GetImageSourceFromRelativePath("icon/decoration/synced.png");
                }));

                // The timer is turned back on only when a watcher exists, so the timer is expected
                // to be set whenever the watcher is.
                if (localPathWatcher != null)
                {
                    localPathWatcher.EnableRaisingEvents = true;
                    syncTimer.IsEnabled = true;
                }
            }
            // Runs after every callback that carries no upload signal, whether or not engines are
            // still busy.
            refreshAllList();
            
        }

        /// <summary>
        /// Replaces oldId with newId in the first folder of the same account that holds oldId.
        /// Google folders use ResourceId and Box folders use Id, and the loop stops at that first
        /// match. Folders of other providers are left unchanged. addFolderBtn_Click gives new
        /// Google and Box folders a Guid as their id, and a callback naming that Guid as oldId
        /// swaps it here. The same swap is then applied to folderBackBtn.Tag, the folder currently
        /// shown.
        /// </summary>
        private void commitId(string oldId, string newId, StorageProvider provider)
        {
            for (int i = 0; i < syncFolders.Count; i++)
            {
                SyncFolder folder = syncFolders[i];
                if (sameAccount(folder.Provider, provider) == false) continue;
                if (provider.Name == StorageProvider.Google.Name)
                {
                    if (((GoogleDocsSyncFolder)folder).ResourceId != oldId) continue;
                    ((GoogleDocsSyncFolder)folder).ResourceId = newId;
                    break;
                }
                else if (provider.Name == StorageProvider.BoxNet.Name)
                {
                    if (((BoxNetSyncFolder)folder).Id != oldId) continue;
                    ((BoxNetSyncFolder)folder).Id = newId;
                    break;
                }
            }
            // Reading Tag is only allowed on the button's thread. On that thread the change is
            // applied at once; from any other thread it is queued on the window's dispatcher.
            if (folderBackBtn.Dispatcher.CheckAccess())
            {
                // Tag is null at the top level, as set by Filter_Click and by the back button at
                // the root, so there is nothing to update.
                if (folderBackBtn.Tag == null) return;
                if (provider.Name == StorageProvider.Google.Name)
                {
                    if (((GoogleDocsSyncFolder)folderBackBtn.Tag).ResourceId == oldId)
                    {
                        ((GoogleDocsSyncFolder)folderBackBtn.Tag).ResourceId = newId;
                    }
                }
                else if (provider.Name == StorageProvider.BoxNet.Name)
                {
                    if (((BoxNetSyncFolder)folderBackBtn.Tag).Id == oldId)
                    {
                        ((BoxNetSyncFolder)folderBackBtn.Tag).Id = newId;
                    }
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
                {
                    if (folderBackBtn.Tag == null) return;
                    if (provider.Name == StorageProvider.Google.Name)
                    {
                        if (((GoogleDocsSyncFolder)folderBackBtn.Tag).ResourceId == oldId)
                        {
                            ((GoogleDocsSyncFolder)folderBackBtn.Tag).ResourceId = newId;
                        }
                    }
                    else if (provider.Name == StorageProvider.BoxNet.Name)
                    {
                        if (((BoxNetSyncFolder)folderBackBtn.Tag).Id == oldId)
                        {
                            ((BoxNetSyncFolder)folderBackBtn.Tag).Id = newId;
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Clears IsChanged on every listed file of the same account whose key equals id. Google
        /// uses ResourceId, Box and SugarSync use Id, and Dropbox and FTP use FilePath. The loop
        /// does not stop at the first hit, so duplicate matches are all cleared.
        /// </summary>
        private void removeRedDot(string id, StorageProvider provider)
        {
            for (int i = 0; i < syncFiles.Count; i++)
            {
                SyncFile file = syncFiles[i];
                if (sameAccount(file.Provider, provider) == false) continue;
                if (provider.Name == StorageProvider.Google.Name)
                {
                    if (((GoogleDocsSyncFile)file).ResourceId == id)
                    {
                        file.IsChanged = false;
                    }
                }
                else if (provider.Name == StorageProvider.BoxNet.Name)
                {
                    if (((BoxNetSyncFile)file).Id == id)
                    {
                        file.IsChanged = false;
                    }
                }
                else if (provider.Name == StorageProvider.DropBox.Name)
                {
                    if (((DropBoxSyncFile)file).FilePath == id)
                    {
                        file.IsChanged = false;
                    }
                }
                else if (provider.Name == StorageProvider.SugarSync.Name)
                {
                    if (((SugarSyncFile)file).Id == id)
                    {
                        file.IsChanged = false;
                    }
                }
                else if (provider.Name == StorageProvider.FTP.Name)
                {
                    if (((FTPSyncFile)file).FilePath == id)
                    {
                        file.IsChanged = false;
                    }
                }
            }
        }


        private void showProviderOptionsBtn_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            // Opens the add-provider menu attached to the window, not to the button that was
            // clicked.
            this.addProviderContextMenu.PlacementTarget = this;
            this.addProviderContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Blurs the window while a modal account dialog is open, and the finally block always
        /// removes the blur. The display name is mapped to a StorageProvider. A name that matches
        /// none leaves provider null, so the Name check throws and the catch shows the message.
        /// When the dialog returns true, providers are listed again and the first engine that was
        /// not there before starts syncing.
        /// </summary>
        private void OpenAddAccountBrowser(string providerName)
        {
            System.Windows.Media.Effects.BlurEffect effect = new System.Windows.Media.Effects.BlurEffect();
            effect.Radius = 10;
            this.Effect = effect;
            bool res = false;
            StorageProvider provider = null;
            try
            {
                if (providerName == StorageProvider.Google.DisplayName)
                {
                    provider = StorageProvider.Google;
                }
                else if (providerName == StorageProvider.DropBox.DisplayName)
                {
                    provider = StorageProvider.DropBox;
                }
                else if (providerName == StorageProvider.BoxNet.DisplayName)
                {
                    provider = StorageProvider.BoxNet;
                }
                else if (providerName == StorageProvider.SugarSync.DisplayName)
                {
                    provider = StorageProvider.SugarSync;
                }
                else if (providerName == StorageProvider.FTP.DisplayName)
                {
                    provider = StorageProvider.FTP;
                }
                if (provider.Name == StorageProvider.DropBox.DisplayName || provider.Name == StorageProvider.Google.Name 
                    || provider.Name == StorageProvider.BoxNet.Name)
                {
                    res = new AuthorizeNewAccount(provider) {Owner = this}.ShowDialog().Value;
                }
                else
                {
                    res = new AddNewAccount(provider) { Owner = this }.ShowDialog().Value;
                }

                {
                    
                    if (res)
                    {
                        // A snapshot taken before enumerateProviders lets the loop find the engine
                        // that was just added. Only the first new engine is started.
                        var oldEngines = new List<BaseSyncEngine>(engineList);
                        enumerateProviders();
                        for (int i = 0; i < engineList.Count; i++)
                        {
                            if (!oldEngines.Contains(engineList[i]))
                            {
                                StartSyncSingleEngine(engineList[i], false);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            finally
            {
                this.Effect = null;
            }
        }
        private void addAccountBtn_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            // The menu item's header text is the provider display name that OpenAddAccountBrowser
            // expects.
            string provider = menuItem.Header.ToString();
            OpenAddAccountBrowser(provider);
        }
        
         /// <summary>
         /// Acts only for the button named deleteBtn when files are selected. The confirmation text
         /// includes the count when more than one file is selected. Only Yes deletes; No and Cancel
         /// do nothing. Every selected file is deleted first, and then the engine for each file's
         /// account and provider is started. An engine that owns several selected files is started
         /// once per file, and the list is refreshed at the end.
         /// </summary>
         private void FileActionBtn_Click(object sender, RoutedEventArgs e)
         {
             Button btn = (Button)sender;
             string action = btn.Name;
             if (action == "deleteBtn" && filesListView.SelectedItems.Count > 0)
             {
                 string confirmMessage;
                 if (filesListView.SelectedItems.Count > 1)
                 {
                     confirmMessage = string.Format(Properties.Resources.confirmDeleteN, filesListView.SelectedItems.Count);
                 }
                 else
                 {
                     confirmMessage = GarraNor.Properties.Resources.confirmDelete;
                 }
                MessageBoxResult result = System.Windows.MessageBox.Show(confirmMessage,
                     GarraNor.Properties.Resources.deleteFile, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    foreach (SyncFile file in filesListView.SelectedItems)
                    {
                        windowDeleteFile(file);
                    }
                    foreach (SyncFile file in filesListView.SelectedItems)
                    {
                        StartSyncSingleEngine(getEngine(file.Provider.AccountName, file.Provider.Name), true);
                    }
                    refreshAllList();
                }
            }
        }

        /// <summary>
        /// Replaces the contents of both shared collections rather than appending to them.
        /// </summary>
        private void refreshList(List<SyncFile> files, List<SyncFolder> folders)
        {
            syncFiles.Clear();
            syncFiles.AddRange(files);
            syncFolders.Clear();
            syncFolders.AddRange(folders);
        }

        /// <summary>
        /// Opens a folder. The sender is either a Label whose Tag holds the folder, or the
        /// SyncFolder itself when called directly. A folder whose name is blank after trimming
        /// refreshes the whole list instead. Only the folder's own engine is queried. The folder is
        /// pushed after the query succeeds, so a failed query leaves FolderStack unchanged and only
        /// shows the error.
        /// </summary>
        private void folderNameLbl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                SyncFolder folder;
                if (sender is System.Windows.Controls.Label)
                    folder = ((System.Windows.Controls.Label)sender).Tag as SyncFolder;
                else
                    folder = sender as SyncFolder;
                if (folder != null && String.IsNullOrEmpty(folder.FolderName.Trim()))
                {
                    this.refreshAllList();
                    return;
                }
                var folderEngine = getEngine(folder.Provider.AccountName, folder.Provider.Name);
                folderEngine.QueryFilesAndFolders(folder, getProviderSelection(), null, out var syncFileList, out var folders, false);
                refreshList(syncFileList, folders);
                FolderStack.Push(folder);
                folderBackBtn.Tag = folder;
                updateSearchBoxText(folder);
                if (folder != null) folderNameLbl.Text = folder.FolderName;
                // Runs after refreshList, so it unchecks the files of the new listing.
                foreach (SyncFile file in filesListView.Items) { file.FileIsChecked = false; }
                updateFolderInfoTab(folder);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Fills the info tab for a folder. Each category id string is matched against the user's
        /// categories by comparing it with Id.ToString(), and ids with no match are skipped. When
        /// Categories is null the method returns early, so the size, date and visibility settings
        /// below keep their previous state.
        /// </summary>
        void updateFolderInfoTab(SyncFolder selectedFolder)
        {
            categoriesListBlock.Text = "";
            fileFolderInfoTab.IsSelected = true;
            infoName.Text = selectedFolder.FolderName;


            List<CategoryObject> categoryObjectList = categoryManager.GetUserCategoryObjects(Properties.Settings.Default.email);
            if (selectedFolder.Categories == null) return;
            CategoryObject categoryObject;
            foreach (string categoryId in selectedFolder.Categories)
            {
                categoryObject = categoryObjectList.Find(cat => (categoryId == cat.Id.ToString()));
                if (categoryObject != null)
                    categoriesListBlock.Text += categoryObject.Name + "\n";
            }
            fileSize.Visibility = System.Windows.Visibility.Collapsed;

            // Lmt is read as ticks. A non-zero value is formatted as, for example, "March 05
            // 2021". Zero shows the current local time in the default format.
            if (selectedFolder.Lmt != 0)
            {
                lastModifiedDate.Text = new DateTime(selectedFolder.Lmt).ToString("MMMM dd yyyy");
            }
            else
            {
                lastModifiedDate.Text = DateTime.Now.ToString();
            }
            lastModifiedDate.Visibility = System.Windows.Visibility.Visible;
            categoriesListBlock.Visibility = System.Windows.Visibility.Visible;
        }


        /// <summary>
        /// Goes up one level by popping the current folder and rewriting that same object into its
        /// parent. Google copies ParentId into ResourceId. Box and SugarSync copy DirId into Id.
        /// Dropbox and FTP cut the last path segment. A root parent (empty ParentId, DirId "0", or
        /// parent directory "\\") becomes null, which means the top level. The object is changed in
        /// place, so every other reference to it sees the parent id.
        /// </summary>
        private void folderBackBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (FolderStack.Count == 0)
                    return;
                SyncFolder folder = FolderStack.Pop();
                if (folder.Provider.Name == StorageProvider.Google.Name)
                {
                    if (((GoogleDocsSyncFolder)folder).ParentId == "")
                        folder = null;
                    else
                    {
                        GoogleDocsSyncFolder f = (GoogleDocsSyncFolder)folder;
                        f.ResourceId = f.ParentId;
                        folder = f;
                    }
                }
                else if (folder.Provider.Name == StorageProvider.BoxNet.Name)
                {
                    if (((BoxNetSyncFolder)folder).DirId == "0")
                        folder = null;
                    else
                    {
                        BoxNetSyncFolder f = (BoxNetSyncFolder)folder;
                        f.Id = f.DirId;
                        folder = f;
                    }
                }
                else if (folder.Provider.Name == StorageProvider.DropBox.Name)
                {
                    // For example, "/a/b" gives "\a", which is stored as "/a". "/a" gives "\", so
                    // the folder becomes null.
                    if (Path.GetDirectoryName(((DropBoxSyncFolder)folder).FolderPath) == "\\")
                        folder = null;
                    else
                    {
                        DropBoxSyncFolder f = (DropBoxSyncFolder)folder;
                        f.FolderPath = Path.GetDirectoryName(f.FolderPath).Replace('\\', '/');
                        folder = f;
                    }
                }
                else if (folder.Provider.Name == StorageProvider.SugarSync.Name)
                {
                    if (((SugarSyncFolder)folder).DirId == "0")
                        folder = null;
                    else
                    {
                        SugarSyncFolder f = (SugarSyncFolder)folder;
                        f.Id = f.DirId;
                        folder = f;
                    }
                }
                else if (folder.Provider.Name == StorageProvider.FTP.Name)
                {
                    if (Path.GetDirectoryName(((FTPSyncFolder)folder).FolderPath) == "\\")
                        folder = null;
                    else
                    {
                        FTPSyncFolder f = (FTPSyncFolder)folder;
                        f.FolderPath = Path.GetDirectoryName(f.FolderPath).Replace('\\', '/');
                        folder = f;
                    }
                }
                updateSearchBoxText(folder);
                syncFiles.Clear();
                syncFolders.Clear();
                // While entered folders remain, the label shows the last segment of the new top
                // entry, and only the rewritten folder's engine is queried.
                if (FolderStack.Count != 0)
                {
                    folderNameLbl.Text = Path.GetFileName(FolderStack.Peek().FolderName);
                    folderBackBtn.Tag = folder;
                    var targetBaseSyncEngine = getEngine(folder.Provider.AccountName, folder.Provider.Name);
                    List<SyncFile> syncFileList; List<SyncFolder> folders;
                    targetBaseSyncEngine.QueryFilesAndFolders(folder, getProviderSelection(), null, out syncFileList, out folders, false);
                    syncFiles.AddRange(syncFileList);
                    syncFolders.AddRange(folders);
                    return;
                }
                folderNameLbl.Text = null;
                folderBackBtn.Tag = null;
                // With the stack empty, every engine is queried with the folder, which is null
                // when the parent was a root.
                foreach (BaseSyncEngine engine in engineList)
                {
                    List<SyncFile> syncFileList; 
                    List<SyncFolder> folders;
                    engine.QueryFilesAndFolders(folder, getProviderSelection(), null, out syncFileList, out folders, false);
                    syncFiles.AddRange(syncFileList);
                    syncFolders.AddRange(folders);
                }

                updateSearchBoxText(folder);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        private void syncBtn_Click(object sender, RoutedEventArgs e)
        {
            Button syncButton = sender as Button;
            // The tooltip works as the idle flag. The progress callback sets it to syncNow when no
            // engine is busy, and any other tooltip makes the click do nothing.
            if (syncButton.ToolTip.ToString() == GarraNor.Properties.Resources.syncNow)
            {
                EnumerateAndSyncCloudAccounts();
            }
        }

        /// <summary>
        /// Starts an inline new-folder row. The parent is the selected folder, or the provider
        /// selection when no folder is selected. If CanICreateFolder refuses, a message is shown
        /// and nothing is added. The StatusChanged handler is attached before the placeholder is
        /// added, so it can turn the new row into a text box once its container exists. A second
        /// placeholder is not added while the last row is already named addFolderItem.
        /// </summary>
        private void addFolderBtn_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            SyncFolder selectedSyncFolder = this.getSelectedSyncFolder();
            StorageProvider provider = null;
            if (selectedSyncFolder == null)
            {
                provider = getProviderSelection();
            }
            else
            {
                provider = selectedSyncFolder.Provider;
            }
            bool canCreation = CanICreateFolder(selectedSyncFolder, provider);
            if (!canCreation)
            {
                MessageBox.Show(Properties.Resources.SugarSyncFolderValidation1);
                return;
            }
            this.findVisualChild<System.Windows.Controls.ScrollViewer>(foldersListView).ScrollToBottom();
            foldersListView.ItemContainerGenerator.StatusChanged += new EventHandler(ItemContainerGenerator_StatusChanged);
            if (foldersListView.Items.Count == 0 || ((System.Windows.Controls.ListViewItem)foldersListView.ItemContainerGenerator.ContainerFromIndex(foldersListView.Items.Count - 1)).Name != "addFolderItem")
            {
                if (provider.Name == StorageProvider.Google.Name)
                {
                    string googleParentId = "";
                    if (selectedSyncFolder != null)
                        googleParentId = ((GoogleDocsSyncFolder)selectedSyncFolder).ResourceId;
                    // Google and Box placeholders get a Guid as their id. Their parent is the
                    // selected folder's id, or "" for Google and "0" for Box at the top level.
                    syncFolders.Add(new GoogleDocsSyncFolder(System.Guid.NewGuid().ToString(), googleParentId, "", provider, 0, false, null, true));
                }
                else if (provider.Name == StorageProvider.BoxNet.Name)
                {
                    string googleParentId = "0";
                    if (selectedSyncFolder != null)
                        googleParentId = ((BoxNetSyncFolder)selectedSyncFolder).Id;
                    syncFolders.Add(new BoxNetSyncFolder(System.Guid.NewGuid().ToString(), googleParentId, "", provider, 0, false, null, true));
                }
                else if (provider.Name == StorageProvider.SugarSync.Name)
                {
                    string googleParentId = ((SugarSyncFolder)selectedSyncFolder).Id;
                    googleParentId = ((SugarSyncFolder)selectedSyncFolder).Id;
                    syncFolders.Add(new SugarSyncFolder(System.Guid.NewGuid().ToString(), googleParentId, "", provider, 0, false, null, true));
                }
                else if (provider.Name == StorageProvider.DropBox.Name)
                {
                    string dropBoxPath = "/";
                    if (selectedSyncFolder != null)
                        dropBoxPath = ((DropBoxSyncFolder)selectedSyncFolder).FolderPath;
                    // Dropbox and FTP placeholders are placed by path, defaulting to "/", and get
                    // the current time in ticks.
                    syncFolders.Add(new DropBoxSyncFolder(dropBoxPath, provider, false, DateTime.Now.Ticks, false, null, true));
                }
                else if (provider.Name == StorageProvider.FTP.Name)
                {
                    string FTPPath = "/";
                    if (selectedSyncFolder != null)
                        FTPPath = ((FTPSyncFolder)selectedSyncFolder).FolderPath;
                    syncFolders.Add(new FTPSyncFolder(FTPPath, provider, false, DateTime.Now.Ticks, false, null, true));
                }
                else
                {
                    // An unsupported provider throws, and the exception is not caught in this
                    // handler.
                    throw new NotImplementedException("addFolderBtn_Click");
                }
            }
        }

        /// <summary>
        /// Once containers are generated, the last row becomes the new-folder editor. Its Label
        /// content is replaced by a TextBox 80 pixels narrower than the list, with key and load
        /// handlers attached. The row is named addFolderItem, which is the marker
        /// addFolderBtn_Click checks. The handler removes itself, so it acts once for each add.
        /// </summary>
        private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            if (foldersListView.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                ListViewItem listViewItem = foldersListView.ItemContainerGenerator.
                ContainerFromIndex(foldersListView.Items.Count - 1) as ListViewItem;
                if (listViewItem.Name != "addFolderItem")
                {
                    listViewItem.Name = "addFolderItem";
                    System.Windows.Controls.Label nameLbl = this.findVisualChild<System.Windows.Controls.Label>(listViewItem);
                    System.Windows.Controls.TextBox tempTBox = new System.Windows.Controls.TextBox();
                    tempTBox.Name = "addFolderTBox";
                    tempTBox.Width = foldersListView.ActualWidth - 80;
                    tempTBox.Focusable = true;
                    nameLbl.Content = tempTBox;

                    tempTBox.KeyDown += new KeyEventHandler(emptyTextBox_KeyDown);
                    tempTBox.Loaded += new RoutedEventHandler(dynamicTextBox_Loaded);
                }
                foldersListView.ItemContainerGenerator.StatusChanged -= ItemContainerGenerator_StatusChanged;
            }

        }
        /// <summary>
        /// Losing keyboard focus from the new-folder text box calls RemoveNewFolder.
        /// </summary>
        void dynamicTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            RemoveNewFolder();
        }
    }
}
