/*
 * Runs one set of tests against any engine that keys items by path, with each subclass supplying
 * the engine and the placeholder for a new folder. Each test writes files straight into the server
 * folder and runs a full sync. It then drives the engine through its client operations and checks
 * both the server folder and the engine's browsed lists. FullSync and Apply from the base class
 * run a full or a partial sync and fail the test on any reported error. Tests that synchronize a
 * file poll with SpinWait.SpinUntil for up to ten seconds, because that work finishes in the
 * background.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GarraNor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs of the engines whose files and folders are keyed by their path in the account,
    /// "/dir/name" (FTP and DropBox). The server's folder is written to directly, as another
    /// client of the account would.
    /// </summary>
    public abstract class PathEngineTests : ServerFolderTests
    {
        protected readonly BaseSyncEngine engine;

        protected PathEngineTests(string serverFolder) : base(serverFolder)
        {
            // Built after the base constructor has emptied the server folder and set localPath, so
            // NewEngine may rely on both. xUnit creates a new instance, and so a new engine, for
            // every test.
            engine = NewEngine();
        }

        protected override BaseSyncEngine SyncedEngine
        {
            get { return engine; }
        }

        protected abstract BaseSyncEngine NewEngine();

        /// <summary>
        /// The window's placeholder for a folder about to be named, under parentPath.
        /// </summary>
        protected abstract SyncFolder NewFolderPlaceholder(string parentPath);

        SyncFolder Folder(string path)
        {
            return engine.GetSyncFolder(path);
        }

        /// <summary>
        /// Writes a file under localPath's dropped folder, creating that folder if needed, and
        /// returns its full path, ready to hand to ClientInsertFile.
        /// </summary>
        string LocalFile(string name, string content)
        {
            string folder = Path.Combine(localPath, "dropped");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void AFullSyncBringsTheServersTreeAndItsChangesIntoTheBrowsedLists()
        {
            OnServer("/docs/a.txt", "aaa");
            OnServer("/docs/sub/b.jpg", "bb");
            OnServer("/top.txt", "t");
            FullSync();

            List<SyncFile> files;
            List<SyncFolder> folders;
            // A null folder lists only the root's direct children, so the nested a.txt and sub
            // stay out of this list.
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, null, out files, out folders, false);
            Assert.Equal(new[] { "/docs" }, folders.Select(f => f.FolderPath));
            Assert.Equal(new[] { "/top.txt" }, files.Select(f => f.FilePath));
            engine.QueryFilesAndFolders(Folder("/docs"), engine.CurrentProvider, null, out files, out folders, false);
            Assert.Equal(new[] { "/docs/sub" }, folders.Select(f => f.FolderPath));
            Assert.Equal(new[] { "/docs/a.txt" }, files.Select(f => f.FilePath));
            Assert.Equal(3, engine.StorageSize);
            Assert.Equal(new[] { "/docs/sub" }, engine.GetSyncFolders(Folder("/docs")).Select(f => f.FolderPath));
            Assert.Equal(3, engine.GetSyncFiles().Count);

            // With the image category and the last argument true, the query takes matching files
            // from the whole tree, so the nested b.jpg is found from the root.
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, CategoryObjects.Image, out files, out folders, true);
            Assert.Equal(new[] { "/docs/sub/b.jpg" }, files.Select(f => f.FilePath));

            File.Delete(ServerFolder + "/top.txt");
            OnServer("/docs/a.txt", "changed");
            // The write time is moved five minutes ahead so the next full run treats the server
            // copy as changed; the expected length 7 is that of "changed".
            File.SetLastWriteTime(ServerFolder + "/docs/a.txt", DateTime.Now.AddMinutes(5));
            FullSync();
            Assert.Null(engine.GetSyncFile("/top.txt"));
            Assert.Equal(7, engine.GetSyncFiles().Single(f => f.FilePath == "/docs/a.txt").Length);
        }

        [Fact]
        public void ANewFolderAndDroppedFilesAndFoldersReachTheServer()
        {
            OnServer("/docs/a.txt", "a");
            FullSync();
            // New is created under /docs and Top under the root. The first Apply must run before
            // report.txt is inserted into /docs/New, because Apply is what creates that folder.
            engine.ClientInsertFolder("New", NewFolderPlaceholder("/docs"));
            engine.ClientInsertFolder("Top", NewFolderPlaceholder("/"));
            Apply();
            Assert.True(Directory.Exists(ServerFolder + "/docs/New"));
            Assert.True(Directory.Exists(ServerFolder + "/Top"));

            engine.ClientInsertFile(LocalFile("report.txt", "report"), "/docs/New");
            string dropped = Path.Combine(localPath, "album");
            Directory.CreateDirectory(Path.Combine(dropped, "2024"));
            File.WriteAllText(Path.Combine(dropped, "2024", "p.png"), "png");
            // Given a local folder path, ClientInsertFolder uploads the whole tree, nested 2024
            // folder included, under /docs/album, and the engine lists the nested file afterwards.
            engine.ClientInsertFolder(dropped, Folder("/docs"));
            Apply();
            Assert.Equal("report", ServerText("/docs/New/report.txt"));
            Assert.Equal("png", ServerText("/docs/album/2024/p.png"));
            Assert.NotNull(engine.GetSyncFile("/docs/album/2024/p.png"));
        }

        [Fact]
        public void RenamedMovedAndDeletedItemsChangeOnTheServer()
        {
            OnServer("/docs/a.txt", "a");
            OnServer("/docs/old/b.txt", "b");
            OnServer("/docs/gone/c.txt", "c");
            OnServer("/d.txt", "d");
            OnServer("/archive/keep.txt", "k");
            FullSync();

            // Rename takes the new name alone and move takes the target folder's path; all four
            // changes reach the server in one Apply.
            engine.ClientRenameFileAndFolder("/docs/a.txt", "renamed.txt");
            engine.ClientRenameFileAndFolder("/docs/old", "new");
            engine.ClientMoveFileAndFolder("/d.txt", "/archive");
            engine.ClientDeleteFileAndFolder(Folder("/docs/gone"));
            Apply();

            Assert.Equal("a", ServerText("/docs/renamed.txt"));
            Assert.Equal("b", ServerText("/docs/new/b.txt"));
            Assert.Equal("d", ServerText("/archive/d.txt"));
            Assert.False(File.Exists(ServerFolder + "/d.txt"));
            Assert.False(Directory.Exists(ServerFolder + "/docs/gone"));

            FullSync();
            Assert.Equal(new[] { "/archive/d.txt", "/archive/keep.txt", "/docs/new/b.txt", "/docs/renamed.txt" }, engine.GetSyncFiles().Select(f => f.FilePath).OrderBy(p => p));

            // A folder renamed here and sent up by a full run keeps its synchronized file.
            string local = Synchronized("/docs/new/b.txt");
            // The local copy's parent folder is named after the file's guid, so the check below
            // shows the guid survives the folder rename.
            engine.ClientRenameFileAndFolder("/docs/new", "newer");
            FullSync();
            Assert.Equal("b", ServerText("/docs/newer/b.txt"));
            Assert.Equal(Path.GetFileName(Path.GetDirectoryName(local)), engine.GetFileSyncGuid(engine.GetSyncFile("/docs/newer/b.txt")));
        }

        [Fact]
        public void AnOpenedFileIsDownloadedToTheTempFolderAndItsContentStreamed()
        {
            OnServer("/docs/a.txt", "content of a");
            FullSync();
            SyncFile file = engine.GetSyncFile("/docs/a.txt");
            // The stream is read from the server, with no local copy involved.
            using (var reader = new StreamReader(engine.GetServerStream(file.FilePath)))
                Assert.Equal("content of a", reader.ReadToEnd());

            // An opened copy gets a guid that is not a sync guid and lands under
            // storagePath/Temp/guid.
            string guid = Opened(file.FilePath);
            Assert.False(GuidManager.IsSyncGuid(guid));
            Assert.Equal("content of a", File.ReadAllText(Path.Combine(engine.storagePath, "Temp", guid, "a.txt")));

            // Clearing the temp folder removes that guid's folder and resets the file's guid to an
            // empty string.
            engine.ClearTempFolder();
            Assert.False(Directory.Exists(Path.Combine(engine.storagePath, "Temp", guid)));
            Assert.Equal("", engine.GetFileSyncGuid(file));

            // A synchronized file gone from its guid folder is downloaded again.
            File.Delete(Synchronized(file.FilePath));
            // Once the file is synchronized, opening it downloads to storagePath/guid rather than
            // Temp, and does so again after the local copy is deleted.
            Assert.Equal("content of a", File.ReadAllText(Path.Combine(engine.storagePath, Opened(file.FilePath), "a.txt")));
        }

        [Fact]
        public void AnOpenedCopyOfAFileDeletedOnTheServerIsClearedToo()
        {
            OnServer("/a.txt", "a");
            OnServer("/b.txt", "b");
            FullSync();
            // Both files are opened before a.txt is deleted on the server. Clearing afterwards
            // must remove the copy of the deleted file as well as the other one.
            string[] guids = new[] { "/a.txt", "/b.txt" }.Select(Opened).ToArray();
            File.Delete(ServerFolder + "/a.txt");
            FullSync();

            engine.ClearTempFolder();
            Assert.All(guids, guid => Assert.False(Directory.Exists(Path.Combine(engine.storagePath, "Temp", guid))));
        }

        /// <summary>
        /// Looks the file up by path and opens it through the base helper, which ignores the
        /// failure to show the file and returns the file's guid.
        /// </summary>
        string Opened(string relativeName)
        {
            return Opened(engine.GetSyncFile(relativeName));
        }

        [Fact]
        public void ASynchronizedFileIsKeptLocallyAndItsEditGoesUp()
        {
            OnServer("/docs/a.txt", "first");
            OnServer("/docs/never.txt", "n");
            FullSync();
            SyncFile file = engine.GetSyncFile("/docs/a.txt");
            // The loop waits until the guid is set and both the local copy and guid.meta exist.
            engine.SynchronizeFile(file);
            string guid = null;
            string local = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                guid = engine.GetFileSyncGuid(file);
                local = guid == null ? null : Path.Combine(engine.storagePath, guid, "a.txt");
                return local != null && File.Exists(local) && File.Exists(Path.Combine(engine.storagePath, guid, guid + ".meta"));
            }, 10000));
            Assert.True(GuidManager.IsSyncGuid(guid));

            File.WriteAllText(local, "edited here");
            // The local edit is dated a minute ahead so the partial run sees it as newer than the
            // server copy.
            File.SetLastWriteTime(local, DateTime.Now.AddMinutes(1));
            Apply();
            Assert.Equal("edited here", ServerText("/docs/a.txt"));

            // A selection unsynchronized together may hold a file that was never synchronized.
            engine.UnSynchronizeFile(engine.GetSyncFile("/docs/never.txt"));
            Assert.True(File.Exists(local));
            // Unsynchronizing a.txt deletes its guid folder and resets its guid to empty.
            engine.UnSynchronizeFile(engine.GetSyncFile("/docs/a.txt"));
            Assert.False(Directory.Exists(Path.Combine(engine.storagePath, guid)));
            Assert.Equal("", engine.GetFileSyncGuid(file));
        }

        [Fact]
        public void SearchFindsNamesInTheWholeAccountOrInOneFolder()
        {
            OnServer("/docs/report.txt", "1");
            OnServer("/docs/reports/x.txt", "2");
            OnServer("/other/report-old.txt", "3");
            FullSync();
            List<SyncFile> files;
            List<SyncFolder> folders;
            // Names are matched by substring: report.txt, report-old.txt and the reports folder
            // match. The x.txt inside reports does not, so the search looks at names and not at
            // whole paths.
            engine.SearchFileAndFolder("report", null, out files, out folders);
            Assert.Equal(new[] { "/docs/report.txt", "/other/report-old.txt" }, files.Select(f => f.FilePath).OrderBy(p => p));
            Assert.Equal(new[] { "/docs/reports" }, folders.Select(f => f.FolderPath));
            // Scoped to /other, both /docs/report.txt and the reports folder drop out.
            engine.SearchFileAndFolder("report", Folder("/other"), out files, out folders);
            Assert.Equal(new[] { "/other/report-old.txt" }, files.Select(f => f.FilePath));
            Assert.Empty(folders);

            // A folder with the same path but in another account finds nothing, so the search is
            // bounded by account as well as by path.
            StorageProvider otherAccount = StorageProvider.GetNewProvider(engine.CurrentProvider);
            otherAccount.AccountName = "someone-else";
            engine.SearchFileAndFolder("report", new SyncFolder("/docs", otherAccount, false, 0, false, null, false), out files, out folders);
            Assert.Empty(files);
        }

        [Fact]
        public void ACategorySetOnAFolderReachesItsContentAndIsRemovedAgain()
        {
            OnServer("/docs/a.txt", "a");
            OnServer("/docs/sub/b.txt", "b");
            OnServer("/c.txt", "c");
            FullSync();
            var taxes = new CategoryObject(5, "Taxes");
            // With the last argument true, the category set on /docs reaches a.txt and the nested
            // b.txt, but not /c.txt at the root.
            engine.SetCategory("/docs", taxes.Id, true);

            List<SyncFile> files;
            List<SyncFolder> folders;
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Equal(new[] { "/docs/a.txt", "/docs/sub/b.txt" }, files.Select(f => f.FilePath).OrderBy(p => p));

            // Removing the category from /docs/sub with true takes it off b.txt as well, leaving
            // a.txt; RemoveAllCategoryOf then clears it everywhere.
            engine.RemoveIndividualCategory("/docs/sub", taxes.Id, true);
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Equal(new[] { "/docs/a.txt" }, files.Select(f => f.FilePath));

            engine.RemoveAllCategoryOf(taxes.Id);
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Empty(files);
        }

        [Fact]
        public void ALocalEditWinsOverAnOlderRemoteEditOfTheSameFileOnly()
        {
            OnServer("/a.txt", "a");
            OnServer("/b.txt", "b");
            FullSync();
            string localA = Synchronized("/a.txt");
            string localB = Synchronized("/b.txt");

            OnServer("/a.txt", "remote a");
            // Both remote edits are dated in the past. a also has a local edit dated a minute
            // ahead, which wins and goes up. b has no local edit, so its remote content comes
            // down.
            File.SetLastWriteTime(ServerFolder + "/a.txt", DateTime.Now.AddMinutes(-30));
            OnServer("/b.txt", "remote b");
            File.SetLastWriteTime(ServerFolder + "/b.txt", DateTime.Now.AddMinutes(-20));
            File.WriteAllText(localA, "local a");
            File.SetLastWriteTime(localA, DateTime.Now.AddMinutes(1));
            FullSync();

            Assert.Equal("local a", ServerText("/a.txt"));
            Assert.Equal("remote b", File.ReadAllText(localB));
        }

        /// <summary>
        /// Synchronizes a file and returns the path of its local copy, storagePath/guid/name, once
        /// guid.meta exists; the test fails if that takes more than ten seconds.
        /// </summary>
        protected string Synchronized(string relativeName)
        {
            SyncFile file = engine.GetSyncFile(relativeName);
            engine.SynchronizeFile(file);
            string local = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                string guid = engine.GetFileSyncGuid(file);
                local = string.IsNullOrEmpty(guid) ? null : Path.Combine(engine.storagePath, guid, Path.GetFileName(relativeName));
                return local != null && File.Exists(Path.Combine(engine.storagePath, guid, guid + ".meta"));
            }, 10000));
            return local;
        }
    }
}
