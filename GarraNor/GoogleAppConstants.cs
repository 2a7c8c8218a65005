namespace GarraNor
{
    /// <summary>
    /// The OAuth2 client ids, secrets and redirect addresses Google issued to the desktop, web,
    /// Android and iOS programs, and the scope the program asks for. A token is refreshed with the
    /// pair of the program it was issued to.
    /// </summary>
    public static class GoogleAppConstants
    {
        public const string CONSUMER_KEY = "zalnerio-desktop.apps.googleusercontent.com";
        public const string CONSUMER_SECRET = "zalnerio-desktop-secret";
        public const string REDIRECT_URL = "urn:ietf:wg:oauth:2.0:oob";
        public const string SCOPE = "https://docs.google.com/feeds/ https://docs.googleusercontent.com/";
        public const string WEB_CONSUMER_KEY = "zalnerio-web.apps.googleusercontent.com";
        public const string WEB_CONSUMER_SECRET = "zalnerio-web-secret";
        public const string WEB_REDIRECT_URL = "http://localhost/oauth2callback";
        public const string Android_CONSUMER_KEY = "zalnerio-android.apps.googleusercontent.com";
        public const string Android_CONSUMER_SECRET = "zalnerio-android-secret";
        public const string IOS_CONSUMER_KEY = "zalnerio-ios.apps.googleusercontent.com";
        public const string IOS_CONSUMER_SECRET = "zalnerio-ios-secret";
    }
}
