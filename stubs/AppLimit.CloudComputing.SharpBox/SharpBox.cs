// Stand-in for the SharpBox client library (AppLimit.CloudComputing.SharpBox) and the DropBox
// service it talks to, neither of which can be had here. The account's DropBox is a folder on this
// machine, named by the DropBoxRoot setting of the program's config file; paths such as "/a/b"
// are taken below it. The authorisation steps are a plain sign-in stand-in: the access token they
// hand back names that folder, and it serialises to and from a stream as the folder's path.
// Only the members the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;

namespace AppLimit.CloudComputing.SharpBox
{
    public interface ICloudStorageConfiguration
    {
    }

    public interface ICloudStorageAccessToken
    {
    }

    public interface ICloudFileSystemEntry
    {
        /// <summary>
        /// "path" gives the entry's path in the account, e.g. "/a/b".
        /// </summary>
        string GetPropertyValue(string key);

        DateTime Modified { get; }

        long Length { get; }
    }

    public interface ICloudDirectoryEntry : ICloudFileSystemEntry, IEnumerable<ICloudFileSystemEntry>
    {
    }

    public class CloudStorage
    {
        private string root;

        public void Open(ICloudStorageConfiguration configuration, ICloudStorageAccessToken token)
        {
            root = ((DropBoxAccessToken)token).Folder;
            if (!Directory.Exists(root))
                throw new UnauthorizedAccessException("No DropBox account at " + root);
        }

        public void Close()
        {
            root = null;
        }

        public ICloudStorageAccessToken DeserializeSecurityToken(Stream tokenStream)
        {
            using (StreamReader reader = new StreamReader(tokenStream))
                return new DropBoxAccessToken(reader.ReadToEnd());
        }

