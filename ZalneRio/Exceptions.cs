using System;

namespace GarraNor
{
    /// <summary>
    /// A cloud service refused the account's user name or password.
    /// </summary>
    public class InvalidUsernamePasswordException : Exception
    {
    }

    /// <summary>
    /// A cloud service could not be reached.
    /// </summary>
    public class OfflineException : Exception
    {
    }

    /// <summary>
    /// The application key and secret DropBox issued to the program.
    /// </summary>
    public static class DropboxConstants
    {
        public const string APIKEY = "zalnerio-dropbox-key";
        public const string APPSECRET = "zalnerio-dropbox-secret";
    }
}
