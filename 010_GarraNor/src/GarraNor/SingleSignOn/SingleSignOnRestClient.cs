namespace GarraNor.SingleSignOn {
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class SingleSignOnRestClient : System.ServiceModel.ClientBase<GarraNor.SingleSignOn.ISingleSignOnRest>, GarraNor.SingleSignOn.ISingleSignOnRest {
        
        public SingleSignOnRestClient() {
        }
        
        public SingleSignOnRestClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SingleSignOnRestClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SingleSignOnRestClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SingleSignOnRestClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string AddCloudAccountJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate) {
            return base.Channel.AddCloudAccountJSON(ZalneRioUserId, CloudaccountName, storageProvider, token, tokenSecret, tokenExpire, ZalneRioUserName, IdDeviceType, IsDeleted, dtCreatedDate);
        }
        
        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetAllAccountDetailsJSON(string ZalneRioUserId, string ZalneRioUserName) {
            return base.Channel.GetAllAccountDetailsJSON(ZalneRioUserId, ZalneRioUserName);
        }
        
        public string GetGoogleAccountJSON(string ZalneRioUserId, string ZalneRioUserName) {
            return base.Channel.GetGoogleAccountJSON(ZalneRioUserId, ZalneRioUserName);
        }
        
        public bool IsCloudAccountExistsJSON(string CloudaccountName, string provider, string ZalneRioUserName) {
            return base.Channel.IsCloudAccountExistsJSON(CloudaccountName, provider, ZalneRioUserName);
        }
        
        public bool IsTokenExpiredJSON(string ZalneRioUserId, string CloudaccountName, string provider, string ZalneRioUserName) {
            return base.Channel.IsTokenExpiredJSON(ZalneRioUserId, CloudaccountName, provider, ZalneRioUserName);
        }
        
        public void SpecificAccountToDeleteJSON(string CloudaccountName, string ZalneRioUserId, string ZalneRioUserName) {
            base.Channel.SpecificAccountToDeleteJSON(CloudaccountName, ZalneRioUserId, ZalneRioUserName);
        }
        
        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetSpecificAccountDetailsJSON(string ZalneRioUserId, string providerName, string account, string ZalneRioUserName) {
            return base.Channel.GetSpecificAccountDetailsJSON(ZalneRioUserId, providerName, account, ZalneRioUserName);
        }
        
        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetAllCloudAccountsJSON(string ZalneRioUserName) {
            return base.Channel.GetAllCloudAccountsJSON(ZalneRioUserName);
        }
        
        public string AddCloudTokenJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate) {
            return base.Channel.AddCloudTokenJSON(ZalneRioUserId, CloudaccountName, storageProvider, token, tokenSecret, tokenExpire, ZalneRioUserName, IdDeviceType, IsDeleted, dtCreatedDate);
        }
        
        public string AddGoogleTokenJSON(string tokenSecret) {
            return base.Channel.AddGoogleTokenJSON(tokenSecret);
        }
        
        public string UpdateCloudAccountJSON(string CloudaccountName, string storageProvider, string token, string tokenSecret, string ZalneRioUserName) {
            return base.Channel.UpdateCloudAccountJSON(CloudaccountName, storageProvider, token, tokenSecret, ZalneRioUserName);
        }
        
        public string DeleteCloudJSON(string accountName, string storageProvider, string ZalneRioUserName) {
            return base.Channel.DeleteCloudJSON(accountName, storageProvider, ZalneRioUserName);
        }
        
        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetCloudTokenInfoJSON(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName) {
            return base.Channel.GetCloudTokenInfoJSON(CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }
    }
}
