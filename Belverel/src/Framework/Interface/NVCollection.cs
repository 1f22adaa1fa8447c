/*
 * The parameters of a task, looked up by name regardless of case. Read from
 * <NVCollection><NV Name="" DataType="" Value="" /></NVCollection>, the layout Task.WriteXml
 * writes; a value saved as "base64:..." was protected there and is unprotected here.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;
using Belverel.Backup;
using Belverel.Framework.Xml;

namespace Belverel.Framework.Interface
{
    /// <summary>
    /// Holds NV objects in CollectionBase's List, in the order they were added or read.
    /// </summary>
    public class NVCollection : CollectionBase
    {
        public NVCollection() { }

        /// <summary>
        /// Fills the collection by walking the XML with Process_Xml as the callback.
        /// </summary>
        public NVCollection(XmlString s)
        {
            XmlTreeWalker Walk = new XmlTreeWalker();
            Walk.WalkXml(s, new XmlTreeWalker.WalkCallback(Process_Xml));
        }

        public NV this[string name]
        {
            get
            {
                // Linear search that returns the first name that matches, ignoring case. With
                // duplicate names the earliest entry wins, and no match gives null.
                foreach (NV nv in List)
                {
                    if (String.Compare(nv.Name, name, true) == 0)
                        return nv;
                }
                return null;
            }
        }

        public bool Exists(string name)
        {
            return this[name] != null;
        }

        /// <summary>
        /// Adds without checking for an existing name, so an entry of the same name that was added
        /// earlier still hides this one. The new entry keeps NV's default type String and is not
        /// marked for protection.
        /// </summary>
        public NV Add(string name, string value, bool isInternal)
        {
            NV nv = new NV(name, value, isInternal);
            List.Add(nv);
            return nv;
        }

        private int Process_Xml(string Name, XmlReader r)
        {
            // Skips any element other than NV.
            if (Name != "NV")
                return 0;

            NV nv = new NV();
            // Lower-cases attribute names before matching, so NAME and Name both work. Other
            // attributes are ignored, and a missing DataType leaves the type as String.
            while (r.MoveToNextAttribute())
            {
                switch (r.Name.ToLower())
                {
                    case "name":
                        nv.Name = r.Value;
                        break;
                    case "datatype":
                        nv.Type = r.Value;
                        break;
                    case "value":
                        nv.Value = r.Value;
                        break;
                }
            }
            // Strips the base64: prefix, decodes the rest and unprotects it with USE_MACHINE_STORE
            // and APP_ID's text as entropy, then reads it as UTF-8. Encrypt is set so the value is
            // saved protected again.
            if (nv.Value != null && nv.Value.StartsWith("base64:"))
            {
                nv.Encrypt = true;
                nv.Value = Encoding.UTF8.GetString(new Task.Encryption(Task.Encryption.Store.USE_MACHINE_STORE).Decrypt(
                    Convert.FromBase64String(nv.Value.Substring("base64:".Length)), Encoding.UTF8.GetBytes(Global.APP_ID.ToString())));
            }
            List.Add(nv);
            return 0;
        }
    }
}
