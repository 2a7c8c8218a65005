using System;
using System.Linq;
using System.Reflection;
using GarraNor;
using GarraNor.SingleSignOn;
using UserManagementAPI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Against the user-management and sign-on stand-ins that stubs/services starts (user
    /// user@example.org with password secret).
    /// </summary>
    public class AccountServicesTests
    {
        [Fact]
        public void ARegisteredDeviceIsFoundRegistered()
        {
            IAdmin admin = new Admin();
            string device = ZalneRioUtility.UniqueMachineId + Guid.NewGuid().ToString("N");
            Assert.False(admin.IsItRegisteredDevice(device).IsSucess);
            Assert.True(admin.RegisterDevice(device).IsSucess);
            Assert.True(admin.IsItRegisteredDevice(device).IsSucess);
        }

        [Fact]
        public void AUserSignsInWithTheRightPasswordAndIsRefusedAWrongOne()
        {
            IAdmin admin = new Admin();
            Assert.True(admin.CheckIsAuthorizedUser("user@example.org", "secret", (int)DeviceType.DeskTop, ZalneRioUtility.UniqueMachineId).IsSucess);
            ResultInfo refused = admin.CheckIsAuthorizedUser("user@example.org", "Secret", (int)DeviceType.DeskTop, ZalneRioUtility.UniqueMachineId);
            Assert.False(refused.IsSucess);
            Assert.Equal("Invalid e-mail or password", refused.Message);
        }

        [Fact]
        public void AnUnreachableServiceGivesAnApplicationErrorResultInsteadOfAThrow()
        {
            Admin admin = new Admin();
            // Overwrites the private root path so that both calls below go to another local
            // address. Each result must come back as a failure carrying the
            // unhandled-application-error code, rather than as an exception.
            typeof(Admin).GetField("JkuServiceRootPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(admin, "http://127.0.0.1:9/UserManagement/");
            foreach (ResultInfo result in new[] { admin.IsItRegisteredDevice("device"), admin.CheckIsAuthorizedUser("user@example.org", "secret", 1, "device") })
            {
                Assert.False(result.IsSucess);
                Assert.Equal(FaultCode.UNHANDLED_APPLICATION_ERROR.ToInt16(), result.Response);
            }
        }

        [Fact]
        public void ACloudAccountAddedToTheSignOnServiceIsListedBack()
        {
            // A fresh user on each run, so GetAllCloudAccounts can expect exactly this one
            // account.
            string user = Guid.NewGuid().ToString("N") + "@example.org";
            var client = new SingleSignOnClient();
            client.AddCloudAccount("Desktop" + Guid.NewGuid(), "ann", StorageProvider.FTP.Name, "127.0.0.1", "", DateTime.UtcNow, user, 1, false, DateTime.UtcNow.AddDays(1));
            client.UpdateCloudAccount("ann", StorageProvider.FTP.Name, "127.0.0.1:2121", "", user);

            SingleSignOnZalneRioUser account = client.GetAllCloudAccounts(user).Single();
            Assert.Equal("ann", account.sCloudaccountName);
            Assert.Equal(StorageProvider.FTP.Name, account.sCloudstorageProvider);
            Assert.Equal("127.0.0.1:2121", account.stoken);
            client.DeleteCloud("ann", StorageProvider.FTP.Name, user);
            Assert.Empty(client.GetAllCloudAccounts(user));
        }

        [Fact]
        public void ThePaidPlanCheckAnswersUnpaid()
        {
            Assert.False(new ValidateManager().Validate());
        }
    }
}
