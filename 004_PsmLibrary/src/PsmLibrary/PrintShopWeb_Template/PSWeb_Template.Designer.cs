#pragma warning disable 1591

namespace PsmLibrary.PrintShopWeb_Template {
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
    [System.Web.Services.WebServiceBindingAttribute(Name="TemplateBinding", Namespace="urn:template")]
    public partial class templateService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public templateService() {
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:TemplateAction", RequestNamespace="urn:template", ResponseNamespace="urn:template")]
        [return: System.Xml.Serialization.SoapElementAttribute("insertPublicationTypeReturn")]
        public string insertPublicationType(string cUser, string cPassword, string cLabel, int nEngine, int nCompanyID) {
            object[] results = this.Invoke("insertPublicationType", new object[] {
                        cUser,
                        cPassword,
                        cLabel,
                        nEngine,
                        nCompanyID});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:TemplateAction", RequestNamespace="urn:template", ResponseNamespace="urn:template")]
        [return: System.Xml.Serialization.SoapElementAttribute("insertTemplateReturn")]
        public string insertTemplate(string cUser, string cPassword, string cLabel, int nPublicationTypeID, int nEngine) {
            object[] results = this.Invoke("insertTemplate", new object[] {
                        cUser,
                        cPassword,
                        cLabel,
                        nPublicationTypeID,
                        nEngine});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:TemplateAction", RequestNamespace="urn:template", ResponseNamespace="urn:template")]
        [return: System.Xml.Serialization.SoapElementAttribute("saveTemplateReturn")]
        public string saveTemplate(string cUser, string cPassword, int nTemplateID, string cFileName) {
            object[] results = this.Invoke("saveTemplate", new object[] {
                        cUser,
                        cPassword,
                        nTemplateID,
                        cFileName});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:TemplateAction", RequestNamespace="urn:template", ResponseNamespace="urn:template")]
        [return: System.Xml.Serialization.SoapElementAttribute("printDocumentReturn")]
        public string printDocument(string cUser, string cPassword, string cFileName, string cParameterData) {
            object[] results = this.Invoke("printDocument", new object[] {
                        cUser,
                        cPassword,
                        cFileName,
                        cParameterData});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:TemplateAction", RequestNamespace="urn:template", ResponseNamespace="urn:template")]
        [return: System.Xml.Serialization.SoapElementAttribute("deleteTemplateReturn")]
        public string deleteTemplate(string cUser, string cPassword, string cTemplateID) {
            object[] results = this.Invoke("deleteTemplate", new object[] {
                        cUser,
                        cPassword,
                        cTemplateID});
            return ((string)(results[0]));
        }
    }
}

#pragma warning restore 1591
