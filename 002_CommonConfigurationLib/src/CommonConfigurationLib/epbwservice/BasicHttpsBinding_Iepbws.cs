#pragma warning disable 1591

namespace CommonConfigurationLib.epbwservice {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="BasicHttpsBinding_Iepbws", Namespace="http://tempuri.org/")]
    public partial class BasicHttpsBinding_Iepbws : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public BasicHttpsBinding_Iepbws() {
            this.Url = global::CommonConfigurationLib.Properties.Settings.Default.CommonConfigurationLib_epbwservice_epbws;
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Iepbws/ConfigurationSettings", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public ConfigurationSetting ConfigurationSettings([System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] string connectionType) {
            object[] results = this.Invoke("ConfigurationSettings", new object[] {
                        connectionType});
            return ((ConfigurationSetting)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Iepbws/IsTopicExists", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void IsTopicExists([System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] string strTopic, out bool IsTopicExistsResult, [System.Xml.Serialization.XmlIgnoreAttribute()] out bool IsTopicExistsResultSpecified) {
            object[] results = this.Invoke("IsTopicExists", new object[] {
                        strTopic});
            IsTopicExistsResult = ((bool)(results[0]));
            IsTopicExistsResultSpecified = ((bool)(results[1]));
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/ClientService")]
    public partial class ConfigurationSetting {
        
        private string connectionStringField;
        
        private string connectionTypeField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ConnectionString {
            get {
                return this.connectionStringField;
            }
            set {
                this.connectionStringField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ConnectionType {
            get {
                return this.connectionTypeField;
            }
            set {
                this.connectionTypeField = value;
            }
        }
    }
}

#pragma warning restore 1591
