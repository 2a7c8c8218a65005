/*
 * A settings window that lists the user's registered storage accounts and lets one be removed. It
 * also edits each account's proxy setting and manages the user's categories. The constructor reads
 * the accounts saved for the stored email and turns each row into a StorageProvider. It binds the
 * one observableAccounts collection to both the account list and the proxy combo box. A proxy
 * setting is kept as an '&'-joined key=value string: saveProxySettingBtn_Click builds and stores
 * it, and providersComboBox_SelectionChanged reads it back through GetProxy. Category changes go
 * through CategoryManager on the category file, followed by LoadCategories to rebind the list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace GarraNor
{
    /// <summary>
    /// Interaction logic for SettingPage.xaml
    /// </summary>
    public partial class SettingPage : Window
    {
        /// <summary>
        /// Shared by providersListView and providersComboBox, so removing an account from it
        /// updates both controls.
        /// </summary>
        private ObservableCollectionEx<StorageProvider> observableAccounts;
        /// <summary>
        /// The category file under local application data, with backslashes turned into forward
        /// slashes. Every CategoryManager in this window opens this path.
        /// </summary>
        private string categoryPath = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/").Replace('\\', '/') + "ZalneRio_plus.sdf";
        /// <summary>
        /// Used when deleting a category: each engine drops that category before its database row
        /// is removed.
        /// </summary>
        private List<BaseSyncEngine> engineList;
        /// <summary>
        /// Created once in the constructor. It serves both the account list and the proxy lookups
        /// made when the combo box selection changes.
        /// </summary>
        private SecurityManager securityManager;

        public SettingPage(List<BaseSyncEngine> engineList)
        {
            InitializeComponent();
            this.engineList = engineList;
            observableAccounts = new ObservableCollectionEx<StorageProvider>();
            // Both branches give the same ZalneRio folder under local application data.
            string localAppPath = System.Environment.Is64BitOperatingSystem ?
                               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/" :
                               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/";
            securityManager = new SecurityManager(localAppPath);
            // One row per registered account for the email saved in the application settings.
            DataTable accounts = securityManager.GetRegisteredAccountDetails(Properties.Settings.Default.email);

            foreach (DataRow row in accounts.Rows)
            {
                // The row's provider column is matched against the known provider names. A row
                // whose name matches none leaves provider null and is skipped below.
                var providerName = row["provider"].ToString();
                StorageProvider provider = null;
                if (providerName == StorageProvider.Google.Name)
                {
                    provider = StorageProvider.GetNewProvider(StorageProvider.Google);
                }
                else if (providerName == StorageProvider.DropBox.Name)
                {
                    provider = StorageProvider.GetNewProvider(StorageProvider.DropBox);
                }
                else if (providerName == StorageProvider.BoxNet.Name)
                {
                    provider = StorageProvider.GetNewProvider(StorageProvider.BoxNet);
                }
                else if (providerName == StorageProvider.SugarSync.Name)
                {
                    provider = StorageProvider.GetNewProvider(StorageProvider.SugarSync);
                }
                else if (providerName == StorageProvider.FTP.Name)
                {
                    // Only FTP accounts read the ipaddress column.
                    provider = StorageProvider.GetNewProvider(StorageProvider.FTP);
                    provider.IpAddress = row["ipaddress"].ToString();
                }

                if (provider != null)
                {
                    // The username becomes AccountName. Together with the provider Name, it is the
                    // key that GetProxyString and the engine lookups use.
                    provider.AccountName = row["username"].ToString();
                    provider.DisplayName = row["displayname"].ToString();
                    observableAccounts.Add(provider);
                }
            }
            providersListView.ItemsSource = observableAccounts;
        }

        private void closeBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        private void RemoveAccountBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Removal works on exactly one selected account.
            if (providersListView.SelectedItems.Count == 1)
            {
                var yesNoCancel = System.Windows.MessageBox.Show(GarraNor.Properties.Resources.removeAccountConfirmation1, GarraNor.Properties.Resources.cont, MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                if (yesNoCancel == MessageBoxResult.Yes && yesNoCancel == MessageBoxResult.Yes)
                {
                    // The owning MainWindow does the removal. The row leaves the list only when
                    // RemoveAccount reports success, so a failed removal stays visible.
                    MainWindow main = this.Owner as MainWindow;
                    object obj = this.providersListView.SelectedItem;
                    bool isRemoved = main.RemoveAccount(obj as StorageProvider);
                    if (isRemoved)
                    {
                        observableAccounts.Remove(obj as StorageProvider);
                    }
                }
            }
            else if (providersListView.SelectedItems.Count == 0 || providersListView.SelectedItems.Count > 1 )
            {
                System.Windows.MessageBox.Show(GarraNor.Properties.Resources.SETTINGS_MSG001);
            }
        }

        /// <summary>
        /// Binds the combo box to the same collection as the account list once the box loads.
        /// </summary>
        private void providersComboBox_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            providersComboBox.ItemsSource = observableAccounts;
        }

        private void saveProxySettingBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            StorageProvider account = this.providersComboBox.SelectedItem as StorageProvider;
            // Stays -1 only if no radio button is checked. The saved string is then
            // "&proxytpe=-1".
            int proxytype = -1;
            if (account == null)
            {
                System.Windows.MessageBox.Show(GarraNor.Properties.Resources.noProviderSelected);
                return;
            }

            string proxySetting = "";

            if ((bool)this.noProxyBtn.IsChecked)
            {
                proxySetting = "";
                proxytype = 1;
            }
            else if ((bool)this.autoProxyBtn.IsChecked)
            {
                proxySetting = "";
                proxytype = 2;
            }
            else if ((bool)this.manualProxyBtn.IsChecked)
            {
                // The combo box index is stored as a number, and GetProxy reads it back with
                // int.Parse.
                string type = "type=" + this.proxyTypeCBox.SelectedIndex;
                string server = "&server=" + this.serverUriTBox.Text;
                // A non-integer port gives "&port=8080", e.g. for "abc"; the checks below then
                // keep such a setting from being saved.
                string port = "&port=" + (ZalneRioUtility.IsInteger(this.portTBox.Text) ? this.portTBox.Text : "8080");
                // Escaped, so an '&' or '=' in them does not end the value early.
                string user = "&username=" + Uri.EscapeDataString(this.usernameTBox.Text);
                string pass = "&password=" + Uri.EscapeDataString(this.passwordTBox.Text);
                proxytype = 3;  
                proxySetting = type + server + port + user + pass;
            }
            proxySetting = proxySetting + "&proxytpe=" + proxytype.ToString();
            string localAppPath = System.Environment.Is64BitOperatingSystem ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/" : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/";

            SecurityManager sManager = new SecurityManager(localAppPath);

            // The port is checked only for a manual proxy; no proxy and auto-detect store none.
            if (proxytype == 3 && portTBox.Text == "")
            {
                System.Windows.MessageBox.Show("Port number cannot be empty");
                return;
            }

            // More than five characters is refused, so "123456" is rejected, while a five-digit
            // value such as "99999" passes this check.
            if (proxytype == 3 && portTBox.Text.Length > 5)
            {
                System.Windows.MessageBox.Show("Entered port number is not supported.");
                return;
            }

            if (proxytype == 3)
            {
                // charValidation only shows a message and does not stop the save by itself.
                charValidation(portTBox.Text);
                // A port that is not a number is not saved.
                if (!ZalneRioUtility.IsInteger(portTBox.Text))
                    return;
            }

            // Stores the built string against the selected account. GetProxy later parses the same
            // format.
            sManager.UpdateProxy(account, proxySetting);

        }

        /// <summary>
        /// The category list is filled when its view loads.
        /// </summary>
        private void categoryListView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.LoadCategories();
        }

        private void deleteBtn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Any exception in the lookup, delete or reload is shown as a message box instead of
            // propagating.
            try
            {
                // The sender is the Image inside an item template. Its TemplatedParent is the
                // ListViewItem, whose Content is the CategoryObject.
                var deleteBtn = sender as Image;
                var listViewItem = deleteBtn.TemplatedParent as ListViewItem;
                var category = listViewItem.Content as CategoryObject;
                var choice = System.Windows.MessageBox.Show(string.Format(GarraNor.Properties.Resources.sureDeleteCategory, category.Name), GarraNor.Properties.Resources.removeCategory, MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                // Only Yes continues; No and Cancel leave the category untouched.
                if (choice == MessageBoxResult.No) return;
                else if (choice == MessageBoxResult.Cancel) return;

                if (category != null)
                {
                    // Each engine first drops the category from its own data. Then the database
                    // row is deleted and the list is reloaded from the database.
                    foreach (var engine in engineList)
                    {
                        engine.RemoveAllCategoryOf(category.Id);
                    }
                    var categoryManager = new CategoryManager(categoryPath);
                    categoryManager.DeleteCategory(category.Id);

                    LoadCategories();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        private void renameBtn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var renameBtn = sender as Image;

            var listViewItem = renameBtn.TemplatedParent as ListViewItem;
            var label = UIUtilities.FindVisualChild<Label>(listViewItem);
            // A TextBox in the label means a rename is already under way, so a second click does
            // nothing.
            if (label.Content is TextBox)
            {
                return;
            }

            var renameTBox = new TextBox();
            renameTBox.Focusable = true;
            renameTBox.KeyDown += new KeyEventHandler(renameTBox_KeyDown);
            renameTBox.Width = 300;
            // The Tag carries the ListViewItem so that renameTBox_KeyDown can find the category
            // being renamed.
            renameTBox.Tag = listViewItem;
            renameTBox.Text = label.Content.ToString();
            // Keyboard focus is given once the box has loaded into the item.
            renameTBox.Loaded += new RoutedEventHandler(renameTBox_Loaded);
            renameTBox.ToolTip = "Please press 'Enter' to save after editing.";
            label.Content = renameTBox;
        }

        private void renameTBox_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(sender as TextBox);
            // Hooks a click on CategorySettings so that clicking elsewhere ends the edit. That
            // handler unhooks itself.
            CategorySettings.MouseLeftButtonUp += new MouseButtonEventHandler(CategorySettings_MouseLeftButtonUp);
        }

        void renameTBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves and Escape cancels; other keys just type into the box.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                var renameTBox = sender as TextBox;
                var listViewItem = renameTBox.Tag as ListViewItem;
                var category = listViewItem.Content as CategoryObject;
                var categoryManager = new CategoryManager(categoryPath);
                try
                {
                    // An invalid name shows its message and leaves the text box open for
                    // correction.
                    if (!CategoryNameValidation(renameTBox.Text))
                    {
                        return;
                    }
                    // After the rename, LoadCategories rebinds the list to fresh data from the
                    // database.
                    categoryManager.RenameCategory(renameTBox.Text, category.Id);
                    var label = UIUtilities.FindVisualChild<Label>(listViewItem);
                    LoadCategories();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, "Too long", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Cancelling drops the outside-click handler. Refreshing the default view redraws
                // the items with their stored names, discarding the text box.
                CategorySettings.MouseLeftButtonUp -= CategorySettings_MouseLeftButtonUp;
                var idList = categoryListView.ItemsSource as List<CategoryObject>;
                var defaultView = CollectionViewSource.GetDefaultView(idList);
                defaultView.Refresh();
            }
        }

        #region proxy=================================

        private void providersComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            StorageProvider account = this.providersComboBox.SelectedItem as StorageProvider;
            if (account == null)
            {
                return;
            }

            // Looks up the stored string by the account's AccountName and provider Name.
            string proxySetting = this.securityManager.GetProxyString(account.AccountName, account.Name);
            int type, port;
            string server, username, password, proxytype;

            GetProxy(proxySetting, out type, out server, out port, out username, out password, out proxytype);

            // "1" means no proxy and "2" means auto-detect. Anything else fills the manual fields,
            // including "-1" when no string is stored, in which case GetProxy's defaults apply:
            // type 0, empty server text and port 8080.
            if (string.Compare(proxytype, "1") == 0)
            {
                this.noProxyBtn.IsChecked = true;
            }
            else if (string.Compare(proxytype, "2") == 0)
            {
                this.autoProxyBtn.IsChecked = true;
            }
            else
            {
                this.manualProxyBtn.IsChecked = true;
                this.proxyTypeCBox.SelectedIndex = type;
                this.serverUriTBox.Text = server;
                this.portTBox.Text = port.ToString();
                this.usernameTBox.Text = username;
                this.passwordTBox.Text = password;

                // The require-password box follows whether a username was stored.
                if (string.IsNullOrEmpty(username))
                {
                    this.requirePasswordCBox.IsChecked = false;
                }
                else
                {
                    this.requirePasswordCBox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Parses a string in the format built by saveProxySettingBtn_Click into its parts. Missing
        /// keys keep their defaults.
        /// </summary>
        protected void GetProxy(string proxySetting, out int type, out string server, out int port, out string username, out string password, out string proxytype)
        {
            // These defaults apply when the string is null or empty: port 8080 and proxytype "-1".
            type = 0;
            server = null;
            port = 8080;
            username = null;
            password = null;
            proxytype = "-1";
            if (!string.IsNullOrEmpty(proxySetting))
            {
                // The username and password are stored escaped, so an '&' or '=' in them stays.
                // "&proxytpe=1" splits into "" and "proxytpe=1", and the empty item matches no
                // case.
                string[] tmp = proxySetting.Split('&');
                server = "";
                port = 80;
                foreach (var item in tmp)
                {
                    string[] keyvalue = item.Split('=');
                    switch (keyvalue[0])
                    {
                        case "type":
                            type = int.Parse(keyvalue[1]);
                            break;
                        case "server":
                            if (keyvalue[1].Contains("http://") || keyvalue[1].Contains("http:\\"))
                            {
                                server = keyvalue[1].Substring(7);
                            }
                            else if (keyvalue[1].Contains("https://") || keyvalue[1].Contains("https:\\"))
                            {
                                server = keyvalue[1].Substring(8);
                            }
                            else
                            {
                                server = keyvalue[1];
                            }
                            break;
                        case "port":
                            port = int.Parse(keyvalue[1]);
                            break;
                        case "username":
                            if (keyvalue[1] == null) break;
                            username = Uri.UnescapeDataString(keyvalue[1]);
                            break;
                        case "password":
                            if (keyvalue[1] == null) break;
                            password = Uri.UnescapeDataString(keyvalue[1]);
                            break;
                        case "proxytpe":
                            if (keyvalue[1] == null) break;
                            proxytype = keyvalue[1];
                            break;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Fires once per rename: it unhooks itself, then refreshes the view so any open text box
        /// is replaced by the stored name.
        /// </summary>
        private void CategorySettings_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CategorySettings.MouseLeftButtonUp -= new MouseButtonEventHandler(CategorySettings_MouseLeftButtonUp);
            var idList = categoryListView.ItemsSource as List<CategoryObject>;
            var defaultView = CollectionViewSource.GetDefaultView(idList);
            defaultView.Refresh();
        }

        /// <summary>
        /// Reads the categories of the email saved in the settings and binds them to the list,
        /// replacing the previous items.
        /// </summary>
        private void LoadCategories()
        {
            var categoryManager = new CategoryManager(categoryPath);
            var categories = categoryManager.GetUserCategoryObjects(Properties.Settings.Default.email);
            categoryListView.ItemsSource = categories;
        }

        /// <summary>
        /// An empty name is rejected first, then any name that either utility check flags. Each
        /// failure shows its own message and returns false.
        /// </summary>
        private bool CategoryNameValidation(string CategoryName)
        {
            if (string.IsNullOrEmpty(CategoryName))
            {
                System.Windows.MessageBox.Show(GarraNor.Properties.Resources.CategoryCannotBlank);
                return false;
            }
            if (ZalneRioUtility.ContainInvalidChar(CategoryName) || ZalneRioUtility.FolderContainsAnyInvalidCharacter(CategoryName))
            {
                System.Windows.MessageBox.Show(GarraNor.Properties.Resources.CategoryIllegarCharacter);
                return false;
            }
                    
            return true;
        }     

        /// <summary>
        /// Counts characters for which char.IsNumber is false. If there are any, it shows a single
        /// message; it returns nothing to the caller.
        /// </summary>
        public void  charValidation(string s)
        {
            int length = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (!char.IsNumber(s[i]))
                {
                    length = length + 1;
                }
            }
            if (length != 0)
            {
                System.Windows.MessageBox.Show("Please enter only numeric values for port number.");
            }
           
        }
    }
}
