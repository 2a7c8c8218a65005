/*
 * Runs a WPF dialog that adds or updates one storage account for Google, Dropbox, SugarSync or
 * FTP, storing it for the user whose email is in the application settings. The constructor shapes
 * the form for the chosen provider. The Add button checks the input on the UI thread, then hands
 * username, password, IP address and SSL flag to a BackgroundWorker. The worker validates the
 * credentials with the provider, then saves them through SecurityManager. On success it closes the
 * dialog with DialogResult true; on failure it leaves the dialog open with an error message.
 */
using System;
using System.ComponentModel;

using System.Windows;
using Google.GData.Documents;

using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;
using AppLimit.CloudComputing.SharpBox;
using System.Threading;
using System.Windows.Threading;
using System.Data;
using p = GarraNor.Properties;


namespace GarraNor
{
    public partial class AddNewAccount : Window
    {
        StorageProvider provider;
        SecurityManager securityManager;
        public bool invalid = false;
        /// <summary>
        /// complete is never signalled or waited on in this class.
        /// </summary>
        ManualResetEvent complete = new ManualResetEvent(false);
        BackgroundWorker insertUpdateWorker;

      
       /// <summary>
       /// Used only for new accounts, to register the account with the sign-on service after it has
       /// been saved locally.
       /// </summary>
       SingleSignOn.SingleSignOnClient client =
      new SingleSignOn.SingleSignOnClient();
        /// <summary>
        /// The constructor receives the provider chosen by the caller. Its Name selects the icon
        /// and whether the FTP-only fields appear.
        /// </summary>
        public AddNewAccount(StorageProvider provider)
        {
            InitializeComponent();
            usernameTbox.Focus();
            // The IP address and SSL controls start hidden, and only the FTP branch below shows
            // them. addAccountBtn_Click relies on this: it asks for an IP address only when that
            // box is visible.
            txtIPAddress.Visibility = Visibility.Hidden;
            lblIPAddress.Visibility = Visibility.Hidden;
            lblSSL.Visibility = Visibility.Hidden ;
            chkSSL.Visibility = Visibility.Hidden ;

            if (provider.Name == StorageProvider.Google.Name)
            {
                providerIcon.Source = UIUtilities.GetImageSourceFromRelativePath("Icon/Providers/largeProvider/Google.png");
            }
            else if (provider.Name == StorageProvider.DropBox.Name)
            {
                providerIcon.Source = UIUtilities.GetImageSourceFromRelativePath("Icon/Providers/largeProvider/dropbox.png");


            }
            else if (provider.Name == StorageProvider.SugarSync.Name)
            {
                providerIcon.Source = UIUtilities.GetImageSourceFromRelativePath("Icon/Providers/sugarsync.png");
            }
            else if (provider.Name == StorageProvider.FTP.Name)
            {
                providerIcon.Source = UIUtilities.GetImageSourceFromRelativePath("Icon/Providers/ftp.png");
                // For FTP the form swaps in an FTP username label and header text, shows the
                // address and SSL fields, and hides the registration hyperlink, because there is
                // no sign-up page to open.
                usernameLabel.Content = p.Resources.username;
                InstrcldheaderlabelContent.Visibility = Visibility.Visible;
                InstrcldheaderlabelContent.Text = "Please Specify  FTP Credentials";
                txtIPAddress.Visibility = Visibility.Visible;
                lblIPAddress.Visibility = Visibility.Visible;
                lblSSL.Visibility = Visibility.Visible;
                chkSSL.Visibility = Visibility.Visible;
                txtblhyperlnk.Visibility = Visibility.Hidden;
               

            }

            // From here on, the dialog, the worker and the validation all use the instance
            // returned by GetNewProvider, not the constructor argument. AccountName is later set
            // on that instance before RegisterAccount.
            this.provider = StorageProvider.GetNewProvider(provider);

            // IsAlreadyPresented opens a SecurityManager on the same
            // LocalApplicationData/ZalneRio/ folder.
            securityManager = new SecurityManager(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/");
            // The worker is created once and reused. The Add button is disabled while it runs,
            // which stops RunWorkerAsync from being called while the worker is still busy.
            insertUpdateWorker = new BackgroundWorker();
            insertUpdateWorker.DoWork += new DoWorkEventHandler(insertUpdateWorker_DoWork);
            insertUpdateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(insertUpdateWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// Runs on every way out of DoWork, whether it succeeds, fails or returns early, so the
        /// user can always retry after an error.
        /// </summary>
        void insertUpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            addAccountBtn.IsEnabled = true;
        }

        void insertUpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            {
                // The argument is the four-element array built in addAccountBtn_Click: username,
                // password, IP text, and the SSL check state as "True" or "False". bool.Parse
                // accepts those values.
                string[] args = e.Argument as string[];
                string username = args[0];
                string password = args[1];
                // Accounts are grouped under the email kept in application settings. The same
                // value keys both the local store and the sign-on service call.
                string email = Properties.Settings.Default.email;
                string ipaddress = null;
                string isSSL = null;

                // The IP address and SSL flag are read only for FTP. For other providers they stay
                // null, and validateWithProvider ignores them.
                if (provider.Name == "FTP")
                {
                    ipaddress = args[2];
                    isSSL = args[3];
                }


                // Whether to update or insert is decided before validation, by asking the local
                // store if this username, provider and email already exist.
                bool exist = securityManager.Exist(username, provider, email);
                byte[] token = null;
                try
                {
                    validateWithProvider(username, password, provider, ref token, ipaddress, isSSL);
                }
                catch (InvalidUsernamePasswordException)
                {
                    // Wrong credentials first clear the "please wait" text and then show a
                    // provider-specific message box. The worker ends without saving, so the dialog
                    // stays open.
                    errorLabel.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        new Action(delegate()
                        {
                            this.errorLabel.Content = "";
                        }));

                    if (provider.Name == StorageProvider.FTP.Name)
                    {
                        MessageBox.Show(p.Resources.wrongUsernameAndPassword, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                    else
                    {
                        MessageBox.Show(p.Resources.wrongCloudUsernameAndPassword, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                  
                    return;
                }
                catch (OfflineException)
                {
                    errorLabel.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        new Action(delegate()
                        {
                            this.errorLabel.Content = p.Resources.unableConnectToServer;
                        }));
                    return;
                }
                catch (Exception)
                {
                    // Anything other than the two mapped exceptions ends up here. Because the
                    // Dropbox branch maps none of its errors, every Dropbox failure shows this
                    // generic message.
                    errorLabel.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        new Action(delegate()
                        {
                            this.errorLabel.Content = "Unable to authorize with the provider.";
                        }));
                    return;
                }

                // Only FTP can go on without a token, because its validation never sets one. For
                // Google and SugarSync, if no token comes back, nothing is saved and the dialog is
                // not closed.
                if (token != null || provider.Name == "FTP")
                {
                 
                    try
                    {
                        // FTP updates also store the address, the parsed SSL flag and the email.
                        // Other providers update with a trailing empty string in their place.
                        if (exist)
                        {
                            if (provider.Name == "FTP")
                            {
                                securityManager.UpdateAccount(username, password, provider, token, ipaddress, bool.Parse(isSSL), email);
                               
                            }
                            else
                            {
                                securityManager.UpdateAccount(username, password, provider, token, "");
                            }

                            MessageBox.Show(p.Resources.accountUpdatedSuccessfully, "", MessageBoxButton.OK, MessageBoxImage.None);
                        }
                        else
                        {
                            // In this branch the account name must be set on the provider before
                            // RegisterAccount is called, and registration happens before the local
                            // insert.
                            provider.AccountName = username;
                            ZalneRioUtility.RegisterAccount(provider);
                            if (provider.Name == "FTP")
                            {
                                string connectionID = string.Empty;
                                connectionID = username;

                                token = System.Text.Encoding.ASCII.GetBytes(ipaddress);
                                
                                // The FTP insert also stores the address, the SSL flag, the email,
                                // the username as connection ID and DateTime.MinValue. Other
                                // providers store only the token, the email and the connection ID.
                                securityManager.InsertAccount(username, password, provider, token, ipaddress, bool.Parse(isSSL), email, connectionID, DateTime.MinValue);

                            }
                            else
                            {
                                string connectionID = string.Empty;
                                connectionID = username;
                                
                                securityManager.InsertAccount(username, password, provider, token, email, connectionID);

                            }
                            
                            // Any failure in the remote registration is swallowed, so the account
                            // already saved locally is still reported as added. The password is
                            // encrypted and sent only for FTP; other providers send an empty
                            // string.
                            try
                            {
                                string encryptedStr = string.Empty;
                                if (provider.Name == "FTP")
                                {
                                    encryptedStr = ZalneRioUtility.Encrypt(password);
                                }
                                client.AddCloudAccount("Desktop" + Guid.NewGuid().ToString(),provider.AccountName , provider.Name, ZalneRioUtility.GetStringFromBytes(token), encryptedStr, DateTime.UtcNow, email,1,false,DateTime.UtcNow.AddDays(1));
                            }
                            catch (Exception)
                            { }
                            MessageBox.Show(p.Resources.accountAddedSuccessfully, "", MessageBoxButton.OK, MessageBoxImage.None);

                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the update or insert steps lands here, including from
                        // bool.Parse or RegisterAccount. The dialog stays open and shows why.
                        errorLabel.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                            new Action(delegate()
                            {
                                this.errorLabel.Content = ex.Message;
                            }));
                        return;
                    }

                    // Runs on the UI thread at Send priority: it sets DialogResult to true, which
                    // tells the caller the account was saved, and then closes the window.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                        new Action(delegate()
                        {
                            this.DialogResult = true;
                            this.Close();
                        }));
                }

            }
        }

