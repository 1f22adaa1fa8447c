/*
 * SOAP RPC client proxy and message types for an SMS gateway web service, built on
 * SoapHttpClientProtocol. Each operation has a blocking method plus a Begin/End pair. Arguments go
 * to Invoke or BeginInvoke as an object array in parameter order. The returned array holds the
 * return value at index 0 and the ref and out values after it in declaration order. The other
 * classes are SOAP-encoded types under one schema namespace. Recipient and Message are sent in
 * requests; Reserved is passed by ref in SubmitMessage and returned by several calls. The
 * remaining types nest inside Recipient or Message.
 */
using System;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.Web.Services;

namespace Belverel.Backup.SmsSvs
{
	/// <summary>
	/// DebuggerStepThrough stops the debugger from stepping into these members; the binding
	/// attribute ties the proxy to the service's named WSDL binding.
	/// </summary>
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Web.Services.WebServiceBindingAttribute(Name="ServiceBinding", Namespace="http://www.csoft.co.uk/dtd/sendsms4.wsdl")]
	public class Service : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
		public Service() {
			// The endpoint is fixed here; callers can set Url afterwards to reach another
			// endpoint.
			this.Url = "https://www.csoft.co.uk/sendsms4";
		}
    
		/// <summary>
		/// RPC style with an empty SOAP action sends the call as an element named after the method;
		/// the response's Report element becomes the return value.
		/// </summary>
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd", ResponseNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd")]
		[return: System.Xml.Serialization.SoapElementAttribute("Report")]
		public string SubmitMessage(string Username, string PIN, Recipient Recipient, Message Message, string ReplyTo, ref string MessageIdentifier, ref Reserved Reserved, out string Text) {
			// MessageIdentifier and Reserved are sent and come back updated because they are ref;
			// Text is out only and is not sent. Results are: [0] Report, [1] MessageIdentifier,
			// [2] Reserved, [3] Text.
			object[] results = this.Invoke("SubmitMessage", new object[] {
																			 Username,
																			 PIN,
																			 Recipient,
																			 Message,
																			 ReplyTo,
																			 MessageIdentifier,
																			 Reserved});
			MessageIdentifier = ((string)(results[1]));
			Reserved = ((Reserved)(results[2]));
			Text = ((string)(results[3]));
			return ((string)(results[0]));
		}
    
		/// <summary>
		/// The ref values go out by value here and are read back through EndSubmitMessage, which
		/// takes them as out parameters.
		/// </summary>
		public System.IAsyncResult BeginSubmitMessage(string Username, string PIN, Recipient Recipient, Message Message, string ReplyTo, string MessageIdentifier, Reserved Reserved, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("SubmitMessage", new object[] {
																	  Username,
																	  PIN,
																	  Recipient,
																	  Message,
																	  ReplyTo,
																	  MessageIdentifier,
																	  Reserved}, callback, asyncState);
		}
    
		/// <summary>
		/// Takes the IAsyncResult from BeginSubmitMessage; EndInvoke waits for the reply and
		/// rethrows any call failure.
		/// </summary>
		public string EndSubmitMessage(System.IAsyncResult asyncResult, out string MessageIdentifier, out Reserved Reserved, out string Text) {
			object[] results = this.EndInvoke(asyncResult);
			MessageIdentifier = ((string)(results[1]));
			Reserved = ((Reserved)(results[2]));
			Text = ((string)(results[3]));
			return ((string)(results[0]));
		}
    
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd", ResponseNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd")]
		[return: System.Xml.Serialization.SoapElementAttribute("Text")]
		public string SubmitDeliveryReceipt(string Username, string PIN, System.DateTime Timestamp1, string SentTo, ref string MessageIdentifier, ref int Report) {
			object[] results = this.Invoke("SubmitDeliveryReceipt", new object[] {
																					Username,
																					PIN,
																					Timestamp1,
																					SentTo,
																					MessageIdentifier,
																					Report});
			MessageIdentifier = ((string)(results[1]));
			Report = ((int)(results[2]));
			return ((string)(results[0]));
		}
    
		public System.IAsyncResult BeginSubmitDeliveryReceipt(string Username, string PIN, System.DateTime Timestamp1, string SentTo, string MessageIdentifier, int Report, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("SubmitDeliveryReceipt", new object[] {
																			  Username,
																			  PIN,
																			  Timestamp1,
																			  SentTo,
																			  MessageIdentifier,
																			  Report}, callback, asyncState);
		}
    
		public string EndSubmitDeliveryReceipt(System.IAsyncResult asyncResult, out string MessageIdentifier, out int Report) {
			object[] results = this.EndInvoke(asyncResult);
			MessageIdentifier = ((string)(results[1]));
			Report = ((int)(results[2]));
			return ((string)(results[0]));
		}
    
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd", ResponseNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd")]
		[return: System.Xml.Serialization.SoapElementAttribute("MessageIdentifier")]
		public string DeliverMessage(string Username, string PIN, Recipient Recipient, Message Message, string ReplyTo, out int Report, out string Text) {
			object[] results = this.Invoke("DeliverMessage", new object[] {
																			  Username,
																			  PIN,
																			  Recipient,
																			  Message,
																			  ReplyTo});
			Report = ((int)(results[1]));
			Text = ((string)(results[2]));
			return ((string)(results[0]));
		}
    
		public System.IAsyncResult BeginDeliverMessage(string Username, string PIN, Recipient Recipient, Message Message, string ReplyTo, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("DeliverMessage", new object[] {
																	   Username,
																	   PIN,
																	   Recipient,
																	   Message,
																	   ReplyTo}, callback, asyncState);
		}
    
		public string EndDeliverMessage(System.IAsyncResult asyncResult, out int Report, out string Text) {
			object[] results = this.EndInvoke(asyncResult);
			Report = ((int)(results[1]));
			Text = ((string)(results[2]));
			return ((string)(results[0]));
		}
    
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd", ResponseNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd")]
		[return: System.Xml.Serialization.SoapElementAttribute("Messages")]
		public string AvailableMessages(string Username, string PIN, out Reserved Reserved) {
			object[] results = this.Invoke("AvailableMessages", new object[] {
																				 Username,
																				 PIN});
			Reserved = ((Reserved)(results[1]));
			return ((string)(results[0]));
		}
    
		public System.IAsyncResult BeginAvailableMessages(string Username, string PIN, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("AvailableMessages", new object[] {
																		  Username,
																		  PIN}, callback, asyncState);
		}
    
		public string EndAvailableMessages(System.IAsyncResult asyncResult, out Reserved Reserved) {
			object[] results = this.EndInvoke(asyncResult);
			Reserved = ((Reserved)(results[1]));
			return ((string)(results[0]));
		}
    
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd", ResponseNamespace="http://www.csoft.co.uk/dtd/sendsms4.xsd")]
		[return: System.Xml.Serialization.SoapElementAttribute("Currency")]
		public string AvailableCredit(string Username, string PIN, out string Credit, out Reserved Reserved) {
			object[] results = this.Invoke("AvailableCredit", new object[] {
																			   Username,
																			   PIN});
			Credit = ((string)(results[1]));
			Reserved = ((Reserved)(results[2]));
			return ((string)(results[0]));
		}
    
		public System.IAsyncResult BeginAvailableCredit(string Username, string PIN, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("AvailableCredit", new object[] {
																		Username,
																		PIN}, callback, asyncState);
		}
    
		public string EndAvailableCredit(System.IAsyncResult asyncResult, out string Credit, out Reserved Reserved) {
			object[] results = this.EndInvoke(asyncResult);
			Credit = ((string)(results[1]));
			Reserved = ((Reserved)(results[2]));
			return ((string)(results[0]));
		}
	}

	/// <summary>
	/// Public fields let XmlSerializer write them. MCC and MNC are ints with no Specified flag, so
	/// they are always sent, as 0 when unset.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("Recipient", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class Recipient {
    
		public string SendTo;
    
		public string PhoneMake;
    
		public string PhoneModel;
    
		public int MCC;
    
		public int MNC;
    
		public SendOptions SendOptions;
	}

	/// <summary>
	/// SendTimeDelay is unsigned 16-bit, so 0 to 65535. Both fields are value types and are always
	/// serialized.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("SendOptions", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class SendOptions {
    
		public System.DateTime SendTimeAbsolute;
    
		public ushort SendTimeDelay;
	}

	/// <summary>
	/// Four strings that the proxy only copies in and out.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("Reserved", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class Reserved {
    
		public string Field1;
    
		public string Field2;
    
		public string Field3;
    
		public string Field4;
	}

	/// <summary>
	/// The verbatim @ lets the C# keyword class be a field name, serialized as class with NMTOKEN
	/// type.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("item", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class item {
    
		public string pcdata;
    
		[System.Xml.Serialization.SoapElementAttribute(DataType="NMTOKEN")]
		public string @class;
	}

	[System.Xml.Serialization.SoapTypeAttribute("info", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class info {
    
		public item[] item;
	}

	/// <summary>
	/// SoapElement maps the hyphenated names si-id and si-expires onto fields siid and siexpires,
	/// since C# names cannot contain hyphens; href is typed anyURI.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("indication", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class indication {
    
		[System.Xml.Serialization.SoapElementAttribute(DataType="anyURI")]
		public string href;
    
		[System.Xml.Serialization.SoapElementAttribute("si-id")]
		public string siid;
    
		public System.DateTime created;
    
		[System.Xml.Serialization.SoapElementAttribute("si-expires")]
		public System.DateTime siexpires;
    
		public action action;
    
		public string content;
	}

	/// <summary>
	/// Holds one indication and an array of info, and is nested in WAPPush.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("si", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class si {
    
		public indication indication;
    
		public info[] info;
	}

	/// <summary>
	/// LibraryNumber is kept as a string but declared positiveInteger, so values beyond the range
	/// of long still fit.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("SimplePush", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class SimplePush {
    
		[System.Xml.Serialization.SoapElementAttribute(DataType="positiveInteger")]
		public string LibraryNumber;
    
		public string Message;
	}

	[System.Xml.Serialization.SoapTypeAttribute("WAPPush", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class WAPPush {
    
		public SimplePush SimplePush;
    
		public si si;
	}

	/// <summary>
	/// SoapType restores the hyphenated schema name that the class name drops. Each byte array is
	/// written as hexBinary, two hex digits per byte, so {0x0A, 0xFF} becomes 0AFF.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("SMS-SUBMIT-PDU", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class SMSSUBMITPDU {
    
		[System.Xml.Serialization.SoapElementAttribute(DataType="hexBinary")]
		public byte[] DataCodingScheme;
    
		[System.Xml.Serialization.SoapElementAttribute(DataType="hexBinary")]
		public byte[] ProtocolIdentifier;
    
		[System.Xml.Serialization.SoapElementAttribute(DataType="hexBinary")]
		public byte[] UserDataHeader;
    
		[System.Xml.Serialization.SoapElementAttribute(DataType="hexBinary")]
		public byte[] UserData;
	}

	/// <summary>
	/// Data is written as hexBinary and LibraryNumber as a positiveInteger string.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("SmartMessage", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class SmartMessage {
    
		[System.Xml.Serialization.SoapElementAttribute(DataType="positiveInteger")]
		public string LibraryNumber;
    
		[System.Xml.Serialization.SoapElementAttribute(DataType="hexBinary")]
		public byte[] Data;
    
		public DataFormat Format;
	}

	/// <summary>
	/// One field per message kind; SmartMessage is reused for Ringtone, OperatorLogo,
	/// PictureMessage and GroupGraphic.
	/// </summary>
	[System.Xml.Serialization.SoapTypeAttribute("Message", "http://www.csoft.co.uk/dtd/sendsms4.xsd")]
	public class Message {
    
		public string TextMessage;
    
		public string FlashMessage;
    
		public SmartMessage Ringtone;
    
		public SmartMessage OperatorLogo;
    
		public SmartMessage PictureMessage;
    
		public SmartMessage GroupGraphic;
    
		public SMSSUBMITPDU SmsSubmitPdu;
    
		public WAPPush WAPPush;
	}
}
