namespace CommonConfigurationLib.epbwservice {
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;
    using System.Web.Services;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void CreateTopicCompletedEventHandler(object sender, CreateTopicCompletedEventArgs e);
}
