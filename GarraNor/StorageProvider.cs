using System;

namespace GarraNor
{
    /// <summary>
    /// One account of one cloud kind. The static members are the well-known kinds; GetNewProvider
    /// gives a copy of one of them whose AccountName and DisplayName belong to a single account.
    /// </summary>
    [Serializable]
    public class StorageProvider
    {
        public static readonly StorageProvider BoxNet = new StorageProvider("Box", "Icon/Providers/box.png");
        public static readonly StorageProvider DropBox = new StorageProvider("DropBox", "Icon/Providers/dropbox.png");
        public static readonly StorageProvider FTP = new StorageProvider("FTP", "Icon/Providers/ftp.png");
        public static readonly StorageProvider Google = new StorageProvider("Google", "Icon/Providers/google.png");
        public static readonly StorageProvider SugarSync = new StorageProvider("SugarSync", "Icon/Providers/sugarsync.png");
        public static readonly StorageProvider ZalneRioprovider = new StorageProvider("ZalneRioprovider", "Icon/Providers/zalnerio.png");

        StorageProvider(string name, string imageIconPath)
        {
            Name = name;
            DisplayName = name;
            ImageIconPath = imageIconPath;
        }

        /// <summary>
        /// The kind of cloud; storage and metadata paths are built from it.
        /// </summary>
        public string Name { get; private set; }

        public string DisplayName { get; set; }

        public string AccountName { get; set; }

        public string IpAddress { get; set; }

        public string ImageIconPath { get; private set; }

        /// <summary>
        /// Tells one account from every other: the kind and the account name together.
        /// </summary>
        public string UniqueName
        {
            get { return Name + ":" + AccountName; }
        }

        public static StorageProvider GetNewProvider(StorageProvider template)
        {
            return new StorageProvider(template.Name, template.ImageIconPath);
        }
    }
}
