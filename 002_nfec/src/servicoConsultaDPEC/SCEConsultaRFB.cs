#pragma warning disable 1591

namespace nfec.servicoConsultaDPEC {
    using System.Xml.Serialization;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Xml;
    using System;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.4927")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SCEConsultaRFBSoap", Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCEConsultaRFB")]
    public partial class SCEConsultaRFB : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private sceCabecMsg sceCabecMsgValueField;
        
        private System.Threading.SendOrPostCallback sceConsultaDPECOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public SCEConsultaRFB() {
            this.Url = global::nfec.Properties.Settings.Default.nfec_servicoConsultaDPEC_SCEConsultaRFB;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public sceCabecMsg sceCabecMsgValue {
            get {
                return this.sceCabecMsgValueField;
            }
            set {
                this.sceCabecMsgValueField = value;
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
        public event sceConsultaDPECCompletedEventHandler sceConsultaDPECCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("sceCabecMsgValue", Direction=System.Web.Services.Protocols.SoapHeaderDirection.InOut)]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.portalfiscal.inf.br/nfe/wsdl/SCEConsultaRFB/sceConsultaDPEC", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCEConsultaRFB")]
        public System.Xml.XmlNode sceConsultaDPEC([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCEConsultaRFB")] System.Xml.XmlNode sceDadosMsg) {
            object[] results = this.Invoke("sceConsultaDPEC", new object[] {
                        sceDadosMsg});
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        /// <remarks/>
        public void sceConsultaDPECAsync(System.Xml.XmlNode sceDadosMsg) {
            this.sceConsultaDPECAsync(sceDadosMsg, null);
        }
        
        /// <remarks/>
        public void sceConsultaDPECAsync(System.Xml.XmlNode sceDadosMsg, object userState) {
            if ((this.sceConsultaDPECOperationCompleted == null)) {
                this.sceConsultaDPECOperationCompleted = new System.Threading.SendOrPostCallback(this.OnsceConsultaDPECOperationCompleted);
            }
            this.InvokeAsync("sceConsultaDPEC", new object[] {
                        sceDadosMsg}, this.sceConsultaDPECOperationCompleted, userState);
        }
        
        private void OnsceConsultaDPECOperationCompleted(object arg) {
            if ((this.sceConsultaDPECCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.sceConsultaDPECCompleted(this, new sceConsultaDPECCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.4927")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCEConsultaRFB")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCEConsultaRFB", IsNullable=false)]
    public partial class sceCabecMsg : System.Web.Services.Protocols.SoapHeader {
        
        private string versaoDadosField;
        
        /// <remarks/>
        public string versaoDados {
            get {
                return this.versaoDadosField;
            }
            set {
                this.versaoDadosField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.4927")]
    public delegate void sceConsultaDPECCompletedEventHandler(object sender, sceConsultaDPECCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.4927")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class sceConsultaDPECCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal sceConsultaDPECCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
}

#pragma warning restore 1591
