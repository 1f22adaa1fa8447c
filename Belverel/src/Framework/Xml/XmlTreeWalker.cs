/*
 * Moves an XmlReader forward one node at a time and invokes a callback at each element start. The
 * callback receives either the element name alone, or the name plus a backslash-joined path of the
 * ancestor element names. The callback must return 0 if it left the reader where it was, so the
 * walker calls Read. It must return nonzero if it moved the reader itself, for example with
 * ReadString or ReadOuterXml, so that the next node is not skipped. The walk ends when the reader
 * reaches end of file.
 */
using System;
using System.Xml;

namespace Belverel.Framework.Xml
{

    /// <summary>
    /// This class allows for simple xml processing by providing a callback 
    /// when an elements starts either full path or just name 
    /// </summary>
    public class XmlTreeWalker
    {
        // support xml trees to 50 levels deep
        string[] tree = new string[50];

        /// <summary>
        /// Callback function when processing an xml stream 
        /// </summary>
        public delegate int WalkCallback(string Name, XmlReader r);
        public delegate int WalkCallbackWithPath(string Path, string Name, XmlReader r);

        public XmlTreeWalker(){}

        /// <summary>
        /// walk xml using a xmlstring object and supply a callback function with the entire XmlTree path 
        /// </summary>
        /// <param name="xmlString"></param>
        /// <param name="callback"></param>
        public void WalkXml(XmlString xmlString, WalkCallbackWithPath callback)
        {
            // The reader may be null when the text is empty, so it is closed only if it exists.
            XmlReader r = xmlString.GetXmlReader();
            WalkXml(r, callback);
            if (r != null) r.Close();
        }

        /// <summary>
        /// walk xml using a filename and supply a callback function with the entire XmlTree path 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="callback"></param>
        public void WalkXml(string fileName, WalkCallbackWithPath callback)
        {
            // The file overloads open the file directly. The reader is closed after the walk,
            // also when it throws.
            using (XmlReader r = new XmlTextReader(fileName) { XmlResolver = null })
            {
                WalkXml(r, callback);
                r.Close();
            }
        }

        /// <summary>
        /// Walk xml using an XmlString and supply a callback function with the apropriate Xml Element Name 
        /// </summary>
        /// <param name="xmlString"></param>
        /// <param name="callback"></param>
        public void WalkXml(XmlString xmlString, WalkCallback callback)
        {
            XmlReader r = xmlString.GetXmlReader();
            WalkXml(r, callback);
            if (r != null) r.Close();
        }

        /// <summary>
        /// Walk xml using a filename and supply a callback function with the appropriate Xml Element Name 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="callback"></param>
        public void WalkXml(string fileName, WalkCallback callback)
        {
            using (XmlReader r = new XmlTextReader(fileName) { XmlResolver = null })
            {
                WalkXml(r, callback);
                r.Close();
            }
        }

        /// <summary>
        /// walk the xml with a callback with the apropriate full XmlTree Path 
        /// </summary>
        /// <param name="r"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public void WalkXml(XmlReader r, WalkCallbackWithPath callback)
        {
            // A null reader or one already at the end ends the walk at once, so the callback is
            // never called.
            if ( r == null || r.EOF ) 
                return;

            while (true)
            {
                int incr = 0 ; 
                if ( r.NodeType == XmlNodeType.Element ) 
                {
                    // The name is stored by depth, and only entries below the current depth are
                    // joined into the path. For <a><b><c/></b></a>, c is reported with path "a\b".
                    // Names left over from earlier, deeper branches are never included. Elements
                    // at depth 50 or more exceed the array and throw.
                    tree[r.Depth] = r.Name ;
                    if (callback != null)
                    {
                        // we use the array of tree nodes upto our current depth 
                        string path = String.Join("\\", tree, 0, r.Depth ) ;
                        incr = callback(path , r.Name , r);
                    }
                }
                if ( r.EOF )
                {
                    return;
                }
                else
                {
                    // A nonzero return is trusted to mean the reader has moved. If it has not, the
                    // same element is handed to the callback again on the next pass.
                    if ( incr == 0 ) r.Read();
                }
            }
         }

        /// <summary>
        /// walk the xml with a callback with the just the Xml Name element 
        /// </summary>
        /// <param name="r"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public void WalkXml(XmlReader r, WalkCallback callback)
        {
            if ( r == null || r.EOF ) 
                return;

            while (true)
            {
                int incr = 0 ; 
                // This overload behaves the same way but tracks no path, so nesting depth is not
                // limited.
                if ( r.NodeType == XmlNodeType.Element && callback != null ) 
                {
                   incr = callback(r.Name , r);
                }
                if ( r.EOF )
                {
                    return;
                }
                else
                {
                    if ( incr == 0 ) r.Read();
                }
            }
         }
    }
}
