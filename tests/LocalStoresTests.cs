/*
 * Checks the local stores kept in one folder: the account store behind SecurityManager, with its
 * accounts, tokens, expiries and proxy settings; the category store read by CategoryManager; and
 * the per-user settings of UserConfigManager. Each test uses its own fresh temp folder. Several
 * tests open new manager instances over that folder to show that the data is kept in the folder
 * and not in the instance.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Text;
using GarraNor;
using Xunit;

namespace Tests
{
    public class LocalStoresTests
    {
        static string NewFolder()
        {
            // The folder is returned with a trailing slash, the form in which the managers receive
            // it.
            string folder = Path.Combine(Path.GetTempPath(), "stores-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            return folder;
        }

        static StorageProvider Account(StorageProvider kind, string name)
        {
            StorageProvider provider = StorageProvider.GetNewProvider(kind);
            provider.AccountName = name;
            return provider;
        }

        [Fact]
        public void AnAddedAccountIsFoundAmongTheRegisteredAccountsOfItsUserOnly()
        {
            string folder = NewFolder();
            StorageProvider ftp = Account(StorageProvider.FTP, "ann");
            // One manager instance writes the account and another reads it, so the row must come
            // from the folder's store.
            new SecurityManager(folder).InsertAccount("ann", "secret", ftp, Encoding.ASCII.GetBytes("127.0.0.1:2121"), "127.0.0.1:2121", true, "user@example.org", "ann", DateTime.MinValue);

            DataRow row = new SecurityManager(folder).GetRegisteredAccountDetails("user@example.org").Rows.Cast<DataRow>().Single();
            Assert.Equal("ann", row["username"].ToString());
            Assert.Equal(StorageProvider.FTP.Name, row["provider"].ToString());
            Assert.Equal("secret", row["password"].ToString());
            // The token comes back as the stored bytes, and TokenExpiry reads back as
            // DateTime.MinValue.
            Assert.Equal("127.0.0.1:2121", Encoding.ASCII.GetString((byte[])row["token"]));
            Assert.True(bool.Parse(row["ssl"].ToString()));
            Assert.Equal("127.0.0.1:2121", row["ipaddress"].ToString());
            Assert.Equal("ann", row["displayname"].ToString());
            Assert.Equal(DateTime.MinValue, DateTime.Parse(row["TokenExpiry"].ToString()));
            Assert.Empty(new SecurityManager(folder).GetRegisteredAccountDetails("other@example.org").Rows);
        }

        [Fact]
        public void AnAccountAddedTwiceIsReportedPresentWhateverTheCaseOfItsName()
        {
            string folder = NewFolder();
            var manager = new SecurityManager(folder);
            // This shorter overload takes no server, SSL flag or expiry.
            manager.InsertAccount("Ann@Example.org", "refresh", Account(StorageProvider.DropBox, "Ann@Example.org"), new byte[] { 1 }, "user@example.org", "Ann");

            // The lookup ignores the case of the name but still needs the same provider kind and
            // the same user.
            Assert.True(manager.Exist("ann@example.org", StorageProvider.DropBox, "user@example.org"));
            Assert.False(manager.Exist("ann@example.org", StorageProvider.BoxNet, "user@example.org"));
            Assert.False(manager.Exist("ann@example.org", StorageProvider.DropBox, "other@example.org"));
        }

        [Fact]
        public void ATokenUpdateKeepsTheExpiryUnlessANewOneIsGivenAndADeletedAccountIsGone()
        {
            string folder = NewFolder();
            var manager = new SecurityManager(folder);
            StorageProvider google = Account(StorageProvider.Google, "ann");
            DateTime expiry = new DateTime(2030, 1, 2, 3, 4, 5);
            manager.InsertAccount("ann", "refresh", google, Encoding.ASCII.GetBytes("old"), null, false, "user@example.org", "ann", expiry);

            // An empty expiry string keeps the stored expiry while the password and token change.
            manager.UpdateAccount("ann", "refresh2", google, ZalneRioUtility.GetByte("new"), "");
            DataRow row = manager.GetRegisteredAccountDetails("user@example.org").Rows[0];
            Assert.Equal("refresh2", row["password"].ToString());
            Assert.Equal("new", Encoding.UTF8.GetString(manager.GetToken(google, "ann")));
            Assert.Equal(expiry, DateTime.Parse(row["TokenExpiry"].ToString()));

            // A given expiry string replaces the stored one, here with a time one hour later.
            manager.UpdateAccount("ann", "refresh2", google, ZalneRioUtility.GetByte("newer"), expiry.AddHours(1).ToString());
            Assert.Equal(expiry.AddHours(1), DateTime.Parse(manager.GetRegisteredAccountDetails("user@example.org").Rows[0]["TokenExpiry"].ToString()));

            manager.DeleteAccount("ann", google);
            Assert.Empty(manager.GetRegisteredAccountDetails("user@example.org").Rows);
            // After DeleteAccount the account has no row, and GetToken returns null rather than
            // throwing.
            Assert.Null(manager.GetToken(google, "ann"));
        }

        [Fact]
        public void AnFtpAccountUpdateChangesItsServerAndSsl()
        {
            string folder = NewFolder();
            var manager = new SecurityManager(folder);
            StorageProvider ftp = Account(StorageProvider.FTP, "ann");
            manager.InsertAccount("ann", "old", ftp, new byte[] { 1 }, "10.0.0.1", true, "user@example.org", "ann", DateTime.MinValue);
            // The FTP overload, given a null token, changes the password, server address and SSL
            // flag.
            manager.UpdateAccount("ann", "new", ftp, null, "127.0.0.1:2121", false, "user@example.org");

            DataRow row = manager.GetRegisteredAccountDetails("user@example.org").Rows[0];
            Assert.Equal("new", row["password"].ToString());
            Assert.Equal("127.0.0.1:2121", row["ipaddress"].ToString());
            Assert.False(bool.Parse(row["ssl"].ToString()));
        }

        [Fact]
        public void ASavedProxySettingIsReadBackForItsAccountOnly()
        {
            string folder = NewFolder();
            var manager = new SecurityManager(folder);
            StorageProvider dropbox = Account(StorageProvider.DropBox, "ann");
            manager.InsertAccount("ann", "p", dropbox, new byte[] { 1 }, "user@example.org", "ann");
            manager.InsertAccount("bob", "p", Account(StorageProvider.DropBox, "bob"), new byte[] { 1 }, "user@example.org", "bob");
            string setting = "type=0&server=proxy.local&port=3128&username=&password=&proxytpe=3";

            // A new instance saves the proxy for one account; the other account of the same kind
            // reads back an empty string, not null.
            new SecurityManager(folder).UpdateProxy(dropbox, setting);
            Assert.Equal(setting, manager.GetProxyString("ann", StorageProvider.DropBox.Name));
            Assert.Equal("", manager.GetProxyString("bob", StorageProvider.DropBox.Name));
        }

        [Fact]
        public void ANewStoreHasNoAccountsAndNoCategories()
        {
            string folder = NewFolder();
            var manager = new SecurityManager(folder);
            Assert.Empty(manager.GetRegisteredAccountDetails("user@example.org").Rows);
            Assert.False(manager.Exist("ann", StorageProvider.FTP, "user@example.org"));
            Assert.Null(manager.GetToken(StorageProvider.FTP, "ann"));
            Assert.Equal("", manager.GetProxyString("ann", StorageProvider.FTP.Name));
            // The category store file in the same folder lists no category for the user.
            Assert.Empty(new CategoryManager(Path.Combine(folder, "ZalneRio_plus.sdf")).GetUserCategoryObjects("user@example.org"));
        }

        [Fact]
        public void TheUsersOwnCategoriesAreListedRenamedAndDeleted()
        {
            string sdf = Path.Combine(NewFolder(), "ZalneRio_plus.sdf");
            // Constructing a CategoryManager first creates the store, so the category table exists
            // for the direct inserts below.
            new CategoryManager(sdf);
            // No part of the program adds a category; another device's copy of the store holds these.
            var connection = new SqlCeConnection("Data Source=" + sdf);
            connection.Open();
            foreach (var row in new[] { Tuple.Create(5, "Taxes", "user@example.org"), Tuple.Create(6, "Trips", "user@example.org"), Tuple.Create(7, "Mine", "other@example.org") })
            {
                var insert = new SqlCeCommand { CommandText = "INSERT INTO category (id, name, email) VALUES (@id, @name, @email)", Connection = connection };
                insert.Parameters.Add("@id", row.Item1);
                insert.Parameters.Add("@name", row.Item2);
                insert.Parameters.Add("@email", row.Item3);
                insert.ExecuteNonQuery();
            }

            var manager = new CategoryManager(sdf);
            // Only the user's own rows come back, in the order 5 then 6; the row with the other
            // email is left out.
            Assert.Equal(new[] { "5:Taxes", "6:Trips" }, manager.GetUserCategoryObjects("user@example.org").Select(c => c.Id + ":" + c.Name));
            // RenameCategory takes the new name first and the id second.
            manager.RenameCategory("Holidays", 6);
            manager.DeleteCategory(5);
            Assert.Equal(new[] { "6:Holidays" }, manager.GetUserCategoryObjects("user@example.org").Select(c => c.Id + ":" + c.Name));
        }

        [Fact]
        public void TheFirstRunFlagStartsFromTheProgramsSettingAndKeepsWhatIsSaved()
        {
            // With the per-user config file deleted, the value comes from the program's own
            // setting, which must be true.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalneRio", "User.config"));
            Assert.Equal("true", UserConfigManager.AppSettings["IsFirstTimeLoggedIn"].Value);
            // A saved value then takes its place for later reads.
            UserConfigManager.SaveAppSetting_Set_Item("IsFirstTimeLoggedIn", "false");
            Assert.Equal("false", UserConfigManager.AppSettings["IsFirstTimeLoggedIn"].Value);
        }
    }
}