        public Stream SerializeSecurityToken(ICloudStorageAccessToken token)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(((DropBoxAccessToken)token).Folder));
        }

        public ICloudDirectoryEntry GetRoot()
        {
            return GetFolder("/");
        }

        /// <summary>
        /// null when there is no such folder.
        /// </summary>
        public ICloudDirectoryEntry GetFolder(string path)
        {
            return Directory.Exists(Local(path)) ? new FolderEntry(root, Local(path)) : null;
        }

        public ICloudFileSystemEntry GetFile(string path, ICloudDirectoryEntry parent)
        {
            string local = parent == null ? Local(path) : Path.Combine(((FolderEntry)parent).LocalPath, path);
            return File.Exists(local) ? new FileEntry(root, local) : null;
        }

        public ICloudDirectoryEntry CreateFolder(string path)
        {
            Directory.CreateDirectory(Local(path));
            return GetFolder(path);
        }

        /// <summary>
        /// Puts the file into the folder under its own name, replacing one that is there.
        /// </summary>
        public ICloudFileSystemEntry UploadFile(string filePath, ICloudDirectoryEntry targetFolder)
        {
            string target = Path.Combine(((FolderEntry)targetFolder).LocalPath, Path.GetFileName(filePath));
            File.Copy(filePath, target, true);
            return new FileEntry(root, target);
        }

        public ICloudFileSystemEntry UploadFile(string filePath, string targetFolderPath)
        {
            return UploadFile(filePath, GetFolder(targetFolderPath));
        }

        /// <summary>
        /// Writes the file into the local folder under its own name.
        /// </summary>
        public void DownloadFile(string filePath, string targetDirectory)
        {
            File.Copy(Local(filePath), Path.Combine(targetDirectory, Path.GetFileName(filePath)), true);
        }

        public void DownloadFile(string fileName, ICloudDirectoryEntry parent, Stream targetStream)
        {
            using (Stream source = File.OpenRead(Path.Combine(((FolderEntry)parent).LocalPath, fileName)))
                source.CopyTo(targetStream);
        }

        public bool DeleteFileSystemEntry(string path)
        {
            string local = Local(path);
            if (Directory.Exists(local))
                Directory.Delete(local, true);
            else if (File.Exists(local))
                File.Delete(local);
            else
                return false;
            return true;
        }

        public bool RenameFileSystemEntry(string path, string newName)
        {
            return Move(Local(path), Path.Combine(Path.GetDirectoryName(Local(path)), newName));
        }

        public bool MoveFileSystemEntry(string path, string newParentPath)
        {
            return Move(Local(path), Path.Combine(Local(newParentPath), Path.GetFileName(Local(path))));
        }

        private static bool Move(string from, string to)
        {
            if (Directory.Exists(from))
                Directory.Move(from, to);
            else if (File.Exists(from))
                File.Move(from, to);
            else
                return false;
            return true;
        }

        private string Local(string path)
        {
            return Path.Combine(root, path.Replace('\\', '/').Trim('/'));
        }

        /// <summary>
        /// A file of the account.
        /// </summary>
        private class FileEntry : ICloudFileSystemEntry
        {
            protected readonly string root;
            public readonly string LocalPath;

            public FileEntry(string root, string localPath)
            {
                this.root = root;
                LocalPath = localPath.TrimEnd('/');
            }

            public string GetPropertyValue(string key)
            {
                return key == "path" ? "/" + LocalPath.Substring(root.TrimEnd('/').Length).Trim('/') : null;
            }

            public virtual DateTime Modified
            {
                get { return File.GetLastWriteTime(LocalPath); }
            }

            public virtual long Length
            {
                get { return new FileInfo(LocalPath).Length; }
            }
        }

        /// <summary>
        /// A folder of the account, listing its folders and files.
        /// </summary>
        private class FolderEntry : FileEntry, ICloudDirectoryEntry
        {
            public FolderEntry(string root, string localPath) : base(root, localPath) { }

            public override DateTime Modified
            {
                get { return Directory.GetLastWriteTime(LocalPath); }
            }

            public override long Length
            {
                get { return 0; }
            }

            public IEnumerator<ICloudFileSystemEntry> GetEnumerator()
            {
                return Directory.GetFileSystemEntries(LocalPath).OrderBy(p => p, StringComparer.Ordinal)
                    .Select(p => Directory.Exists(p) ? new FolderEntry(root, p) : new FileEntry(root, p)).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}

namespace AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox
{
    public enum DropBoxAPIVersion
    {
        V1
    }

    public class DropBoxConfiguration : ICloudStorageConfiguration
    {
        public DropBoxAPIVersion APIVersion { get; set; }

        public static DropBoxConfiguration GetStandardConfiguration()
        {
            return new DropBoxConfiguration();
        }
    }

    public class DropBoxRequestToken
    {
    }

    internal class DropBoxAccessToken : ICloudStorageAccessToken
    {
        public readonly string Folder;

        public DropBoxAccessToken(string folder)
        {
            Folder = folder;
        }
    }

    /// <summary>
    /// The sign-in steps. The authorisation page is the account's folder itself, and the access
    /// token names it.
    /// </summary>
    public static class DropBoxStorageProviderTools
    {
        public static DropBoxRequestToken GetDropBoxRequestToken(DropBoxConfiguration configuration, string appKey, string appSecret)
        {
            return new DropBoxRequestToken();
        }

        public static string GetDropBoxAuthorizationUrl(DropBoxConfiguration configuration, DropBoxRequestToken requestToken)
        {
            return new Uri(AccountFolder()).AbsoluteUri;
        }

        public static ICloudStorageAccessToken ExchangeDropBoxRequestTokenIntoAccessToken(DropBoxConfiguration configuration, string appKey, string appSecret, DropBoxRequestToken requestToken)
        {
            Directory.CreateDirectory(AccountFolder());
            return new DropBoxAccessToken(AccountFolder());
        }

        private static string AccountFolder()
        {
            return ConfigurationManager.AppSettings["DropBoxRoot"];
        }
    }
}

namespace AppLimit.CloudComputing.SharpBox.DropBox
{
    public class DropBoxCredentials
    {
    }
}

namespace AppLimit.CloudComputing.SharpBox.Common.Net.Web
{
    /// <summary>
    /// The proxy the library's requests go through; the folder stand-in keeps it but sends no
    /// requests.
    /// </summary>
    public class WebRequestManager
    {
        public static readonly WebRequestManager Instance = new WebRequestManager();

        public WebProxy Proxy { get; private set; }

        public void SetProxySettings(string host, int port, ICredentials credentials)
        {
            Proxy = new WebProxy(host, port) { Credentials = credentials };
        }
    }
}
