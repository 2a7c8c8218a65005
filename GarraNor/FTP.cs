using System;
using System.Collections.Generic;
using System.IO;
using FluentFTP;

namespace GarraNor
{
    /// <summary>
    /// One entry of a server folder listing.
    /// </summary>
    public struct FileStruct
    {
        public bool IsDirectory;
        public string Name;
        /// <summary>
        /// The time the server gives the entry; the engine stores its ticks as the entry's Lmt.
        /// </summary>
        public DateTime CreateTime;
        public long size;
    }

    /// <summary>
    /// The FTP (or, with ssl, explicit FTPS) connection of one account. host is the account's
    /// address, "host" or "host:port". Remote paths are "/dir/name"; "" is the root.
    /// </summary>
    public class FTP
    {
        private readonly FtpClient client;

        public FTP(string host, string userName, string password, bool ssl)
        {
            int split = host.LastIndexOf(':');
            client = split < 0 ? new FtpClient(host, userName, password) : new FtpClient(host.Substring(0, split), userName, password, int.Parse(host.Substring(split + 1)));
            if (ssl)
                client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
        }

        /// <summary>
        /// The folder's files and folders, a folder with size 0. A wrong login or an unreachable
        /// server throws.
        /// </summary>
        public List<FileStruct> GetFilesDetailList(string remoteDir)
        {
            List<FileStruct> list = new List<FileStruct>();
            lock (client)
            {
                foreach (FtpListItem item in Connected().GetListing(Remote(remoteDir)))
                    list.Add(new FileStruct { IsDirectory = item.Type == FtpObjectType.Directory, Name = item.Name, CreateTime = item.Modified, size = item.Type == FtpObjectType.Directory || item.Size < 0 ? 0 : item.Size });
            }
            return list;
        }

        /// <summary>
        /// Saves the remote file in localFolder under its remote name.
        /// </summary>
        public bool Download(string localFolder, string remoteFilePath)
        {
            lock (client)
                return Connected().DownloadFile(Path.Combine(localFolder, Path.GetFileName(remoteFilePath)), Remote(remoteFilePath)) == FtpStatus.Success;
        }

        /// <summary>
        /// Puts the local file into remoteFolder under its own name, replacing one that is there.
        /// </summary>
        public bool Upload(string remoteFolder, string localFilePath)
        {
            lock (client)
                return Connected().UploadFile(localFilePath, Remote(remoteFolder).TrimEnd('/') + "/" + Path.GetFileName(localFilePath), FtpRemoteExists.Overwrite, true) == FtpStatus.Success;
        }

        public bool MakeDir(string remotePath)
        {
            lock (client)
                return Connected().CreateDirectory(Remote(remotePath));
        }

        public bool DeleteFTP(string remotePath, bool isFolder)
        {
            lock (client)
            {
                if (isFolder)
                    Connected().DeleteDirectory(Remote(remotePath));
                else
                    Connected().DeleteFile(Remote(remotePath));
            }
            return true;
        }

        /// <summary>
        /// Renames the entry within its folder; a new name that starts with "/" is a whole new
        /// path, as the server reads it.
        /// </summary>
        public bool Rename(string remotePath, string newName)
        {
            string path = Remote(remotePath);
            lock (client)
                Connected().Rename(path, newName.StartsWith("/") ? newName : path.Substring(0, path.LastIndexOf('/') + 1) + newName);
            return true;
        }

        private FtpClient Connected()
        {
            if (!client.IsConnected)
                client.Connect();
            return client;
        }

        private static string Remote(string path)
        {
            return "/" + (path ?? "").Replace('\\', '/').TrimStart('/');
        }
    }
}
