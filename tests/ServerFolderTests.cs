using System.ComponentModel;
using System.IO;
using GarraNor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tests of an engine whose account is a folder on this machine (the FTP server's folder or
    /// a stand-in's); the tests write to that folder directly, as another client of the account would.
    /// </summary>
    public abstract class ServerFolderTests
    {
        protected readonly string ServerFolder;
        protected readonly string localPath;

        protected ServerFolderTests(string serverFolder)
        {
            ServerFolder = serverFolder;
            Directory.CreateDirectory(ServerFolder);
            foreach (string dir in Directory.GetDirectories(ServerFolder))
                Directory.Delete(dir, true);
            foreach (string file in Directory.GetFiles(ServerFolder))
                File.Delete(file);
            localPath = EngineRun.NewLocalPath();
        }

        protected abstract BaseSyncEngine SyncedEngine { get; }

        /// <summary>
        /// path is relative to the account's root, with or without a leading "/".
        /// </summary>
        protected void OnServer(string path, string content)
        {
            string local = Path.Combine(ServerFolder, path.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, content);
        }

        protected string ServerText(string path)
        {
            return File.ReadAllText(Path.Combine(ServerFolder, path.TrimStart('/')));
        }

        /// <summary>
        /// OpenFile, whose last step, starting the program that shows the file, needs a desktop;
        /// then the file's guid.
        /// </summary>
        protected string Opened(SyncFile file)
        {
            try
            {
                SyncedEngine.OpenFile(file, false);
            }
            catch (Win32Exception)
            {
            }
            return SyncedEngine.GetFileSyncGuid(file);
        }

        protected void FullSync()
        {
            Assert.Empty(EngineRun.Sync(SyncedEngine, true));
        }

        protected void Apply()
        {
            Assert.Empty(EngineRun.Sync(SyncedEngine, false));
        }
    }
}
