/*
 * Wraps Google's OAuth 2.0 helpers for a sync engine that stores cloud-account tokens.
 * authorize2Service builds the consent URL, and GetAccessTokenFromAccessCode swaps the code
 * returned from it for tokens. updateToken later refreshes those tokens, pushes them to the
 * single-sign-on service and hands them back through ref arguments. getUserName reads the account
 * name from a Documents List feed.
 */
using System;
using GarraNor;
using Google.GData.Client;
using Google.GData.Documents;
using System.IO;
using System.Net;
using System.Threading;


namespace GoogleSyncEngineToken
{
    public class GoogleTokenHelper
    {
        public delegate void TokenExpireEventHandler();

        /// <summary>
        /// Read only by CheckAndRefreshToken; the updateToken and other methods use their own local
        /// parameters instead of this field.
        /// </summary>
        private static OAuth2Parameters parameters = null;

        /// <summary>
        /// Refreshes only when the static parameters object has been set, then blocks the calling
        /// thread for three seconds; when it is null the call does nothing.
        /// </summary>
        public static void CheckAndRefreshToken()
        {
            if (parameters != null)
            {
                OAuthUtil.RefreshAccessToken(parameters);
                Thread.Sleep(3000);
            }

        }

        /// <summary>
        /// The token pair passed in is refreshed, and the callers' ref variables receive the new
        /// token, refresh token and expiry.
        /// </summary>
        public static void updateToken(string userid, string accountName,
                                                    StorageProvider provider,
                                                    string zalnerioUserName,
                                                    string displayName,
                                                    ref string token,
                                                    ref string refreshtoken,
                                                    ref DateTime tokenExpiry,
                                                    int deviceTypeID)
        {
            OAuth2Parameters parameters = null;

            // Each device type has its own client credentials. Only Web and DeskTop set a redirect
            // URI; Android and IOS leave it unset.
            if (deviceTypeID == (int)DeviceType.Web)
            {
                parameters = new OAuth2Parameters()
                    {
                        ClientId = GoogleAppConstants.WEB_CONSUMER_KEY,
                        ClientSecret = GoogleAppConstants.WEB_CONSUMER_SECRET,
                        RedirectUri = GoogleAppConstants.WEB_REDIRECT_URL,
                        AccessToken = token,
                        RefreshToken = refreshtoken,
                        Scope = GoogleAppConstants.SCOPE
                    };
            }
            else if (deviceTypeID == (int)DeviceType.DeskTop)
            {
                parameters = new OAuth2Parameters()
                {
                    ClientId = GoogleAppConstants.CONSUMER_KEY,
                    ClientSecret = GoogleAppConstants.CONSUMER_SECRET,
                    RedirectUri = GoogleAppConstants.REDIRECT_URL,
                    AccessToken = token,
                    RefreshToken = refreshtoken,
                    Scope = GoogleAppConstants.SCOPE
                };
            }
            else if (deviceTypeID == (int)DeviceType.Android)
            {
                parameters = new OAuth2Parameters()
                {
                    ClientId = GoogleAppConstants.Android_CONSUMER_KEY,
                    ClientSecret = GoogleAppConstants.Android_CONSUMER_SECRET,
                    AccessToken = token,
                    RefreshToken = refreshtoken,
                    Scope = GoogleAppConstants.SCOPE
                };
            }
            else if (deviceTypeID == (int)DeviceType.IOS)
            {
                parameters = new OAuth2Parameters()
                {
                    ClientId = GoogleAppConstants.IOS_CONSUMER_KEY,
                    ClientSecret = GoogleAppConstants.IOS_CONSUMER_SECRET,
                    AccessToken = token,
                    RefreshToken = refreshtoken,
                    Scope = GoogleAppConstants.SCOPE
                };
            }
            // The refresh comes first so the single-sign-on service receives the new access token
            // rather than the one passed in.
            OAuthUtil.RefreshAccessToken(parameters);
            GarraNor.SingleSignOn.SingleSignOnClient zalneRioClient = new GarraNor.SingleSignOn.SingleSignOnClient();
            // If UpdateCloudAccount throws, the exception is discarded, and the ref arguments
            // below are still updated with the refreshed tokens.
            try
            {
                zalneRioClient.UpdateCloudAccount(accountName, provider.Name,
                                            parameters.AccessToken, parameters.RefreshToken, zalnerioUserName);
            }
            catch (Exception ex)
            {
            }
            token = parameters.AccessToken;
            refreshtoken = parameters.RefreshToken;
            tokenExpiry = parameters.TokenExpiry;
        }

