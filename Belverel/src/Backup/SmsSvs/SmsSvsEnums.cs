/*
 * The SOAP-encoded enumerations that the message types of SmsSvs.cs use. action holds the
 * service-indication actions of WAP push. The schema's values of DataFormat are not known here;
 * Binary, for the hexBinary Data, lets the serialiser map the type, and no task sets a
 * SmartMessage.
 */
namespace Belverel.Backup.SmsSvs
{
	[System.Xml.Serialization.SoapTypeAttribute("action", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public enum action {
		[System.Xml.Serialization.SoapEnumAttribute("signal-none")]
		signalnone,
		[System.Xml.Serialization.SoapEnumAttribute("signal-low")]
		signallow,
		[System.Xml.Serialization.SoapEnumAttribute("signal-medium")]
		signalmedium,
		[System.Xml.Serialization.SoapEnumAttribute("signal-high")]
		signalhigh,
		delete,
	}

	[System.Xml.Serialization.SoapTypeAttribute("DataFormat", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public enum DataFormat {
		Binary,
	}
}
