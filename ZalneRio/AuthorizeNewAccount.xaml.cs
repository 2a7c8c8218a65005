/*
 * Adds a cloud account in two steps. signInPageBtn_Click opens the provider's consent page; for
 * DropBox it first fetches a request token and keeps it in fields. addBtn_Click then turns the
 * pasted code, or for DropBox that request token, into a token and a secret. The account is
 * written to the local SecurityManager store, registered with ZalneRioUtility.RegisterAccount, and
 * sent to the sign-on service, in that order. Only the service step may fail without stopping the
 * add; any earlier failure leaves the dialog open with an error text.
 */
using System;
using System.Diagnostics;
using System.Windows;
using AppLimit.CloudComputing.SharpBox;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;
using BoxApi.V2.Authentication.OAuth2;
using BoxApi.V2.Model.Enum;
using GarraNor.Properties;
using GarraNor.SingleSignOn;
using GoogleSyncEngineToken;

namespace GarraNor
{
    /// <summary>
    /// Adds a Google, Box or DropBox account through the provider's own sign-in: the user allows
    /// ZalneRio on the provider's page, and the tokens it grants are stored as AddNewAccount stores
    /// an account (the local store, the Explorer command and the sign-on service).
    /// </summary>
    public partial class AuthorizeNewAccount : Window
    {
        /// <summary>
        /// Obtained from StorageProvider.GetNewProvider in the constructor; addBtn_Click sets its
        /// AccountName before the account is stored and registered.
        /// </summary>
        private readonly StorageProvider provider;
        private readonly SingleSignOnClient client = new SingleSignOnClient();
        /// <summary>
        /// Set only by the DropBox branch of signInPageBtn_Click and read by addBtn_Click, so for
        /// DropBox the sign-in page must be opened in this same window before Add is pressed.
        /// </summary>
        private DropBoxConfiguration dropBoxConfiguration;
        private DropBoxRequestToken dropBoxRequestToken;

        public AuthorizeNewAccount(StorageProvider provider)
        {
            InitializeComponent();
            this.provider = StorageProvider.GetNewProvider(provider);
            Title = "Add a " + provider.DisplayName + " account";
            // DropBox returns its grant through the stored request token rather than a code, so
            // its code box is hidden and its instruction ends at pressing Add.
            instructionText.Text = "Open the sign-in page, allow ZalneRio to use the account" + (provider.Name == StorageProvider.DropBox.Name ? ", then press Add." : " and copy the code it shows below.");
            if (provider.Name == StorageProvider.DropBox.Name)
                codeLabel.Visibility = codeTBox.Visibility = Visibility.Collapsed;
        }

        private void signInPageBtn_Click(object sender, RoutedEventArgs e)
        {
            if (provider.Name == StorageProvider.Google.Name)
                Process.Start(GoogleTokenHelper.authorize2Service());
            else if (provider.Name == StorageProvider.BoxNet.Name)
                Process.Start(TokenProvider.GetAuthorizationUrl(BoxNetConstants.CONSUMER_KEY));
            else
            {
                // Each press fetches a fresh request token; only the last one fetched is exchanged
                // when Add is pressed.
                dropBoxConfiguration = DropBoxConfiguration.GetStandardConfiguration();
                dropBoxConfiguration.APIVersion = DropBoxAPIVersion.V1;
                dropBoxRequestToken = DropBoxStorageProviderTools.GetDropBoxRequestToken(dropBoxConfiguration, DropboxConstants.APIKEY, DropboxConstants.APPSECRET);
                Process.Start(DropBoxStorageProviderTools.GetDropBoxAuthorizationUrl(dropBoxConfiguration, dropBoxRequestToken));
            }
        }

        private void addBtn_Click(object sender, RoutedEventArgs e)
        {
            string account = accountTBox.Text.Trim();
            string email = Settings.Default.email;
            if (account.Length == 0)
            {
                errorText.Text = Properties.Resources.usernameCannotLeftEmpty;
                return;
            }
            // A name already in the local store for this provider and the signed-in e-mail is
            // refused before any call to the provider.
            if (new SecurityManager(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/").Exist(account, provider, email))
            {
                errorText.Text = Properties.Resources.AccountAlreadyPresented;
                return;
            }
            try
            {
                string token;
                string secret;
                // Only the Google exchange sets an expiry; Box and DropBox accounts keep
                // DateTime.MinValue, which is stored as is and sent to the service converted to
                // UTC.
                DateTime expiry = DateTime.MinValue;
                if (provider.Name == StorageProvider.Google.Name)
                {
                    // Starts null so that a Google exchange that leaves the token unset is caught
                    // by the check below and reported as a wrong user name or password.
                    token = null;
                    secret = null;
                    GoogleTokenHelper.GetAccessTokenFromAccessCode(codeTBox.Text.Trim(), ref token, ref secret, ref expiry);
                }
                else if (provider.Name == StorageProvider.BoxNet.Name)
                {
                    // The window splits a Box token on "::" into the access token and the user id.
                    OAuthToken granted = new TokenProvider(BoxNetConstants.CONSUMER_KEY, BoxNetConstants.CONSUMER_SECRET, null, BoxManagerOptions.None).GetAccessToken(codeTBox.Text.Trim());
                    token = granted.AccessToken + "::" + account;
                    secret = granted.RefreshToken;
                }
                else
                {
                    ICloudStorageAccessToken accessToken = DropBoxStorageProviderTools.ExchangeDropBoxRequestTokenIntoAccessToken(dropBoxConfiguration, DropboxConstants.APIKEY, DropboxConstants.APPSECRET, dropBoxRequestToken);
                    CloudStorage storage = new CloudStorage();
                    storage.Open(dropBoxConfiguration, accessToken);
                    token = ZalneRioUtility.GetStringFromBytes(ZalneRioUtility.GetByte(storage.SerializeSecurityToken(accessToken)));
                    secret = account; // the window reads a DropBox account's e-mail from its secret
                }
                if (token == null)
                {
                    errorText.Text = Properties.Resources.wrongCloudUsernameAndPassword;
                    return;
                }
                provider.AccountName = account;
                // The account is stored and registered before the service call, so it is usable
                // locally even when the service step below fails.
                new SecurityManager(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/ZalneRio/")
                    .InsertAccount(account, secret, provider, ZalneRioUtility.GetByte(token), null, false, email, account, expiry);
                ZalneRioUtility.RegisterAccount(provider);
                try
                {
                    // Each add sends a new device id made of Desktop and a fresh GUID.
                    client.AddCloudAccount("Desktop" + Guid.NewGuid(), account, provider.Name, token, secret, expiry.ToUniversalTime(), email, (int)DeviceType.DeskTop, false, DateTime.UtcNow);
                }
                catch (Exception)
                {
                    // As in AddNewAccount, the account works from the local store without the service.
                }
                // Setting DialogResult closes the dialog; on any failure above it stays unset and
                // the user can try again.
                DialogResult = true;
            }
            catch (Exception)
            {
                // Failures of the token exchange, the local store and the registration all land
                // here and are shown alike as a connection error.
                errorText.Text = Properties.Resources.unableConnectToServer;
            }
        }
    }
}
