/*
 * Holds XML text in memory and creates a new reader over it whenever one is requested.
 * XmlTreeWalker and XmlSerialiser pass XML fragments around in this form.
 */
using System.Xml;
using System.IO;

namespace Belverel.Framework.Xml
{
	public class XmlString
	{
        private string _string = string.Empty;

        /// <summary>
        /// returns the string as xml 
        /// </summary>
        public string Xml
        {
            get
            {
                return _string;
            }
            set
            {
                _string = value ; 
            }
        }

        /// <summary>
        /// Creates an xml string object from a string 
        /// </summary>
        /// <param name="s"></param>
        public XmlString(string s)
        {
            _string = s;
        }

        /// <summary>
        /// Makes an xml string from a stream 
        /// </summary>
        /// <param name="sr"></param>
        public XmlString(StreamReader sr)
        {
            // Reads the stream to its end and then closes the reader; the caller's reader cannot
            // be used afterwards.
            _string = sr.ReadToEnd();
            sr.Close();
        }

        /// <summary>
        /// creates an xmlTextReader 
        /// </summary>
        /// <returns></returns>
        public XmlReader GetXmlReader()
        {
            // Empty text produces no reader, and XmlTreeWalker then returns without calling the
            // callback.
            if (Xml.Length == 0) return null;
            return new XmlTextReader(new StringReader(Xml));
        }

    }
}
