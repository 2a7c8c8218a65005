/*
 * Uploads local files dropped onto the window into cloud storage folders, and moves folders or
 * selected files dragged between folder items or onto account buttons within one account. Each
 * drop handler first works out a destination key. Its form depends on the provider: a resource id,
 * a numeric id or a path. The handler then passes each item to CheckInsertFileAndFolder or
 * CheckMoveFileAndFolder, which call ExistInDestFolder to find name clashes and ask the user
 * whether to overwrite. After the work is queued, the handler refreshes the lists and starts a
 * sync of that one engine. Folder-item drags keep their state in canStartDrag, startPoint,
 * fancyCursorYes and fancyCursorNo; the DragOver handlers set the effect that the GiveFeedback
 * handlers turn into one of those two cursors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using ModernApplication = GarraNor.Properties.Resources;
using Window = System.Windows.Window;




namespace GarraNor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Drop of Explorer files onto the file list. The target is the selected sync folder, or
        /// the selected provider's root when no folder is selected. filesListView_DragOver only
        /// offers Copy when one of these selections exists.
        /// </summary>
        private void filesListView_MouseDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var destSyncFolder    = getSelectedSyncFolder();

                StorageProvider provider = null;

                if (destSyncFolder == null)
                {
                    provider = getProviderSelection();
                }
                else
                {
                    provider = destSyncFolder.Provider;
                }

                // FileDrop data is an array of full local paths, one per dropped file or folder.
                var filelist = e.Data.GetData(DataFormats.FileDrop) as string[];
                insertFiles(filelist, destSyncFolder, provider);
                // Marks the drop handled so it does not bubble further to the window's handlers.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Uploads local files and folders, dropped or pasted, into destSyncFolder, or into the
        /// top level of provider's account when destSyncFolder is null.
        /// </summary>
        private void insertFiles(string[] filelist, SyncFolder destSyncFolder, StorageProvider provider)
        {
            // The engine is looked up by the pair of account name and provider name, so each
            // account of a service has its own engine.
            BaseSyncEngine engine = getEngine(provider.AccountName, provider.Name);
            String destKey = null;

            // The provider is chosen by comparing its Name with the static StorageProvider
            // entries. The "as" cast yields null when no folder is selected or the folder is of
            // another type, and then the provider's root key is used; for example, DropBox with no
            // folder gives "/".
            if (provider.Name == StorageProvider.Google.Name)
            {
                GoogleDocsSyncFolder gFolder = destSyncFolder as GoogleDocsSyncFolder;
                destKey = gFolder == null ? "" : gFolder.ResourceId;   //default root folder id

            }
            else if (provider.Name == StorageProvider.BoxNet.Name)
            {
                BoxNetSyncFolder  bFolder = destSyncFolder as BoxNetSyncFolder;
                destKey = bFolder == null ? "0" : bFolder.Id;
            }
            else if (provider.Name == StorageProvider.DropBox.Name)
            {
                DropBoxSyncFolder dbFolder = destSyncFolder as DropBoxSyncFolder;
                destKey = dbFolder == null ? "/" : dbFolder.FolderPath;
            }
            else if (provider.Name == StorageProvider.SugarSync.Name)
            {
                SugarSyncFolder ssFolder = destSyncFolder as SugarSyncFolder;
                // SugarSync has no root fallback here. Without a selected SugarSync folder the
                // user is told to pick one, and nothing is uploaded, synced or refreshed.
                if (ssFolder == null)
                {
                    MessageBox.Show("Please select folder");
                    return;
                }

                destKey = ssFolder == null ? "0" : ssFolder.Id;
            }
            else if (provider.Name == StorageProvider.FTP.Name)
            {
                FTPSyncFolder ftpFolder = destSyncFolder as FTPSyncFolder;
                destKey = ftpFolder == null ? "/" : ftpFolder.FolderPath;
            }
            else
            {
                // An unrecognised provider throws before any file is touched.
                throw new NotImplementedException("filesListView_MouseDrop");
            }

            foreach (var file in filelist)
            {
                // Hidden paths are skipped. Each remaining path may raise an overwrite prompt
                // through CheckInsertFileAndFolder.
                if (!ZalneRioUtility.IsHidden(file))
                    CheckInsertFileAndFolder(engine, file, destKey);
            }
            
            // The sync starts once, after every file has been queued, and the lists are refreshed
            // afterwards.
            StartSyncSingleEngine(engine,true);
            this.refreshAllList();
        }

        /// <summary>
        /// Only file drops from outside the application are accepted here, as Copy, and only when a
        /// target can be resolved from the folder or provider selection. Any other data, including
        /// SyncFolder objects dragged from the folder list, shows None.
        /// </summary>
        private void filesListView_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (getSelectedSyncFolder() == null && getProviderSelection() == null)
                {
                    e.Effects = DragDropEffects.None;
                }
                else
                {
                    e.Effects = DragDropEffects.Copy;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }


        /// <summary>
        /// Maps the current effect to one of the custom drag cursors built at drag start. Besides
        /// plain Move and Copy, the combined Move|Scroll value also counts as droppable here.
        /// </summary>
        private void filesListView_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (e.Effects == DragDropEffects.Move || e.Effects == DragDropEffects.Copy || (e.Effects == (DragDropEffects.Move | DragDropEffects.Scroll)))
            {
                Mouse.SetCursor(fancyCursorYes);
            }
            else
            {
                Mouse.SetCursor(fancyCursorNo);
            }
            // Turning off the default cursors keeps the cursor set above from being replaced by
            // the system drag cursor.
            e.UseDefaultCursors = false;
            e.Handled = true;
        }


        /// <summary>
        /// Arms a possible folder drag. It records where the button went down and subscribes
        /// MouseMove and MouseUp on this item only, so movement is tracked just while the button is
        /// held over it.
        /// </summary>
        private void foldersListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // don't start the drag if it's over the scroll bar/header
            if (isMouseOverScrollBarOrColumnHeader)
            {
                // A press on the scroll bar or column header clears the flag, so a later MouseMove
                // on an item cannot start a drag.
                canStartDrag = false;
                return;
            }

            // start the drag
            canStartDrag = true;
            // The position is taken relative to the root (null argument), matching the
            // GetPosition(null) in dragFarEnough so the two points can be subtracted.
            startPoint = e.GetPosition(null);

            // set up the mouse move and up event handlers
            (sender as ListViewItem).MouseMove += foldersListViewItem_MouseMove;
            (sender as ListViewItem).MouseUp += foldersListViewItem_MouseUp;
           
        }

        /// <summary>
        /// Releasing the button without dragging far enough unhooks both handlers. Later hovering
        /// then does nothing until the next press re-arms it.
        /// </summary>
        private void foldersListViewItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // remove the mouse move and up event handlers
            (sender as ListViewItem).MouseMove -= foldersListViewItem_MouseMove;
            (sender as ListViewItem).MouseUp -= foldersListViewItem_MouseUp;
        }

        /// <summary>
        /// Starts the folder drag once the pointer has moved past the system threshold. It unhooks
        /// the tracking handlers first so a drag cannot start twice, then builds the cursors and
        /// runs the modal DoDragDrop.
        /// </summary>
        private void foldersListViewItem_MouseMove(object sender, MouseEventArgs e)
        {
            
            // the user may have pressed the left mouse button while on a different control.
            // we don't want to accidentally start the drag since they may have clicked something else.
            if (!canStartDrag) return;

            // see if the mouse has moved a minimum distance
            if (!dragFarEnough(e)) return;

            ListViewItem item = (ListViewItem)sender;
            // hook the drag over event
            item.MouseMove -= foldersListViewItem_MouseMove;
            item.MouseUp -= foldersListViewItem_MouseUp;
            // The bound SyncFolder itself becomes the drag data. Drop handlers read it back by its
            // concrete type, such as GoogleDocsSyncFolder or BoxNetSyncFolder.
            SyncFolder dragFolder = item.Content as SyncFolder;
            item.PreviewDragOver += foldersListViewItem_PreviewDragOver;
            item.GiveFeedback += foldersListViewItem_GiveFeedback;

            // Both cursors must exist before DoDragDrop, because GiveFeedback fires during the
            // drag and switches between them.
            fancyCursorYes = getDragDropCursor(dragFolder, true);

            // create the cursor for no drop
            fancyCursorNo = getDragDropCursor(dragFolder, false);
            

            // start the drag drop!
            DragDrop.DoDragDrop(item, dragFolder, DragDropEffects.Move);

            // DoDragDrop blocks until the drop finishes or is cancelled, so the feedback and
            // drag-over handlers are only removed once the drag is over.
            item.GiveFeedback -= foldersListViewItem_GiveFeedback;
            item.PreviewDragOver -= foldersListViewItem_PreviewDragOver;
        }


        /// <summary>
        /// Drop on a single folder item. The cases are checked in order: a dragged Google folder, a
        /// BoxNet folder, a DropBox or FTP folder, local files, and otherwise the files selected in
        /// the file list. Moves need the dragged item and the target to be in the same account.
        /// Dropping an item where it already is does nothing. Every branch that reaches the end
        /// refreshes the lists and syncs the target's engine.
        /// </summary>
        private void foldersListViewItem_PreviewDrop(object sender, DragEventArgs e)
        {
            ListViewItem dropItem = sender as ListViewItem;
            SyncFolder dropFolder = dropItem.Content as SyncFolder;
            // One engine, taken from the target folder's account, is used by every branch,
            // including the move branches, after their account checks.
            BaseSyncEngine engine = getEngine(dropFolder.Provider.AccountName, dropFolder.Provider.Name);

            // Data passed to DoDragDrop as a plain object is stored under its runtime type name.
            // This test therefore matches only when the dragged object is exactly a
            // GoogleDocsSyncFolder.
            if (e.Data.GetDataPresent(typeof(GoogleDocsSyncFolder)))
            {
                var draggedItem = e.Data.GetData(typeof(GoogleDocsSyncFolder)) as GoogleDocsSyncFolder;
                // A cross-account move is refused before any change. sameAccount requires both the
                // account name and the provider name to match.
                if (!this.sameAccount(draggedItem.Provider, dropFolder.Provider))
                {
                    MessageBox.Show(ModernApplication.moveFolderNotSupported, "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                GoogleDocsSyncFolder destFolder = dropFolder as GoogleDocsSyncFolder;
                // Dropping a folder on itself returns at once. That also skips the refresh and the
                // sync and leaves e.Handled unset.
                if (destFolder.ResourceId == draggedItem.ResourceId)
                {
                    return;
                }
                else
                {
                    // Google folder moves call the engine directly without the clash check.
                    // ExistInDestFolder reports no clash for Google in any case.
                    engine.ClientMoveFileAndFolder(draggedItem.ResourceId, destFolder.ResourceId);
                }
            }
            else if (e.Data.GetDataPresent(typeof(BoxNetSyncFolder)))
            {
                var draggedItem = e.Data.GetData(typeof(BoxNetSyncFolder)) as BoxNetSyncFolder;
                if (!this.sameAccount(draggedItem.Provider, dropFolder.Provider))
                {
                    MessageBox.Show(ModernApplication.moveFolderNotSupported, "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                var destFolder = dropFolder as BoxNetSyncFolder;
                if (draggedItem.Id == destFolder.Id)
                {
                    return;
                }
                else
                {
                    // BoxNet moves are keyed by ids. Passing isDir true makes any overwrite prompt
                    // and deletion treat the clashing item as a folder.
                    CheckMoveFileAndFolder(engine, draggedItem.FolderName, true, draggedItem.Id, destFolder.Id);
                }
            }
            // DropBox and FTP folders are both keyed by their path.
            else if (e.Data.GetDataPresent(typeof(DropBoxSyncFolder)) || e.Data.GetDataPresent(typeof(FTPSyncFolder)))
            {
                // The ?? takes whichever of the two formats is present. Both types are SyncFolder,
                // so FolderPath can be read the same way.
                var draggedItem = (e.Data.GetData(typeof(DropBoxSyncFolder)) ?? e.Data.GetData(typeof(FTPSyncFolder))) as SyncFolder;
                if (!this.sameAccount(draggedItem.Provider, dropFolder.Provider))
                {
                    MessageBox.Show(ModernApplication.moveFolderNotSupported, "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                var destFolder = dropFolder;
                // This self-drop test compares paths exactly, while
                // foldersListViewItem_PreviewDragOver ignores case. So a drag differing only in
                // letter case shows None but would reach the move call.
                if (draggedItem.FolderPath == destFolder.FolderPath)
                {
                    return;
                }
                else
                {
                    CheckMoveFileAndFolder(engine, draggedItem.FolderName, true, draggedItem.FolderPath, destFolder.FolderPath);
                }
            }


            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
               // Local files dropped onto a folder item go into that folder, whatever folder is
               // selected in the list.
               var filelist = e.Data.GetData(DataFormats.FileDrop) as string[];

                // The drop target's own key becomes the upload destination. Folders of any other
                // type throw NotSupportedException.
                var destKey = dropFolder is GoogleDocsSyncFolder ? (dropFolder as GoogleDocsSyncFolder).ResourceId
                : (dropFolder is BoxNetSyncFolder ? (dropFolder as BoxNetSyncFolder).Id :

                (dropFolder is DropBoxSyncFolder || dropFolder is FTPSyncFolder ? dropFolder.FolderPath : 
                (dropFolder is SugarSyncFolder ? (dropFolder as SugarSyncFolder).Id  : 
                throw new NotSupportedException())));

                foreach (var file in filelist)
                {
                    if (!ZalneRioUtility.IsHidden(file))
                        CheckInsertFileAndFolder(engine, file, destKey);
                }
            }
            else
            { 
                // Reached when the data matches none of the formats above, which is how a drag
                // from the file list arrives. The files come from filesListView's current
                // selection, not from e.Data.
                foreach(SyncFile file in filesListView.SelectedItems)
                {
                    // Each file is checked on its own. A file from another account shows the
                    // message and the loop moves on to the rest.
                    if (!this.sameAccount(dropFolder.Provider, file.Provider))
                    {
                        MessageBox.Show("Move file between different accounts is not supported. Drag the files to desktop, and upload it back to desired folder.", "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else if (file is GoogleDocsSyncFile)
                    {
                        var destFolder = dropFolder as GoogleDocsSyncFolder;
                        var draggedItem = file as GoogleDocsSyncFile;
                        // A Google file whose ParentId already equals the target's ResourceId is
                        // already in that folder and is skipped.
                        if (draggedItem.ParentId == destFolder.ResourceId)
                        {
                            continue;
                        }
                        else
                        {
                            CheckMoveFileAndFolder(engine, file.FileName, false, draggedItem.ResourceId, destFolder.ResourceId);
                        }
                    }
                    else if (file is BoxNetSyncFile)
                    {
                        var destFolder = dropFolder as BoxNetSyncFolder;
                        var draggedItem = file as BoxNetSyncFile;
                        // BoxNet and SugarSync files record their parent folder id in DirId,
                        // compared with the target folder's Id.
                        if (draggedItem.DirId == destFolder.Id)
                        {
                            continue;
                        }
                        else
                        {
                            CheckMoveFileAndFolder(engine, file.FileName, false, draggedItem.Id, destFolder.Id);

                        }
                    }
                    else if (file is DropBoxSyncFile || file is FTPSyncFile)
                    {
                        var destFolder = dropFolder;
                        var draggedItem = file;
                        // The parent path is rebuilt from FilePath. For example, "/docs/a.txt"
                        // gives "\docs" from GetDirectoryName on Windows, which becomes "/docs"
                        // and equals a target FolderPath of "/docs", so the file is skipped.
                        if (Path.GetDirectoryName(draggedItem.FilePath).Replace('\\','/') == destFolder.FolderPath)
                        {
                            continue;
                        }
                        else
                        {
                            CheckMoveFileAndFolder(engine, file.FileName, false, draggedItem.FilePath, destFolder.FolderPath);
                        }
                    }
                    else if (file is SugarSyncFile)
                    {
                        var destFolder = dropFolder as SugarSyncFolder;
                        var draggedItem = file as SugarSyncFile;
                        if (draggedItem.DirId == destFolder.Id)
                        {
                            continue;
                        }
                        else
                        {
                            CheckMoveFileAndFolder(engine, file.FileName, false, draggedItem.Id, destFolder.Id);
                        }
                    }
                    else
                    {
                        // A selected file of any other type throws, which stops the loop and skips
                        // the refresh and the sync.
                        throw new NotImplementedException();
                    }
                    
                }
            }
            
            this.refreshAllList();
            
            StartSyncSingleEngine(engine, true);

            e.Handled = true;
        }

        /// <summary>
        /// Drag-over for a folder item. It shows None when a folder is dragged onto itself, Move
        /// for any other folder and for file-list drags, and Copy for local files.
        /// </summary>
        private void foldersListViewItem_PreviewDragOver(object sender, DragEventArgs e)
        {

            if (e.Data.GetDataPresent(typeof(GoogleDocsSyncFolder)))
            {
                var item = e.Data.GetData(typeof(GoogleDocsSyncFolder)) as GoogleDocsSyncFolder;
                
                // The target item's Content is cast to the same type as the dragged folder, so
                // their keys can be compared directly.
                if (item.ResourceId == (((ListViewItem)sender).Content as GoogleDocsSyncFolder).ResourceId)
                {
                    e.Effects = DragDropEffects.None;
                }
                else
                {
                    e.Effects = DragDropEffects.Move;
                }

            }
            else if (e.Data.GetDataPresent(typeof(BoxNetSyncFolder)))
            {
                var item = e.Data.GetData(typeof(BoxNetSyncFolder)) as BoxNetSyncFolder;
                if (item.Id == (((ListViewItem)sender).Content as BoxNetSyncFolder).Id)
                {
                    e.Effects = DragDropEffects.None;
                }
                else
                {
                    e.Effects = DragDropEffects.Move;
                }
            }
            else if (e.Data.GetDataPresent(typeof(DropBoxSyncFolder)) || e.Data.GetDataPresent(typeof(FTPSyncFolder)))
            {
                var item = (e.Data.GetData(typeof(DropBoxSyncFolder)) ?? e.Data.GetData(typeof(FTPSyncFolder))) as SyncFolder;
                // The paths are compared ignoring case, so "/Docs" over "/docs" counts as the same
                // folder and shows None.
                if (string.Compare(item.FolderPath, (((ListViewItem)sender).Content as SyncFolder).FolderPath, true) == 0)
                {
                    e.Effects = DragDropEffects.None;
                }
                else
                {
                    e.Effects = DragDropEffects.Move;
                }

            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                // Any other data, such as a drag started from the file list, is assumed to be a
                // move.
                e.Effects = DragDropEffects.Move;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Same cursor mapping as filesListView_GiveFeedback, except that Move|Scroll here gets the
        /// no-drop cursor.
        /// </summary>
        private void foldersListViewItem_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (e.Effects == DragDropEffects.Move || e.Effects == DragDropEffects.Copy)
            {
                Mouse.SetCursor(fancyCursorYes);
            }
            else
            {
                Mouse.SetCursor(fancyCursorNo);
            }
            e.UseDefaultCursors = false;
            e.Handled = true;
        }


        /// <summary>
        /// Drop of local files onto the folder list outside any item. It resolves the target like
        /// filesListView_MouseDrop but works out the key inline. Unlike insertFiles, SugarSync
        /// without a selected folder falls back to "0" instead of prompting.
        /// </summary>
        private void foldersListView_PreviewDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                
              
                var destSyncFolder    = getSelectedSyncFolder();

                StorageProvider provider = null;

                if (destSyncFolder == null)
                {
                    provider = getProviderSelection();
                }
                else
                {
                    provider = destSyncFolder.Provider;
                }


                var filelist = e.Data.GetData(DataFormats.FileDrop) as string[];
                BaseSyncEngine engine = getEngine(provider.AccountName, provider.Name);
                String destKey = null;

                // Root keys when no folder is selected: Google uses "", BoxNet uses "0", DropBox
                // and FTP use "/" and SugarSync uses "0".
                if (provider.Name == StorageProvider.Google.Name)
                {
                    GoogleDocsSyncFolder gFolder = destSyncFolder as GoogleDocsSyncFolder;
                    destKey = gFolder == null ? "" : gFolder.ResourceId;   //default root folder id

                }
                else if (provider.Name == StorageProvider.BoxNet.Name)
                {
                    BoxNetSyncFolder  bFolder = destSyncFolder as BoxNetSyncFolder;
                    destKey = bFolder == null ? "0" : bFolder.Id;
                }
                else if (provider.Name == StorageProvider.DropBox.Name || provider.Name == StorageProvider.FTP.Name)
                {
                    // DropBox and FTP take FolderPath straight from destSyncFolder, without
                    // checking its concrete type.
                    destKey = destSyncFolder == null ? "/" : destSyncFolder.FolderPath;
                }
                else if (provider.Name == StorageProvider.SugarSync.Name)
                {
                    SugarSyncFolder ssFolder = destSyncFolder as SugarSyncFolder;
                    destKey = ssFolder == null ? "0" : ssFolder.Id;
                }
                else
                {
                    throw new NotImplementedException("filesListView_MouseDrop");
                }

                foreach (var file in filelist)
                {
                    if (!ZalneRioUtility.IsHidden(file))
                        CheckInsertFileAndFolder(engine, file, destKey);
                }
                
                // The event is marked handled before the upload is synced.
                e.Handled = true;

                StartSyncSingleEngine(engine,true);;
                this.refreshAllList();
            }
        }

        /// <summary>
        /// Same acceptance rules as filesListView_DragOver: Copy only for Explorer files with a
        /// resolvable target, None otherwise.
        /// </summary>
        private void foldersListView_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (getSelectedSyncFolder() == null && getProviderSelection() == null)
                {
                    e.Effects = DragDropEffects.None;
                }
                else
                {
                    e.Effects = DragDropEffects.Copy;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        private void foldersListView_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (e.Effects == DragDropEffects.Move || e.Effects == DragDropEffects.Copy)

            {
                Mouse.SetCursor(fancyCursorYes);
            }
            else
            {
                Mouse.SetCursor(fancyCursorNo);
            }
            e.UseDefaultCursors = false;
            e.Handled = true;
        }

        /// <summary>
        /// Drop on an account's radio button. Tag holds that account's StorageProvider, and every
        /// operation here targets the account's root. Uploads, folder moves and file moves are all
        /// handled, using the same branch order as foldersListViewItem_PreviewDrop.
        /// </summary>
        private void providerBtn_PreviewDrop(object sender, DragEventArgs e)
        {
            
            RadioButton providerTb = sender as RadioButton;
            StorageProvider destProvider = providerTb.Tag as StorageProvider;
            BaseSyncEngine engine = getEngine(destProvider.AccountName, destProvider.Name);

            String destKey = null;

            // Dropping on an account button always targets that account's root. Google uses "",
            // BoxNet uses "0", DropBox and FTP use "/". For any other provider destKey stays null.
            if (destProvider.Name == StorageProvider.Google.Name)
            {
                destKey = "";
            }
            else if (destProvider.Name == StorageProvider.BoxNet.Name)
            {
                destKey = "0";
            }
            else if (destProvider.Name == StorageProvider.DropBox.Name || destProvider.Name == StorageProvider.FTP.Name)
            {
                destKey = "/";
            }

           


            // Local files are uploaded to the root key chosen above.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
               var filelist = e.Data.GetData(DataFormats.FileDrop) as string[];
                foreach (var file in filelist)
                {
                    if (!ZalneRioUtility.IsHidden(file))
                        CheckInsertFileAndFolder(engine, file, destKey);
                }
            }
            else if (e.Data.GetDataPresent(typeof(GoogleDocsSyncFolder)))
            {
                var draggedItem = e.Data.GetData(typeof(GoogleDocsSyncFolder)) as GoogleDocsSyncFolder;

                if (!this.sameAccount(draggedItem.Provider, destProvider))
                {
                    MessageBox.Show(ModernApplication.moveFolderNotSupported, "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // A Google folder whose ParentId is already the root key "" is left where it is.
                if (draggedItem.ParentId == destKey)
                {
                    return;
                }
                else
                {
                    engine.ClientMoveFileAndFolder(draggedItem.ResourceId, destKey);
                }
            }
            else if (e.Data.GetDataPresent(typeof(BoxNetSyncFolder)))
            {
                var draggedItem = e.Data.GetData(typeof(BoxNetSyncFolder)) as BoxNetSyncFolder;

                if (!this.sameAccount(draggedItem.Provider, destProvider))
                {
                    MessageBox.Show(ModernApplication.moveFolderNotSupported, "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // A BoxNet folder already at the root has DirId "0" and is skipped.
                if (draggedItem.DirId == destKey)
                {
                    return;
                }
                else
                {
                    CheckMoveFileAndFolder(engine, draggedItem.FolderName, true, draggedItem.Id, destKey);
                }
            }
            else if (e.Data.GetDataPresent(typeof(DropBoxSyncFolder)) || e.Data.GetDataPresent(typeof(FTPSyncFolder)))
            {
                var draggedItem = (e.Data.GetData(typeof(DropBoxSyncFolder)) ?? e.Data.GetData(typeof(FTPSyncFolder))) as SyncFolder;

                if (!this.sameAccount(draggedItem.Provider, destProvider))
                {
                    MessageBox.Show(ModernApplication.moveFolderNotSupported, "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // The folder's parent path decides whether it is already at the root. For example,
                // "/a/b" gives "\a", which becomes "/a", and the folder is moved. "/b" gives "\",
                // which becomes "/" and equals destKey, so nothing happens.
                if (Path.GetDirectoryName(draggedItem.FolderPath).Replace('\\', '/') == destKey)
                {
                    return;
                }
                else
                {
                    // DropBox and FTP folder moves to the root call the engine directly, without a
                    // clash check or overwrite prompt.
                    engine.ClientMoveFileAndFolder(draggedItem.FolderPath, destKey);
                }
            }
            else
            {
                // File-list drags bring no usable data, so the files come from the current
                // selection, as in the folder-item drop.
                foreach (SyncFile file1 in filesListView.SelectedItems)
                {
                    if (!this.sameAccount(file1.Provider, destProvider))
                    {
                        MessageBox.Show(ModernApplication.moveFileNotSupported, "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else if (file1 is GoogleDocsSyncFile)
                    {

                        var draggedItem = file1 as GoogleDocsSyncFile;
                        // Google files with an empty ParentId are already at the root and are
                        // skipped silently. The others are moved without a clash check.
                        if (draggedItem.ParentId != "")
                        {
                            engine.ClientMoveFileAndFolder(draggedItem.ResourceId, destKey);
                        }
                    }
                    else if (file1 is BoxNetSyncFile)
                    {
                        var draggedItem = file1 as BoxNetSyncFile;
                        // BoxNet and SugarSync files have no already-at-root test here. They go
                        // straight to the clash check and move.
                        CheckMoveFileAndFolder(engine, file1.FileName, false, draggedItem.Id, destKey);
                    }
                    else if (file1 is DropBoxSyncFile || file1 is FTPSyncFile)
                    {
                        var draggedItem = file1;
                        // On Windows, GetDirectoryName of a root-level path such as "/a.txt" is
                        // "\", so files already at the root are left alone.
                        if (Path.GetDirectoryName(draggedItem.FilePath) != "\\")
                        {
                            CheckMoveFileAndFolder(engine, file1.FileName, false, draggedItem.FilePath, destKey);
                        }
                    }
                    else if (file1 is SugarSyncFile)
                    {
                        var draggedItem = file1 as SugarSyncFile;
                        CheckMoveFileAndFolder(engine, file1.FileName, false, draggedItem.Id, destKey);
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
            }
            this.refreshAllList();
            
            StartSyncSingleEngine(engine, true);;

            e.Handled = true;
        }

        /// <summary>
        /// Provider buttons never show None. Folder drags and unrecognised data get Move, and local
        /// files get Copy.
        /// </summary>
        private void providerBtn_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(SyncFolder)))
            {
                e.Effects = DragDropEffects.Move;
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.Move;
            }
            e.Handled = true;
        }

   
        /// <summary>
        /// Gives no drop effect to any drag that reaches this window-level handler, so areas
        /// without their own drag handler refuse drops.
        /// </summary>
        private void ZalneRioWindow_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Returns true only while the left button is still held and the pointer has moved beyond
        /// the system minimum on at least one axis. For example, with a minimum of 4 on both axes,
        /// a move of 3 right and 5 down returns true because the vertical distance exceeds 4.
        /// </summary>
        private bool dragFarEnough(MouseEventArgs e)
        {
            var currentPoint = e.GetPosition(null);
            var delta = startPoint - currentPoint;

            if ((e.LeftButton == MouseButtonState.Pressed) &&
                ((Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                (Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance)))
            {
                return true;
            }

            return false;
        }


        
        /// <summary>
        /// Builds a drag cursor on a 60 by 60 transparent canvas. The captured current cursor sits
        /// at (3,3), and a 42 by 42 icon at (0,18) is chosen by the data: a file-type icon per file
        /// for a list of files, the provider's icon for a folder, or an add-file icon for the
        /// FileDrop format name. When canDrop is false, a 15 by 15 quit image goes in the top-right
        /// at (45,0). The hotspot (3,3) matches where the captured cursor image was placed, so its
        /// tip stays on the pointer.
        /// </summary>
        private Cursor getDragDropCursor(object obj, bool canDrop)
        {

            var canvas          = new Canvas{ Height = 60, Width = 60, Background = new SolidColorBrush(Colors.Transparent)};
            var cursorImg = UIUtilities.CaptureCursor();
            canvas = UIUtilities.AddImageLayer(cursorImg, canvas, new Size(cursorImg.Width, cursorImg.Height), new Point(3,3));

            if (obj is List<SyncFile>)
            {
                var fileList = obj as List<SyncFile>;
                // Every file's icon is drawn at the same spot, so each one covers the last and
                // only the final file's icon shows.
                foreach (var file in fileList)
                {
                    var typeImg = UIUtilities.GetFileTypeImageFromPath(file.Type);
                    canvas = UIUtilities.AddImageLayer(typeImg, canvas, new Size(42, 42), new Point(0, 18));
                }
                // The count badge appears only for two or more files; one file shows just its
                // icon.
                if (fileList.Count > 1)
                    canvas = UIUtilities.AddNumberingLayer(fileList.Count, canvas);
            }
            else if (obj is SyncFolder)
            {
                var img = UIUtilities.GetImageFromRelativePath((obj as SyncFolder).Provider.ImageIconPath);
                canvas = UIUtilities.AddImageLayer(img, canvas, new Size(42, 42), new Point(0, 18));
            }
            else if (obj.ToString() == DataFormats.FileDrop)
            {
                var typeImg = UIUtilities.GetImageFromRelativePath("Icon/FileType/add file.png");
                canvas = UIUtilities.AddImageLayer(typeImg, canvas, new Size(42, 42), new Point(0, 18));
            }

            if (!canDrop)
            {
                var img = UIUtilities.GetImageFromRelativePath("/ResourceDictionaries/quit.png");
                img.Height = 15;
                img.Width = 15;
                canvas = UIUtilities.AddImageLayer(img, canvas, new Size(img.Width, img.Height), new Point(45, 0));
            }

            return CursorHelper.CreateCursor(canvas, 3, 3);
        }
        /// <summary>
        /// Two providers are the same account only when both the account name and the service name
        /// match. The same account name on two services counts as different accounts.
        /// </summary>
        private bool sameAccount(StorageProvider provider1, StorageProvider provider2)
        {
            if (provider1.AccountName == provider2.AccountName && provider1.Name == provider2.Name)
            {
                
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Returns true when the item should be treated as existing in the destination. In that
        /// case overwrite carries the user's answer, and clashedId holds the existing item's key
        /// when one was found. Engines of other types leave clashedId null and report no clash.
        /// </summary>
        private bool ExistInDestFolder(BaseSyncEngine engine, String name, Boolean isDir, String destId, out Boolean overwrite, out string clashedId)
        {
            clashedId = null;
            if (engine is GoogleSyncEngine)
            {
                // For Google the access token is checked and refreshed, and then no clash is
                // reported in any case, so Google uploads and moves never prompt.
                GoogleSyncEngineToken.GoogleTokenHelper.TokenExpireEventHandler handler = new GoogleSyncEngineToken.GoogleTokenHelper.TokenExpireEventHandler(GoogleSyncEngineToken.GoogleTokenHelper.CheckAndRefreshToken);
                handler.Invoke();
                clashedId = "";
                overwrite = false;
                return false;
            }
            else if (engine is BoxNetSyncEngine)
            {
                var boxengine = engine as BoxNetSyncEngine;
                clashedId = boxengine.BoxNetMetadataStore.FileOrFolderExist(name, destId);
            }
            else if (engine is DropBoxSyncEngine)
            {
                var dropboxengine = engine as DropBoxSyncEngine;
                clashedId = dropboxengine.DropBoxMetadataStore.FileOrFolderExist(name, destId);
            }
            else if (engine is SugarSyncEngine)
            {
                var sugarSyncEngine = engine as SugarSyncEngine;
                clashedId = sugarSyncEngine.SugarSyncMetadataStore.FileOrFolderExist(name, destId);
                // A SugarSync destination that is a workspace entry, with no clashing name, is
                // refused. Returning true with overwrite false makes both callers stop without
                // doing anything.
                if (clashedId == null && sugarSyncEngine.IsWorkSpaceEntry(destId))
                {
                    overwrite = false;
                    MessageBox.Show("You required to drag on to the sync folders");
                    return true;

                }
            }
            else if (engine is FTPSyncEngine)
            {
                var ftpengine = engine as FTPSyncEngine;
                clashedId = ftpengine.FTPMetadataStore.FileOrFolderExist(name, destId);
            }
       
            // A clash always prompts. The text differs for folders and files, and only Yes sets
            // overwrite.
            if (clashedId != null)
            {
                MessageBoxResult result;

                if (isDir)
                {
                    result = System.Windows.MessageBox.Show(String.Format(  GarraNor.Properties.Resources.thereIsAFolder, name),
                                        "Overwrite?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                }
                else
                {
                    result = System.Windows.MessageBox.Show(string.Format(GarraNor.Properties.Resources.thereIsAFile, name),
                                        "Overwrite?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                }

                if (result == MessageBoxResult.Yes)
                {
                    overwrite = true;
                }
                else
                {
                    overwrite = false;
                }
                return true;
            }
            else
            {
                overwrite = false;
                return false;
            }



        }

        /// <summary>
        /// Uploads one local path into destKey. On a clash the user may agree to overwrite: the
        /// existing item is then deleted, looked up as a folder or a file by isDir, and the upload
        /// goes ahead. If the user declines, nothing is uploaded.
        /// </summary>
        private void CheckInsertFileAndFolder(BaseSyncEngine engine, String filePath, string destKey)
        {
            Boolean overwrite = false;
            String clashedId = null;
            // isDir is decided by the local path and also picks which lookup is used for the
            // clashing item.
            Boolean isDir = ZalneRioUtility.IsDirectory(filePath);
            if (ExistInDestFolder(engine, Path.GetFileName(filePath), isDir, destKey, out overwrite, out clashedId))
            {
                if (overwrite == true)
                {
                    if (isDir)
                        engine.ClientDeleteFileAndFolder(engine.GetSyncFolder(clashedId));
                    else
                        engine.ClientDeleteFileAndFolder(engine.GetSyncFile(clashedId));
                }
                else
                {
                    return;
                }

            }

            if (!isDir)
            {
                engine.ClientInsertFile(filePath, destKey);
            }
            else
            {
                // Files are inserted under the raw key, while folders need the destination
                // SyncFolder object resolved from that key.
                engine.ClientInsertFolder(filePath, engine.GetSyncFolder(destKey));
            }



        }


        /// <summary>
        /// Moves sourceId into destId. With no clash the move happens directly. On a clash it
        /// happens only if the user agrees, after the clashing item is deleted. If the user
        /// declines, nothing changes.
        /// </summary>
        private void CheckMoveFileAndFolder(BaseSyncEngine engine, String fileName, Boolean isDir, String sourceId, String destId)
        {
            Boolean overwrite = false;
            String clashedId = null;
            if (ExistInDestFolder(engine, fileName, isDir, destId, out overwrite, out clashedId))
            {
                if (overwrite == true)
                {

                    // The clashing item is deleted before the move. DropBox and FTP key items by
                    // path, so after the move clashedId would name the moved item as well.
                    if (isDir)
                        engine.ClientDeleteFileAndFolder(engine.GetSyncFolder(clashedId));
                    else
                        engine.ClientDeleteFileAndFolder(engine.GetSyncFile(clashedId));

                    engine.ClientMoveFileAndFolder(sourceId, destId);
                }

            }
            else
            {
                engine.ClientMoveFileAndFolder(sourceId, destId);
            }
        }


        /// <summary>
        /// Returns false when folderName already exists under parentFolderId, so a rename can be
        /// refused. Google always returns true without a lookup, and other engine types throw.
        /// </summary>
        private Boolean CheckRenameFileAndFolder(BaseSyncEngine engine, String folderName, String parentFolderId)
        {

            String clashedId = null;
            if (engine is GoogleSyncEngine)
            {
            }
            else if (engine is BoxNetSyncEngine)
            {
                var boxengine = engine as BoxNetSyncEngine;
                clashedId = boxengine.BoxNetMetadataStore.FileOrFolderExist(folderName, parentFolderId);
                if (clashedId != null)
                {
                    return false;
                }
            }
            else if (engine is DropBoxSyncEngine)
            {
                var dropboxengine = engine as DropBoxSyncEngine;
                clashedId = dropboxengine.DropBoxMetadataStore.FileOrFolderExist(folderName, parentFolderId);
                if (clashedId != null)
                {
                    return false;
                }
            }
            else if (engine is SugarSyncEngine)
            {
                var sugarSyncEngine = engine as SugarSyncEngine;
                clashedId = sugarSyncEngine.SugarSyncMetadataStore.FileOrFolderExist(folderName, parentFolderId);
                if (clashedId != null)
                {
                    return false;
                }
            }
            else if (engine is FTPSyncEngine)
            {
                var ftpengine = engine as FTPSyncEngine;
                clashedId = ftpengine.FTPMetadataStore.FileOrFolderExist(folderName, parentFolderId);
                if (clashedId != null)
                {
                    return false;
                }
            }
            else
            {
                throw new NotImplementedException();
            }
            return true;
        }
    }
}
