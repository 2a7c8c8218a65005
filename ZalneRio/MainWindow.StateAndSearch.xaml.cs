using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarraNor
{
    /// <summary>
    /// The window's members that the other parts use: the state bound in MainWindow.xaml, the
    /// folder-creation rule and the search worker.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The label an inline rename replaced with a text box, restored when the rename ends.
        /// </summary>
        public Label LabelForContent { get; set; }

        /// <summary>
        /// The engines whose storage bars the accounts tab shows.
        /// </summary>
        public ObservableCollection<BaseSyncEngine> ProviderInformation
        {
            get { return providerInformation; }
            set
            {
                providerInformation = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ProviderInformation"));
            }
        }

        /// <summary>
        /// The select-all box of the file list: it checks or unchecks every listed file.
        /// </summary>
        public bool SeleactAllDeselect
        {
            get { return selectAllDeselect; }
            set
            {
                selectAllDeselect = value;
                foreach (SyncFile file in syncFiles)
                    file.FileIsChecked = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SeleactAllDeselect"));
            }
        }

        /// <summary>
        /// Whether any account's engine is syncing; false before the engines exist.
        /// </summary>
        private bool enginesAreBusy
        {
            get { return engineList != null && engineList.Any(engine => engine.IsEngineBusy); }
        }

        /// <summary>
        /// A folder needs an account, and a SugarSync folder can only be made inside another
        /// SugarSync folder: the account's top level holds its sync folders.
        /// </summary>
        private bool CanICreateFolder(SyncFolder selectedFolder, StorageProvider provider)
        {
            return provider != null && !(provider.Name == StorageProvider.SugarSync.Name && selectedFolder == null);
        }

        /// <summary>
        /// Opens a found folder, or selects a found file in the list and brings it into view,
        /// opening it when the list does not show it.
        /// </summary>
        private void scrollToFileOrFolder(SearchObject searchObject)
        {
            if (searchObject == null)
                return;
            SyncFolder folder = searchObject.Item as SyncFolder;
            if (folder != null)
            {
                openFolder(folder);
                return;
            }
            SyncFile file = (SyncFile)searchObject.Item;
            if (filesListView.Items.Contains(file))
            {
                filesListView.SelectedItem = file;
                filesListView.ScrollIntoView(file);
            }
            else
                openFiles(new List<SyncFile> { file }, false);
        }

        /// <summary>
        /// Searches the accounts; the argument holds the text, the selected account and the open
        /// folder, read on the window's thread.
        /// </summary>
        private void searchWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] query = (object[])e.Argument;
            List<SyncFile> files;
            List<SyncFolder> folders;
            new SearchManager((string)query[0], (StorageProvider)query[1], (SyncFolder)query[2], engineList).GetSearchResult(out files, out folders);
            e.Result = folders.Select(f => new SearchObject(f, f.FolderName)).Concat(files.Select(f => new SearchObject(f, f.FileName))).ToList();
        }

        /// <summary>
        /// Lists the hits in the search box's drop-down.
        /// </summary>
        private void searchWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            doneSearchRender = true;
            if (e.Error != null)
                return;
            SearchBox.Items.Clear();
            foreach (SearchObject hit in (List<SearchObject>)e.Result)
                SearchBox.Items.Add(new ComboBoxItem { Content = hit });
            SearchBox.IsDropDownOpen = SearchBox.Items.Count > 0;
        }

        /// <summary>
        /// Enter in the search box searches the selected account and folder for its text.
        /// </summary>
        private void SearchBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || searchWorker == null || searchWorker.IsBusy || string.IsNullOrEmpty(SearchBox.Text))
                return;
            doneSearchRender = false;
            searchWorker.RunWorkerAsync(new object[] { SearchBox.Text, getProviderSelection(), getSelectedSyncFolder() });
        }

        /// <summary>
        /// Lists the user's own categories under the button; choosing one filters the files by it.
        /// </summary>
        private void categoryDownBtn_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = new ContextMenu { PlacementTarget = categoryDownBtn };
            foreach (CategoryObject category in categoryManager.GetUserCategoryObjects(Properties.Settings.Default.email))
            {
                MenuItem item = new MenuItem { Header = category.Name, DataContext = category, IsCheckable = true };
                item.Click += customCategoryMenuItem_Click;
                item.Click += Filter_Click;
                menu.Items.Add(item);
            }
            categoryDownBtn.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// A chosen custom category replaces the built-in one: the category radio buttons and the
        /// other custom items are cleared before Filter_Click reads the selection.
        /// </summary>
        private void customCategoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            foreach (object child in fileCategoryPanel.Children)
            {
                if (child is RadioButton)
                    ((RadioButton)child).IsChecked = false;
            }
            foreach (MenuItem item in categoryDownBtn.ContextMenu.Items)
                item.IsChecked = item == sender;
        }

        /// <summary>
        /// Gives the folder of the context menu, and everything in it, the chosen category, or
        /// takes away a category it has.
        /// </summary>
        private void folderCategoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            CategoryObject category = (CategoryObject)item.DataContext;
            SyncFolder folder = (SyncFolder)((ContextMenu)((MenuItem)item.Parent).Parent).Tag;
            string key = folder is GoogleDocsSyncFolder ? ((GoogleDocsSyncFolder)folder).ResourceId
                : folder is BoxNetSyncFolder ? ((BoxNetSyncFolder)folder).Id
                : folder is SugarSyncFolder ? ((SugarSyncFolder)folder).Id
                : folder.FolderPath;
            BaseSyncEngine engine = getEngine(folder.Provider.AccountName, folder.Provider.Name);
            if (item.IsChecked)
                engine.RemoveIndividualCategory(key, category.Id, true);
            else
                engine.SetCategory(key, category.Id, true);
            refreshAllList();
        }

        /// <summary>
        /// The delete button shows while files are selected.
        /// </summary>
        private void filesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            deleteBtn.Visibility = filesListView.SelectedItems.Count > 0 ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
