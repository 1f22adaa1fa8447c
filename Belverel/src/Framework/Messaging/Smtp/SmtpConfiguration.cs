/*
 * Loads the mail-server settings (server, username and password) from an XML configuration
 * section. The configuration system calls Create with the section node. Create records the
 * configuration file name when the node belongs to a ConfigXmlDocument, then builds a new instance
 * from the section's outer XML. That constructor runs an XmlTreeWalker over the fragment, and the
 * walker passes each element to process_node, which copies the matching element's text into a
 * property. GetConfig asks the configuration system for the section and casts whatever the handler
 * produced.
 */
using System;
using System.Xml;

namespace Belverel.Framework.Messaging.Smtp
{
	/// <summary>
	/// Smtp Configuration Section Handler 
	/// </summary>
	internal class SmtpConfiguration : System.Configuration.IConfigurationSectionHandler
	{
		#region private variables 
		private string _fileName = string.Empty;
		private string _server = string.Empty;
		private string _username = string.Empty;
		private string _password = string.Empty;
		#endregion

		#region constructors 

		/// <summary>
		/// Create an empty configuration
		/// </summary>
		public SmtpConfiguration() { }

		/// <summary>
		/// Create an Configuration from an existing Xml Fragment String
		/// </summary>
		/// <param name="s">XmlFragment</param>
		public SmtpConfiguration(Xml.XmlString s)
		{
			// The walker calls process_node once per element start, so the properties are filled
			// during construction, in the order the elements appear.
			Xml.XmlTreeWalker t = new Belverel.Framework.Xml.XmlTreeWalker();
			t.WalkXml(s, new Belverel.Framework.Xml.XmlTreeWalker.WalkCallback( process_node));
		}

		#endregion

		#region public properties 

		/// <summary>
		/// File name of the App's Configuration file 
		/// </summary>
		public string FileName
		{
			get 
			{
				return _fileName;
			}
			set
			{
				_fileName = value;
			}
		}

		/// <summary>
		/// Username to access the Smtp Server
		/// </summary>
		public string Username
		{
			get
			{
				return _username;
			}
			set
			{
				_username = value;
			}
		}

		/// <summary>
		/// Password to access the Smtp Server
		/// </summary>
		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				_password = value;
			}
		}

		/// <summary>
		/// The Smtp Server's IP Address or DNS Name
		/// </summary>
		public string Server
		{
			get
			{
				return _server;
			}
			set
			{
				_server = value;
			}
		}

		#endregion

		#region methods

		/// <summary>
		/// Get an instance of the saved configuration
		/// </summary>
		/// <returns>Returns an instance of SmtpConfiguration</returns>
		public static SmtpConfiguration GetConfig()
		{
			// The configuration system builds the object through the section handler's Create. The
			// cast only succeeds when the "smtpconfiguration" section is handled by this type.
			return (SmtpConfiguration)System.Configuration.ConfigurationSettings.GetConfig("smtpconfiguration") ;		
		}

		/// <summary>
		/// Element names are matched exactly and case-sensitively, so "Server" is ignored.
		/// ReadString consumes the element's text and moves the reader on, so the method returns 1
		/// to stop the walker calling Read again. It returns 0 for any other element, and the
		/// walker then advances by itself.
		/// </summary>
		protected int process_node(string name, XmlReader r)
		{
			int count = 0;

			if (name.CompareTo("server") == 0)
			{
				Server = r.ReadString();
				count++;
			}
			else if (name.CompareTo("username") == 0)
			{
				Username = r.ReadString();
				count++;
			}
			else if (name.CompareTo("password") == 0)
			{
				Password = r.ReadString();
				count++;
			}
			return count;
		}

		#endregion

		#region IConfigurationSectionHandler Members

		public object Create(object parent, object ConfigContext, System.Xml.XmlNode section)
		{
			// if this is s system configuration section then set the file name 
            var doc = section.OwnerDocument as System.Configuration.ConfigXmlDocument;
			// run the framework xmlwalker over the xml fragment 
			SmtpConfiguration configuration = new SmtpConfiguration(new Belverel.Framework.Xml.XmlString(section.OuterXml));
			// The file name is only available when the node comes from the configuration system's
			// own document type; for any other owner document FileName stays empty.
			if (doc != null)
			{
				configuration.FileName = doc.Filename;
			}

			return configuration;
		}
		#endregion


	}
}