        /// <summary>
        /// The checks run in this order: empty username, empty password, an account already listed
        /// for this provider, and a missing FTP address. Only if all pass are the email rules
        /// applied and the worker started. Each failure shows a message and leaves the button
        /// enabled.
        /// </summary>
        private void addAccountBtn_Click(object sender, RoutedEventArgs e)
        {  
            if (String.IsNullOrEmpty(usernameTbox.Text))
            {
                if (this.provider.Name == StorageProvider.FTP.Name)
                {
                    errorLabel.Content = p.Resources.FTPusernameCannotLeftEmpty;
                }

                else
                {
                    errorLabel.Content = p.Resources.usernameCannotLeftEmpty;
                }
              
            }

            else if (String.IsNullOrEmpty(passwordTBox.Password))
            {
                errorLabel.Content = p.Resources.passwordCannotLeftEmpty;
            }

            else if (IsAlreadyPresented(usernameTbox.Text))
            {
                System.Windows.MessageBox.Show(p.Resources.AccountAlreadyPresented);
            }
            else if (txtIPAddress.Visibility == System.Windows.Visibility.Visible && txtIPAddress.Text == string.Empty)
            {
                System.Windows.MessageBox.Show("Please enter IP address.");
            }
            else
            {
                if (this.provider.Name == StorageProvider.Google.Name || this.provider.Name == StorageProvider.FTP.Name)
                {
                    // Google and FTP accept a username without "@". They reject one that starts
                    // with "@" or has more than one. For example, "alice" and "a@b" pass, while
                    // "@b" and "a@b@c" fail.
                    if (usernameTbox.Text.IndexOf("@") == 0 || CountInEmail(usernameTbox.Text) > 1)
                    {
                        System.Windows.MessageBox.Show("Wrong email format");
                        return;

                    }

                    addAccountBtn.IsEnabled = false;
                    errorLabel.Content = p.Resources.pleaseWait;
                    insertUpdateWorker.RunWorkerAsync(new string[] { usernameTbox.Text, passwordTBox.Password,txtIPAddress.Text,chkSSL.IsChecked.Value.ToString()});
                   


                }
                else if (this.provider.Name != StorageProvider.Google.Name)
                {
                    // Every other provider needs at least one character other than "@", then "@",
                    // then at least one more character. "a@b" matches, but "ab" and "@b" do not.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(usernameTbox.Text, @"(?<user>[^@]+)@(?<host>.+)"))
                    {
                        System.Windows.MessageBox.Show("Wrong email format");
                        return;

                    }

                    addAccountBtn.IsEnabled = false;
                    errorLabel.Content = p.Resources.pleaseWait;
                    insertUpdateWorker.RunWorkerAsync(new string[] { usernameTbox.Text, passwordTBox.Password, txtIPAddress.Text, chkSSL.IsChecked.Value.ToString()});
                }

            }
        }

