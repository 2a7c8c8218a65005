/*
 * Runs the main window's operations over the sync engines in engineList. It fills the shared
 * syncFiles and syncFolders lists from engine queries, and it opens, deletes, moves and renames
 * local items. It also removes accounts, sizes the provider storage bars, runs the startup, login
 * and device-registration dialogs, and drags selected files out of the list as virtual files.
 * Per-file actions such as open, delete and synchronize find their engine through getEngine, which
 * matches on the provider's account name and name, and then hand the work to that engine. Moves
 * and account removal switch localPathWatcher (and, for removal, syncTimer) off during their work
 * and back on afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UserManagementAPI;
using Delay;

namespace GarraNor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Member functions

        /// <summary>
        /// Reads the current folder from the Tag of folderBackBtn. The Tag is read directly when
        /// called on the button's dispatcher thread, and is otherwise read through a Send-priority
        /// BeginInvoke.
        /// </summary>
        private SyncFolder getSelectedSyncFolder()
        {
            object tag = null;
            if (folderBackBtn.Dispatcher.CheckAccess())
            {
                tag = folderBackBtn.Tag;
            }
            else
            {
                folderBackBtn.Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)(delegate()
                {
                    tag = folderBackBtn.Tag;
                }));
            }
            return tag as SyncFolder;
        }

        /// <summary>
        /// Appends, without clearing first, the files reported by each engine in engineList to
        /// syncFiles.
        /// </summary>
        private void getAllProvidersFilesList()
        {
            foreach (var engine in engineList)
            {
                List<SyncFile> retList = engine.GetSyncFiles();
                syncFiles.AddRange(retList);
            }
        }

        /// <summary>
        /// Appends the subfolders of selectedFolder to syncFolders. A null folderEngine queries
        /// every engine; otherwise only that engine is asked. The list is not cleared here.
        /// </summary>
        private void getAllProvidersFoldersList(SyncFolder selectedFolder, BaseSyncEngine folderEngine)
        {
            if (folderEngine == null)
                foreach (var engine in engineList)
                {
                    syncFolders.AddRange(engine.GetSyncFolders(selectedFolder));
                }
            else
            {
                syncFolders.AddRange(folderEngine.GetSyncFolders(selectedFolder));
            }
        }

        /// <summary>
        /// Gets the all providers files list.
        /// </summary>
        private void refreshAllList()
        {
            // Queued at Background priority, so the rebuild runs on the window's thread after
            // higher-priority work such as input and layout, not at the moment of the call.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() =>
                {
                    SyncFolder selectedSyncFolder = getSelectedSyncFolder();
                    StorageProvider selectedSyncProvider = getProviderSelection();
                    CategoryObject selectedCategory = getCategorySelection();

                    // Both lists are emptied and select-all is reset before repopulating, so the
                    // view shows only the result of this query.
                    syncFiles.Clear();
                    syncFolders.Clear();
                    SeleactAllDeselect = false;
                    // With no provider selected, the folder and category filters are applied
                    // across every engine and the results are concatenated in engineList order.
                    if (selectedSyncProvider == null)
                        foreach (var engine in engineList)
                        {
                            List<SyncFile> retFiles;
                            List<SyncFolder> retFolders;
                            engine.QueryFilesAndFolders(selectedSyncFolder, selectedSyncProvider, selectedCategory, out retFiles, out retFolders, false);
                            syncFiles.AddRange(retFiles);
                            syncFolders.AddRange(retFolders);
                        }
                    else
                    {
                        // With a provider selected, only the engine whose provider UniqueName
                        // equals the selection is queried.
                        var engine = engineList.SingleOrDefault(each => each.CurrentProvider.UniqueName == selectedSyncProvider.UniqueName);
                        List<SyncFile> retFiles;
                        List<SyncFolder> retFolders;
                        engine.QueryFilesAndFolders(selectedSyncFolder, selectedSyncProvider, selectedCategory, out retFiles, out retFolders, false);
                        syncFiles.AddRange(retFiles);
                        syncFolders.AddRange(retFolders);
                    }
                }));
        }
        /// <summary>
        /// Resolves the engine that owns the file from the file's provider account name and name,
        /// then lets that engine delete the file.
        /// </summary>
        private void windowDeleteFile(SyncFile deleteFile)
        {

            BaseSyncEngine engine = getEngine(deleteFile.Provider.AccountName, deleteFile.Provider.Name);
            engine.ClientDeleteFileAndFolder(deleteFile);
        }
        private void openFiles(List<SyncFile> filesToOpen, bool openWith)
        {
            // Opening runs on a BackgroundWorker, so the window stays responsive while each engine
            // opens its file in turn.
            var openWorker = new BackgroundWorker();
            openWorker.DoWork += (sender, e) =>
                {
                    foreach (var file in filesToOpen)
                    {
                        // IsOpening is raised for the duration of each engine's OpenFile call, one
                        // file at a time, in list order.
                        file.IsOpening = true;
                        var engine = getEngine(file.Provider.AccountName, file.Provider.Name);
                        engine.OpenFile(file, openWith);
                        file.IsOpening = false;
                    }
                };

            // If OpenFile throws, the loop stops early. This resets IsOpening on every file,
            // including those not yet reached, and shows the error.
            openWorker.RunWorkerCompleted += (sender, e) =>
                {
                    foreach (var file in filesToOpen)
                    {
                        file.IsOpening = false;
                    }
                    if (e.Error != null)
                        System.Windows.MessageBox.Show(e.Error.Message);
                };
            // RunWorkerAsync returns at once; openFiles does not wait for any file to open.
            openWorker.RunWorkerAsync();

        }

        /// <summary>
        /// Opens the folder.
        /// </summary>
        /// <param name="syncFolder">The synchronized folder.</param>
        private void openFolder(SyncFolder syncFolder)
        {
            // The local location is the account's storage root joined with the folder's path
            // relative to that root.
            var folderOpenPath = ZalneRioUtility.Combine(getStoragePath(syncFolder.Provider.AccountName, syncFolder.Provider.Name), syncFolder.FolderPath);
            // Process.Start on an existing directory path opens it in the shell; a missing or null
            // path is silently ignored.
            if (folderOpenPath != null && Directory.Exists(folderOpenPath))
                Process.Start(folderOpenPath);
        }

        /// <summary>
        /// Moves the or rename folder.
        /// </summary>
        /// <param name="sourceAbsolutePath">The source absolute path.</param>
        /// <param name="destAbsolutePath">The dest absolute path.</param>
        /// <returns></returns>
        private bool moveOrRenameFolder(string sourceAbsolutePath, string destAbsolutePath)
        {
            // 259 characters is the longest path that fits the classic Windows 260-character
            // MAX_PATH limit once the terminating null is counted.
            if (destAbsolutePath.Length > 259)
            {
                System.Windows.MessageBox.Show("The folder name is too long, please use a shorter name.", "Folder name too long.",
                                MessageBoxButton.OK, MessageBoxImage.Hand);
                //create new folder failed.
                return false;
            }

            // The watcher is off during the dialog and the delete. It is switched back on before
            // each Directory.Move, so the move itself is seen, and before each early return.
            localPathWatcher.EnableRaisingEvents = false;

            //replace target item
            if (System.IO.Directory.Exists(destAbsolutePath))
            {
                MessageBoxResult result = MessageBox.Show(
                     "A same folder name \"" + Path.GetFileName(destAbsolutePath) + "\" already exist.\n Click YES to replace, NO to Rename", "Same folder name",
                            MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel);

                // Yes sends the existing destination folder to the Recycle Bin and then falls
                // through to the plain move at the end of the method.
                if (result == MessageBoxResult.Yes)
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(destAbsolutePath,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

                }
                else if (result == MessageBoxResult.No)
                {
                    // No keeps both folders by moving the source to a unique variant of the
                    // destination path. The variant must still be shorter than 260 characters.
                    var newDestPath = ZalneRioUtility.GetUniqueFolderPath(destAbsolutePath);
                    if (newDestPath.Length < 260)
                    {
                        localPathWatcher.EnableRaisingEvents = true;
                        System.IO.Directory.Move(sourceAbsolutePath, newDestPath);
                        return true;
                    }
                    //else get new path exceed 260, do nothing.
                    localPathWatcher.EnableRaisingEvents = true;
                    return false;
                }
                else
                {
                    // Cancel, or closing the dialog, which returns the Cancel default, leaves both
                    // folders untouched and reports failure.
                    localPathWatcher.EnableRaisingEvents = true;
                    return false;
                }
            }

            // Reached when the destination did not exist or was just recycled. Directory.Move
            // throws if the source is missing or the move fails, and the exception reaches the
            // caller.
            localPathWatcher.EnableRaisingEvents = true;
            System.IO.Directory.Move(sourceAbsolutePath, destAbsolutePath);
            return true;
        }

        /// <summary>
        /// Works like moveOrRenameFolder, but for single files. Returns true only when a File.Move
        /// was performed.
        /// </summary>
        private bool moveOrRenameFile(string sourceAbsoluteName, string destAbsoluteName)
        {
            long lastModifiedTime = File.GetCreationTime(sourceAbsoluteName).Ticks;
            
            // Same 259-character ceiling as for folders; a longer name is rejected before the
            // watcher is touched.
            if (destAbsoluteName.Length > 259)
            {
                System.Windows.MessageBox.Show("The file name is too long, please use a shorter name.", "File name too long.",
                                MessageBoxButton.OK, MessageBoxImage.Hand);
                //create new folder failed.
                return false;
            }

            // The watcher stays off while the replace dialog is open and during any recycle, and
            // is re-enabled on every path out of the conflict branch.
            localPathWatcher.EnableRaisingEvents = false;

            //replace target item
            if (System.IO.File.Exists(destAbsoluteName))
            {
                MessageBoxResult result = MessageBox.Show(
                     "A same file name \"" + Path.GetFileName(destAbsoluteName) + "\" already exist.\n Click YES to replace, NO to Rename", "Same folder name",
                            MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel);

                // Yes recycles the existing file, and execution then continues to the move below.
                if (result == MessageBoxResult.Yes)
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(destAbsoluteName,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
                else if (result == MessageBoxResult.No)
                {
                    // No moves the file under a unique path derived from the destination, again
                    // only if it stays under 260 characters.
                    var newDestPath = ZalneRioUtility.GetUniqueFolderPath(destAbsoluteName);
                    if (newDestPath.Length < 260)
                    {
                        localPathWatcher.EnableRaisingEvents = true;
                        System.IO.File.Move(sourceAbsoluteName, newDestPath);
                        return true;
                    }
                    //else get new path exceed 260, do nothing.
                    localPathWatcher.EnableRaisingEvents = true;
                    return false;
                }
                else
                {
                    localPathWatcher.EnableRaisingEvents = true;
                    return false;
                }
            }

            // No name conflict, or the conflict was just removed: the watcher is re-enabled and
            // the file is moved to the requested name.
            localPathWatcher.EnableRaisingEvents = true;
            System.IO.File.Move(sourceAbsoluteName, destAbsoluteName);
            return true;
        }
        
        /// <summary>
        /// Removes a cloud account completely. It deletes the local storage folder, drops and
        /// closes the engine, deletes the metadata database, unregisters the account, deletes its
        /// stored credentials, removes the server-side sync service and removes the provider's
        /// button. It refuses while a sync is running and returns false.
        /// </summary>
        public bool RemoveAccount(StorageProvider provider)
        {
            if (enginesAreBusy)
            {
                System.Windows.MessageBox.Show("Synchronization is going on. Please try again after sync.");
                return false;
            }
            // Timed syncs and local change events are stopped before anything is deleted; the
            // finally block turns both back on.
            syncTimer.IsEnabled = false;
            localPathWatcher.EnableRaisingEvents = false;
            int i = 0;
            // The engine is matched on both account name and provider name, since one provider can
            // hold several accounts.
            for (i = 0; i < engineList.Count; i++)
            {
                var engine = engineList[i];
                if (engine.CurrentProvider.AccountName == provider.AccountName && engine.CurrentProvider.Name == provider.Name)
                {
                    var deletepath = getStoragePath(engine.CurrentProvider.AccountName, engine.CurrentProvider.Name);

                    try
                    {
                        // Deleting the storage folder is best effort: a missing or locked folder
                        // does not stop the removal.
                        Directory.Delete(deletepath, true);
                    }
                    catch (Exception)
                    {
                    }

                    // The engine leaves engineList before its metadata connection is closed, and
                    // the loop breaks straight after because the list has just changed.
                    engineList.Remove(engine);
                    engine.CloseMetadataConnection();
                    break;
                }
            }

            // The metadata file path is built from the provider and account; for example, provider
            // Box and account a give LOCALPATH\Metadata_plus\Box-Metadata-a.sdf.
            string metadataFilePath = Path.Combine(Path.Combine(LOCALPATH,"Metadata_plus"),provider.Name + "-Metadata-" + provider.AccountName + ".sdf");
            try
            {
                try
                {
                    // A failed metadata delete is ignored, as the storage folder delete above is,
                    // so unregistering still runs.
                    File.Delete(metadataFilePath);
                }
                catch (Exception)
                {
                }
                ZalneRioUtility.UnRegisterAccount(provider);

                SecurityManager sManager = new SecurityManager(LOCALPATH);
                sManager.DeleteAccount(provider.AccountName, provider);

                //Remove sync service
                RemoveAccountSyncService(provider);

                // The search starts at index 1, so child 0 of providersPanel is never checked or
                // removed. Every other child is cast to RadioButton and must carry a
                // StorageProvider Tag.
                for (int iChildCount = 1; iChildCount < providersPanel.Children.Count; iChildCount++)
                {
                    RadioButton objRadioButton = providersPanel.Children[iChildCount] as RadioButton;
                    StorageProvider obj = objRadioButton.Tag as StorageProvider;
                    if ((obj.AccountName == provider.AccountName) && (obj.Name == provider.Name))
                    {
                        providersPanel.Children.Remove(objRadioButton);
                        break;
                    }
                }

                // Only an exception from unregistering, the credential delete or the panel loop
                // reaches the catch, which shows the message and returns false.
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Remove account: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on success and failure alike, so the list, the storage bars, the timer and
                // the watcher are restored even after an error.
                refreshAllList();
                DisplayProviderInformation();
                syncTimer.IsEnabled = true;
                localPathWatcher.EnableRaisingEvents = true;
            }
        }



        /// <summary>
        /// Deletes the account's sync service on the server for the signed-in user's stored email.
        /// Any error is swallowed so account removal continues.
        /// </summary>
        private void RemoveAccountSyncService(StorageProvider provider)
        {
            try
            {
                string UserEmail = Properties.Settings.Default.email;
                client.DeleteCloud(provider.AccountName, provider.Name, UserEmail);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Attaches settingBtn_Click to the SettingBtn part of the window template once the
        /// template is applied. A template without that part is skipped through the null check.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var btnSetting = this.GetTemplateChild("SettingBtn") as Button;
            if (btnSetting != null)
            {
                btnSetting.Click += new RoutedEventHandler(settingBtn_Click);
            }
        }

        #endregion
        

     

        /// <summary>
        /// Depth-first search of the visual tree. Each child is tested before its own subtree, so
        /// the first match in that order is returned, or null when none exists. Elements that are
        /// not yet in the visual tree have no children to search.
        /// </summary>
        private T findVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T)
                {
                    return (T)child;
                }
                T childOfChild = findVisualChild<T>(child);
                if (childOfChild != null)
                {
                    return childOfChild;
                }
            }
            return null;
        }

        #region search box
        /// <summary>
        /// Sets the search box placeholder for the current scope: a provider, a folder, or all
        /// accounts when target is neither. It also clears the typed search text.
        /// </summary>
        private void updateSearchBoxText(object target)
        {
            StorageProvider provider = target as StorageProvider;
            SyncFolder folder = target as SyncFolder;
            if (provider == null && folder == null) searchDirectoryText.Text = "Search in All Cloud Accounts..." ;

            if (provider != null)
            {
                searchDirectoryText.Text = "Search in " + provider.Name + " (" + provider.DisplayName + ")..." ;
            }
            else if (folder != null)
            {
                searchDirectoryText.Text = "Search in " + folder.FolderName + "..." ;
            }
            this.SearchBox.Text = string.Empty;
            // The placeholder is kept so SearchBox_LostFocus can restore it when the box is left
            // empty.
            searchBoxPlaceholderText = searchDirectoryText.Text;
        }
        #endregion
        #region Display provider information

        /// <summary>
        /// Rebuilds ProviderInformation on the dispatcher. It gives each engine a color and a bar
        /// width in proportion to its share of the total storage, and shows a size label only where
        /// the bar is wide enough.
        /// </summary>
        private void DisplayProviderInformation()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                int colorIndex = 0;
                int totalProviders = engineList.Count;
                ProviderInformation = new System.Collections.ObjectModel.ObservableCollection<BaseSyncEngine>();

                // Pixels per unit of storage are the window width less 180 divided by the total
                // size in MB. With a total of 0 the division gives infinity, which the next check
                // turns into 0.
                double widthPerMB = ((this.ActualWidth == double.NaN ? 1050 : this.ActualWidth - 180) /
                (GetTotalSpaceInOutCloudInMBs()));
                if (double.IsInfinity(widthPerMB))
                {
                    widthPerMB = 0;
                }

                foreach (var engine in engineList)
                {
                    // Colors cycle through indexes 1 to 16 and never use index 0: the first engine
                    // gets colors[1], the 16th colors[16] and the 17th colors[1] again. colors
                    // therefore needs at least 17 entries.
                    engine.Color = colors[(colorIndex++ % 16) + 1];
                    double row = engine.StorageSize / 1024d;

                    engine.Width = widthPerMB * row;
                    // The label needs roughly 18.9 pixels plus one per digit of row; for example,
                    // row 2048 has 4 digits, giving 22.9.
                    double labelMinWidth = row.ToString().Length + 18.9;
                    // Every engine is added whatever its width. An engine with zero width keeps
                    // whatever StorageSizeInString it already had.
                    if (engine.Width != 0)
                    {
                        if (engine.Width > labelMinWidth)
                            engine.StorageSizeInString = String.Format(new FileSizeFormatProvider(), "{0:fs}", engine.StorageSize);
                        else
                            engine.StorageSizeInString = null;
                        ProviderInformation.Add(engine);
                    }
                    else
                    {
                        ProviderInformation.Add(engine);
                    }
                }

                providersInfoTab.IsSelected = true;
            }));
        }

        /// <summary>
        /// Sums StorageSize over all engines and divides by IMB. The value is read through
        /// reflection and unboxed to long, so the StorageSize property must return a long exactly
        /// or the cast throws.
        /// </summary>
        private double GetTotalSpaceInOutCloudInMBs()
        {
            double totalSpace = 0;
            totalSpace = engineList.Sum(each => each.StorageSize);
            totalSpace = 0;
            foreach (var engine in engineList)
            {
                totalSpace += (long)engine.GetType().GetProperty("StorageSize").GetValue(engine, null);
            }
            return totalSpace / IMB;
        }

        /// <summary>
        /// With a provider, the info panel shows only that provider's engine at full bar width;
        /// with null it falls back to the proportional view of every engine.
        /// </summary>
        private void DisplayProviderInformation(StorageProvider Provider)
        {
            if (Provider == null)
            {
                DisplayProviderInformation();
            }
            else
            {
                this.Dispatcher.BeginInvoke((Action) (() =>
                                         {
                                             ProviderInformation = new System.Collections.ObjectModel.ObservableCollection<BaseSyncEngine>();
                                             // Matched by UniqueName using ordinal comparison. If
                                             // no engine matches, the panel is left empty.
                                             BaseSyncEngine engine =
                                                 engineList.SingleOrDefault(
                                                     each => string.Compare(each.CurrentProvider.UniqueName, Provider.UniqueName) == 0);
                                             if (engine != null)
                                             {
                                                 engine.Width = this.ActualWidth == double.NaN ? 1050 : this.ActualWidth - 180;
                                                 ProviderInformation.Add(engine);
                                             }
                                         }), new object[0]);
            }

            // The tab is selected at once, before the queued rebuild of ProviderInformation has
            // run.
            providersInfoTab.IsSelected = true;
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Parse command arguments.
        /// </summary>
        /// <param name="args">args input</param>
        public void ParseArguments(string[] args)
        {
            // Expects the provider name, the account name and at least one path argument; anything
            // shorter is ignored.
            if (args == null || args.Length < 3) return;
            StringBuilder builder = new StringBuilder();
            foreach (var each in args) builder.Append(each);


            string providerName = args[0];
            string accountName = args[1];
            string pathNames = "";
            // Path arguments are joined with a trailing space after each, so arguments split on
            // spaces are rejoined.
            for (int i = 2; i < args.Length; i++)
            {
                pathNames += args[i] + " ";
            }

            // The last two characters are cut before splitting on '?'. For example, arguments
            // Dropbox, me and a.txt? give pathNames "a.txt? ", which becomes "a.txt" and then the
            // single path a.txt.
            string[] fileAndFolderList = pathNames.Remove(pathNames.Length - 2).Split('?');

            //get the specific engine
            var engine = this.getEngine(accountName, providerName);
            if (engine == null)
            {
                System.Windows.MessageBox.Show("That account is not exist. Please add it into ZalneRio.");
                return;
            }

            //for each path, checkinsert to engine's metadata folder/file table
            string parentPath = null;
            // Each engine type gets its own root parent identifier: empty for Google, "0" for Box
            // and "/" for Dropbox. Any other engine gets null.
            if (engine is GoogleSyncEngine)
                parentPath = "";
            else if (engine is BoxNetSyncEngine)
                parentPath = "0";
            else if (engine is DropBoxSyncEngine)
                parentPath = "/";

            // Each path is checked against and inserted into that engine's metadata under the
            // root. The list is then refreshed and only this engine is synced.
            foreach (var each in fileAndFolderList)
            {
                CheckInsertFileAndFolder(engine, each, parentPath);
            }

            //refresh the view, display the added file/folders

            refreshAllList();

            //sync the pathes added.
            StartSyncSingleEngine(engine, true);
        }

        private void ZalneRioWindow_Closing(object sender, CancelEventArgs e)
        {
            if (enginesAreBusy)
            {
                // While engines are busy, closing needs confirmation; Cancel, which is also the
                // default, keeps the window open.
                MessageBoxResult result = System.Windows.MessageBox.Show("The syncing process still working on, close now?", "Close now?", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
            }
            //to solve the close problem
            if (ni != null)
            {
                ni.Visible = false;
                ni = null;
            }

        }


        #endregion

        #region Synchronize

        /// <summary>
        /// Each file is synchronized by the engine of its own provider, so a mixed selection is
        /// spread across several engines.
        /// </summary>
        private void synchronizeFiles(List<SyncFile> fileList)
        {
            foreach (var syncFile in fileList)
            {
                BaseSyncEngine engine = getEngine(syncFile.Provider.AccountName, syncFile.Provider.Name);
                engine.SynchronizeFile(syncFile);
            }
        }

        /// <summary>
        /// Mirror of synchronizeFiles: each file is handed to its own engine's UnSynchronizeFile.
        /// </summary>
        private void unSynchronizeFiles(List<SyncFile> fileList)
        {
            foreach (var syncFile in fileList)
            {
                BaseSyncEngine engine = getEngine(syncFile.Provider.AccountName, syncFile.Provider.Name);
                engine.UnSynchronizeFile(syncFile);
            }
        }
        #endregion

        #region Engine

        /// <summary>
        /// Linear search of engineList for the engine whose provider has both the given account
        /// name and provider name. Returns null when none matches, and callers such as
        /// windowDeleteFile and openFiles use the result without a null check.
        /// </summary>
        private BaseSyncEngine getEngine(string accountName, string name)
        {
            foreach (var each in engineList)
            {
                if (each.CurrentProvider.AccountName == accountName && each.CurrentProvider.Name == name)
                    return each;
            }

            return null;
        }

        #endregion

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only text that is empty or whitespace-only brings back the scope placeholder saved
            // by updateSearchBoxText.
            if (SearchBox.Text.Trim().Length == 0)
            {
                searchDirectoryText.Text = searchBoxPlaceholderText.Trim();
            }
        }



        private void WindowGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RemoveNewFolder();
        }
        #region utility

        /// <summary>
        /// Cancels any inline edit when the user clicks elsewhere. A pending new folder is removed;
        /// otherwise a folder rename and then a file rename are reverted. At most one of these is
        /// handled per call.
        /// </summary>
        private void RemoveNewFolder()
        {
            if (IsDynamicTextBoxProcessing) return;

            // SingleOrDefault throws if more than one item carries the flag, so at most one folder
            // may be marked new or renaming at a time, and likewise one file renaming.
            var newFolder = syncFolders.SingleOrDefault(each => each.IsNewFolder);
            if (newFolder != null)
            {
                syncFolders.Remove(newFolder);
                return;
            }
            var renameFolder = syncFolders.SingleOrDefault(each => each.IsRenameFolder);
            if (renameFolder != null)
            {
                // A rename is reverted only while LabelForContent is set; the label is reset to
                // the stored name, the rename flag is cleared and validation errors are removed.
                if (LabelForContent == null) return;

                LabelForContent.Content = renameFolder.FolderName;
                renameFolder.IsRenameFolder = false;
                renameFolder.ClearErrors();
                return;
            }

            var renameFile = syncFiles.SingleOrDefault(each => each.IsRenameFile);
            if (renameFile != null)
            {
                if (LabelForContent == null) return;

                LabelForContent.Content = renameFile.FileName;
                renameFile.IsRenameFile = false;
                renameFile.ClearErrors();
            }
        }
        #endregion
        #region auto login

        /// <summary>
        /// Decides whether the main window may be shown: on first use through the startup page, and
        /// otherwise through the login dialog alone.
        /// </summary>
        private bool CanIShowMainWindow(string[] args)
        {
            UserManagementAPI.IAdmin Proxy = new Admin();

            if (IsFirstTimeLoggedIn)
            {
                return ShowStartUpPage();
            }
            else
            {
                return OpenLoginWindow();
            }
        }

        /// <summary>
        /// The startup page leads either to registration followed by login, or to login directly. A
        /// completed path registers the device; dismissing the page returns false.
        /// </summary>
        private bool ShowStartUpPage()
        {
            ZalneRioStartUp startUpPage = new ZalneRioStartUp();
            bool bOpenNextPage = false;
            startUpPage.ShowDialog();
            UserManagementAPI.IAdmin Proxy = new Admin();
            if (startUpPage.dialogResult)
            {
                if (startUpPage.CreateAccount)
                    bOpenNextPage = OpenRegistrationWindow();
                else
                    bOpenNextPage = OpenLoginWindow();

                if (bOpenNextPage)
                    UpdateDeviceInformation(Proxy);

                return bOpenNextPage;
            }
            else
            {
                return false;
            }
        }

        private bool OpenLoginWindow()
        {
            Login loginWindow = new Login();
            loginWindow.ShowDialog();
            if (loginWindow.dialogresult)
            {
                return true;

            }
            else
            {
                return false;
            }
        }

        private bool OpenRegistrationWindow()
        {
            NewRegistrationDialog dlg = new NewRegistrationDialog();
            // Registration alone does not sign in: a confirmed dialog still leads to the login
            // window, and its result is returned.
            if (dlg.ShowDialog() == true)
            {
                return OpenLoginWindow();
            }
            return false;
        }

        /// <summary>
        /// Registers this machine's ID if the server does not know it yet. IsFirstTimeLoggedIn is
        /// stored as false only when the device is already registered or registration succeeds, so
        /// a failed registration brings back the startup page next time.
        /// </summary>
        private void UpdateDeviceInformation(UserManagementAPI.IAdmin AdminProxy)
        {
            ResultInfo retValue = AdminProxy.IsItRegisteredDevice(ZalneRioUtility.UniqueMachineId);
            if (!retValue.IsSucess)
            {
                retValue = AdminProxy.RegisterDevice(ZalneRioUtility.UniqueMachineId);
                if (retValue.IsSucess)
                {
                    UserConfigManager.SaveAppSetting_Set_Item("IsFirstTimeLoggedIn", "false");
                }
            }
            else
                UserConfigManager.SaveAppSetting_Set_Item("IsFirstTimeLoggedIn", "false");
        }

        protected override void OnActivated(EventArgs e)
        {

            base.OnActivated(e);
        }


        #endregion

        #region INotifyPropertyChanged Members


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with this window as sender. The null check covers the case where
        /// no handler is attached.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }

        public string Email { get; set; }
        #endregion
        #region version number
        public bool startu { get; set; }
        public void HandleKeyDownEvent(object sender, System.Windows.Input.KeyEventArgs e)
        {
            string versionnumber = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Both Ctrl+Shift+B and Ctrl+B show the assembly version; any other key does nothing.
            if (e.Key == Key.B && (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) == (ModifierKeys.Shift | ModifierKeys.Control))
            {
                System.Windows.MessageBox.Show("Current ZalneRio Version Number:" + versionnumber);
            }
            else if (e.Key == Key.B && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                System.Windows.MessageBox.Show("Current ZalneRio Version Number:" + versionnumber);
            }
        }

        #endregion

        /// <summary>
        /// Hit-tests the current mouse position and walks up from the hit element, through visual
        /// parents and through logical parents for non-visual elements. It reports whether a scroll
        /// bar or list column header lies on that path.
        /// </summary>
        private bool isMouseOverScrollBarOrColumnHeader
        {
            get
            {
                Point hitPoint = UIUtilities.GetMousePosition(this);
                HitTestResult hitTest = VisualTreeHelper.HitTest(this, hitPoint);
                if (hitTest == null) return false;
                DependencyObject hitTestItem = hitTest.VisualHit;
                while (hitTestItem != null)
                {

                    if (hitTestItem is System.Windows.Controls.Primitives.ScrollBar || hitTestItem is GridViewColumnHeader) return true;

                    if (hitTestItem is System.Windows.Media.Visual || hitTestItem is System.Windows.Media.Media3D.Visual3D)
                    {
                        hitTestItem = VisualTreeHelper.GetParent(hitTestItem);
                    }
                    else
                    {
                        hitTestItem = System.Windows.LogicalTreeHelper.GetParent(hitTestItem);
                    }
                }
                return false;
            }
        }


        #region drag and drop

        /// <summary>
        /// Arms a possible drag and records the press position. Presses on a scroll bar or column
        /// header are excluded, so scrolling and column resizing never start a drag.
        /// </summary>
        void filesListView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isMouseOverScrollBarOrColumnHeader)
            {
                canStartDrag = false;
                return;
            }
            dragFiles = new List<SyncFile>();
            canStartDrag = true;
            startPoint = e.GetPosition(null);
            // The move and up handlers are attached only for this press. Releasing the button, or
            // starting a drag, removes them again.
            filesListView.MouseMove += new System.Windows.Input.MouseEventHandler(filesListView_MouseMove);
            filesListView.MouseUp += new MouseButtonEventHandler(filesListView_MouseUp);
        }

        void filesListView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            filesListView.MouseMove -= new System.Windows.Input.MouseEventHandler(filesListView_MouseMove);
            filesListView.MouseUp -= new MouseButtonEventHandler(filesListView_MouseUp);
        }

        private void filesListView_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!canStartDrag)
            {
                return;
            }

            // Nothing happens until the pointer has moved far enough and at least one file is
            // selected.
            if (!dragFarEnough(e) || filesListView.SelectedItems.Count == 0)
            {
                return;
            }

            // The handlers are detached before the drag begins so this method does not run again
            // while DoDragDrop is in progress.
            filesListView.MouseMove -= new System.Windows.Input.MouseEventHandler(filesListView_MouseMove);
            filesListView.MouseUp -= new MouseButtonEventHandler(filesListView_MouseUp);

            #region version 3
            List<VirtualFileDataObject.FileDescriptor> virtualFileDescriptors = new List<VirtualFileDataObject.FileDescriptor>();

            //use filesListView.
            VirtualFileDataObject virtualFileDataObject = new VirtualFileDataObject(null, droppedData =>
            {
                bool isMoved = DragDropEffects.Move == droppedData.PerformedDropEffect;
            });
            // Asynchronous mode lets the drop target request file contents without holding up the
            // drag source.
            virtualFileDataObject.IsAsynchronous = true;

            foreach (var tmpSelectedItem in filesListView.SelectedItems)
            {

                SyncFile tmpSyncFile = (SyncFile)tmpSelectedItem;
                // Each selected SyncFile becomes a virtual file descriptor carrying its path, name
                // and modification time. The contents are produced only when the target asks for
                // them.
                VirtualFileDataObject.FileDescriptor descriptor = new VirtualFileDataObject.FileDescriptor
                {
                    Path = tmpSyncFile.FilePath,
                    Name = tmpSyncFile.FileName,
                    ChangeTimeUtc = tmpSyncFile.LastModifiedDateTime
                };

                // Runs when the drop target reads the file. It finds the engine for the file's
                // provider and copies that engine's server stream into the target stream.
                descriptor.StreamContents = stream =>
                {
                    foreach (var engine in engineList)
                    {
                        if (engine.CurrentProvider.AccountName == tmpSyncFile.Provider.AccountName &&
                                engine.CurrentProvider.Name == tmpSyncFile.Provider.Name
                                )
                        {
                            // Each provider keys its server stream differently: Google by
                            // ResourceId, Box and SugarSync by Id, Dropbox and FTP by FilePath. The
                            // file must be of the matching SyncFile type for the cast.
                            if (engine.CurrentProvider.Name == StorageProvider.Google.Name)
                            {
                                // Copies in 32 KB chunks until Read returns 0, which marks the end
                                // of the server stream.
                                byte[] buffer = new byte[32768];
                                var googleDocsFile = tmpSyncFile as GoogleDocsSyncFile;

                                using (var inputStream = engine.GetServerStream(googleDocsFile.ResourceId))
                                {
                                    while (true)
                                    {
                                        var bytesRead = inputStream.Read(buffer, 0, buffer.Length);
                                        if (bytesRead <= 0)
                                            break;
                                        stream.Write(buffer, 0, bytesRead);
                                    }
                                }

                                // Each break stops the engine search after the matching engine has
                                // written the file. A provider with no matching branch writes
                                // nothing.
                                break;
                            }
                            else if (engine.CurrentProvider.Name == StorageProvider.BoxNet.Name)
                            {
                                byte[] buffer = new byte[32768];
                                var boxFile = tmpSyncFile as BoxNetSyncFile;
                                using (var inputStream = engine.GetServerStream(boxFile.Id.ToString()))
                                {
                                    while (true)
                                    {
                                        var bytesRead = inputStream.Read(buffer, 0, buffer.Length);
                                        if (bytesRead <= 0)
                                            break;
                                        stream.Write(buffer, 0, bytesRead);
                                    }
                                }

                                break;
                            }
                            else if (engine.CurrentProvider.Name == StorageProvider.DropBox.Name)
                            {
                                byte[] buffer = new byte[32768];
                                var dropBoxFile = tmpSyncFile as DropBoxSyncFile;
                                using (var inputStream = engine.GetServerStream(dropBoxFile.FilePath))
                                {
                                    while (true)
                                    {
                                        var bytesRead = inputStream.Read(buffer, 0, buffer.Length);
                                        if (bytesRead <= 0)
                                            break;
                                        stream.Write(buffer, 0, bytesRead);
                                    }
                                }

                                break;
                            }
                            else if (engine.CurrentProvider.Name == StorageProvider.FTP.Name)
                            {
                                byte[] buffer = new byte[32768];

                                var ftpFile = tmpSyncFile as FTPSyncFile;
                                using (var inputStream = engine.GetServerStream(ftpFile.FilePath))
                                {
                                    while (true)
                                    {
                                        var bytesRead = inputStream.Read(buffer, 0, buffer.Length);
                                        if (bytesRead <= 0)
                                            break;
                                        stream.Write(buffer, 0, bytesRead);
                                    }
                                }

                                break;
                            }
                            else if (engine.CurrentProvider.Name == StorageProvider.SugarSync.Name)
                            {
                                // SugarSync uses Stream.CopyTo with the same 32 KB buffer size in
                                // place of the manual read loop.
                                using (var inputStream = engine.GetServerStream((tmpSyncFile as SugarSyncFile).Id))
                                {
                                    inputStream.CopyTo(stream, 32768);
                                }

                                break;
                            }
                        }
                    }


                };

                virtualFileDescriptors.Add(descriptor);
                dragFiles.Add(tmpSyncFile);
            }

            // Two cursors are prepared for the dragged files, one for when the drop is allowed and
            // one for when it is not. The GiveFeedback handler uses them during the drag.
            fancyCursorYes = this.getDragDropCursor(dragFiles, true);
            fancyCursorNo = this.getDragDropCursor(dragFiles, false);

            filesListView.GiveFeedback += new GiveFeedbackEventHandler(filesListView_GiveFeedback);

            // The data object carries both the virtual file descriptors, for shell targets, and
            // the SyncFile list itself, for targets inside this application.
            virtualFileDataObject.SetData(virtualFileDescriptors.ToArray());
            virtualFileDataObject.SetData(dragFiles);

            DataObject dataObject = new DataObject();
            dataObject.SetData(virtualFileDescriptors);
            dataObject.SetData(dragFiles);


            // Move is the only effect offered. The GiveFeedback handler is removed once DoDragDrop
            // returns, so the custom cursors apply only during this drag.
            VirtualFileDataObject.DoDragDrop(filesListView, virtualFileDataObject, DragDropEffects.Move);
            filesListView.GiveFeedback -= new GiveFeedbackEventHandler(filesListView_GiveFeedback);
            #endregion
        }
        #endregion
    }
}
