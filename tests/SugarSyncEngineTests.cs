/*
 * Runs the engine tests for a client that keys items by id rather than by path, against an account
 * whose files lie in the folder named by the SugarSyncRoot setting. Each test writes files into
 * that folder and runs a full sync through the base class. It then looks items up by name through
 * the metadata store to get the ids that the engine's operations take. Besides the jobs shared
 * with the path engines, it checks the login, a moved folder's parent and sharing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using GarraNor;
using SSClient.Net.SugarSync;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SugarSync engine on the stand-in for the SugarSync service, whose account folder the
    /// SugarSyncRoot setting names; the tests write to that folder directly, as another client of
    /// the account would.
    /// </summary>
    public class SugarSyncEngineTests : ServerFolderTests
    {
        readonly SugarSyncEngine engine;

        public SugarSyncEngineTests() : base(ConfigurationManager.AppSettings["SugarSyncRoot"])
        {
            // The engine is built fresh for every test, after the base constructor has emptied the
            // account folder.
            engine = NewEngine("secret");
        }

        SugarSyncEngine NewEngine(string password)
        {
            // Builds an engine over localPath for a fresh provider; the password is a parameter so
            // the login test can build one that is refused.
            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.SugarSync);
            provider.AccountName = "ann@example.org";
            return new SugarSyncEngine(localPath, provider, password, "refresh");
        }

        protected override BaseSyncEngine SyncedEngine
        {
            get { return engine; }
        }

        /// <summary>
        /// Single throws unless exactly one folder anywhere in the account has this name, so the
        /// tests keep folder names unique.
        /// </summary>
        SugarSyncFolder Folder(string name)
        {
            return engine.SugarSyncMetadataStore.GetAllSyncFolders().Cast<SugarSyncFolder>().Single(f => f.FolderName == name);
        }

        /// <summary>
        /// Same rule for file names, over the engine's list of files.
        /// </summary>
        SugarSyncFile FileNamed(string name)
        {
            return engine.GetSyncFiles().Cast<SugarSyncFile>().Single(f => f.FileName == name);
        }

        [Fact]
        public void TheLoginAcceptsTheAccountAndRefusesAWrongPassword()
        {
            Assert.True(new SugarSyncClient("ann@example.org", "secret", "key", "private", "app").Authenticate());
            // A successful authentication leaves a refresh token on the static client.
            Assert.False(string.IsNullOrEmpty(SugarSyncClient.self.RefreshToken));
            Assert.False(new SugarSyncClient("ann@example.org", "wrong", "key", "private", "app").Authenticate());
            // A sync with the wrong password reports an error for the login operation.
            Assert.Contains(EngineRun.Sync(NewEngine("wrong"), true), e => e.Operation == Operation.Login);
        }

        [Fact]
        public void AFullSyncBringsTheServersTreeAndItsChangesIntoTheBrowsedLists()
        {
            OnServer("docs/a.txt", "aaa");
            OnServer("docs/sub/b.jpg", "bb");
            OnServer("top.txt", "t");
            FullSync();

            List<SyncFile> files;
            List<SyncFolder> folders;
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, null, out files, out folders, false);
            // The lists hold names, not paths: the root has docs and top.txt, and docs has sub and
            // a.txt.
            Assert.Equal(new[] { "docs" }, folders.Select(f => f.FolderName));
            Assert.Equal(new[] { "top.txt" }, files.Select(f => f.FileName));
            engine.QueryFilesAndFolders(Folder("docs"), engine.CurrentProvider, null, out files, out folders, false);
            Assert.Equal(new[] { "sub" }, folders.Select(f => f.FolderName));
            Assert.Equal(new[] { "a.txt" }, files.Select(f => f.FileName));
            Assert.Equal(3, engine.StorageSize);
            Assert.Equal(new[] { "sub" }, engine.GetSyncFolders(Folder("docs")).Select(f => f.FolderName));
            // Looking b.jpg up by its id gives the same file back.
            Assert.Equal("b.jpg", engine.GetSyncFile(FileNamed("b.jpg").Id).FileName);
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, CategoryObjects.Image, out files, out folders, true);
            Assert.Equal(new[] { "b.jpg" }, files.Select(f => f.FileName));

            File.Delete(Path.Combine(ServerFolder, "top.txt"));
            OnServer("docs/a.txt", "changed");
            File.SetLastWriteTime(Path.Combine(ServerFolder, "docs/a.txt"), DateTime.Now.AddMinutes(5));
            // After sub is moved to the root on the server and synced, its DirId is "0", the id
            // that ClientInsertFile also takes for the root. The expected length 7 is that of
            // "changed".
            Directory.Move(Path.Combine(ServerFolder, "docs/sub"), Path.Combine(ServerFolder, "moved"));
            FullSync();
            Assert.Equal(new[] { "a.txt", "b.jpg" }, engine.GetSyncFiles().Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(7, FileNamed("a.txt").Length);
            Assert.Equal("0", Folder("moved").DirId);
        }

        [Fact]
        public void ANewFolderAndDroppedFilesAndFoldersReachTheServer()
        {
            OnServer("docs/a.txt", "a");
            FullSync();
            // The placeholder carries a new guid as its id and docs' id as its parent; the
            // folder's name is passed to ClientInsertFolder separately.
            engine.ClientInsertFolder("New", new SugarSyncFolder(Guid.NewGuid().ToString(), Folder("docs").Id, "", engine.CurrentProvider, 0, false, null, true));
            string local = Path.Combine(localPath, "report.txt");
            File.WriteAllText(local, "report");
            // The id "0" names the root, so report.txt lands at the top of the account.
            engine.ClientInsertFile(local, "0");
            string dropped = Path.Combine(localPath, "album");
            Directory.CreateDirectory(Path.Combine(dropped, "2024"));
            File.WriteAllText(Path.Combine(dropped, "2024", "p.png"), "png");
            engine.ClientInsertFolder(dropped, Folder("docs"));
            Apply();
            Assert.True(Directory.Exists(Path.Combine(ServerFolder, "docs/New")));
            Assert.Equal("report", ServerText("report.txt"));
            Assert.Equal("png", ServerText("docs/album/2024/p.png"));
            // After Apply, the uploaded file's parent is the new 2024 folder's id.
            // FileOrFolderExist finds New under docs by name and returns its id.
            Assert.Equal(Folder("2024").Id, FileNamed("p.png").DirId);
            Assert.Equal(Folder("New").Id, engine.SugarSyncMetadataStore.FileOrFolderExist("New", Folder("docs").Id));
        }

        [Fact]
        public void RenamedMovedAndDeletedItemsChangeOnTheServer()
        {
            OnServer("docs/a.txt", "a");
            OnServer("docs/old/b.txt", "b");
            OnServer("docs/gone/c.txt", "c");
            OnServer("d.txt", "d");
            OnServer("archive/keep.txt", "k");
            FullSync();

            // Rename and move take ids, and the move's target is the archive folder's id.
            engine.ClientRenameFileAndFolder(FileNamed("a.txt").Id, "renamed.txt");
            engine.ClientRenameFileAndFolder(Folder("old").Id, "new");
            engine.ClientMoveFileAndFolder(FileNamed("d.txt").Id, Folder("archive").Id);
            engine.ClientDeleteFileAndFolder(Folder("gone"));
            Apply();

            Assert.Equal("a", ServerText("docs/renamed.txt"));
            Assert.Equal("b", ServerText("docs/new/b.txt"));
            Assert.Equal("d", ServerText("archive/d.txt"));
            Assert.False(Directory.Exists(Path.Combine(ServerFolder, "docs/gone")));
            FullSync();
            Assert.Equal(new[] { "b.txt", "d.txt", "keep.txt", "renamed.txt" }, engine.GetSyncFiles().Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void AnOpenedFileIsDownloadedToTheTempFolderAndClearedAgain()
        {
            OnServer("docs/a.txt", "content of a");
            FullSync();
            SugarSyncFile file = FileNamed("a.txt");
            using (var reader = new StreamReader(engine.GetServerStream(file.Id)))
                Assert.Equal("content of a", reader.ReadToEnd());
            // The base helper opens the file and returns its guid; the copy lands under
            // storagePath/Temp/guid.
            string guid = Opened(file);
            Assert.Equal("content of a", File.ReadAllText(Path.Combine(engine.storagePath, "Temp", guid, "a.txt")));
            engine.ClearTempFolder();
            Assert.False(Directory.Exists(Path.Combine(engine.storagePath, "Temp", guid)));
            Assert.Equal("", engine.GetFileSyncGuid(file));
        }

        [Fact]
        public void ASynchronizedFileTakesRemoteEditsAndSendsItsOwn()
        {
            OnServer("docs/a.txt", "first");
            FullSync();
            engine.SynchronizeFile(FileNamed("a.txt"));
            string local = null;
            // Synchronizing finishes in the background; the loop waits up to ten seconds for the
            // guid and its .meta file.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                string guid = engine.GetFileSyncGuid(FileNamed("a.txt"));
                local = string.IsNullOrEmpty(guid) ? null : Path.Combine(engine.storagePath, guid, "a.txt");
                return local != null && File.Exists(Path.Combine(engine.storagePath, guid, guid + ".meta"));
            }, 10000));

            OnServer("docs/a.txt", "edited there");
            // The remote edit is dated five minutes back, yet the full run still brings it down to
            // the local copy.
            File.SetLastWriteTime(Path.Combine(ServerFolder, "docs/a.txt"), DateTime.Now.AddMinutes(-5));
            FullSync();
            Assert.Equal("edited there", File.ReadAllText(local));

            File.WriteAllText(local, "edited here");
            // Dated a minute ahead, the local edit is sent up by the partial run.
            File.SetLastWriteTime(local, DateTime.Now.AddMinutes(1));
            Apply();
            Assert.Equal("edited here", ServerText("docs/a.txt"));

            engine.UnSynchronizeFile(FileNamed("a.txt"));
            // Unsynchronizing deletes the guid folder that held the local copy.
            Assert.False(Directory.Exists(Path.GetDirectoryName(local)));
        }

        [Fact]
        public void SearchFindsNamesInTheWholeAccountOrInOneFolder()
        {
            OnServer("docs/report.txt", "1");
            OnServer("docs/reports/x.txt", "2");
            OnServer("other/report-old.txt", "3");
            FullSync();
            List<SyncFile> files;
            List<SyncFolder> folders;
            // Names are matched by substring, so the reports folder matches while the x.txt inside
            // it does not.
            engine.SearchFileAndFolder("report", null, out files, out folders);
            Assert.Equal(new[] { "report-old.txt", "report.txt" }, files.Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "reports" }, folders.Select(f => f.FolderName));
            engine.SearchFileAndFolder("report", Folder("other"), out files, out folders);
            Assert.Equal(new[] { "report-old.txt" }, files.Select(f => f.FileName));
            Assert.Empty(folders);
        }

        [Fact]
        public void ACategorySetOnAFolderReachesItsContentAndIsRemovedAgain()
        {
            OnServer("docs/a.txt", "a");
            OnServer("docs/sub/b.txt", "b");
            OnServer("c.txt", "c");
            FullSync();
            var taxes = new CategoryObject(5, "Taxes");
            // Setting the category on docs with true reaches a.txt and the nested b.txt, but not
            // c.txt at the root.
            engine.SetCategory(Folder("docs").Id, taxes.Id, true);

            List<SyncFile> files;
            List<SyncFolder> folders;
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Equal(new[] { "a.txt", "b.txt" }, files.Select(f => f.FileName).OrderBy(n => n));
            // Removing it from sub takes it off b.txt; RemoveAllCategoryOf then clears it from
            // every file and folder.
            engine.RemoveIndividualCategory(Folder("sub").Id, taxes.Id, true);
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Equal(new[] { "a.txt" }, files.Select(f => f.FileName));
            engine.RemoveAllCategoryOf(taxes.Id);
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Empty(files);
            Assert.Empty(folders);
        }

        [Fact]
        public void ASharedFileGetsAPublicLinkAndCountsAsShared()
        {
            OnServer("a.txt", "a");
            OnServer("b.txt", "b");
            FullSync();
            // Sharing a.txt returns a non-null result. After the next full sync, a.txt reads as
            // shared, while b.txt, never shared, does not.
            Assert.NotNull(engine.SSShareEntry(FileNamed("a.txt").Id, false));
            FullSync();
            Assert.True(FileNamed("a.txt").IsShared);
            Assert.False(FileNamed("b.txt").IsShared);
        }
    }
}