        /// <summary>
        /// Counts every '@' in the string, so the result is zero for an empty string.
        /// </summary>
        private int CountInEmail(string username)
        {
            int count = 0;
            foreach (char ch in username)
            {
                if (ch == '@')
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Reports true when a registered account for the current settings email has the same
        /// provider name and username. Both comparisons ignore case and surrounding spaces, so "
        /// Alice@x " matches "alice@x". A null or empty table gives false.
        /// </summary>
        private bool IsAlreadyPresented(string emailid)
        {
            // This builds the same LocalApplicationData folder as the constructor, but replaces
            // backslashes with forward slashes and opens a separate SecurityManager.
            string localZalneRiofolder = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/").Replace('\\', '/');
            SecurityManager securityManager = new SecurityManager(localZalneRiofolder);
            DataTable registeredAccountTable = securityManager.GetRegisteredAccountDetails(Properties.Settings.Default.email);
            if (registeredAccountTable != null)
            {
                if (registeredAccountTable.Rows.Count > 0)
                {
                    foreach (DataRow registeredAccountRow in registeredAccountTable.Rows)
                    {
                        if (string.Compare(registeredAccountRow["provider"].ToString().Trim(), this.provider.Name.Trim(), true) == 0)
                        {
                            if (string.Compare(registeredAccountRow["username"].ToString().Trim(), emailid.Trim(), true) == 0)
                            {
                                return true;
                            }
                        }

                    }

                }
                return false;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// The method fills token on success, or throws. InvalidUsernamePasswordException means
        /// rejected credentials. OfflineException, for Google and SugarSync, means any other
        /// failure. The Dropbox branch throws whatever the library throws.
        /// </summary>
        private void validateWithProvider(string username, string password,
            StorageProvider provider, ref byte[] token, string ipaddress, string isSSL)
        {
            if (provider.Name == StorageProvider.Google.Name)
            {

                try
                {
                    // Google validation uses a ClientLogin token. An InvalidCredentialsException
                    // becomes a wrong-password error, and every other exception is reported as
                    // being offline.
                    DocumentsService service = new DocumentsService("ZalneRio");
                    service.setUserCredentials(username, password);
                    string validToken = service.QueryClientLoginToken();

                        if (!string.IsNullOrEmpty(validToken))
                        {
                            token = ZalneRioUtility.GetByte(validToken);
                        }
                  
                }
                catch (Exception exc)
                {
                    if (exc is Google.GData.Client.InvalidCredentialsException)
                    {
                        throw new InvalidUsernamePasswordException();
                    }
                    else
                    {
                        throw new OfflineException();
                    }
                }
            }
            else if (provider.Name == StorageProvider.DropBox.Name)
            {
                // Dropbox ignores the typed username and password. It gets a request token, opens
                // the authorization page in the browser, and waits on a modal message box until
                // the user clicks OK. Only then is the request token exchanged for an access
                // token.
                DropBoxConfiguration dropBoxConfiguration = null;

                dropBoxConfiguration = DropBoxConfiguration.GetStandardConfiguration();

                dropBoxConfiguration.APIVersion = DropBoxAPIVersion.V1;

                DropBoxRequestToken requestToken =
                          DropBoxStorageProviderTools.GetDropBoxRequestToken(dropBoxConfiguration,
                             DropboxConstants.APIKEY,
                             DropboxConstants.APPSECRET);

            



                string strUrlForAuthorize =
                    DropBoxStorageProviderTools.GetDropBoxAuthorizationUrl(dropBoxConfiguration, requestToken);
                MessageBox.Show("Click 'OK' to open browser and allow ZalneRio to access Dropbox.", "ZalneRio Message");
                System.Diagnostics.Process.Start(strUrlForAuthorize);

                MessageBox.Show("Please click on 'OK' after authorization.", "ZalneRio Message");    

                ICloudStorageAccessToken accessToken =
                    DropBoxStorageProviderTools.ExchangeDropBoxRequestTokenIntoAccessToken(dropBoxConfiguration,
                    DropboxConstants.APIKEY,
                    DropboxConstants.APPSECRET,
                    requestToken);

                // open the storage and discover the root directory


                CloudStorage storage = new CloudStorage();

                // The storage is opened with the new access token. That token is serialized into
                // the byte array that gets stored, and the storage is closed afterwards.
                storage.Open(dropBoxConfiguration, accessToken);

                using (System.IO.Stream accessTokenSerialized =
               storage.SerializeSecurityToken(accessToken))
                    token = ZalneRioUtility.GetByte(accessTokenSerialized);
                storage.Close();
            }
            else if (provider.Name == StorageProvider.SugarSync.Name)
            {
                string accessKey = "YOUR_SUGARSYNC_ACCESS_KEY";
                string privateKey = "YOUR_SUGARSYNC_PRIVATE_KEY";
                string appID = "YOUR_SUGARSYNC_APP_ID";
                try
                {

                    string validToken = null;

                    SSClient.Net.SugarSync.SugarSyncClient sugarSyncClient = new SSClient.Net.SugarSync.SugarSyncClient(username, password, accessKey, privateKey, appID);
                    // A failed authentication throws Google's InvalidCredentialsException on
                    // purpose, so the shared catch below maps it to a wrong-password error. The
                    // refresh token is read from the client's static self instance.
                    bool isAuthorized = sugarSyncClient.Authenticate();

                    if (isAuthorized == true)
                    {
                        validToken = SSClient.Net.SugarSync.SugarSyncClient.self.RefreshToken;
                    }
                    else
                    {
                        throw new Google.GData.Client.InvalidCredentialsException();
                    }




                    if (!string.IsNullOrEmpty(validToken))
                    {
                        token = ZalneRioUtility.GetByte(validToken);
                    }
                }
                catch (Exception exc)
                {
                    if (exc is Google.GData.Client.InvalidCredentialsException)
                    {
                        throw new InvalidUsernamePasswordException();
                    }
                    else
                    {
                        throw new OfflineException();
                    }
                }
            }
            else if (provider.Name == StorageProvider.FTP.Name)
            {
                    // FTP credentials count as valid if listing the root path succeeds. Any
                    // failure, including a network error, is reported as a wrong username or
                    // password. bool.Parse runs outside the try block, so a bad SSL string would
                    // escape as a plain exception.
                    FTP ftp = new FTP(ipaddress, username, password, bool.Parse(isSSL));

                    try
                    {
                        ftp.GetFilesDetailList("");
                    }
                    catch (Exception)
                    {
                        throw new InvalidUsernamePasswordException();
                    }
                
            }


        }

        /// <summary>
        /// Closing with DialogResult false tells the caller that no account was added.
        /// </summary>
        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }




        /// <summary>
        /// Opens the provider's sign-up page in the default browser. Any other provider name,
        /// including FTP, does nothing.
        /// </summary>
        private void hyperlnkRegister_Click(object sender, RoutedEventArgs e)
        {
            if (provider.Name == StorageProvider.Google.Name)
            {
                System.Diagnostics.Process.Start("https://accounts.google.com/SignUp?service=mail&continue=https%3A%2F%2Fmail.google.com%2Fmail%2F%3Ftab%3Dwm&ltmpl=default");
            }
            else if (provider.Name == StorageProvider.DropBox.Name)
            {
                System.Diagnostics.Process.Start("https://www.dropbox.com/register");
            }
            else if (provider.Name == StorageProvider.BoxNet.Name)
            {
                System.Diagnostics.Process.Start("https://www.box.com/signup");
            }
            else if (provider.Name == StorageProvider.SugarSync.Name)
            {
                System.Diagnostics.Process.Start("https://www.sugarsync.com/signup?startsub=5");
            }
        }


    }
}
