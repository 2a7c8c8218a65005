using GarraNor.SingleSignOn;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.ServiceModel;


namespace GarraNor.SingleSignOn
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SingleSignOnClient : System.ServiceModel.ClientBase<GarraNor.SingleSignOn.ISingleSignOn>, GarraNor.SingleSignOn.ISingleSignOn
    {

        public SingleSignOnClient()
        {
        }

        public SingleSignOnClient(string endpointConfigurationName) :
                base(endpointConfigurationName)
        {
        }

        public SingleSignOnClient(string endpointConfigurationName, string remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SingleSignOnClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SingleSignOnClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public string GetGoogleAccount(string ZalneRioUserId, string ZalneRioUserName)
        {
            return base.Channel.GetGoogleAccount(ZalneRioUserId, ZalneRioUserName);
        }

        public string AddCloudAccount(string ZalneRioUserId, string CloudaccountName, string CloudstorageProvider, string token, string tokenSecret, System.DateTime tokenExpire, string ZalneRioUserName, int IdDeviceType, bool IsDeleted, System.DateTime dtCreatedDate)
        {
            return base.Channel.AddCloudAccount(ZalneRioUserId, CloudaccountName, CloudstorageProvider, token, tokenSecret, tokenExpire, ZalneRioUserName, IdDeviceType, IsDeleted, dtCreatedDate);
        }

        public string DeleteCloud(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName)
        {
            return base.Channel.DeleteCloud(CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }

        public bool IsCloudAccountExists(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName)
        {
            return base.Channel.IsCloudAccountExists(CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }

        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetSpecificAccountDetails(string ZalneRioUserId, string CloudstorageProvider, string CloudaccountName, string ZalneRioUserName)
        {
            return base.Channel.GetSpecificAccountDetails(ZalneRioUserId, CloudstorageProvider, CloudaccountName, ZalneRioUserName);
        }

        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetAllAccountDetails(string ZalneRioUserId, string ZalneRioUserName)
        {
            return base.Channel.GetAllAccountDetails(ZalneRioUserId, ZalneRioUserName);
        }

        public void SpecificAccountToDelete(string CloudaccountName, string ZalneRioUserId, string ZalneRioUserName)
        {
            base.Channel.SpecificAccountToDelete(CloudaccountName, ZalneRioUserId, ZalneRioUserName);
        }

        public bool IsTokenExpired(string ZalneRioUserId, string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName)
        {
            return base.Channel.IsTokenExpired(ZalneRioUserId, CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }

        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetAllCloudAccounts(string ZalneRioUserName)
        {
            return base.Channel.GetAllCloudAccounts(ZalneRioUserName);
        }

        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetCloudTokenInfo(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName)
        {
            return base.Channel.GetCloudTokenInfo(CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }

        public string UpdateCloudAccount(string CloudaccountName, string CloudstorageProvider, string token, string tokenSecret, string ZalneRioUserName)
        {
            return base.Channel.UpdateCloudAccount(CloudaccountName, CloudstorageProvider, token, tokenSecret, ZalneRioUserName);
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SingleSignOnRestClient : System.ServiceModel.ClientBase<GarraNor.SingleSignOn.ISingleSignOnRest>, GarraNor.SingleSignOn.ISingleSignOnRest
    {

        public SingleSignOnRestClient()
        {
        }

        public SingleSignOnRestClient(string endpointConfigurationName) :
                base(endpointConfigurationName)
        {
        }

        public SingleSignOnRestClient(string endpointConfigurationName, string remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SingleSignOnRestClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SingleSignOnRestClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public string AddCloudAccountJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate)
        {
            return base.Channel.AddCloudAccountJSON(ZalneRioUserId, CloudaccountName, storageProvider, token, tokenSecret, tokenExpire, ZalneRioUserName, IdDeviceType, IsDeleted, dtCreatedDate);
        }

        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetAllAccountDetailsJSON(string ZalneRioUserId, string ZalneRioUserName)
        {
            return base.Channel.GetAllAccountDetailsJSON(ZalneRioUserId, ZalneRioUserName);
        }

        public string GetGoogleAccountJSON(string ZalneRioUserId, string ZalneRioUserName)
        {
            return base.Channel.GetGoogleAccountJSON(ZalneRioUserId, ZalneRioUserName);
        }

        public bool IsCloudAccountExistsJSON(string CloudaccountName, string provider, string ZalneRioUserName)
        {
            return base.Channel.IsCloudAccountExistsJSON(CloudaccountName, provider, ZalneRioUserName);
        }

        public bool IsTokenExpiredJSON(string ZalneRioUserId, string CloudaccountName, string provider, string ZalneRioUserName)
        {
            return base.Channel.IsTokenExpiredJSON(ZalneRioUserId, CloudaccountName, provider, ZalneRioUserName);
        }

        public void SpecificAccountToDeleteJSON(string CloudaccountName, string ZalneRioUserId, string ZalneRioUserName)
        {
            base.Channel.SpecificAccountToDeleteJSON(CloudaccountName, ZalneRioUserId, ZalneRioUserName);
        }

        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetSpecificAccountDetailsJSON(string ZalneRioUserId, string providerName, string account, string ZalneRioUserName)
        {
            return base.Channel.GetSpecificAccountDetailsJSON(ZalneRioUserId, providerName, account, ZalneRioUserName);
        }

        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetAllCloudAccountsJSON(string ZalneRioUserName)
        {
            return base.Channel.GetAllCloudAccountsJSON(ZalneRioUserName);
        }

        public string AddCloudTokenJSON(string ZalneRioUserId, string CloudaccountName, string storageProvider, string token, string tokenSecret, string tokenExpire, string ZalneRioUserName, string IdDeviceType, string IsDeleted, string dtCreatedDate)
        {
            return base.Channel.AddCloudTokenJSON(ZalneRioUserId, CloudaccountName, storageProvider, token, tokenSecret, tokenExpire, ZalneRioUserName, IdDeviceType, IsDeleted, dtCreatedDate);
        }

        public string AddGoogleTokenJSON(string tokenSecret)
        {
            return base.Channel.AddGoogleTokenJSON(tokenSecret);
        }

        public string UpdateCloudAccountJSON(string CloudaccountName, string storageProvider, string token, string tokenSecret, string ZalneRioUserName)
        {
            return base.Channel.UpdateCloudAccountJSON(CloudaccountName, storageProvider, token, tokenSecret, ZalneRioUserName);
        }

        public string DeleteCloudJSON(string accountName, string storageProvider, string ZalneRioUserName)
        {
            return base.Channel.DeleteCloudJSON(accountName, storageProvider, ZalneRioUserName);
        }

        public GarraNor.SingleSignOn.SingleSignOnZalneRioUser[] GetCloudTokenInfoJSON(string CloudaccountName, string CloudstorageProvider, string ZalneRioUserName)
        {
            return base.Channel.GetCloudTokenInfoJSON(CloudaccountName, CloudstorageProvider, ZalneRioUserName);
        }
    }


     [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0"), DebuggerStepThroughAttribute(), DataContractAttribute(Name = "SingleSignOn.ZalneRioUser", Namespace = "http://schemas.datacontract.org/2004/07/ZalneRioService")]
    [Serializable]
    public class SingleSignOnZalneRioUser : IExtensibleDataObject, INotifyPropertyChanged
    {

        [NonSerialized]
        private ExtensionDataObject extensionDataField;

        [OptionalField()]
        private string sZalneRioUserNameField;

        [OptionalField()]
        private string sCloudaccountNameField;

        [OptionalField()]
        private string sZalneriouserIdField;

        [OptionalField()]
        private string sCloudstorageProviderField;

        [OptionalField()]
        private System.DateTime sDtCreatedDateField;

        [OptionalField()]
        private int sIdDeviceTypeField;

        [OptionalField()]
        private bool sIsDeletedField;

        [OptionalField()]
        private string stokenField;

        [OptionalField()]
        private System.DateTime stokenExpireField;

        [OptionalField()]
        private string stokenSecretField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public ExtensionDataObject ExtensionData 
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMemberAttribute()]
        public string sZalneRioUserName 
        {
            get
            {
                return this.sZalneRioUserNameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.sZalneRioUserNameField, value) != true))
                {
                    this.sZalneRioUserNameField = value;
                    this.RaisePropertyChanged("sZalneRioUserName");
                }
            }
        }

        [DataMemberAttribute()]
        public string sCloudaccountName 
        {
            get
            {
                return this.sCloudaccountNameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.sCloudaccountNameField, value) != true))
                {
                    this.sCloudaccountNameField = value;
                    this.RaisePropertyChanged("sCloudaccountName");
                }
            }
        }

        [DataMemberAttribute()]
        public string sZalneriouserId 
        {
            get
            {
                return this.sZalneriouserIdField;
            }
            set
            {
                if ((object.ReferenceEquals(this.sZalneriouserIdField, value) != true))
                {
                    this.sZalneriouserIdField = value;
                    this.RaisePropertyChanged("sZalneriouserId");
                }
            }
        }

        [DataMemberAttribute()]
        public string sCloudstorageProvider 
        {
            get
            {
                return this.sCloudstorageProviderField;
            }
            set
            {
                if ((object.ReferenceEquals(this.sCloudstorageProviderField, value) != true))
                {
                    this.sCloudstorageProviderField = value;
                    this.RaisePropertyChanged("sCloudstorageProvider");
                }
            }
        }

        [DataMemberAttribute()]
        public System.DateTime sDtCreatedDate 
        {
            get
            {
                return this.sDtCreatedDateField;
            }
            set
            {
                if ((this.sDtCreatedDateField.Equals(value) != true))
                {
                    this.sDtCreatedDateField = value;
                    this.RaisePropertyChanged("sDtCreatedDate");
                }
            }
        }

        [DataMemberAttribute()]
        public int sIdDeviceType 
        {
            get
            {
                return this.sIdDeviceTypeField;
            }
            set
            {
                if ((this.sIdDeviceTypeField.Equals(value) != true))
                {
                    this.sIdDeviceTypeField = value;
                    this.RaisePropertyChanged("sIdDeviceType");
                }
            }
        }

        [DataMemberAttribute()]
        public bool sIsDeleted 
        {
            get
            {
                return this.sIsDeletedField;
            }
            set
            {
                if ((this.sIsDeletedField.Equals(value) != true))
                {
                    this.sIsDeletedField = value;
                    this.RaisePropertyChanged("sIsDeleted");
                }
            }
        }

        [DataMemberAttribute()]
        public string stoken 
        {
            get
            {
                return this.stokenField;
            }
            set
            {
                if ((object.ReferenceEquals(this.stokenField, value) != true))
                {
                    this.stokenField = value;
                    this.RaisePropertyChanged("stoken");
                }
            }
        }

        [DataMemberAttribute()]
        public System.DateTime stokenExpire 
        {
            get
            {
                return this.stokenExpireField;
            }
            set
            {
                if ((this.stokenExpireField.Equals(value) != true))
                {
                    this.stokenExpireField = value;
                    this.RaisePropertyChanged("stokenExpire");
                }
            }
        }

        [DataMemberAttribute()]
        public string stokenSecret 
        {
            get
            {
                return this.stokenSecretField;
            }
            set
            {
                if ((object.ReferenceEquals(this.stokenSecretField, value) != true))
                {
                    this.stokenSecretField = value;
                    this.RaisePropertyChanged("stokenSecret");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
