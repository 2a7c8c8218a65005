using System;
using System.Configuration;
using System.IO;
using AppLimit.CloudComputing.SharpBox;
using AppLimit.CloudComputing.SharpBox.Common.Net.Web;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;
using GarraNor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The DropBox engine on the stand-in for the DropBox service, whose account folder the
    /// DropBoxRoot setting names.
    /// </summary>
    public class DropBoxEngineTests : PathEngineTests
    {
        public DropBoxEngineTests() : base(ConfigurationManager.AppSettings["DropBoxRoot"]) { }

        /// <summary>
        /// As AddNewAccount adds a DropBox account: the authorisation steps give the token, which
        /// is stored with the account, and the window builds the engine from the stored row.
        /// </summary>
        protected override BaseSyncEngine NewEngine()
        {
            DropBoxConfiguration configuration = DropBoxConfiguration.GetStandardConfiguration();
            configuration.APIVersion = DropBoxAPIVersion.V1;
            DropBoxRequestToken requestToken = DropBoxStorageProviderTools.GetDropBoxRequestToken(configuration, "key", "secret");
            ICloudStorageAccessToken accessToken = DropBoxStorageProviderTools.ExchangeDropBoxRequestTokenIntoAccessToken(configuration, "key", "secret", requestToken);
            CloudStorage storage = new CloudStorage();
            storage.Open(configuration, accessToken);
            // The serialized token is turned into bytes once; the same bytes are stored with the
            // account and given to the engine as a stream.
            byte[] token = ZalneRioUtility.GetByte(storage.SerializeSecurityToken(accessToken));

            StorageProvider provider = StorageProvider.GetNewProvider(StorageProvider.DropBox);
            // A fresh account name for each engine keeps accounts from earlier runs apart in the
            // shared store.
            provider.AccountName = "dropbox-" + Guid.NewGuid().ToString("N") + "@example.org";
            string zalneRioFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalneRio");
            Directory.CreateDirectory(zalneRioFolder);
            new SecurityManager(zalneRioFolder + "/").InsertAccount(provider.AccountName, "", provider, token, "user@example.org", provider.AccountName);
            return new DropBoxSyncEngine(localPath, provider, "", ZalneRioUtility.GetStream(token), "");
        }

        protected override SyncFolder NewFolderPlaceholder(string parentPath)
        {
            return new DropBoxSyncFolder(parentPath, engine.CurrentProvider, false, DateTime.Now.Ticks, false, null, true);
        }

        [Fact]
        public void TheSettingsPagesManualProxyReachesTheLibrary()
        {
            // Only the constructor runs: the engine is discarded, and the proxy is read back from
            // SharpBox's shared WebRequestManager, so the constructor must set it there. With
            // type=0 and proxytpe=3 it gives proxy.example on port 3128, and the empty username
            // and password are accepted.
            new DropBoxSyncEngine(localPath, engine.CurrentProvider, "", null, "type=0&server=http://proxy.example&port=3128&username=&password=&proxytpe=3");
            Uri proxy = WebRequestManager.Instance.Proxy.Address;
            Assert.Equal("proxy.example", proxy.Host);
            Assert.Equal(3128, proxy.Port);
        }
    }
}
