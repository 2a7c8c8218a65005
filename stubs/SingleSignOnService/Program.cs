// Stand-in for the ZalneRio sign-on service, which cannot be had here: a plain WCF service that
// keeps, in memory, the cloud accounts each ZalneRio user adds, for the operations the program
// calls (AddCloudAccount, GetAllCloudAccounts, GetCloudTokenInfo, UpdateCloudAccount,
// DeleteCloud). Its address comes from App.config and is on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using GarraNor.SingleSignOn;

namespace SingleSignOnService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class SingleSignOn : ISingleSignOn
    {
        readonly List<SingleSignOnZalneRioUser> accounts = new List<SingleSignOnZalneRioUser>();

        IEnumerable<SingleSignOnZalneRioUser> Find(string cloudAccountName, string provider, string userName)
        {
            return accounts.Where(a => Same(a.sCloudaccountName, cloudAccountName) && Same(a.sCloudstorageProvider, provider) && Same(a.sZalneRioUserName, userName));
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public string AddCloudAccount(string ZalneRioUserId, string CloudaccountName, string CloudstorageProvider, string token, string tokenSecret, DateTime tokenExpire, string ZalneRioUserName, int IdDeviceType, bool IsDeleted, DateTime dtCreatedDate)
        {
            accounts.RemoveAll(a => Find(CloudaccountName, CloudstorageProvider, ZalneRioUserName).Contains(a));
            accounts.Add(new SingleSignOnZalneRioUser
            {
                sZalneriouserId = ZalneRioUserId, sCloudaccountName = CloudaccountName, sCloudstorageProvider = CloudstorageProvider,
                stoken = token, stokenSecret = tokenSecret, stokenExpire = tokenExpire, sZalneRioUserName = ZalneRioUserName,
                sIdDeviceType = IdDeviceType, sIsDeleted = IsDeleted, sDtCreatedDate = dtCreatedDate
            });
            return "Success";
        }

        public SingleSignOnZalneRioUser[] GetAllCloudAccounts(string ZalneRioUserName)
        {
            return accounts.Where(a => Same(a.sZalneRioUserName, ZalneRioUserName) && !a.sIsDeleted).ToArray();
        }

        public SingleSignOnZalneRioUser[] GetCloudTokenInfo(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName)
        {
            return Find(CloudaccountName, CloudstorageProvider, ZalneRioUserName).ToArray();
        }

        public string UpdateCloudAccount(string CloudaccountName, string CloudstorageProvider, string token, string tokenSecret, string ZalneRioUserName)
        {
            SingleSignOnZalneRioUser[] found = Find(CloudaccountName, CloudstorageProvider, ZalneRioUserName).ToArray();
            foreach (SingleSignOnZalneRioUser account in found)
            {
                account.stoken = token;
                account.stokenSecret = tokenSecret;
            }
            return found.Length > 0 ? "Success" : "Account not found";
        }

        public string DeleteCloud(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName)
        {
            return accounts.RemoveAll(a => Find(CloudaccountName, CloudstorageProvider, ZalneRioUserName).Contains(a)) > 0 ? "Success" : "Account not found";
        }

        /// <summary>
        /// These operations throw NotSupportedException here instead of answering as the sign-on
        /// service does.
        /// </summary>
        public string GetGoogleAccount(string ZalneRioUserId, string ZalneRioUserName) { throw new NotSupportedException(); }
        public bool IsCloudAccountExists(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName) { throw new NotSupportedException(); }
        public SingleSignOnZalneRioUser[] GetSpecificAccountDetails(string ZalneRioUserId, string CloudstorageProvider, string CloudaccountName, string ZalneRioUserName) { throw new NotSupportedException(); }
        public SingleSignOnZalneRioUser[] GetAllAccountDetails(string ZalneRioUserId, string ZalneRioUserName) { throw new NotSupportedException(); }
        public void SpecificAccountToDelete(string CloudaccountName, string ZalneRioUserId, string ZalneRioUserName) { throw new NotSupportedException(); }
        public bool IsTokenExpired(string ZalneRioUserId, string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName) { throw new NotSupportedException(); }
    }

    static class Program
    {
        static void Main()
        {
            using (ServiceHost host = new ServiceHost(new SingleSignOn(), new Uri(ConfigurationManager.AppSettings["Address"])))
            {
                host.AddServiceEndpoint(typeof(ISingleSignOn), new BasicHttpBinding(), "");
                host.Open();
                Console.WriteLine("Sign-on stand-in listening on " + host.BaseAddresses.FirstOrDefault());
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
