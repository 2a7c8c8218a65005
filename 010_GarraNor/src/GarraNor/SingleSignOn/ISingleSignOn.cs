#pragma warning disable 1591

namespace GarraNor.SingleSignOn {
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SingleSignOn.ISingleSignOn")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface ISingleSignOn {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/GetGoogleAccount", ReplyAction="http://tempuri.org/ISingleSignOn/GetGoogleAccountResponse")]
        string GetGoogleAccount(string ZalneRioUserId, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/AddCloudAccount", ReplyAction="http://tempuri.org/ISingleSignOn/AddCloudAccountResponse")]
        string AddCloudAccount(string ZalneRioUserId, string CloudaccountName, string CloudstorageProvider, string token, string tokenSecret, System.DateTime tokenExpire, string ZalneRioUserName, int IdDeviceType, bool IsDeleted, System.DateTime dtCreatedDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/DeleteCloud", ReplyAction="http://tempuri.org/ISingleSignOn/DeleteCloudResponse")]
        string DeleteCloud(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/IsCloudAccountExists", ReplyAction="http://tempuri.org/ISingleSignOn/IsCloudAccountExistsResponse")]
        bool IsCloudAccountExists(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/GetSpecificAccountDetails", ReplyAction="http://tempuri.org/ISingleSignOn/GetSpecificAccountDetailsResponse")]
        SingleSignOnZalneRioUser[] GetSpecificAccountDetails(string ZalneRioUserId, string CloudstorageProvider, string CloudaccountName, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/GetAllAccountDetails", ReplyAction="http://tempuri.org/ISingleSignOn/GetAllAccountDetailsResponse")]
        SingleSignOnZalneRioUser[] GetAllAccountDetails(string ZalneRioUserId, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/SpecificAccountToDelete", ReplyAction="http://tempuri.org/ISingleSignOn/SpecificAccountToDeleteResponse")]
        void SpecificAccountToDelete(string CloudaccountName, string ZalneRioUserId, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/IsTokenExpired", ReplyAction="http://tempuri.org/ISingleSignOn/IsTokenExpiredResponse")]
        bool IsTokenExpired(string ZalneRioUserId, string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/GetAllCloudAccounts", ReplyAction="http://tempuri.org/ISingleSignOn/GetAllCloudAccountsResponse")]
        SingleSignOnZalneRioUser[] GetAllCloudAccounts(string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/GetCloudTokenInfo", ReplyAction="http://tempuri.org/ISingleSignOn/GetCloudTokenInfoResponse")]
        SingleSignOnZalneRioUser[] GetCloudTokenInfo(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOn/UpdateCloudAccount", ReplyAction="http://tempuri.org/ISingleSignOn/UpdateCloudAccountResponse")]
        string UpdateCloudAccount(string CloudaccountName, string CloudstorageProvider, string token, string tokenSecret, string ZalneRioUserName);
    }
}
