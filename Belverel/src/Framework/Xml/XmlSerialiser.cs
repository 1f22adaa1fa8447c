/*
 * Converts objects to and from XML. Serialising requires IXmlClassWriter and writes the object's
 * own XML, indented and UTF-8 encoded, to a file or to a string. Deserialising parses nothing
 * here: it calls the target type's constructor that takes one XmlString. A type such as Task then
 * builds itself by walking that XML. The string-path overload of DeSerialise reads a file, while
 * the XmlString overload takes the XML directly.
 */
using System;

namespace Belverel.Framework.Xml
{
	/// <summary>
	/// Consumers can use this static class to serialise and deserialse objects 
	/// that conform to the IXmlClassWriter 
	/// </summary>
	public class XmlSerialiser
	{

        /// <summary>
        /// serialise an object to the file specified 
        /// the object MUST implement IXmlClassWriter 
        /// </summary>
        /// <param name="theObject"></param>
        /// <param name="fileName"></param>
        public static void Serialise(Object theObject, string fileName)
        {
            // Anything that does not implement IXmlClassWriter is rejected with ArgumentException
            // before any file is created.
            if (theObject is IXmlClassWriter)
            {
                // init stream 
                try
                {
                    // A new UTF8Encoding() writes no byte-order mark. The file is created or
                    // overwritten at fileName.
                    using (System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter(fileName, new System.Text.UTF8Encoding()))
                    {
                        w.Formatting = System.Xml.Formatting.Indented;
                        ((IXmlClassWriter)theObject).WriteXml(w );
                        // Close flushes the buffered XML to the file; the file is complete only
                        // after this call.
                        w.Close();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                throw (new System.ArgumentException("theObject must support IXmlClassWriter"));
            }
        }

        /// <summary>
        /// serialise an object to a string 
        /// the object MUST implement IXmlClassWriter 
        /// </summary>
        /// <param name="theObject"></param>
        public static string Serialise(Object theObject)
        {
            if (theObject is IXmlClassWriter)
            {
                // init stream 
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                // The writer encodes into memory. The XML is then read back through a UTF-8 reader
                // so the string matches what would go to a file.
                System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter(ms, new System.Text.UTF8Encoding());
                w.Formatting = System.Xml.Formatting.Indented;
                ((IXmlClassWriter)theObject).WriteXml(w );
                // The flush must come before rewinding, or output still buffered in the writer
                // would be missing from the string.
                w.Flush();
                ms.Position = 0; 
                System.IO.StreamReader sr = new System.IO.StreamReader(ms, new System.Text.UTF8Encoding());
                string output = sr.ReadToEnd();   
                sr.Close();
                w.Close();
                ms.Close();        
                return output ; 
            }
            else
            {
                throw (new System.ArgumentException("theObject must support IXmlClassWriter"));
            }
        }

        /// <summary>
        /// de serialise an object from the specified fragment 
        /// </summary>
        /// <param name="s"></param>
        /// <param name="type"></param>
        /// <returns>the de serialise object</returns>
        public static Object DeSerialise(XmlString s, Type type)
        {
            // init stream 
            try
            {
                // The type must have a public constructor with a single XmlString parameter, or
                // Activator throws. For Task this selects Task(XmlString), which makes the new
                // task the root of its tree.
                return Activator.CreateInstance(type,new object[]{s});
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// de serialise an object from the specified file 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="type"></param>
        /// <returns>the de serialise object</returns>
        public static Object DeSerialise(string fileName, Type type)
        {
            // init stream 
            try
            {
                // The XmlString constructor reads the whole file and closes the reader itself. The
                // object is then built from that in-memory text.
                System.IO.FileStream f = System.IO.File.OpenRead(fileName);
                System.IO.StreamReader s = new System.IO.StreamReader(f);
                XmlString xs = new XmlString(s);
                object o = Activator.CreateInstance(type ,new object[]{xs});
                s.Close();
                f.Close();
                return o;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }        
	}
}
