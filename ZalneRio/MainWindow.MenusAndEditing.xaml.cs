/*
 * Handles the main window's interactive editing. Folders and files are created and renamed through
 * text boxes that replace the content of a list item's label. Context-menu actions cover open,
 * rename, delete, copy, paste, share, selective sync and categories. The file list can be sorted
 * by column header, and modal dialogs are shown over a blurred window. Most changes go to the
 * engine that getEngine finds by provider account name and provider name, after which
 * StartSyncSingleEngine and refreshAllList run. IsDynamicTextBoxProcessing stays raised while the
 * create-folder and rename-file key handlers run, and LabelForContent holds the label whose
 * content was swapped for an editing box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace GarraNor {
    public partial class MainWindow : Window, INotifyPropertyChanged {

        /// <summary>
        /// Handles keys in the text box used to name a new folder. Return validates the name,
        /// rejects a name for which AlreadyFolderExisted(name, folder) returns false, and asks the
        /// folder's engine to insert it. It then syncs that engine and refreshes the lists. Escape
        /// drops the placeholder through RemoveNewFolder, and other keys only toggle the flag.
        /// </summary>
        private void emptyTextBox_KeyDown(object sender, KeyEventArgs e) {
            var emptyTextBox = sender as TextBox;
            // The flag is raised for the whole handler and cleared in the finally block, including
            // on every early return, so other handlers can tell an edit is under way.
            IsDynamicTextBoxProcessing = true;
            try {
                if (e.Key == Key.Return) {
                    // The text box sits inside a Label, and that label's parent Grid carries the
                    // placeholder SyncFolder as its DataContext; these casts rely on that template
                    // layout.
                    var dynamicLabel = emptyTextBox.Parent as Label;
                    var dynamicGrid = dynamicLabel.Parent as Grid;
                    var syncFolderWithoutTitle = dynamicGrid.DataContext as SyncFolder;
                    var folderName = emptyTextBox.Text;
                    // Validation runs on the raw text, while the existence check and creation use
                    // the trimmed name, so "  Docs " is created as "Docs".
                    if (syncFolderWithoutTitle.FolderValidation(emptyTextBox.Text) == false) return;
                    // A false result means the name clashes: the folder object is told so it can
                    // show that state, and no engine call is made.
                    if (AlreadyFolderExisted(folderName.Trim(), syncFolderWithoutTitle) == false) {
                        syncFolderWithoutTitle.AlreadyFolderExisted();
                        return;
                    }
                    // Creation happens before the sync below, so the sync sees the new folder.
                    createFolder(folderName.Trim(), syncFolderWithoutTitle);
                    var engineWithChanges = getEngine(syncFolderWithoutTitle.Provider.AccountName, syncFolderWithoutTitle.Provider.Name);
                    // The engine is looked up by the same provider account and name that
                    // createFolder used, so the sync runs on the engine that just received the
                    // insert.
                    StartSyncSingleEngine(engineWithChanges, true);
                    refreshAllList();
                }
                if (e.Key == Key.Escape) {
                    // Cleared before RemoveNewFolder runs so that code sees no edit in progress;
                    // the finally block clears it again afterwards.
                    IsDynamicTextBoxProcessing = false;
                    RemoveNewFolder();
                }
            }
            finally {
                IsDynamicTextBoxProcessing = false;
            }
        }

        /// <summary>
        /// Resolves the engine from the placeholder's provider account name and provider name, then
        /// hands that engine both the new name and the placeholder object.
        /// </summary>
        private void createFolder(string folderName, SyncFolder syncFolderWithoutTitle) {
            var engine = getEngine(syncFolderWithoutTitle.Provider.AccountName, syncFolderWithoutTitle.Provider.Name);
            engine.ClientInsertFolder(folderName, syncFolderWithoutTitle);
        }

        /// <summary>
        /// Blurs the window with radius 10 while the modal error dialog is open. ShowDialog blocks,
        /// so the effect is removed only after the dialog closes. The dialog receives errorList as
        /// it stands when the button is clicked.
        /// </summary>
        private void ErrorBtn_Click(object sender, RoutedEventArgs e) {
            BlurEffect objBlur = new BlurEffect();
            objBlur.Radius = 10;
            this.Effect = objBlur;
            ErrorWindow win = new ErrorWindow(errorList);
            win.Owner = this;
            win.ShowDialog();
            this.Effect = null;
        }

        /// <summary>
        /// Both list views share this fill. Whichever Loaded event fires first finds both
        /// ItemsSource properties null, queries every engine with null filters, appends the results
        /// to syncFiles and syncFolders, and binds them. The later event then sees the sources set
        /// and skips the query.
        /// </summary>
        private void filesListView_Loaded(object sender, RoutedEventArgs e) {
            if (null == filesListView.ItemsSource && null == foldersListView.ItemsSource) {
                List<SyncFile> fileList;
                List<SyncFolder> folderList;
                // Each engine returns its own fileList and folderList through out parameters, and
                // the results from all engines are concatenated in engineList order.
                foreach (var engine in engineList) {
                    engine.QueryFilesAndFolders(null, null, null, out fileList, out folderList, false);
                    syncFiles.AddRange(fileList);
                    syncFolders.AddRange(folderList);
                }
                filesListView.ItemsSource = syncFiles;
                foldersListView.ItemsSource = syncFolders;
                // Passing a property name as sender with a null event takes the default-sort
                // branch, which orders files by IsSync descending.
                GridViewColumnHeader_Click("IsSync", null);
            }
        }
        
        private void foldersListView_Loaded(object sender, RoutedEventArgs e) {
            // SeleactAllDeselect is reset every time the folders list loads, even when the sources
            // are already bound and no query runs.
            SeleactAllDeselect = false;
            if (null == filesListView.ItemsSource && null == foldersListView.ItemsSource) {
                List<SyncFile> fileList;
                List<SyncFolder> folderList;
                foreach (var engine in engineList) {
                    engine.QueryFilesAndFolders(null, null, null, out fileList, out folderList, false);
                    syncFiles.AddRange(fileList);
                    syncFolders.AddRange(folderList);
                }
                filesListView.ItemsSource = syncFiles;
                foldersListView.ItemsSource = syncFolders;
                GridViewColumnHeader_Click("IsSync", null);
            }
        }

        /// <summary>
        /// Sorts the files list view's default collection view by the clicked column. A null event
        /// is the programmatic path: sender's string is the property name and the sort is
        /// descending, with no header arrows changed and no remembered header updated.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e) {
            if (e == null) { //to sort the file listview for default
                string temp = sender.ToString();
                ICollectionView dataView = CollectionViewSource.GetDefaultView(this.filesListView.ItemsSource);
                dataView.SortDescriptions.Clear();
                SortDescription sd = new SortDescription(temp, ListSortDirection.Descending);
                dataView.SortDescriptions.Add(sd);
                dataView.Refresh();
                return;
            }
            // On the click path, the header's Tag names the bound property to sort by. Headers
            // with no Tag, or Tag "Select", are not sortable.
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            if (headerClicked == null)
                return;
            if(headerClicked.Tag == null || headerClicked.Tag.ToString() == "Select") { 
                return;
            }
            // Padding is the filler header to the right of the last column, and clicks on it are
            // ignored.
            if (headerClicked.Role != GridViewColumnHeaderRole.Padding) {
                ListSortDirection direction;
                // Direction toggles only on repeated clicks of the same header: the first click on
                // a header gives Ascending, the second Descending and the third Ascending again.
                // Clicking a different header restarts at Ascending.
                if (headerClicked != lastHeaderClicked) {
                    direction = ListSortDirection.Ascending;
                }
                else {
                    if (lastDirection == ListSortDirection.Ascending) {
                        direction = ListSortDirection.Descending;
                    }
                    else {
                        direction = ListSortDirection.Ascending;
                    }
                }
                var columnBinding = headerClicked.Tag as string;
                ICollectionView dataView = CollectionViewSource.GetDefaultView(this.filesListView.ItemsSource);
                // Only one sort description is kept, so each click replaces the previous sort
                // instead of adding a secondary key.
                dataView.SortDescriptions.Clear();
                SortDescription sd = new SortDescription(columnBinding, direction);
                dataView.SortDescriptions.Add(sd);
                dataView.Refresh();
                // The arrow templates come from the window's resources; a missing key makes the
                // cast yield null, and the header then has no template.
                if (direction == ListSortDirection.Ascending) {
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                else {
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }

                // Remove arrow from previously sorted header
                if (lastHeaderClicked != null && lastHeaderClicked != headerClicked) {
                    lastHeaderClicked.Column.HeaderTemplate = null;
                }

                // lastHeaderClicked and lastDirection carry state between clicks. The programmatic
                // default sort never sets them, so the first user click after it sorts ascending.
                lastHeaderClicked = headerClicked;
                lastDirection = direction;
            }
        }

        /// <summary>
        /// Uses the same blur-and-modal pattern as the error button and passes engineList to the
        /// settings page. Setting Handled stops the click from routing further.
        /// </summary>
        private void settingBtn_Click(object sender, RoutedEventArgs e) {
            BlurEffect objBlur = new BlurEffect();
            objBlur.Radius = 10;
            this.Effect = objBlur;
            SettingPage win = new SettingPage(engineList);
            win.Owner = this;
            win.ShowDialog();
            this.Effect = null;
            e.Handled = true;
        }

        /// <summary>
        /// Forces a re-render whenever the window's size changes.
        /// </summary>
        private void ZalneRioWindow_SizeChanged(object sender, SizeChangedEventArgs e) {
            InvalidateVisual();

        }

        /// <summary>
        /// Wraps the double-clicked file in a one-element list and opens it with the false flag,
        /// the same path as the menu's Open command. The item's Tag must hold the SyncFile.
        /// </summary>
        private void filesListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            var listViewItem = sender as ListViewItem;
            var syncFile = listViewItem.Tag as SyncFile;
            var syncList = new List<SyncFile>();
            syncList.Add(syncFile);
            openFiles(syncList, false);
        }

        /// <summary>
        /// Open, Rename and Delete are matched by header text against resource strings. Copy, Paste
        /// and Share are matched against fixed literals. folderObj is null when the menu was not
        /// opened on a folder item. Only Copy, Paste and Share check for that.
        /// </summary>
        private void folderMenuItem_Click(object sender, RoutedEventArgs e) {
            // The clicked item's parent context menu shows which list item it was opened on,
            // through PlacementTarget.
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem.Parent as ContextMenu;
            var listViewItem = contextMenu.PlacementTarget as ListViewItem;
            SyncFolder folderObj = null;
            if (listViewItem != null) {
                folderObj = listViewItem.Content as SyncFolder;
            }
            string selectMenu = menuItem.Header.ToString();
            // Menu headers are compared with resource strings here and with fixed literals further
            // down, so header text must match those exactly.
            if (selectMenu == GarraNor.Properties.Resources.open) {
                openFolder(folderObj);
            }
            else if (selectMenu == GarraNor.Properties.Resources.rename) {
                // Rename swaps the item's label content for a text box of at most 25 characters,
                // seeded with the current name. Return in that box goes to
                // renameFolderTextBox_KeyDown, and the Loaded handler focuses it and wires up
                // focus loss.
                var labelControl = findVisualChild<Label>(listViewItem);
                folderObj.IsRenameFolder = true;
                var textBoxControl = new TextBox();
                textBoxControl.MaxLength = 25;
                // The Tag carries the SyncFolder so the key handler can recover it without walking
                // the visual tree.
                textBoxControl.Tag = listViewItem.Content;
                textBoxControl.Text = labelControl.Content.ToString();
                textBoxControl.Focusable = true;
                textBoxControl.KeyDown += renameFolderTextBox_KeyDown;
                textBoxControl.Loaded += dynamicTextBox_Loaded;

                labelControl.Content = textBoxControl;
                // Remembered so other handlers can find the label whose content is now the text
                // box.
                LabelForContent = labelControl;
            }
            else if (selectMenu == GarraNor.Properties.Resources.delete) {
                var folderName = folderObj.FolderName;
                // Only Yes deletes; No and Cancel both leave the folder untouched.
                var dlgResult = System.Windows.MessageBox.Show("Are you sure you want to delete '" + folderName + "' and all its contents?", GarraNor.Properties.Resources.deleteFolder, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (dlgResult == MessageBoxResult.Yes) {
                    // For a Google folder, the children that the metadata store lists under its
                    // ResourceId are deleted one by one before the folder itself. The other
                    // providers delete the folder object with a single call.
                    if (folderObj is GoogleDocsSyncFolder) {
                        GoogleDocsSyncFolder googleFolder = folderObj as GoogleDocsSyncFolder;
                        GoogleSyncEngine engineFolder = getEngine(folderObj.Provider.AccountName, folderObj.Provider.Name) as GoogleSyncEngine;
                        var subFolderChildren = new List<object>();
                        // GetChildrenOf fills subFolderChildren through the ref parameter.
                        engineFolder.GoogleDocsMetadataStore.GetChildrenOf(ref subFolderChildren, googleFolder.ResourceId);
                        foreach (var item in subFolderChildren) {
                            if (item is GoogleDocsSyncFile) {
                                engineFolder.ClientDeleteFileAndFolder(item);
                            }
                            else {
                                engineFolder.ClientDeleteFileAndFolder(item);
                            }
                        }
                        engineFolder.ClientDeleteFileAndFolder(googleFolder);
                    }
                    else if (folderObj is BoxNetSyncFolder) {
                        BoxNetSyncEngine engineFolder = getEngine(folderObj.Provider.AccountName, folderObj.Provider.Name) as BoxNetSyncEngine;
                        engineFolder.ClientDeleteFileAndFolder(folderObj);
                    }
                    else if (folderObj is DropBoxSyncFolder) {
                        DropBoxSyncEngine engineFolder = getEngine(folderObj.Provider.AccountName, folderObj.Provider.Name) as DropBoxSyncEngine;
                        engineFolder.ClientDeleteFileAndFolder(folderObj);
                    }
                    else if (folderObj is SugarSyncFolder) {
                        SugarSyncEngine engineFolder = getEngine(folderObj.Provider.AccountName, folderObj.Provider.Name) as SugarSyncEngine;
                        engineFolder.ClientDeleteFileAndFolder(folderObj);
                    }
                    else if (folderObj is FTPSyncFolder) {
                        FTPSyncEngine engineFolder = getEngine(folderObj.Provider.AccountName, folderObj.Provider.Name) as FTPSyncEngine;
                        engineFolder.ClientDeleteFileAndFolder(folderObj);
                    }
                    // After deletion the lists are refreshed and the folder's engine is synced.
                    // folderObj still holds its provider, so the engine can be resolved after the
                    // removal.
                    refreshAllList();
                    BaseSyncEngine engine = getEngine(folderObj.Provider.AccountName, folderObj.Provider.Name);
                    StartSyncSingleEngine(engine, true);
                    return;
                }//if dlgResult yes
            }
            else if (selectMenu == "Copy") {
                if (folderObj == null) {
                    return;
                }
                // The folder's local path is its account's storage root combined with FolderPath.
                // It goes on the clipboard as a file drop, so it can be pasted into the shell or
                // back into this window.
                var localFullFilePath = ZalneRioUtility.Combine(getStoragePath(folderObj.Provider.AccountName, folderObj.Provider.Name), folderObj.FolderPath);
                System.Windows.Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection() { localFullFilePath });
            }
            else if (selectMenu == "Paste") {
                // The paste target is resolved in order: the folder under the menu, then the
                // selected folder, then a provider picked through getProviderSelection. When none
                // of these is found, nothing is pasted.
                if (folderObj == null) {
                    folderObj = getSelectedSyncFolder();
                    if (folderObj == null) {
                        var provider = getProviderSelection();
                        if (provider == null) {
                            return;
                        }
                    }
                }
                // Only file-drop data is used. Plain text or images on the clipboard give a count
                // of zero, and the paste ends.
                var srcFilePath = System.Windows.Clipboard.GetFileDropList();
                if (srcFilePath.Count < 1) {
                    return;
                }
                // The StringCollection is copied into an array, which insertFiles takes.
                string[] fileList = new string[srcFilePath.Count];
                for (int index = 0; index < srcFilePath.Count; index++) {
                    fileList[index] = srcFilePath[index];
                }
                // When there is no folder, getProviderSelection is called again to choose the
                // provider that receives the files at its root.
                insertFiles(fileList, folderObj, folderObj == null ? getProviderSelection() : folderObj.Provider);
            }
            else if (selectMenu == "Share") {
                if (folderObj == null) {
                    return;
                }
                if (folderObj.Provider.Name == StorageProvider.DropBox.Name) {
                    // For Dropbox, the folder path minus its first character ("/Docs" becomes
                    // "Docs") is appended to the share address, which is handed to the shell to
                    // open.
                    string shareLink = "https://www.dropbox.com/share_existing/" + folderObj.FolderPath.Remove(0, 1);
                    System.Diagnostics.Process.Start(shareLink);
                    return;
                }
                else if (folderObj.Provider.Name == StorageProvider.Google.Name) {
                    GoogleSyncEngine googleEngine = getEngine(folderObj.Provider.AccountName, folderObj.Provider.Name) as GoogleSyncEngine;
                    // The share pages are modal. The item is marked shared in the engine only on a
                    // true result, but the lists are refreshed either way.
                    bool? isOK = new GoogleDocsSharePage(folderObj, googleEngine) { Owner = this }.ShowDialog();
                    if ((bool)isOK) {
                        googleEngine.MarkIsShared((folderObj as GoogleDocsSyncFolder).ResourceId, true);
                    }
                    refreshAllList();
                    return;
                }
                else if (folderObj.Provider.Name == StorageProvider.BoxNet.Name) {
                    BoxNetSyncEngine engine = getEngine(folderObj.Provider.AccountName, folderObj.Provider.Name) as BoxNetSyncEngine;
                    bool? isOK = new BoxNetSharePage(folderObj, engine, true) { Owner = this }.ShowDialog();
                    if ((bool)isOK) {
                        engine.MarkIsShared((folderObj as BoxNetSyncFolder).Id, true);
                    }
                    refreshAllList();
                    return;
                }
            }
        }

        /// <summary>
        /// Commits or cancels an inline folder rename. Return validates the text and works out the
        /// folder id and parent id the provider needs. It then checks the parent for a name clash
        /// with CheckRenameFileAndFolder, renames, syncs and refreshes. Escape reverts by running
        /// the focus-loss handler.
        /// </summary>
        private void renameFolderTextBox_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                TextBox textBoxControl = (TextBox)sender;
                var fileName = textBoxControl.Text;
                var syncFolder = textBoxControl.Tag as SyncFolder;
                if (syncFolder.FolderValidation(textBoxControl.Text) == false) return;
                string parentId = null;
                string folderId = null;
                BaseSyncEngine engine = getEngine(syncFolder.Provider.AccountName, syncFolder.Provider.Name);
                // Google and SugarSync folders use stored ids. Dropbox and FTP use the path itself
                // as the id and derive the parent from it.
                if (syncFolder is GoogleDocsSyncFolder) {
                    GoogleDocsSyncFolder googleFolder = syncFolder as GoogleDocsSyncFolder;
                    parentId = googleFolder.ParentId;
                    folderId = googleFolder.ResourceId;
                }
                else if (syncFolder is BoxNetSyncFolder) {
                    // For Box, Dropbox and FTP, an unchanged name skips the rename and only syncs
                    // and refreshes. Google and SugarSync still go through the clash check when
                    // the name is unchanged.
                    if (syncFolder.FolderName == fileName) {
                        StartSyncSingleEngine(engine, true);
                        refreshAllList();
                        return;
                    }
                    BoxNetSyncFolder boxNetFolder = syncFolder as BoxNetSyncFolder;
                    parentId = boxNetFolder.DirId;
                    folderId = boxNetFolder.Id;
                }
                else if (syncFolder is DropBoxSyncFolder) {
                    if (syncFolder.FolderName == fileName) {
                        StartSyncSingleEngine(engine, true);
                        refreshAllList();
                        return;
                    }
                    DropBoxSyncFolder dropBoxFolder = syncFolder as DropBoxSyncFolder;
                    folderId = dropBoxFolder.FolderPath;
                    // The parent is the directory part of the path with separators turned back to
                    // slashes: "/Docs/Old" gives "\Docs" from Path.GetDirectoryName, then "/Docs".
                    parentId = Path.GetDirectoryName(dropBoxFolder.FolderPath).Replace('\\', '/');
                }
                else if (syncFolder is SugarSyncFolder) {
                    SugarSyncFolder sugarSyncFolder = syncFolder as SugarSyncFolder;
                    parentId = sugarSyncFolder.DirId;
                    folderId = sugarSyncFolder.Id;
                }
                else if (syncFolder is FTPSyncFolder) {
                    if (syncFolder.FolderName == fileName) {
                        StartSyncSingleEngine(engine, true);
                        refreshAllList();
                        return;
                    }
                    FTPSyncFolder ftpFolder = syncFolder as FTPSyncFolder;
                    folderId = ftpFolder.FolderPath;
                    parentId = Path.GetDirectoryName(ftpFolder.FolderPath).Replace('\\', '/');
                }
                // On a clash the folder is told the name already exists, and the text box stays
                // open with no sync.
                if (CheckRenameFileAndFolder(engine, fileName, parentId)) {
                    engine.ClientRenameFileAndFolder(folderId, fileName);
                }
                else {
                    syncFolder.AlreadyFolderExisted();
                    return;
                }
                StartSyncSingleEngine(engine, true);
                refreshAllList();
            }
            if (e.Key == Key.Escape) {
                // Passing null event args reuses the focus-loss cleanup to end the edit.
                dynamicTextBox_LostKeyboardFocus(sender, null);
            }
        }

        private void tooltip_Opened(object sender, RoutedEventArgs e) {

        }

        /// <summary>
        /// Routes file context-menu commands by header text. Open, Open With, Delete, Copy and
        /// selective sync act on all selected files; Rename acts on the item under the menu and
        /// Share on SelectedItem.
        /// </summary>
        private void fileMenuItem_Click(object sender, RoutedEventArgs e) {
            var menuItem = sender as MenuItem;
            string selectMenu = menuItem.Header.ToString();
            if (selectMenu == GarraNor.Properties.Resources.open) {
                var selectedFiles = new List<SyncFile>();
                foreach (SyncFile selectedItem in filesListView.SelectedItems) {
                    selectedFiles.Add(selectedItem);
                }
                // The false flag opens each file with its default handler; Open With below passes
                // true.
                openFiles(selectedFiles, false);
            }
            else if (selectMenu == GarraNor.Properties.Resources.rename) {
                var contextMenu = menuItem.Parent as ContextMenu;
                var listViewItem = contextMenu.PlacementTarget as ListViewItem;
                var labelControl = findVisualChild<Label>(listViewItem);
                var syncFile = listViewItem.Content as SyncFile;
                // A non-file item still gets a text box, but no rename flag is set on it.
                if (syncFile != null) {
                    syncFile.IsRenameFile = true;
                }
                var textBoxControl = new TextBox();
                textBoxControl.Tag = listViewItem.Content;
                // The box width follows column 3 of the "gridView" resource minus 48 pixels, so a
                // 300-pixel column gives 252.
                textBoxControl.Width = (this.FindResource("gridView") as GridView).Columns[3].ActualWidth - 48;
                textBoxControl.Text = labelControl.Content.ToString();
                textBoxControl.Focusable = true;
                var selectExtension = new FileInfo(labelControl.Content.ToString());
                // Only the base name is preselected, so typing keeps the extension. For
                // "report.txt", Name has length 10 and Extension length 4, so the first 6
                // characters are selected.
                int nameLength = selectExtension.Name.Length - selectExtension.Extension.Length;
                textBoxControl.SelectionStart = 0;
                textBoxControl.SelectionLength = nameLength;
                textBoxControl.KeyDown += renameFileTextBox_KeyDown;
                // Return goes to renameFileTextBox_KeyDown, and losing focus runs
                // dynamicTextBox_LostKeyboardFocus to end the edit.
                textBoxControl.LostKeyboardFocus += dynamicTextBox_LostKeyboardFocus;
                textBoxControl.Loaded += dynamicTextBox_Loaded;
                labelControl.Content = textBoxControl;
                LabelForContent = labelControl;
            }
            else if (selectMenu == GarraNor.Properties.Resources.delete) {
                string confirmMsg;
                // With more than one file selected, the message is formatted with the count; three
                // files put 3 into confirmDeleteN's placeholder.
                if (filesListView.SelectedItems.Count > 1) {
                    confirmMsg = string.Format(Properties.Resources.confirmDeleteN, filesListView.SelectedItems.Count);
                }
                else {
                    confirmMsg = Properties.Resources.confirmDelete;
                }
                var dlgResult = System.Windows.MessageBox.Show(confirmMsg, GarraNor.Properties.Resources.deleteFile, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                // All selected files are deleted first, then each selected file's engine is
                // synced. An engine with several selected files is started once per file.
                if (dlgResult == MessageBoxResult.Yes && filesListView.SelectedItems.Count > 0) {
                    foreach (SyncFile selectedItem in filesListView.SelectedItems) {
                        windowDeleteFile(selectedItem);
                    }
                    foreach (SyncFile selectedItem in filesListView.SelectedItems) {
                        StartSyncSingleEngine(getEngine(selectedItem.Provider.AccountName, selectedItem.Provider.Name), true);
                    }
                    refreshAllList();
                }
            }
            else if (selectMenu == GarraNor.Properties.Resources.openWith) {
                var selectedFiles = new List<SyncFile>();
                foreach (SyncFile selectedItem in filesListView.SelectedItems) {
                    selectedFiles.Add(selectedItem);
                }
                openFiles(selectedFiles, true);
            }
            else if (selectMenu == GarraNor.Properties.Resources.share) {
                // Share reads only SelectedItem, so with several files selected only that one is
                // shared.
                var syncFile = filesListView.SelectedItem as SyncFile;
                string linkForEmail = null;
                if (syncFile == null) {
                    return;
                }
                // Dropbox and FTP files are refused here, before the share dialog opens.
                if (syncFile.Provider.Name == StorageProvider.DropBox.Name || syncFile.Provider.Name == StorageProvider.FTP.Name) {
                    System.Windows.MessageBox.Show("This feature is not available for Dropbox and FTP");
                    return;
                }
                UxShare shareUI = new UxShare();
                shareUI.Owner = this;
                var result = shareUI.ShowDialog();
                // Google shares with the entered users, marks the file shared, and shows
                // failedToShare if either call throws. Box marks the file shared only when
                // ShareWith returns true. SugarSync creates a link and, if one comes back, emails
                // it to the target addresses from the account name.
                if (result.Value) {
                    if (syncFile.Provider.Name == StorageProvider.Google.Name) {
                        GoogleSyncEngine engine = getEngine(syncFile.Provider.AccountName, syncFile.Provider.Name) as GoogleSyncEngine;
                        try {
                            engine.ShareWith(shareUI.shareUsers, (syncFile as GoogleDocsSyncFile).ResourceId);
                            engine.MarkIsShared((syncFile as GoogleDocsSyncFile).ResourceId, true);
                        }
                        catch {
                            result = false;
                            System.Windows.MessageBox.Show(Properties.Resources.failedToShare);
                        }
                    }
                    else if (syncFile.Provider.Name == StorageProvider.BoxNet.Name) {
                        BoxNetSyncEngine engine = getEngine(syncFile.Provider.AccountName, syncFile.Provider.Name) as BoxNetSyncEngine;
                        if (engine.ShareWith(shareUI.shareUsers, (syncFile as BoxNetSyncFile).Id, shareUI.SharedOption, shareUI.msgToSend, false)) {
                            result = true;
                            engine.MarkIsShared((syncFile as BoxNetSyncFile).Id, true);
                        }
                    }
                    else if (syncFile.Provider.Name == StorageProvider.SugarSync.Name) {
                        SugarSyncEngine engine = getEngine(syncFile.Provider.AccountName, syncFile.Provider.Name) as SugarSyncEngine;
                        linkForEmail = engine.SSShareEntry((syncFile as SugarSyncFile).Id, false);
                        if (linkForEmail != null) {
                            ShareManager share = new ShareManager();
                            share.SendEmail(shareUI.targetEmails, syncFile.Provider.AccountName, linkForEmail);
                            result = true;
                        }
                    }
                }
                refreshAllList();
            }
            else if (selectMenu == "Copy") {
                // Each selected file's local path, its account storage root combined with
                // FilePath, becomes one file-drop entry.
                System.Collections.Specialized.StringCollection fileDropList = new System.Collections.Specialized.StringCollection();
                foreach (SyncFile selectedItem in filesListView.SelectedItems) {
                    fileDropList.Add(ZalneRioUtility.Combine(getStoragePath(selectedItem.Provider.AccountName, selectedItem.Provider.Name), selectedItem.FilePath));
                }
                System.Windows.Clipboard.SetFileDropList(fileDropList);
            }
            else if (selectMenu == "Paste") {
                var syncFolder = getSelectedSyncFolder();
                StorageProvider storageProviderTo = null;
                // With a single engine, its provider is used without asking; otherwise the user
                // picks one. A selected folder takes precedence over that provider when the files
                // are inserted.
                if (engineList.Count == 1) {
                    storageProviderTo = engineList[0].CurrentProvider;
                }
                else {
                    storageProviderTo = this.getProviderSelection();
                }
                if (syncFolder == null && storageProviderTo == null) {
                    return;
                }
                var srcFilePath = System.Windows.Clipboard.GetFileDropList();
                if (srcFilePath.Count < 1) {
                    return;
                }
                string[] fileList = new string[srcFilePath.Count];
                for (int index = 0; index < srcFilePath.Count; index++) {
                    fileList[index] = srcFilePath[index];
                }
                insertFiles(fileList, syncFolder, syncFolder == null ? storageProviderTo : syncFolder.Provider);
            }
            else if (selectMenu == GarraNor.Properties.Resources.selectiveSync) {
                // The IsSync state of the selected item decides the direction for every selected
                // file. If it is not synced, all of them are synchronized; otherwise all are
                // unsynchronized, whatever their own state.
                var selectedItem = filesListView.SelectedItem as SyncFile;
                var fileList = new List<SyncFile>();
                foreach (SyncFile item in filesListView.SelectedItems) {
                    fileList.Add(item);
                }
                if (selectedItem.IsSync == false) {
                    synchronizeFiles(fileList);
                }
                else {
                    unSynchronizeFiles(fileList);
                }
            }
        }

        /// <summary>
        /// Runs when the inline text box enters the tree. It gives the box keyboard focus and
        /// subscribes the focus-loss handler, so clicking away ends editing.
        /// </summary>
        private void dynamicTextBox_Loaded(object sender, RoutedEventArgs e) {
            var textBox = sender as TextBox;
            Keyboard.Focus(textBox);
            textBox.LostKeyboardFocus += dynamicTextBox_LostKeyboardFocus;
        }

        /// <summary>
        /// Commits or cancels an inline file rename. It follows the folder-rename flow, adds
        /// extension checks, and asks for confirmation when the extension changes.
        /// IsDynamicTextBoxProcessing is held for the whole handler and cleared in finally.
        /// </summary>
        private void renameFileTextBox_KeyDown(object sender, KeyEventArgs e) {
            IsDynamicTextBoxProcessing = true;
            try {
                if (e.Key == Key.Return) {
                    TextBox textBoxControl = (TextBox)sender;
                    var fileName = textBoxControl.Text;
                    var syncFile = textBoxControl.Tag as SyncFile;
                    FileInfo fileInfo = null;
                    try {
                        // FileInfo throws on text it cannot take as a path, such as empty text,
                        // and that case is reported as a missing name.
                        fileInfo = new FileInfo(fileName);
                    }
                    catch (Exception) {
                        syncFile.SetError("Please enter file name.");
                        return;
                    }
                    if (syncFile.ExtensionValidation(fileInfo.Extension) == false) return;
                    // Strips the extension so only the base name is validated. "a.b.txt" has
                    // Extension ".txt" at index 3, leaving "a.b"; "readme" has an empty extension
                    // and is kept whole.
                    int index = fileInfo.Name.LastIndexOf(fileInfo.Extension);
                    var name = fileInfo.Name;
                    if (index >= 0 && fileInfo.Extension.Length > 0)
                        name = name.Remove(index);
                    if (syncFile.FileValidation(name) == false) return;
                    // Changing "a.txt" to "a.doc" asks for confirmation; answering No leaves the
                    // box open.
                    if (Path.GetExtension(syncFile.FileName) != Path.GetExtension(fileName)) {
                        var dlgResult = System.Windows.MessageBox.Show(GarraNor.Properties.Resources.changeFileExtension, "Confirm change file extension?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (dlgResult == MessageBoxResult.No) {
                            return;
                        }
                    }
                    string parentId = null;
                    string fileId = null;
                    BaseSyncEngine engine = getEngine(syncFile.Provider.AccountName, syncFile.Provider.Name);
                    // Google files carry ResourceId and ParentId and have no unchanged-name
                    // shortcut. Box, Dropbox, SugarSync and FTP return early with a refresh and
                    // sync when the name is unchanged.
                    if (syncFile is GoogleDocsSyncFile) {
                        GoogleDocsSyncFile googleFile = syncFile as GoogleDocsSyncFile;
                        fileId = googleFile.ResourceId;
                        parentId = googleFile.ParentId;
                    }
                    else if (syncFile is BoxNetSyncFile) {
                        if (syncFile.FileName == fileName) {
                            refreshAllList();
                            StartSyncSingleEngine(engine, true);
                            return;
                        }
                        BoxNetSyncFile boxNetFile = syncFile as BoxNetSyncFile;
                        fileId = boxNetFile.Id;
                        parentId = boxNetFile.DirId;
                    }
                    else if (syncFile is DropBoxSyncFile) {
                        if (syncFile.FileName == fileName) {
                            refreshAllList();
                            StartSyncSingleEngine(engine, true);
                            return;
                        }
                        DropBoxSyncFile dropBoxFile = syncFile as DropBoxSyncFile;
                        fileId = dropBoxFile.FilePath;
                        // The Dropbox parent is derived the same way as for folders: "/Docs/a.txt"
                        // gives "/Docs".
                        parentId = Path.GetDirectoryName(dropBoxFile.FilePath).Replace('\\', '/');
                    }
                    else if (syncFile is SugarSyncFile) {
                        if (syncFile.FileName == fileName) {
                            refreshAllList();
                            StartSyncSingleEngine(engine, true);
                            return;
                        }
                        SugarSyncFile sugarFile = syncFile as SugarSyncFile;
                        fileId = sugarFile.Id;
                        parentId = sugarFile.DirId;
                    }
                    else if (syncFile is FTPSyncFile) {
                        if (syncFile.FileName == fileName) {
                            refreshAllList();
                            StartSyncSingleEngine(engine, true);
                            return;
                        }
                        FTPSyncFile ftpFile = syncFile as FTPSyncFile;
                        fileId = ftpFile.FilePath;
                        parentId = Path.GetDirectoryName(ftpFile.FilePath).Replace('\\', '/');
                    }
                    else {
                        return;
                    }
                    // The clash check runs against the parent id before the engine renames; on a
                    // clash the file is told and the box stays open.
                    if (CheckRenameFileAndFolder(engine, fileName, parentId)) {
                        engine.ClientRenameFileAndFolder(fileId, fileName);
                    }
                    else {
                        syncFile.AlreadyFileExisted();
                        return;
                    }
                    // Here the lists are refreshed before the engine sync, the reverse of the
                    // folder-rename order.
                    refreshAllList();
                    StartSyncSingleEngine(engine, true);
                }
                // Escape clears the flag and then calls RemoveNewFolder to drop the editing state.
                if (e.Key == Key.Escape) {
                    IsDynamicTextBoxProcessing = false;
                    RemoveNewFolder();
                }
            }
            finally {
                IsDynamicTextBoxProcessing = false;
            }
        }

        /// <summary>
        /// Clicking a search suggestion scrolls to the matching file or folder; the item's Content
        /// must be a SearchObject.
        /// </summary>
        private void SearchObject_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var searchObject = (sender as ComboBoxItem).Content as SearchObject;
            scrollToFileOrFolder(searchObject);
        }

        private void SearchObject_PreviewKeyDown(object sender, KeyEventArgs e) {
            // In WPF, Key.Return and Key.Enter share one value, so either test matches the Enter
            // key.
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                var searchObject = (sender as ComboBoxItem).Content as SearchObject;
                scrollToFileOrFolder(searchObject);
            }
        }

        /// <summary>
        /// Rebuilds the add-category submenu every time the folder menu opens. It finds the item
        /// tagged folderAddCategoryMenuItem, clears it, and adds one entry per category of the
        /// signed-in email. Entries whose Id appears in the folder's Categories are checked.
        /// </summary>
        private void FolderContextMenu_Opened(object sender, RoutedEventArgs e) {
            var categoryObjects = categoryManager.GetUserCategoryObjects(GarraNor.Properties.Settings.Default.email);
            // The folder comes from the context menu's Tag, not from the placement target as in
            // folderMenuItem_Click.
            var folderObject = (e.OriginalSource as ContextMenu).Tag as SyncFolder;
            var folderContextMenu = sender as ContextMenu;
            MenuItem addCategoryMenuItem = null;
            foreach (var item in folderContextMenu.Items) {
                // Every item is cast to MenuItem, and the loop stops at the first match.
                var menuItem = item as MenuItem;
                if (menuItem.Tag != null && menuItem.Tag.ToString() == "folderAddCategoryMenuItem") {
                    addCategoryMenuItem = menuItem;
                    break;
                }
            }
            if (addCategoryMenuItem == null) {
                return;
            }
            // Clearing first keeps entries from piling up across repeated openings.
            addCategoryMenuItem.Items.Clear();
            foreach (var categoryObject in categoryObjects) {
                var categoryMenuItem = new MenuItem();
                categoryMenuItem.DataContext = categoryObject;
                categoryMenuItem.Header = categoryObject.Name;
                categoryMenuItem.Click += folderCategoryMenuItem_Click;
                // Category ids are compared as strings, so Id 7 matches an entry "7" in
                // Categories.
                if (folderObject.Categories.Contains(categoryObject.Id.ToString()) == true) {
                    categoryMenuItem.IsChecked = true;
                }
                addCategoryMenuItem.Items.Add(categoryMenuItem);
            }
        }
    }
}
