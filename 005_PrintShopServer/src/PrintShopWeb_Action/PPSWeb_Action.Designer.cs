#pragma warning disable 1591

namespace PrintShopServer.PrintShopWeb_Action {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.3053")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ActionBinding", Namespace="urn:action")]
    public partial class actionService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback getActionOperationCompleted;
        
        private System.Threading.SendOrPostCallback updateActionOperationCompleted;
        
        private System.Threading.SendOrPostCallback finishActionOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;

        /// <remarks/>
        public actionService() {
            this.Url = global::PrintShopServer.Properties.Settings.Default.PssLibrary_PrintShopWeb_Action_actionService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }

        /// <remarks/>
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
        
        /// <remarks/>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event getActionCompletedEventHandler getActionCompleted;
        
        /// <remarks/>
        public event updateActionCompletedEventHandler updateActionCompleted;
        
        /// <remarks/>
        public event finishActionCompletedEventHandler finishActionCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ActionAction", RequestNamespace="urn:action", ResponseNamespace="urn:action")]
        [return: System.Xml.Serialization.SoapElementAttribute("getActionReturn")]
        public ActionInfo getAction(int nEngineID, uint nDongleID, int nActionTypeID) {
            object[] results = this.Invoke("getAction", new object[] {
                        nEngineID,
                        nDongleID,
                        nActionTypeID});
            return ((ActionInfo)(results[0]));
        }
        
        /// <remarks/>
        public void getActionAsync(int nEngineID, uint nDongleID, int nActionTypeID) {
            this.getActionAsync(nEngineID, nDongleID, nActionTypeID, null);
        }
        
        /// <remarks/>
        public void getActionAsync(int nEngineID, uint nDongleID, int nActionTypeID, object userState) {
            if ((this.getActionOperationCompleted == null)) {
                this.getActionOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetActionOperationCompleted);
            }
            this.InvokeAsync("getAction", new object[] {
                        nEngineID,
                        nDongleID,
                        nActionTypeID}, this.getActionOperationCompleted, userState);
        }
        
        private void OngetActionOperationCompleted(object arg) {
            if ((this.getActionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getActionCompleted(this, new getActionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ActionAction", RequestNamespace="urn:action", ResponseNamespace="urn:action")]
        [return: System.Xml.Serialization.SoapElementAttribute("updateActionReturn")]
        public int updateAction(string cActionData, int nActionID, int nActionProgress, int nActionStatusID) {
            object[] results = this.Invoke("updateAction", new object[] {
                        cActionData,
                        nActionID,
                        nActionProgress,
                        nActionStatusID});
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public void updateActionAsync(string cActionData, int nActionID, int nActionProgress, int nActionStatusID) {
            this.updateActionAsync(cActionData, nActionID, nActionProgress, nActionStatusID, null);
        }
        
        /// <remarks/>
        public void updateActionAsync(string cActionData, int nActionID, int nActionProgress, int nActionStatusID, object userState) {
            if ((this.updateActionOperationCompleted == null)) {
                this.updateActionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnupdateActionOperationCompleted);
            }
            this.InvokeAsync("updateAction", new object[] {
                        cActionData,
                        nActionID,
                        nActionProgress,
                        nActionStatusID}, this.updateActionOperationCompleted, userState);
        }
        
        private void OnupdateActionOperationCompleted(object arg) {
            if ((this.updateActionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.updateActionCompleted(this, new updateActionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ActionAction", RequestNamespace="urn:action", ResponseNamespace="urn:action")]
        [return: System.Xml.Serialization.SoapElementAttribute("finishActionReturn")]
        public int finishAction(string cActionData, int nActionID, int nActionStatusID) {
            object[] results = this.Invoke("finishAction", new object[] {
                        cActionData,
                        nActionID,
                        nActionStatusID});
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public void finishActionAsync(string cActionData, int nActionID, int nActionStatusID) {
            this.finishActionAsync(cActionData, nActionID, nActionStatusID, null);
        }
        
        /// <remarks/>
        public void finishActionAsync(string cActionData, int nActionID, int nActionStatusID, object userState) {
            if ((this.finishActionOperationCompleted == null)) {
                this.finishActionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfinishActionOperationCompleted);
            }
            this.InvokeAsync("finishAction", new object[] {
                        cActionData,
                        nActionID,
                        nActionStatusID}, this.finishActionOperationCompleted, userState);
        }
        
        private void OnfinishActionOperationCompleted(object arg) {
            if ((this.finishActionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.finishActionCompleted(this, new finishActionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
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
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:action")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActionInfo {
        
        private string cActionDataField;
        
        private int nActionIDField;
        
        private int nActionTypeIDField;
        
        /// <remarks/>
        public string cActionData {
            get {
                return this.cActionDataField;
            }
            set {
                this.cActionDataField = value;
            }
        }
        
        /// <remarks/>
        public int nActionID {
            get {
                return this.nActionIDField;
            }
            set {
                this.nActionIDField = value;
            }
        }
        
        /// <remarks/>
        public int nActionTypeID {
            get {
                return this.nActionTypeIDField;
            }
            set {
                this.nActionTypeIDField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.3053")]
    public partial class getActionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal getActionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public ActionInfo Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((ActionInfo)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.3053")]
    public partial class updateActionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal updateActionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public int Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((int)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.3053")]
    public partial class finishActionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal finishActionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public int Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((int)(this.results[0]));
            }
        }
    }
}

#pragma warning restore 1591
