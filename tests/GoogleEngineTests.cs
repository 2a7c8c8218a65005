/*
 * Drives the Google sync engine against the server folder named by the GoogleDocsRoot setting: the
 * tests change files there directly, then sync, apply or query the engine, and check its lists,
 * the server folder and the local copies. Each test gets a new engine over localPath whose access
 * token expires an hour after construction. Most tests start with OnServer and FullSync so the
 * engine's listing holds the server's items before any client change. Folder, FileNamed and
 * Synchronized then look items up in that listing or wait for a synchronized copy, while OnServer,
 * FullSync, Apply, Opened and ServerText are inherited.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using GarraNor;
using GarraNor.SingleSignOn;
using Google.GData.Client;
using Google.GData.Documents;
using GoogleSyncEngineToken;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Google engine on the stand-in for the Documents service, whose account folder the
    /// GoogleDocsRoot setting names; the tests write to that folder directly, as another client of
    /// the account would.
    /// </summary>
    public class GoogleEngineTests : ServerFolderTests
    {
        /// <summary>
        /// Kept with its concrete type, while the base class sees it through SyncedEngine, so tests
        /// can reach Google-only members such as storagePath, ShareWith and GetDocumentEntry.
        /// </summary>
        readonly GarraNor.GoogleSyncEngine engine;

        public GoogleEngineTests() : base(ConfigurationManager.AppSettings["GoogleDocsRoot"])
        {
            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.Google);
            provider.AccountName = ConfigurationManager.AppSettings["GoogleAccount"];
            engine = new GarraNor.GoogleSyncEngine(localPath, provider, "refresh", "access", "", DateTime.Now.AddHours(1));
        }

        protected override BaseSyncEngine SyncedEngine
        {
            get { return engine; }
        }

        /// <summary>
        /// Single throws unless exactly one listed folder has the name, so the tests give every
        /// folder a name that is unique across the whole account, such as sub or 2024.
        /// </summary>
        GoogleDocsSyncFolder Folder(string name)
        {
            return engine.GetAllSyncFolders().Cast<GoogleDocsSyncFolder>().Single(f => f.FolderName == name);
        }

        GoogleDocsSyncFile FileNamed(string name)
        {
            return engine.GetSyncFiles().Cast<GoogleDocsSyncFile>().Single(f => f.FileName == name);
        }

        /// <summary>
        /// Requests synchronization, then polls for up to ten seconds until the file has a sync
        /// guid and storagePath/guid/FileName exists, and returns that path. The guid is read
        /// inside the loop because it is empty until the engine assigns one; if the copy never
        /// appears, Assert.True fails the test.
        /// </summary>
        string Synchronized(GoogleDocsSyncFile file)
        {
            engine.SynchronizeFile(file);
            string local = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                string guid = engine.GetFileSyncGuid(file);
                local = string.IsNullOrEmpty(guid) ? null : Path.Combine(engine.storagePath, guid, file.FileName);
                return local != null && File.Exists(local);
            }, 10000));
            return local;
        }

        [Fact]
        public void TheLoginCheckAcceptsTheAccountsPasswordAndRefusesAWrongOne()
        {
            var service = new DocumentsService("ZalneRio");
            service.setUserCredentials("ann@example.org", "secret");
            Assert.False(string.IsNullOrEmpty(service.QueryClientLoginToken()));
            service.setUserCredentials("ann@example.org", "wrong");
            Assert.Throws<InvalidCredentialsException>(() => service.QueryClientLoginToken());
        }

        [Fact]
        public void AFullSyncBringsTheServersDocumentsAndTheirChangesIntoTheBrowsedLists()
        {
            OnServer("docs/a.txt", "aaa");
            OnServer("docs/sub/b.jpg", "bb");
            OnServer("top.txt", "t");
            FullSync();

            List<SyncFile> files;
            List<SyncFolder> folders;
            // A null folder lists the account root only: docs and top.txt, not a.txt or the nested
            // sub folder.
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, null, out files, out folders, false);
            Assert.Equal(new[] { "docs" }, folders.Select(f => f.FolderName));
            Assert.Equal(new[] { "top.txt" }, files.Select(f => f.FileName));
            engine.QueryFilesAndFolders(Folder("docs"), engine.CurrentProvider, null, out files, out folders, false);
            Assert.Equal(new[] { "sub" }, folders.Select(f => f.FolderName));
            Assert.Equal(new[] { "a.txt" }, files.Select(f => Path.GetFileName(f.FileName)));
            Assert.Equal(new[] { "sub" }, engine.GetSyncFolders(Folder("docs")).Select(f => f.FolderName));
            // Six bytes: aaa (3) plus bb (2) plus t (1), so the size counts files in every folder,
            // not just the root.
            Assert.Equal(6, engine.StorageSize);
            // With the image category and the final true, the root query reaches nested folders:
            // b.jpg lies in docs/sub yet is returned.
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, CategoryObjects.Image, out files, out folders, true);
            Assert.Equal(new[] { "b.jpg" }, files.Select(f => f.FileName));

            File.Delete(Path.Combine(ServerFolder, "top.txt"));
            OnServer("docs/a.txt", "changed");
            // The edit is dated five minutes ahead so the server copy is newer than what the
            // engine stored; this edit and the deleted top.txt must both show after the next full
            // sync.
            File.SetLastWriteTime(Path.Combine(ServerFolder, "docs/a.txt"), DateTime.Now.AddMinutes(5));
            FullSync();
            Assert.Equal(new[] { "a.txt", "b.jpg" }, engine.GetSyncFiles().Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal));

            // A listing that fails is reported and changes nothing that is stored.
            string local = Path.Combine(localPath, "new.txt");
            File.WriteAllText(local, "new");
            // A third file is added and applied first, so the failing sync below has a freshly
            // stored item it could drop.
            engine.ClientInsertFile(local, Folder("docs").ResourceId);
            Apply();
            // The id file's content is saved so the finally block can restore it, leaving the
            // server folder readable even when the assertion fails.
            string ids = File.ReadAllText(Path.Combine(ServerFolder, ".gdocs-ids"));
            File.WriteAllText(Path.Combine(ServerFolder, ".gdocs-ids"), "unreadable");
            try
            {
                Assert.Contains(EngineRun.Sync(engine, true), e => e.Operation == Operation.ConnectingToServer);
            }
            finally
            {
                File.WriteAllText(Path.Combine(ServerFolder, ".gdocs-ids"), ids);
            }
            // All three files, new.txt included, are still listed after the failed full sync.
            Assert.Equal(new[] { "a.txt", "b.jpg", "new.txt" }, engine.GetSyncFiles().Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void ANewFolderAndDroppedFilesAndFoldersReachTheServer()
        {
            OnServer("docs/a.txt", "a");
            FullSync();
            string local = Path.Combine(localPath, "report.txt");
            File.WriteAllText(local, "report");
            engine.ClientInsertFile(local, Folder("docs").ResourceId);
            string dropped = Path.Combine(localPath, "album");
            Directory.CreateDirectory(Path.Combine(dropped, "2024"));
            File.WriteAllText(Path.Combine(dropped, "2024", "p.png"), "png");
            // Dropping a local folder under docs copies its whole tree, including the nested 2024
            // folder and its p.png.
            engine.ClientInsertFolder(dropped, Folder("docs"));
            // The parent passed here is a fresh folder object with a new guid and empty names; the
            // check below finds the New folder at the server root.
            engine.ClientInsertFolder("New", new GoogleDocsSyncFolder(Guid.NewGuid().ToString(), "", "", engine.CurrentProvider, 0, false, null, true));
            Apply();
            Assert.Equal("report", ServerText("docs/report.txt"));
            Assert.Equal("png", ServerText("docs/album/2024/p.png"));
            Assert.True(Directory.Exists(Path.Combine(ServerFolder, "New")));
            // The parent id of p.png must be the id of the engine's 2024 folder, so the dropped
            // tree is listed nested rather than flattened under docs.
            Assert.Equal(Folder("2024").ResourceId, FileNamed("p.png").ParentId);
        }

        [Fact]
        public void RenamedMovedAndDeletedDocumentsChangeOnTheServer()
        {
            OnServer("docs/a.txt", "a");
            OnServer("docs/old/b.txt", "b");
            OnServer("gone/c.txt", "c");
            OnServer("d.txt", "d");
            OnServer("archive/keep.txt", "k");
            FullSync();

            engine.ClientRenameFileAndFolder(FileNamed("a.txt").ResourceId, "renamed.txt");
            engine.ClientRenameFileAndFolder(Folder("old").ResourceId, "new");
            engine.ClientMoveFileAndFolder(FileNamed("d.txt").ResourceId, Folder("archive").ResourceId);
            // An empty target id moves keep.txt out of archive to the server root.
            engine.ClientMoveFileAndFolder(FileNamed("keep.txt").ResourceId, "");
            // Deleting the folder removes it and its content on the server, which the check for
            // the gone directory confirms.
            engine.ClientDeleteFileAndFolder(Folder("gone"));
            Apply();

            Assert.Equal("a", ServerText("docs/renamed.txt"));
            Assert.Equal("b", ServerText("docs/new/b.txt"));
            Assert.Equal("d", ServerText("archive/d.txt"));
            Assert.Equal("k", ServerText("keep.txt"));
            Assert.False(Directory.Exists(Path.Combine(ServerFolder, "gone")));
        }

        [Fact]
        public void AnOpenedDocumentIsDownloadedToTheTempFolderAndClearedAgain()
        {
            OnServer("docs/a.txt", "content of a");
            FullSync();
            GoogleDocsSyncFile file = FileNamed("a.txt");
            // GetServerStream reads the content straight from the server, without a local copy.
            using (var reader = new StreamReader(engine.GetServerStream(file.ResourceId)))
                Assert.Equal("content of a", reader.ReadToEnd());
            string guid = Opened(file);
            // An opened copy lies under storagePath/Temp/guid, apart from synchronized copies, and
            // ClearTempFolder removes that guid folder.
            Assert.Equal("content of a", File.ReadAllText(Path.Combine(engine.storagePath, "Temp", guid, "a.txt")));
            engine.ClearTempFolder();
            Assert.False(Directory.Exists(Path.Combine(engine.storagePath, "Temp", guid)));

            // A synchronized document gone from its guid folder is downloaded again.
            File.Delete(Synchronized(file));
            // Once the synchronized copy is deleted, opening the file again writes it to
            // storagePath/guid rather than to Temp.
            Assert.Equal("content of a", File.ReadAllText(Path.Combine(engine.storagePath, Opened(file), "a.txt")));
        }
        [Fact]
        public void ASynchronizedDocumentTakesRemoteEditsAndSendsItsOwn()
        {
            OnServer("docs/a.txt", "first");
            FullSync();
            string local = Synchronized(FileNamed("a.txt"));

            OnServer("docs/a.txt", "edited there");
            // Dated five minutes ahead, the server edit is newer than the local copy, so the full
            // sync overwrites the local copy.
            File.SetLastWriteTime(Path.Combine(ServerFolder, "docs/a.txt"), DateTime.Now.AddMinutes(5));
            FullSync();
            Assert.Equal("edited there", File.ReadAllText(local));

            File.WriteAllText(local, "edited here");
            // Ten minutes ahead is later than the server's five-minute date, so Apply uploads the
            // local edit.
            File.SetLastWriteTime(local, DateTime.Now.AddMinutes(10));
            Apply();
            Assert.Equal("edited here", ServerText("docs/a.txt"));

            engine.UnSynchronizeFile(FileNamed("a.txt"));
            // Unsynchronizing removes the guid folder that held the local copy, not just the file.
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
            // Matching is on part of the name across the whole account: report.txt, report-old.txt
            // and the folder reports match, while x.txt does not, even though it lies inside
            // reports.
            engine.SearchFileAndFolder("report", null, out files, out folders);
            Assert.Equal(new[] { "report-old.txt", "report.txt" }, files.Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "reports" }, folders.Select(f => f.FolderName));
            // Limited to the folder other, only report-old.txt is left.
            engine.SearchFileAndFolder("report", Folder("other"), out files, out folders);
            Assert.Equal(new[] { "report-old.txt" }, files.Select(f => f.FileName));

            StorageProvider otherAccount = StorageProvider.GetNewProvider(StorageProvider.Google);
            otherAccount.AccountName = "someone-else";
            // A folder bound to another account name gives no files, even though this account has
            // a folder named docs.
            engine.SearchFileAndFolder("report", new GoogleDocsSyncFolder("folder:1", "", "docs", otherAccount, 0, false, null, false), out files, out folders);
            Assert.Empty(files);
        }

        [Fact]
        public void ACategorySetOnAFolderReachesItsContentAndIsRemovedAgain()
        {
            OnServer("docs/a.txt", "a");
            OnServer("docs/sub/b.txt", "b");
            OnServer("c.txt", "c");
            FullSync();
            var taxes = new CategoryObject(5, "Taxes");
            // The final true carries the category from docs down to sub, a.txt and b.txt; c.txt at
            // the root does not get it.
            engine.SetCategory(Folder("docs").ResourceId, taxes.Id, true);

            List<SyncFile> files;
            List<SyncFolder> folders;
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Equal(new[] { "a.txt", "b.txt" }, files.Select(f => f.FileName).OrderBy(n => n));
            Assert.Equal(new[] { "docs", "sub" }, folders.Select(f => f.FolderName).OrderBy(n => n));
            // Two bytes: a.txt (1) plus b.txt (1).
            Assert.Equal(2, engine.GoogleDocsMetadataStore.GetTotalStorageSize(taxes));

            // Removing the category from sub with true also clears it from b.txt, leaving a.txt as
            // the only file.
            engine.RemoveIndividualCategory(Folder("sub").ResourceId, taxes.Id, true);
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Equal(new[] { "a.txt" }, files.Select(f => f.FileName));

            // RemoveAllCategoryOf clears the category from every file and folder that had it.
            engine.RemoveAllCategoryOf(taxes.Id);
            engine.QueryFilesAndFolders(null, engine.CurrentProvider, taxes, out files, out folders, true);
            Assert.Empty(files);
            Assert.Empty(folders);
        }

        [Fact]
        public void ADocumentSharedWithUsersListsThemAndCountsAsShared()
        {
            OnServer("docs/a.txt", "a");
            OnServer("docs/b.txt", "b");
            FullSync();
            string id = FileNamed("a.txt").ResourceId;
            engine.ShareWith(new[] { new ShareUser("bob@example.org", ShareUser.RoleValue.Writer, ShareUser.ScopeType.User) }, id);
            Assert.Contains(engine.GetShareUsers(engine.GetDocumentEntry(id)), u => u.Email == "bob@example.org" && u.Role == ShareUser.RoleValue.Writer);

            // Sharing with the same address again, now with the Reader role, must leave a Reader
            // entry for it.
            engine.ShareWith(new[] { new ShareUser("bob@example.org", ShareUser.RoleValue.Reader, ShareUser.ScopeType.User) }, id);
            Assert.Contains(engine.GetShareUsers(engine.GetDocumentEntry(id)), u => u.Email == "bob@example.org" && u.Role == ShareUser.RoleValue.Reader);
            // A full sync comes before the IsShared check; a.txt, shared above, counts as shared,
            // and b.txt does not.
            FullSync();
            Assert.True(FileNamed("a.txt").IsShared);
            Assert.False(FileNamed("b.txt").IsShared);

            // An empty list must leave exactly one entry, the owner's, so Assert.Single fails if
            // any other user is left.
            engine.ShareWith(new ShareUser[0], id);
            Assert.Equal(ShareUser.RoleValue.Owner, Assert.Single(engine.GetShareUsers(engine.GetDocumentEntry(id))).Role);
        }

        [Fact]
        public void ARefreshedTokenIsReportedToTheSignOnService()
        {
            // A new user id on every run keeps this cloud account record apart from records left
            // by earlier runs.
            string user = Guid.NewGuid().ToString("N") + "@example.org";
            new SingleSignOnClient().AddCloudAccount("Desktop1", "ann@example.org", StorageProvider.Google.Name, "old", "refresh", DateTime.UtcNow, user, 1, false, DateTime.UtcNow);
            string token = "old", refreshToken = "refresh";
            DateTime expiry = DateTime.MinValue;
            // The token, refresh token and expiry come back through ref; the test expects a new
            // token, an expiry in the future, and the sign-on service holding that new token for
            // the user.
            GoogleTokenHelper.updateToken("1", "ann@example.org", StorageProvider.Google, user, "ann", ref token, ref refreshToken, ref expiry, (int)DeviceType.DeskTop);
            Assert.NotEqual("old", token);
            Assert.True(expiry > DateTime.Now);
            Assert.Equal(token, new SingleSignOnClient().GetCloudTokenInfo("ann@example.org", StorageProvider.Google.Name, user).Single().stoken);
        }

        [Fact]
        public void AnAccountWithoutARefreshTokenSyncsOnceItsCredentialIsUpdated()
        {
            OnServer("a.txt", "a");
            // The refresh token is empty at construction and is supplied only by UpdateCredential,
            // before the sync.
            var account = new GarraNor.GoogleSyncEngine(localPath, engine.CurrentProvider, "", "access", "", DateTime.Now.AddHours(1));
            account.UpdateCredential("refresh");
            Assert.Empty(EngineRun.Sync(account, true));
            Assert.Equal("a.txt", account.GetSyncFiles().Single().FileName);
        }

        [Fact]
        public void ALocalEditWinsOverAnOlderRemoteEditOfTheSameDocumentOnly()
        {
            OnServer("a.txt", "a");
            OnServer("b.txt", "b");
            FullSync();
            string localA = Synchronized(FileNamed("a.txt"));
            string localB = Synchronized(FileNamed("b.txt"));
            OnServer("a.txt", "remote a");
            File.SetLastWriteTime(Path.Combine(ServerFolder, "a.txt"), DateTime.Now.AddMinutes(2));
            OnServer("b.txt", "remote b");
            File.SetLastWriteTime(Path.Combine(ServerFolder, "b.txt"), DateTime.Now.AddMinutes(2));
            File.WriteAllText(localA, "local a");
            File.SetLastWriteTime(localA, DateTime.Now.AddMinutes(3));
            FullSync();
            Assert.Equal("local a", ServerText("a.txt"));
            Assert.Equal("remote b", File.ReadAllText(localB));
        }
    }
}
