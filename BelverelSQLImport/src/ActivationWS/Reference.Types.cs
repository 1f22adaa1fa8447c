namespace Belverel.SQLImport.ActivationWS {
    using System;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void CheckVersionCompletedEventHandler(object sender, CheckVersionCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void GetLicenseKeyCompletedEventHandler(object sender, GetLicenseKeyCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.225")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://belverel.net/webservices/")]
    public enum KeyType {
        
        /// <remarks/>
        None,
        
        /// <remarks/>
        Trial,
        
        /// <remarks/>
        Full,
        
        /// <remarks/>
        Site,
        
        /// <remarks/>
        Free,
    }
}
