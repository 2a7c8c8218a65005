/*
 * Runs the shared path-engine tests against the FTP sync engine and adds two FTP-only checks: a
 * login through the FTP client with a right and a wrong password, and a full sync after the
 * engine's credential is changed. The server address and its remote folder come from application
 * settings. The inherited tests get their engine from NewEngine and their placeholder folders from
 * NewFolderPlaceholder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    /// The FTP engine against the FTP server run-tests starts (user ann, password secret).
    /// </summary>
    public class FtpEngineTests : PathEngineTests
    {
        static readonly string Server = ConfigurationManager.AppSettings["FtpServer"];

        public FtpEngineTests() : base(ConfigurationManager.AppSettings["FtpServerFolder"]) { }

        protected override BaseSyncEngine NewEngine()
        {
            return NewEngine("secret");
        }

        /// <summary>
        /// Builds an engine over the inherited localPath for the test account with the given
        /// password; the server address goes in both as an ASCII byte stream and as a plain string.
        /// </summary>
        FTPSyncEngine NewEngine(string password)
        {
            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.FTP);
            provider.AccountName = "ann";
            return new FTPSyncEngine(localPath, provider, password, ZalneRioUtility.GetStream(Encoding.ASCII.GetBytes(Server)), "", Server, false);
        }

        protected override SyncFolder NewFolderPlaceholder(string parentPath)
        {
            return new FTPSyncFolder(parentPath, engine.CurrentProvider, false, DateTime.Now.Ticks, false, null, true);
        }

        [Fact]
        public void TheLoginCheckAcceptsTheRightPasswordAndRefusesAWrongOne()
        {
            OnServer("/a.txt", "a");
            Assert.Equal(new[] { "a.txt" }, new FTP(Server, "ann", "secret", false).GetFilesDetailList("").Select(f => f.Name));
            Assert.ThrowsAny<Exception>(() => new FTP(Server, "ann", "wrong", false).GetFilesDetailList(""));
        }

        [Fact]
        public void AWrongPasswordIsReportedAndLeavesTheListingUntilTheCredentialIsUpdated()
        {
            OnServer("/a.txt", "a");
            OnServer("/b.txt", "b");
            FullSync();
            SyncFile file = engine.GetSyncFile("/a.txt");
            Synchronized("/a.txt");
            // The guid is taken before the credential changes so the test can show that the
            // failing sync keeps it.
            string guid = engine.GetFileSyncGuid(file);

            // With a wrong credential the full sync must report an FTP error yet keep both listed
            // files, so the next sync with the right password finds the same guid again.
            engine.UpdateCredential("wrong");
            List<SyncError> errors = EngineRun.Sync(engine, true);
            Assert.Contains(errors, e => e.Operation == Operation.FTP);
            Assert.Equal(2, engine.GetSyncFiles().Count);
            Assert.Equal(guid, engine.GetFileSyncGuid(file));

            engine.UpdateCredential("secret");
            Assert.Empty(EngineRun.Sync(engine, true));
            Assert.Equal(guid, engine.GetFileSyncGuid(engine.GetSyncFile("/a.txt")));
        }
    }
}
