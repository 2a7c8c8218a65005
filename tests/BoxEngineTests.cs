using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using GarraNor;
using GarraNor.SingleSignOn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Box engine on the stand-in for the Box service, whose account folder the BoxRoot setting
    /// names; the tests write to that folder directly, as another client of the account would.
    /// </summary>
    public class BoxEngineTests : ServerFolderTests
    {
        readonly BoxNetSyncEngine engine;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own account name and
        /// engine.
        /// </summary>
        readonly string account = "box-" + Guid.NewGuid().ToString("N") + "@example.org";

        public BoxEngineTests() : base(ConfigurationManager.AppSettings["BoxRoot"])
        {
            // Created first so that the folder given to SecurityManager below exists.
            Directory.CreateDirectory(ZalneRioFolder);
            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.BoxNet);
            provider.AccountName = account;
            // Stores the account with the same refresh value and token that the engine is
            // constructed with next. The refreshed-token test reads this row back.
            new SecurityManager(ZalneRioFolder).InsertAccount(account, "refresh", provider, ZalneRioUtility.GetByte("access::42"), null, false, "user@example.org", account, DateTime.MinValue);
            engine = new BoxNetSyncEngine(localPath, provider, "refresh", "access", account, "user@example.org", "42");
        }

        static string ZalneRioFolder
        {
            // The trailing '/' is part of the folder string handed to SecurityManager, as in the
            // DropBox tests.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalneRio") + "/"; }
        }

        protected override BaseSyncEngine SyncedEngine
        {
            get { return engine; }
        }

        BoxNetSyncFolder Folder(string name)
        {
            // Single fails the test when the name matches no folder or several, so folder names
            // within one test are kept unique.
            return engine.GetAllSyncFolders().Cast<BoxNetSyncFolder>().Single(f => f.FolderName == name);
        }

        BoxNetSyncFile FileNamed(string name)
        {
            return engine.GetSyncFiles().Cast<BoxNetSyncFile>().Single(f => f.FileName == name);
        }

        /// <summary>
        /// Starts the download, then polls for up to ten seconds until the file has a sync GUID
        /// with a '&lt;guid&gt;.meta' sidecar in its folder. For GUID g and a.txt it returns
        /// storagePath/g/a.txt, the last path computed in the loop.
        /// </summary>
        string Synchronized(BoxNetSyncFile file)
        {
            engine.SynchronizeFile(file);
            string local = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                string guid = engine.GetFileSyncGuid(file);
                local = string.IsNullOrEmpty(guid) ? null : Path.Combine(engine.storagePath, guid, file.FileName);
                return local != null && File.Exists(Path.Combine(engine.storagePath, guid, guid + ".meta"));
            }, 10000));
            return local;
        }

        [Fact]
        public void ARefreshedTokenIsStoredWhereTheWindowReadsItAndOnTheSignOnService()
        {
            // Puts the account on the sign-on service with the access and refresh values the
            // constructor stored, so both copies can be compared after FullSync.
            new SingleSignOnClient().AddCloudAccount("Desktop1", account, StorageProvider.BoxNet.Name, "access::42", "refresh", DateTime.UtcNow, "user@example.org", 1, false, DateTime.UtcNow);
            FullSync();
            DataRow row = new SecurityManager(ZalneRioFolder).GetRegisteredAccountDetails("user@example.org").Rows.Cast<DataRow>().Single(r => r["username"].ToString() == account);
            // The local row no longer holds the constructor's 'refresh' value.
            Assert.NotEqual("refresh", row["password"].ToString());
            SingleSignOnZalneRioUser onService = new SingleSignOnClient().GetCloudTokenInfo(account, StorageProvider.BoxNet.Name, "user@example.org").Single();
            // The sign-on service holds the same new secret, while its token keeps the '::42'
            // suffix the constructor's token carried.
            Assert.Equal(row["password"].ToString(), onService.stokenSecret);
            Assert.EndsWith("::42", onService.stoken);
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
            // With no folder, no category and ignoreFolder false, only the top level is listed:
            // docs and top.txt, not the nested sub or b.jpg.
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, null, out files, out folders, false);
            Assert.Equal(new[] { "docs" }, folders.Select(f => f.FolderName));
            Assert.Equal(new[] { "top.txt" }, files.Select(f => f.FileName));
            engine.QueryFilesAndFolders(Folder("docs"), engine.CurrentProvider, null, out files, out folders, false);
            Assert.Equal(new[] { "sub" }, folders.Select(f => f.FolderName));
            Assert.Equal(new[] { "a.txt" }, files.Select(f => f.FileName));
            Assert.Equal(new[] { "sub" }, engine.GetSyncFolders(Folder("docs")).Select(f => f.FolderName));
            Assert.Equal("b.jpg", engine.GetSyncFile(FileNamed("b.jpg").Id).FileName);
            // The image category with ignoreFolder true searches the whole tree, so b.jpg two
            // levels down is the one match.
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, CategoryObjects.Image, out files, out folders, true);
            Assert.Equal(new[] { "b.jpg" }, files.Select(f => f.FileName));

            // The deletion of top.txt and the edit of a.txt, timed five minutes ahead, must both
            // show after the next FullSync. 'changed' has 7 characters, the Length checked below.
            File.Delete(Path.Combine(ServerFolder, "top.txt"));
            OnServer("docs/a.txt", "changed");
            File.SetLastWriteTime(Path.Combine(ServerFolder, "docs/a.txt"), DateTime.Now.AddMinutes(5));
            FullSync();
            Assert.Equal(new[] { "a.txt", "b.jpg" }, engine.GetSyncFiles().Select(f => f.FileName).OrderBy(n => n));
            engine.QueryFilesAndFolders(Folder("docs"), engine.CurrentProvider, null, out files, out folders, false);
            Assert.Equal(7, files.Single().Length);
        }

        [Fact]
        public void ANewFolderAndDroppedFilesAndFoldersReachTheServer()
        {
            OnServer("docs/a.txt", "a");
            FullSync();
            // The placeholder names docs as the parent of New; passing null instead creates Top at
            // the top level.
            engine.ClientInsertFolder("New", new BoxNetSyncFolder(Guid.NewGuid().ToString(), Folder("docs").Id, "", engine.CurrentProvider, 0, false, null, true));
            engine.ClientInsertFolder("Top", null);
            Apply();
            Assert.True(Directory.Exists(Path.Combine(ServerFolder, "docs/New")));
            Assert.True(Directory.Exists(Path.Combine(ServerFolder, "Top")));

            string local = Path.Combine(localPath, "report.txt");
            File.WriteAllText(local, "report");
            // The Id of the new folder is read from the engine's list, so the Apply above must
            // have listed it.
            engine.ClientInsertFile(local, Folder("New").Id);
            string dropped = Path.Combine(localPath, "album");
            Directory.CreateDirectory(Path.Combine(dropped, "2024"));
            File.WriteAllText(Path.Combine(dropped, "2024", "p.png"), "png");
            // Passing a local directory path uploads its whole tree under docs, keeping
            // album/2024/p.png.
            engine.ClientInsertFolder(dropped, Folder("docs"));
            Apply();
            Assert.Equal("report", ServerText("docs/New/report.txt"));
            Assert.Equal("png", ServerText("docs/album/2024/p.png"));
            // The uploaded file's parent id equals the id of the new 2024 folder, so the lists
            // hold the created folders under their server ids.
            Assert.Equal(Folder("2024").Id, FileNamed("p.png").DirId);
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

            // All four changes are queued and then sent together by one Apply.
            engine.ClientRenameFileAndFolder(FileNamed("a.txt").Id, "renamed.txt");
            engine.ClientRenameFileAndFolder(Folder("old").Id, "new");
            engine.ClientMoveFileAndFolder(FileNamed("d.txt").Id, Folder("archive").Id);
            engine.ClientDeleteFileAndFolder(Folder("gone"));
            Apply();

            Assert.Equal("a", ServerText("docs/renamed.txt"));
            Assert.Equal("b", ServerText("docs/new/b.txt"));
            Assert.Equal("d", ServerText("archive/d.txt"));
            Assert.False(File.Exists(Path.Combine(ServerFolder, "d.txt")));
            Assert.False(Directory.Exists(Path.Combine(ServerFolder, "docs/gone")));
            FullSync();
            // The new FullSync no longer lists c.txt, which went with its folder, and shows the
            // renamed and moved files under their new names.
            Assert.Equal(new[] { "b.txt", "d.txt", "keep.txt", "renamed.txt" }, engine.GetSyncFiles().Select(f => f.FileName).OrderBy(n => n));
        }

        [Fact]
        public void AnOpenedFileIsDownloadedToTheTempFolderAndClearedAgain()
        {
            OnServer("docs/a.txt", "content of a");
            FullSync();
            BoxNetSyncFile file = FileNamed("a.txt");
            // The server content can be read through the stream before any local copy exists.
            using (var reader = new StreamReader(engine.GetServerStream(file.Id)))
                Assert.Equal("content of a", reader.ReadToEnd());

            // Opening a file that is not synchronized puts it under storagePath/Temp/<guid>, and
            // ClearTempFolder removes that folder again.
            string guid = Opened(file);
            Assert.Equal("content of a", File.ReadAllText(Path.Combine(engine.storagePath, "Temp", guid, "a.txt")));
            engine.ClearTempFolder();
            Assert.False(Directory.Exists(Path.Combine(engine.storagePath, "Temp", guid)));

            // A synchronized file gone from its guid folder is downloaded again.
            File.Delete(Synchronized(file));
            // Once the file is synchronized, opening it uses storagePath/<guid> rather than Temp,
            // and the file is downloaded there again after the local delete.
            Assert.Equal("content of a", File.ReadAllText(Path.Combine(engine.storagePath, Opened(file), "a.txt")));
        }

        [Fact]
        public void ASynchronizedFileTakesRemoteEditsAndSendsItsOwn()
        {
            OnServer("docs/a.txt", "first");
            FullSync();
            string local = Synchronized(FileNamed("a.txt"));

            OnServer("docs/a.txt", "edited there");
            // The server copy is backdated five minutes, earlier than the local copy written at
            // sync time, yet the remote edit still arrives.
            File.SetLastWriteTime(Path.Combine(ServerFolder, "docs/a.txt"), DateTime.Now.AddMinutes(-5));
            FullSync();
            Assert.Equal("edited there", File.ReadAllText(local));

            File.WriteAllText(local, "edited here");
            // Moving the local write time a minute ahead makes Apply see the file as edited since
            // its sidecar.
            File.SetLastWriteTime(local, DateTime.Now.AddMinutes(1));
            Apply();
            Assert.Equal("edited here", ServerText("docs/a.txt"));

            engine.UnSynchronizeFile(FileNamed("a.txt"));
            // Unsynchronizing removes the whole GUID folder, not only the file.
            Assert.False(Directory.Exists(Path.GetDirectoryName(local)));

            // A download that fails leaves the file unsynchronized.
            OnServer("docs/b.txt", "b");
            FullSync();
            // The server file is gone while the engine's list still has b.txt, so the download
            // started next fails.
            File.Delete(Path.Combine(ServerFolder, "docs/b.txt"));
            engine.SynchronizeFile(FileNamed("b.txt"));
            // There is no success to poll for, so a fixed wait gives the failing download time to
            // end before the GUID is checked.
            Thread.Sleep(3000);
            Assert.True(string.IsNullOrEmpty(engine.GetFileSyncGuid(FileNamed("b.txt"))));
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
            // Matches names containing 'report': the folder reports is listed, but x.txt inside it
            // is not. Ordinal order puts 'report-old.txt' first because '-' is 0x2D and '.' is
            // 0x2E.
            engine.SearchFileAndFolder("report", null, out files, out folders);
            Assert.Equal(new[] { "report-old.txt", "report.txt" }, files.Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "reports" }, folders.Select(f => f.FolderName));
            // Limited to other, only its one file matches, and the reports folder lies outside it.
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
            // Set on a folder with isDir true, the category reaches docs, sub, a.txt and b.txt,
            // but not c.txt at the top.
            engine.SetCategory(Folder("docs").Id, taxes.Id, true);

            List<SyncFile> files;
            List<SyncFolder> folders;
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Equal(new[] { "a.txt", "b.txt" }, files.Select(f => f.FileName).OrderBy(n => n));
            Assert.Equal(new[] { "docs", "sub" }, folders.Select(f => f.FolderName).OrderBy(n => n));
            // a.txt and b.txt hold one byte each, so the category's total size is 2.
            Assert.Equal(2, engine.BoxNetMetadataStore.GetTotalStorageSize(taxes));

            // Removing the category from sub also removes it from b.txt inside it, leaving only
            // a.txt.
            engine.RemoveIndividualCategory(Folder("sub").Id, taxes.Id, true);
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Equal(new[] { "a.txt" }, files.Select(f => f.FileName));

            // RemoveAllCategoryOf clears the category from every item at once.
            engine.RemoveAllCategoryOf(taxes.Id);
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Empty(files);
            Assert.Empty(folders);
        }

        [Fact]
        public void ASharedFileGetsALinkThatIsMailedToEachRecipient()
        {
            OnServer("docs/a.txt", "a");
            OnServer("docs/b.txt", "b");
            FullSync();
            // A local SMTP receiver on the configured port catches the mails. It is stopped in
            // finally so the port is freed even when an assertion fails.
            var sink = new SmtpSink(int.Parse(ConfigurationManager.AppSettings["SmtpPort"]));
            try
            {
                var recipients = new[] { new ShareUser("bob@example.org", ShareUser.RoleValue.Reader, ShareUser.ScopeType.User), new ShareUser("eve@example.org", ShareUser.RoleValue.Reader, ShareUser.ScopeType.User) };
                Assert.True(engine.ShareWith(recipients, FileNamed("a.txt").Id, "open", "", false));
                // Sharing the folder with the last flag set to true returns false.
                Assert.False(engine.ShareWith(recipients, Folder("docs").Id, "open", "", true));
                // Two mails are expected, one for each recipient. Mails is locked because the sink
                // fills it while the test reads it.
                Assert.True(SpinWait.SpinUntil(() => { lock (sink.Mails) return sink.Mails.Count == 2; }, 10000));
                string link = engine.GetSharedLink(FileNamed("a.txt").Id, "open");
                // Every mail must contain the link that GetSharedLink gives for the file.
                Assert.All(sink.Mails, mail => Assert.Contains(link, mail));
            }
            finally
            {
                sink.Stop();
            }
            FullSync();
            // The shared flag shows after a FullSync, and only on the file that was shared.
            Assert.True(FileNamed("a.txt").IsShared);
            Assert.False(FileNamed("b.txt").IsShared);
        }

        [Fact]
        public void ALocalEditWinsOverAnOlderRemoteEditOfTheSameFile()
        {
            OnServer("a.txt", "a");
            FullSync();
            string local = Synchronized(FileNamed("a.txt"));
            OnServer("a.txt", "remote");
            // The remote edit is thirty minutes old and the local edit is a minute ahead, so the
            // local one is newer.
            File.SetLastWriteTime(Path.Combine(ServerFolder, "a.txt"), DateTime.Now.AddMinutes(-30));
            File.WriteAllText(local, "local");
            File.SetLastWriteTime(local, DateTime.Now.AddMinutes(1));
            FullSync();
            // After one FullSync the local content is on the server, and the local file keeps it.
            Assert.Equal("local", ServerText("a.txt"));
            Assert.Equal("local", File.ReadAllText(local));
        }
    }
}
