using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Data.SqlServerCe;

namespace GarraNor.SingleSignOn
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "SingleSignOn.ISingleSignOnRest")]
    public interface ISingleSignOnRest
    {
        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/AddCloudAccountJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/AddCloudAccountJSONResponse")]
        string AddCloudAccountJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/GetAllAccountDetailsJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/GetAllAccountDetailsJSONResponse")]
        SingleSignOnZalneRioUser[] GetAllAccountDetailsJSON(string ZalneRioUserId, string ZalneRioUserName);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/GetGoogleAccountJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/GetGoogleAccountJSONResponse")]
        string GetGoogleAccountJSON(string ZalneRioUserId, string ZalneRioUserName);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/IsCloudAccountExistsJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/IsCloudAccountExistsJSONResponse")]
        bool IsCloudAccountExistsJSON(string CloudaccountName, string provider, string ZalneRioUserName);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/IsTokenExpiredJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/IsTokenExpiredJSONResponse")]
        bool IsTokenExpiredJSON(string ZalneRioUserId, string CloudaccountName, string provider, string ZalneRioUserName);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/SpecificAccountToDeleteJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/SpecificAccountToDeleteJSONResponse")]
        void SpecificAccountToDeleteJSON(string CloudaccountName, string ZalneRioUserId, string ZalneRioUserName);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/GetSpecificAccountDetailsJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/GetSpecificAccountDetailsJSONResponse")]
        SingleSignOnZalneRioUser[] GetSpecificAccountDetailsJSON(string ZalneRioUserId, string providerName, string account, string ZalneRioUserName);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/GetAllCloudAccountsJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/GetAllCloudAccountsJSONResponse")]
        SingleSignOnZalneRioUser[] GetAllCloudAccountsJSON(string ZalneRioUserName);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/AddCloudTokenJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/AddCloudTokenJSONResponse")]
        string AddCloudTokenJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/AddGoogleTokenJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/AddGoogleTokenJSONResponse")]
        string AddGoogleTokenJSON(string tokenSecret);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/UpdateCloudAccountJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/UpdateCloudAccountJSONResponse")]
        string UpdateCloudAccountJSON(string CloudaccountName, string storageProvider, string token, string tokenSecret, string ZalneRioUserName);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/DeleteCloudJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/DeleteCloudJSONResponse")]
        string DeleteCloudJSON(string accountName, string storageProvider, string ZalneRioUserName);

        [OperationContract(Action = "http://tempuri.org/ISingleSignOnRest/GetCloudTokenInfoJSON", ReplyAction = "http://tempuri.org/ISingleSignOnRest/GetCloudTokenInfoJSONResponse")]
        SingleSignOnZalneRioUser[] GetCloudTokenInfoJSON(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName);
    }
}
