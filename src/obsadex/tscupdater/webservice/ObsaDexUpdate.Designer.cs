#pragma warning disable 1591

namespace ValneRa.obsadex.tscupdater.webservice {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1055.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SolvofenUpdaterWebServiceSoap", Namespace="http://localhost/SOLVOFENUpdater")]
    public partial class SolvofenUpdaterWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback CheckForUpdatesOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
            
        public SolvofenUpdaterWebService() {
            this.Url = global::ValneRa.Properties.Settings.Default.ValneRa_obsadex_tscupdater_webservice_SolvofenUpdaterWebService;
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
        
        public event CheckForUpdatesCompletedEventHandler CheckForUpdatesCompleted;

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SOLVOFENUpdater/CheckForUpdates", RequestNamespace="http://localhost/SOLVOFENUpdater", ResponseNamespace="http://localhost/SOLVOFENUpdater", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public UpdateInformation CheckForUpdates(string product, string currentVersion, string language, string keyType, string key, string os, string dotNet, string processor, string bitness, string osBitness, int KeyVersion) {
            object[] results = this.Invoke("CheckForUpdates", new object[] {
                        product,
                        currentVersion,
                        language,
                        keyType,
                        key,
                        os,
                        dotNet,
                        processor,
                        bitness,
                        osBitness,
                        KeyVersion});
            return ((UpdateInformation)(results[0]));
        }
        
        public void CheckForUpdatesAsync(string product, string currentVersion, string language, string keyType, string key, string os, string dotNet, string processor, string bitness, string osBitness, int KeyVersion) {
            this.CheckForUpdatesAsync(product, currentVersion, language, keyType, key, os, dotNet, processor, bitness, osBitness, KeyVersion, null);
        }
        
        public void CheckForUpdatesAsync(string product, string currentVersion, string language, string keyType, string key, string os, string dotNet, string processor, string bitness, string osBitness, int KeyVersion, object userState) {
            if ((this.CheckForUpdatesOperationCompleted == null)) {
                this.CheckForUpdatesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckForUpdatesOperationCompleted);
            }
            this.InvokeAsync("CheckForUpdates", new object[] {
                        product,
                        currentVersion,
                        language,
                        keyType,
                        key,
                        os,
                        dotNet,
                        processor,
                        bitness,
                        osBitness,
                        KeyVersion}, this.CheckForUpdatesOperationCompleted, userState);
        }
        
        private void OnCheckForUpdatesOperationCompleted(object arg) {
            if ((this.CheckForUpdatesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckForUpdatesCompleted(this, new CheckForUpdatesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost/SOLVOFENUpdater")]
    public partial class UpdateInformation {
        
        private string downloadLinkField;
        
        private string infoLinkField;
        
        private string fileHashCodeField;
        
        private string nextVersionField;
        
        public string DownloadLink {
            get {
                return this.downloadLinkField;
            }
            set {
                this.downloadLinkField = value;
            }
        }
        
        public string InfoLink {
            get {
                return this.infoLinkField;
            }
            set {
                this.infoLinkField = value;
            }
        }
        
        public string FileHashCode {
            get {
                return this.fileHashCodeField;
            }
            set {
                this.fileHashCodeField = value;
            }
        }
        
        public string NextVersion {
            get {
                return this.nextVersionField;
            }
            set {
                this.nextVersionField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1055.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class CheckForUpdatesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal CheckForUpdatesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public UpdateInformation Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((UpdateInformation)(this.results[0]));
            }
        }
    }
}

#pragma warning restore 1591
