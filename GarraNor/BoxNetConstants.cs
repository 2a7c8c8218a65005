namespace GarraNor
{
    /// <summary>
    /// The OAuth2 client id and secret Box issued to the desktop program, and the pair of the iOS
    /// program, whose refresh tokens must be refreshed with it.
    /// </summary>
    public static class BoxNetConstants
    {
        public const string CONSUMER_KEY = "zalnerio-desktop";
        public const string CONSUMER_SECRET = "zalnerio-desktop-secret";
        public const string CONSUMER_KEY_IOS = "zalnerio-ios";
        public const string CONSUMER_SECRET_IOS = "zalnerio-ios-secret";
    }
}
