namespace Belverel.SQLImport.ActivationWS {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ServicesSoap", Namespace="http://vendor.example/webservices/")]
    public class Services : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetLicenseKeyOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckVersionOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public Services() {
            this.Url = "http://www.vendor.example/services.asmx";
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event GetLicenseKeyCompletedEventHandler GetLicenseKeyCompleted;
        
        public event CheckVersionCompletedEventHandler CheckVersionCompleted;

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://vendor.example/webservices/GetLicenseKey", RequestNamespace="http://vendor.example/webservices/", ResponseNamespace="http://vendor.example/webservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode GetLicenseKey(System.Guid appId, KeyType keyType, string name, string email, string fingerprint, string licenseKey) {
            object[] results = this.Invoke("GetLicenseKey", new object[] {
                        appId,
                        keyType,
                        name,
                        email,
                        fingerprint,
                        licenseKey});
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        public void GetLicenseKeyAsync(System.Guid appId, KeyType keyType, string name, string email, string fingerprint, string licenseKey) {
            this.GetLicenseKeyAsync(appId, keyType, name, email, fingerprint, licenseKey, null);
        }
        
        public void GetLicenseKeyAsync(System.Guid appId, KeyType keyType, string name, string email, string fingerprint, string licenseKey, object userState) {
            if ((this.GetLicenseKeyOperationCompleted == null)) {
                this.GetLicenseKeyOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetLicenseKeyOperationCompleted);
            }
            this.InvokeAsync("GetLicenseKey", new object[] {
                        appId,
                        keyType,
                        name,
                        email,
                        fingerprint,
                        licenseKey}, this.GetLicenseKeyOperationCompleted, userState);
        }
        
        private void OnGetLicenseKeyOperationCompleted(object arg) {
            if ((this.GetLicenseKeyCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetLicenseKeyCompleted(this, new GetLicenseKeyCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://vendor.example/webservices/CheckVersion", RequestNamespace="http://vendor.example/webservices/", ResponseNamespace="http://vendor.example/webservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckVersion(System.Guid appId, string version) {
            object[] results = this.Invoke("CheckVersion", new object[] {
                        appId,
                        version});
            return ((bool)(results[0]));
        }
        
        public void CheckVersionAsync(System.Guid appId, string version) {
            this.CheckVersionAsync(appId, version, null);
        }
        
        public void CheckVersionAsync(System.Guid appId, string version, object userState) {
            if ((this.CheckVersionOperationCompleted == null)) {
                this.CheckVersionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckVersionOperationCompleted);
            }
            this.InvokeAsync("CheckVersion", new object[] {
                        appId,
                        version}, this.CheckVersionOperationCompleted, userState);
        }
        
        private void OnCheckVersionOperationCompleted(object arg) {
            if ((this.CheckVersionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckVersionCompleted(this, new CheckVersionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetLicenseKeyCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetLicenseKeyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Xml.XmlNode Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.Xml.XmlNode)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CheckVersionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal CheckVersionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
}