        /// <summary>
        /// Returns the Google consent URL for the desktop client. AccessType "offline" asks Google
        /// for a refresh token, and ApprovalPrompt "force" shows consent again so that one comes
        /// back on every authorization.
        /// </summary>
        public static string authorize2Service()
        {
            OAuth2Parameters parameters = new OAuth2Parameters()
            {
                ClientId = GoogleAppConstants.CONSUMER_KEY,
                ClientSecret = GoogleAppConstants.CONSUMER_SECRET,
                RedirectUri = GoogleAppConstants.REDIRECT_URL,
                AccessType = "offline",
                ApprovalPrompt = "force",
                Scope = GoogleAppConstants.SCOPE
            };

            return OAuthUtil.CreateOAuth2AuthorizationUrl(parameters);
        }

        /// <summary>
        /// Returns null on any failure, including network errors, HTTP error statuses and an
        /// unexpected body.
        /// </summary>
        public static string getUserName(string token)
        {
            OAuth2Parameters oauthParameters = new OAuth2Parameters()
            {
                ClientId = GoogleAppConstants.CONSUMER_KEY,
                ClientSecret = GoogleAppConstants.CONSUMER_SECRET,
                RedirectUri = GoogleAppConstants.REDIRECT_URL,
                AccessToken = token
            };

            OAuth2Authenticator authenticator = new OAuth2Authenticator("ZalneRio", oauthParameters);
            // Asking for at most one entry keeps the feed small; only its title is needed.
            HttpWebRequest request = authenticator.CreateHttpWebRequest("GET", new Uri(DocumentsListQuery.documentsBaseUri + "?max-results=1"));

            request.ContentLength = 0;
            request.Headers.Add("GData-Version", "3.0");
            request.ContentType = "application/atom+xml";
            request.Accept = "*/*";

            try
            {

                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                using (Stream stream = response.GetResponseStream())
                {
                    StreamReader sr = new StreamReader(stream);
                    string responseText = sr.ReadToEnd();
                    string textToFindStrStart = "<title>Available Documents - ";
                    string textToFindStrEnd = "</title>";

                    // Without the start marker there is no user name, and the method returns null.
                    if (responseText.IndexOf(textToFindStrStart) < 0)
                        return null;
                    // The start marker is 29 characters long. For a body that starts with
                    // "<title>Available Documents - someone</title>", the name starts at index 29
                    // and the end marker is at 36, so Substring(29, 7) returns "someone".
                    int textToFindStrPosStart = responseText.IndexOf(textToFindStrStart) + textToFindStrStart.Length;
                    // This finds the first "</title>" in the body. If it comes before the start
                    // marker, the length is negative, Substring throws, and the catch returns
                    // null.
                    int textToFindStrPosEnd = responseText.IndexOf(textToFindStrEnd);
                    string userName = responseText.Substring(textToFindStrPosStart, textToFindStrPosEnd - textToFindStrPosStart);

                    return userName;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Swaps the authorization code from the authorize2Service flow for tokens, using the same
        /// desktop client and redirect URI.
        /// </summary>
        public static void GetAccessTokenFromAccessCode(string accessCode, ref string accessToken,
                                                           ref string refreshToken, ref DateTime tokenExpiry)
        {
            OAuth2Parameters parameters = new OAuth2Parameters()
            {
                ClientId = GoogleAppConstants.CONSUMER_KEY,
                ClientSecret = GoogleAppConstants.CONSUMER_SECRET,
                AccessType = "offline",
                RedirectUri = GoogleAppConstants.REDIRECT_URL,
                AccessCode = accessCode
            };
            // An invalid code shows up only as unchanged ref arguments.
            try
            {
                OAuthUtil.GetAccessToken(parameters);
                // The three ref values are written together or not at all, so a response that
                // lacks a refresh token leaves the caller's previous values in place.
                if (parameters.AccessToken == null ||
                    parameters.RefreshToken == null)
                    return;
                accessToken = parameters.AccessToken;
                refreshToken = parameters.RefreshToken;
                tokenExpiry = parameters.TokenExpiry;

            }
            catch (Exception excep)
            {

            }
        }

    }
}
