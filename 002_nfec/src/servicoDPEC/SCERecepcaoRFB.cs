#pragma warning disable 1591

namespace nfec.servicoDPEC {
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
    [System.Web.Services.WebServiceBindingAttribute(Name="SCERecepcaoRFBSoap", Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCERecepcaoRFB")]
    public partial class SCERecepcaoRFB : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private sceCabecMsg sceCabecMsgValueField;
        
        /// <remarks/>
        public SCERecepcaoRFB() {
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
        [System.Web.Services.Protocols.SoapHeaderAttribute("sceCabecMsgValue", Direction=System.Web.Services.Protocols.SoapHeaderDirection.InOut)]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.portalfiscal.inf.br/nfe/wsdl/SCERecepcaoRFB/sceRecepcaoDPEC", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCERecepcaoRFB")]
        public System.Xml.XmlNode sceRecepcaoDPEC([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCERecepcaoRFB")] System.Xml.XmlNode sceDadosMsg) {
            object[] results = this.Invoke("sceRecepcaoDPEC", new object[] {
                        sceDadosMsg});
            return ((System.Xml.XmlNode)(results[0]));
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.4927")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCERecepcaoRFB")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.portalfiscal.inf.br/nfe/wsdl/SCERecepcaoRFB", IsNullable=false)]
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
}

#pragma warning restore 1591
