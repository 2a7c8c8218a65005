using System;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;

namespace GarraNor
{
    /// <summary>
    /// The cloud accounts of each ZalneRio user on this machine, kept in Security.sdf in the given
    /// folder: name, provider, password or refresh token, token bytes, FTP address and SSL flag,
    /// display name, token expiry and proxy setting.
    /// </summary>
    public class SecurityManager
    {
        private readonly SqlCeConnection connection;

        public SecurityManager(string localFolder)
        {
            string storeName = Path.Combine(localFolder, "Security.sdf");
            bool exists = File.Exists(storeName);
            connection = new SqlCeConnection("Data Source=" + storeName);
            connection.Open();
            if (!exists)
            {
                Command(@"Create table account (username nvarchar(256) not null,
                                                provider nvarchar(64) not null,
                                                email nvarchar(256) null,
                                                password nvarchar(4000) null,
                                                token image null,
                                                ipaddress nvarchar(256) null,
                                                ssl bit not null,
                                                DisplayName nvarchar(256) null,
                                                TokenExpiry nvarchar(64) null,
                                                proxy nvarchar(1024) null)").ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Whether the user of this e-mail already has the account.
        /// </summary>
        public bool Exist(string accountName, StorageProvider provider, string email)
        {
            return Command("SELECT COUNT(*) FROM account WHERE username = @username AND provider = @provider AND email = @email",
                "@username", accountName, "@provider", provider.Name, "@email", email).ExecuteScalar().ToString() != "0";
        }

        public void InsertAccount(string accountName, string password, StorageProvider provider, byte[] token, string ipAddress, bool ssl, string email, string displayName, DateTime tokenExpiry)
        {
            Command("INSERT INTO account (username, provider, email, password, token, ipaddress, ssl, DisplayName, TokenExpiry) VALUES (@username, @provider, @email, @password, @token, @ipaddress, @ssl, @DisplayName, @TokenExpiry)",
                "@username", accountName, "@provider", provider.Name, "@email", email, "@password", password, "@token", (object)token ?? DBNull.Value,
                "@ipaddress", (object)ipAddress ?? DBNull.Value, "@ssl", ssl, "@DisplayName", displayName, "@TokenExpiry", tokenExpiry.ToString()).ExecuteNonQuery();
        }

        public void InsertAccount(string accountName, string password, StorageProvider provider, byte[] token, string email, string displayName)
        {
            InsertAccount(accountName, password, provider, token, null, false, email, displayName, DateTime.MinValue);
        }

        /// <summary>
        /// Stores a new password or refresh token and token; tokenExpiry replaces the stored expiry
        /// unless it is empty.
        /// </summary>
        public void UpdateAccount(string accountName, string password, StorageProvider provider, byte[] token, string tokenExpiry)
        {
            Command("UPDATE account SET password = @password, token = @token, TokenExpiry = CASE WHEN @TokenExpiry = '' THEN TokenExpiry ELSE @TokenExpiry END WHERE username = @username AND provider = @provider",
                "@password", password, "@token", (object)token ?? DBNull.Value, "@TokenExpiry", tokenExpiry ?? "", "@username", accountName, "@provider", provider.Name).ExecuteNonQuery();
        }

        /// <summary>
        /// The FTP form: a new password, server address and SSL flag for the user's account.
        /// </summary>
        public void UpdateAccount(string accountName, string password, StorageProvider provider, byte[] token, string ipAddress, bool ssl, string email)
        {
            Command("UPDATE account SET password = @password, token = @token, ipaddress = @ipaddress, ssl = @ssl WHERE username = @username AND provider = @provider AND email = @email",
                "@password", password, "@token", (object)token ?? DBNull.Value, "@ipaddress", ipAddress, "@ssl", ssl, "@username", accountName, "@provider", provider.Name, "@email", email).ExecuteNonQuery();
        }

        public void DeleteAccount(string accountName, StorageProvider provider)
        {
            Command("DELETE FROM account WHERE username = @username AND provider = @provider", "@username", accountName, "@provider", provider.Name).ExecuteNonQuery();
        }

        /// <summary>
        /// The accounts of the e-mail's user, one row each; an empty table when there are none.
        /// </summary>
        public DataTable GetRegisteredAccountDetails(string email)
        {
            DataTable accounts = new DataTable();
            accounts.Load(Command("SELECT * FROM account WHERE email = @email", "@email", email).ExecuteReader());
            return accounts;
        }

        public byte[] GetToken(StorageProvider provider, string accountName)
        {
            return Command("SELECT token FROM account WHERE username = @username AND provider = @provider", "@username", accountName, "@provider", provider.Name).ExecuteScalar() as byte[];
        }

        /// <summary>
        /// The proxy setting as BaseSyncEngine.GetProxy reads it; "" when none was saved.
        /// </summary>
        public string GetProxyString(string accountName, string providerName)
        {
            object proxy = Command("SELECT proxy FROM account WHERE username = @username AND provider = @provider", "@username", accountName, "@provider", providerName).ExecuteScalar();
            return proxy == null ? "" : proxy.ToString();
        }

        public void UpdateProxy(StorageProvider account, string proxySetting)
        {
            Command("UPDATE account SET proxy = @proxy WHERE username = @username AND provider = @provider", "@proxy", proxySetting, "@username", account.AccountName, "@provider", account.Name).ExecuteNonQuery();
        }

        /// <summary>
        /// A command on the store with its parameters given as name, value pairs.
        /// </summary>
        private SqlCeCommand Command(string sql, params object[] parameters)
        {
            return StoreCommand.Create(connection, sql, parameters);
        }
    }
}
