using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GarraNor.SingleSignOn {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SingleSignOn.ISingleSignOn")]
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
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SingleSignOnClient : System.ServiceModel.ClientBase<ISingleSignOn>, ISingleSignOn {
        public SingleSignOnClient() {
        }
        
        public SingleSignOnClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SingleSignOnClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SingleSignOnClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SingleSignOnClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string GetGoogleAccount(string ZalneRioUserId, string ZalneRioUserName) {
            return base.Channel.GetGoogleAccount(ZalneRioUserId, ZalneRioUserName);
        }
        
        public string AddCloudAccount(string ZalneRioUserId, string CloudaccountName, string CloudstorageProvider, string token, string tokenSecret, System.DateTime tokenExpire, string ZalneRioUserName, int IdDeviceType, bool IsDeleted, System.DateTime dtCreatedDate) {
            return base.Channel.AddCloudAccount(ZalneRioUserId, CloudaccountName, CloudstorageProvider, token, tokenSecret, tokenExpire, ZalneRioUserName, IdDeviceType, IsDeleted, dtCreatedDate);
        }
        
        public string DeleteCloud(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName) {
            return base.Channel.DeleteCloud(CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }
        
        public bool IsCloudAccountExists(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName) {
            return base.Channel.IsCloudAccountExists(CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }
        
        public SingleSignOnZalneRioUser[] GetSpecificAccountDetails(string ZalneRioUserId, string CloudstorageProvider, string CloudaccountName, string ZalneRioUserName) {
            return base.Channel.GetSpecificAccountDetails(ZalneRioUserId, CloudstorageProvider, CloudaccountName, ZalneRioUserName);
        }
        
        public SingleSignOnZalneRioUser[] GetAllAccountDetails(string ZalneRioUserId, string ZalneRioUserName) {
            return base.Channel.GetAllAccountDetails(ZalneRioUserId, ZalneRioUserName);
        }
        
        public void SpecificAccountToDelete(string CloudaccountName, string ZalneRioUserId, string ZalneRioUserName) {
            base.Channel.SpecificAccountToDelete(CloudaccountName, ZalneRioUserId, ZalneRioUserName);
        }
        
        public bool IsTokenExpired(string ZalneRioUserId, string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName) {
            return base.Channel.IsTokenExpired(ZalneRioUserId, CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }
        
        public SingleSignOnZalneRioUser[] GetAllCloudAccounts(string ZalneRioUserName) {
            return base.Channel.GetAllCloudAccounts(ZalneRioUserName);
        }
        
        public SingleSignOnZalneRioUser[] GetCloudTokenInfo(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName) {
            return base.Channel.GetCloudTokenInfo(CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }
        
        public string UpdateCloudAccount(string CloudaccountName, string CloudstorageProvider, string token, string tokenSecret, string ZalneRioUserName) {
            return base.Channel.UpdateCloudAccount(CloudaccountName, CloudstorageProvider, token, tokenSecret, ZalneRioUserName);
        }
    }
    #region Rest client



    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SingleSignOn.ISingleSignOnRest")]
    public interface ISingleSignOnRest {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/AddCloudAccountJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/AddCloudAccountJSONResponse")]
        string AddCloudAccountJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/GetAllAccountDetailsJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/GetAllAccountDetailsJSONResponse")]
        SingleSignOnZalneRioUser[] GetAllAccountDetailsJSON(string ZalneRioUserId, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/GetGoogleAccountJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/GetGoogleAccountJSONResponse")]
        string GetGoogleAccountJSON(string ZalneRioUserId, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/IsCloudAccountExistsJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/IsCloudAccountExistsJSONResponse")]
        bool IsCloudAccountExistsJSON(string CloudaccountName, string provider, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/IsTokenExpiredJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/IsTokenExpiredJSONResponse")]
        bool IsTokenExpiredJSON(string ZalneRioUserId, string CloudaccountName, string provider, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/SpecificAccountToDeleteJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/SpecificAccountToDeleteJSONResponse")]
        void SpecificAccountToDeleteJSON(string CloudaccountName, string ZalneRioUserId, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/GetSpecificAccountDetailsJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/GetSpecificAccountDetailsJSONResponse")]
        SingleSignOnZalneRioUser[] GetSpecificAccountDetailsJSON(string ZalneRioUserId, string providerName, string account, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/GetAllCloudAccountsJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/GetAllCloudAccountsJSONResponse")]
        SingleSignOnZalneRioUser[] GetAllCloudAccountsJSON(string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/AddCloudTokenJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/AddCloudTokenJSONResponse")]
        string AddCloudTokenJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/AddGoogleTokenJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/AddGoogleTokenJSONResponse")]
        string AddGoogleTokenJSON(string tokenSecret);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/UpdateCloudAccountJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/UpdateCloudAccountJSONResponse")]
        string UpdateCloudAccountJSON(string CloudaccountName, string storageProvider, string token, string tokenSecret, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/DeleteCloudJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/DeleteCloudJSONResponse")]
        string DeleteCloudJSON(string accountName, string storageProvider, string ZalneRioUserName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISingleSignOnRest/GetCloudTokenInfoJSON", ReplyAction="http://tempuri.org/ISingleSignOnRest/GetCloudTokenInfoJSONResponse")]
        SingleSignOnZalneRioUser[] GetCloudTokenInfoJSON(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SingleSignOnRestClient : System.ServiceModel.ClientBase<ISingleSignOnRest>, ISingleSignOnRest {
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
        
        /// <summary>
        /// Add the clouds in our DB
        /// </summary>
        /// <param name="ZalneRioUserId">ZalneRio User Personal Email</param>
        /// <param name="CloudaccountName">Particular account mail Id</param>
        /// <param name="storageProvider">Cloud Storage base name</param>
        /// <param name="token">OAuth 1.0 token</param>
        /// <param name="tokenSecret">OAuth 1.0 token secret</param>
        /// <param name="tokenExpire">OAuth 2.0 refresh token expired date & time</param>
        /// <param name="ZalneRioUserName">ZalneRio User Name. Ex:Admin</param>
        public string AddCloudAccountJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate) {
            return base.Channel.AddCloudAccountJSON(ZalneRioUserId, CloudaccountName, storageProvider, token, tokenSecret, tokenExpire, ZalneRioUserName, IdDeviceType, IsDeleted, dtCreatedDate);
        }
        
        /// <summary>
        /// Gets cloud account name,Token related to this ZalneRioUserId and ZalneRioUserName
        /// </summary>
        /// <param name="ZalneRioUserId">ZalneRio User Personal Email</param>
        public SingleSignOnZalneRioUser[] GetAllAccountDetailsJSON(string ZalneRioUserId, string ZalneRioUserName) {
            return base.Channel.GetAllAccountDetailsJSON(ZalneRioUserId, ZalneRioUserName);
        }
        
        public string GetGoogleAccountJSON(string ZalneRioUserId, string ZalneRioUserName) {
            return base.Channel.GetGoogleAccountJSON(ZalneRioUserId, ZalneRioUserName);
        }
        
        /// <summary>
        /// Check whether the given account name is present in our database
        /// </summary>
        /// <param name="CloudaccountName">Particular account mail Id</param>
        /// <returns>boolean</returns>
        public bool IsCloudAccountExistsJSON(string CloudaccountName, string provider, string ZalneRioUserName) {
            return base.Channel.IsCloudAccountExistsJSON(CloudaccountName, provider, ZalneRioUserName);
        }
        
        /// <summary>
        /// Check whether the OAuth 2.0 refresh token for a particular Cloud account of a ZalneRio user is expired
        /// </summary>
        /// <param name="CloudaccountName">Particular account mail Id</param>
        /// <param name="provider">Cloud storage base name</param>
        /// <returns>boolean</returns>
        public bool IsTokenExpiredJSON(string ZalneRioUserId, string CloudaccountName, string provider, string ZalneRioUserName) {
            return base.Channel.IsTokenExpiredJSON(ZalneRioUserId, CloudaccountName, provider, ZalneRioUserName);
        }
        
        public void SpecificAccountToDeleteJSON(string CloudaccountName, string ZalneRioUserId, string ZalneRioUserName) {
            base.Channel.SpecificAccountToDeleteJSON(CloudaccountName, ZalneRioUserId, ZalneRioUserName);
        }
        
        /// <summary>
        /// Get the Cloud account details for the given ZalneRioUser and a Cloud stoage provider
        /// </summary>
        /// <param name="ZalneRioUserId">ZalneRio User Personal Email</param>
        /// <param name="providerName">Cloud storage base name</param>
        /// <returns>Reference single sign on user</returns>
        public SingleSignOnZalneRioUser[] GetSpecificAccountDetailsJSON(string ZalneRioUserId, string providerName, string account, string ZalneRioUserName) {
            return base.Channel.GetSpecificAccountDetailsJSON(ZalneRioUserId, providerName, account, ZalneRioUserName);
        }
        
        /// <summary>
        /// Gets all the ZalneRioUser names
        /// </summary>
        public SingleSignOnZalneRioUser[] GetAllCloudAccountsJSON(string ZalneRioUserName) {
            return base.Channel.GetAllCloudAccountsJSON(ZalneRioUserName);
        }
        
        /// <summary>
        /// Add the clouds in our DB
        /// </summary>
        /// <param name="ZalneRioUserId">ZalneRio User Personal Email</param>
        /// <param name="CloudaccountName">Particular account mail Id</param>
        /// <param name="storageProvider">Cloud Storage base name</param>
        /// <param name="token">OAuth 1.0 token</param>
        /// <param name="tokenSecret">OAuth 1.0 token secret</param>
        /// <param name="tokenExpire">OAuth 2.0 refresh token expired date & time</param>
        /// <param name="ZalneRioUserName">ZalneRio User Name. Ex:Admin</param>
        public string AddCloudTokenJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate) {
            return base.Channel.AddCloudTokenJSON(ZalneRioUserId, CloudaccountName, storageProvider, token, tokenSecret, tokenExpire, ZalneRioUserName, IdDeviceType, IsDeleted, dtCreatedDate);
        }
        
        public string AddGoogleTokenJSON(string tokenSecret) {
            return base.Channel.AddGoogleTokenJSON(tokenSecret);
        }
        
        /// <summary>
        /// Update OAuth 2.0 token and its secret
        /// </summary>
        /// <param name="CloudaccountName">Particular account mail Id</param>
        /// <param name="storageProvider">Cloud storage base name</param>
        /// <param name="token">OAuth 2.0 token</param>
        /// <param name="tokenSecret">OAuth 2.0 token secret</param>
        public string UpdateCloudAccountJSON(string CloudaccountName, string storageProvider, string token, string tokenSecret, string ZalneRioUserName) {
            return base.Channel.UpdateCloudAccountJSON(CloudaccountName, storageProvider, token, tokenSecret, ZalneRioUserName);
        }
        
        /// <summary>
        /// Deletes the cloud account from the DB
        /// </summary>
        /// <param name="accountName">Particular account mail Id</param>
        /// <param name="storageProvider">Cloud storage base name</param>
        public string DeleteCloudJSON(string accountName, string storageProvider, string ZalneRioUserName) {
            return base.Channel.DeleteCloudJSON(accountName, storageProvider, ZalneRioUserName);
        }
        
        public SingleSignOnZalneRioUser[] GetCloudTokenInfoJSON(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName) {
            return base.Channel.GetCloudTokenInfoJSON(CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }
    }
    #endregion

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Name="SingleSignOn.ZalneRioUser", Namespace="http://schemas.datacontract.org/2004/07/ZalneRioService")]

    public class SingleSignOnZalneRioUser : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string sZalneRioUserNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string sCloudaccountNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string sZalneriouserIdField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string sCloudstorageProviderField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime sDtCreatedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int sIdDeviceTypeField;
 
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool sIsDeletedField;
 
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string stokenField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime stokenExpireField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string stokenSecretField;

        private System.ComponentModel.PropertyChangedEventHandler PropertyChangedEvent;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string sZalneRioUserName {
            get {
                return this.sZalneRioUserNameField;
            }
            set {
                if ((object.ReferenceEquals(this.sZalneRioUserNameField, value) != true)) {
                    this.sZalneRioUserNameField = value;
                    this.RaisePropertyChanged("sZalneRioUserName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string sCloudaccountName {
            get {
                return this.sCloudaccountNameField;
            }
            set {
                if ((object.ReferenceEquals(this.sCloudaccountNameField, value) != true)) {
                    this.sCloudaccountNameField = value;
                    this.RaisePropertyChanged("sCloudaccountName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string sZalneriouserId {
            get {
                return this.sZalneriouserIdField;
            }
            set {
                if ((object.ReferenceEquals(this.sZalneriouserIdField, value) != true)) {
                    this.sZalneriouserIdField = value;
                    this.RaisePropertyChanged("sZalneriouserId");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string sCloudstorageProvider {
            get {
                return this.sCloudstorageProviderField;
            }
            set {
                if ((object.ReferenceEquals(this.sCloudstorageProviderField, value) != true)) {
                    this.sCloudstorageProviderField = value;
                    this.RaisePropertyChanged("sCloudstorageProvider");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime sDtCreatedDate {
            get {
                return this.sDtCreatedDateField;
            }
            set {
                if ((this.sDtCreatedDateField.Equals(value) != true)) {
                    this.sDtCreatedDateField = value;
                    this.RaisePropertyChanged("sDtCreatedDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int sIdDeviceType {
            get {
                return this.sIdDeviceTypeField;
            }
            set {
                if ((this.sIdDeviceTypeField.Equals(value) != true)) {
                    this.sIdDeviceTypeField = value;
                    this.RaisePropertyChanged("sIdDeviceType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool sIsDeleted {
            get {
                return this.sIsDeletedField;
            }
            set {
                if ((this.sIsDeletedField.Equals(value) != true)) {
                    this.sIsDeletedField = value;
                    this.RaisePropertyChanged("sIsDeleted");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string stoken {
            get {
                return this.stokenField;
            }
            set {
                if ((object.ReferenceEquals(this.stokenField, value) != true)) {
                    this.stokenField = value;
                    this.RaisePropertyChanged("stoken");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime stokenExpire {
            get {
                return this.stokenExpireField;
            }
            set {
                if ((this.stokenExpireField.Equals(value) != true)) {
                    this.stokenExpireField = value;
                    this.RaisePropertyChanged("stokenExpire");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string stokenSecret {
            get {
                return this.stokenSecretField;
            }
            set {
                if ((object.ReferenceEquals(this.stokenSecretField, value) != true)) {
                    this.stokenSecretField = value;
                    this.RaisePropertyChanged("stokenSecret");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                System.ComponentModel.PropertyChangedEventHandler PropertyChangedEventHandler = this.PropertyChangedEvent;
                System.ComponentModel.PropertyChangedEventHandler PropertyChangedEventHandler1;
                do {
                    PropertyChangedEventHandler1 = PropertyChangedEventHandler;
                    System.ComponentModel.PropertyChangedEventHandler PropertyChangedEventHandler2 = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate.Combine(PropertyChangedEventHandler1, value)));
                    PropertyChangedEventHandler = System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, PropertyChangedEventHandler2, PropertyChangedEventHandler1);
                }
                while ((object.ReferenceEquals(PropertyChangedEventHandler, PropertyChangedEventHandler1) != true));
            }
            remove {
                System.ComponentModel.PropertyChangedEventHandler PropertyChangedEventHandler = this.PropertyChangedEvent;
                System.ComponentModel.PropertyChangedEventHandler PropertyChangedEventHandler1;
                do {
                    PropertyChangedEventHandler1 = PropertyChangedEventHandler;
                    System.ComponentModel.PropertyChangedEventHandler PropertyChangedEventHandler2 = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate.Remove(PropertyChangedEventHandler1, value)));
                    PropertyChangedEventHandler = System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, PropertyChangedEventHandler2, PropertyChangedEventHandler1);
                }
                while ((object.ReferenceEquals(PropertyChangedEventHandler, PropertyChangedEventHandler1) != true));
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
