/*
 * Represents a tree of named actions. Each Task is built from XML by walking its element:
 * attributes set the name, description and param, an NVCollection element supplies the parameters,
 * and Task elements under OnSuccess or OnFail become child tasks that share the same Top and have
 * this task as Parent. RunTask uses reflection to find classes in this assembly whose
 * TaskAttribute name matches the task name. It creates and executes each one, logs the call on a
 * static call stack shared by every task, and then recursively runs the success or failure
 * children. Parameters are looked up on the task first and then on its ancestors. WriteXml saves
 * the tree in the same element layout, leaving out internal parameters and protecting flagged
 * values with the Windows data protection API.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using System.Collections;
using System.Text;
using Belverel.Framework.Interface;
using Belverel.Framework.Xml;

namespace Belverel.Backup
{

	public class Task : IXmlClassWriter
	{
		// tasks' _TaskCallStack object can be shared amongst concurrent tasks therefore
		// it needs to be static so that the same stack can be used 
		private static TaskCallStack _taskCallStack = null;

        #region [ private variables ]

        /// <summary>
        /// _Parent is used by FindParameter to look up inherited parameters. It is null for a task
        /// built with no parent.
        /// </summary>
        private Task _Parent = null;
        /// <summary>
        /// Task(XmlString) and Task(parent, XmlString) make the new task its own Top, and children
        /// created from the XML inherit that value. The parameterless constructor leaves it null.
        /// </summary>
        private Task _Top = null;
		
        #endregion

        #region [ public properties ]

        /// <summary>
        /// The parent task of this task. returns null for a top level task 
        /// or a task created without a parent 
        /// </summary>
        public Task Parent
        {
            get
            {
                return _Parent;

            }
        }

        /// <summary>
        /// The top level task or null for a task created without a parent
        /// </summary>
        public Task Top
        {
            get
            {
                return _Top;
            }
        }

        /// <summary>
        /// Returns the current task call stack
        /// </summary>
        public TaskCallStack CallStack
        {
            get
            {
                // The stack is static, so the first call on any task creates the one instance that
                // every task then uses.
                if (_taskCallStack == null)
                    _taskCallStack = new TaskCallStack();
                return _taskCallStack;
            }
        }

		#endregion

        #region [ xml serialised properties ]

        // properties
        // xml// <Name>some name</Name>
        private string _Name = null;
        /// <summary>
        /// Set from the name attribute in XML. RunTask compares it case-insensitively with
        /// TaskAttribute names to decide which classes to run.
        /// </summary>
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        // properties
        // xml// <Description>some description</Description>
        private string _Description = null;
        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                _Description = value;
            }
        }

        /// <summary>
        /// Read from the param attribute of the Task element. WriteXml writes only the Name
        /// attribute, so this value is not saved.
        /// </summary>
        private string _Param = null;
        public string Param
        {
            get
            {
                return _Param;
            }
            set
            {
                _Param = value;
            }
        }

        // tasks
        // xml// <OnSuccess>taskCollection</OnSuccess>
        private TaskCollection _OnSuccess = null;
        public TaskCollection OnSuccess
        {
            get
            {
                // Creating the collection on demand lets WriteXml and RunTask use Count and
                // foreach without null checks. If null is assigned, the next read replaces it with
                // a new empty collection.
                if (_OnSuccess == null)
                    _OnSuccess = new TaskCollection();
                return _OnSuccess;
            }
            set
            {
                _OnSuccess = value;
            }
        }

        // tasks
        // xml// <OnFail>taskCollection</OnFail>
        private TaskCollection _OnFail = null;
        public TaskCollection OnFail
        {
            get
            {
                if (_OnFail == null)
                    _OnFail = new TaskCollection();
                return _OnFail;
            }
            set
            {
                _OnFail = value;
            }
        }

        // contains task parameters
        // xml// <NVCollection>...</NVCollection>
        private NVCollection _NVCollection = null;
        public NVCollection Values
        {
            get
            {
                // The same on-demand creation as OnSuccess, so FindParameter can call Exists on
                // any task in the chain without checking for null.
                if (_NVCollection == null)
                    _NVCollection = new NVCollection();
                return _NVCollection;
            }
            set
            {
                _NVCollection = value;
            }
        }

		#endregion

		#region [ constructors ]

		/// <summary>
		/// Create a new empty task
		/// </summary>
		public Task() { }

		/// <summary>
		/// Create a new Task object consumer can then specify the xml defining the task
		/// this only sets "the leaf" in the tree 
		/// </summary>
		/// <param name="s"></param>
        public Task(XmlString s) : this(null, s) { }

        /// <summary>
        /// Returns a new task created without xml data, using the top, parent and name specified 
        /// </summary>
        /// <param name="top"></param>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        public Task(Task top, Task parent, string name)
        {
            // Builds a task in code, without XML. The caller has to supply Top and Parent itself,
            // because nothing is derived here.
            _Top = top;
            _Parent = parent ; 
            Name = name;
        }

        /// <summary>
        /// Create a new Task object consumer can then specify the xml defining the task
        /// this only sets "the leaf" in the tree 
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="s">the xml as a string defining this task</param>
        public Task(Task top , Task parent, XmlString s)
        {
            // Process_Xml runs during construction. Every OnSuccess and OnFail subtree is
            // therefore built recursively before this constructor returns.
            _Top = top;
            _Parent = parent; 
            // process the xml structure 
            XmlTreeWalker Walk = new XmlTreeWalker();
            Walk.WalkXml(s, new XmlTreeWalker.WalkCallbackWithPath(Process_Xml));
        }

        /// <summary>
        /// Create a new Task object consumer can then specify the xml defining the task
        /// this only sets "the leaf" in the tree 
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="s">the xml as a string defining this task</param>
        public Task(Task parent, XmlString s)
        {
            // A task parsed without a given top becomes the root of its own tree. The children
            // that Process_Xml creates receive this task as their Top.
            _Top = this; 
            _Parent = parent;
            // process the xml structure 
            XmlTreeWalker Walk = new XmlTreeWalker();
            Walk.WalkXml(s, new XmlTreeWalker.WalkCallbackWithPath(Process_Xml));
        }

        /// <summary>
        /// Walk the XmlTree
        /// </summary>
        /// <param name="path"></param>
        /// <param name="Name"></param>
        /// <param name="r"></param>
        /// <returns></returns>
        private int Process_Xml(string path, string Name, XmlReader r)
        {
            // The walker passes the backslash-joined names of the element's ancestors as path. For
            // <Task name="A"><OnSuccess><Task name="B"/></OnSuccess></Task>, the outer Task
            // arrives with path "" and the inner one with "Task\OnSuccess". The inner one is
            // handed to a child constructor, where it is the root element and its attributes are
            // read there. A nonzero return tells the walker that the reader has already been
            // moved.
            int count = 0;  
            switch (Name)
            {
                case "Task":
                    if (path.EndsWith("OnSuccess"))
                    {
                        // ReadOuterXml returns the whole child subtree and leaves the reader after
                        // it. Nested OnSuccess or OnFail elements inside that subtree are
                        // therefore parsed only by the child, not again here.
                        OnSuccess.Add(new Task(Top, this, new XmlString(r.ReadOuterXml())));
                        count++;
                    }
                    else if (path.EndsWith("OnFail"))
                    {
                        OnFail.Add(new Task(Top, this, new XmlString(r.ReadOuterXml())));
                        count++;
                    }
                    else
                    {
                        // Attribute names are lower-cased before matching, so Name, NAME and name
                        // are all accepted, and this lets the Name attribute written by WriteXml
                        // round-trip. Unknown attributes are ignored. When count is nonzero the
                        // reader is left on an attribute node, and the walker's next pass simply
                        // calls Read from there.
                        while (r.MoveToNextAttribute())
                        {
                            switch (r.Name.ToLower())
                            {
                                case "name":
                                    this.Name = r.Value;
                                    count++;
                                    break;
                                case "description":
                                    Description = r.Value;
                                    count++;
                                    break;
                                case "param":
                                    Param = r.Value;
                                    count++;
                                    break;
                            }
                        }
                    }
                    break;
                case "NVCollection":
                    // Replaces any parameters collected so far. Because ReadOuterXml moves past
                    // the element, its NV children are not passed to this callback.
                    _NVCollection = new NVCollection(new XmlString(r.ReadOuterXml()));
                    count++;
                    break;
            }

            return count;
        }

        /// <summary>
        /// Find a required parameter throw NVMissingException if it doesn't exist 
        /// </summary>
        /// <param name="name">the name of the parameter to find</param>
        /// <returns></returns>
        public NV FindRequiredParameter(string name)
        {
            // Use this form when a task cannot run without the value. The exception carries the
            // missing name and, inside RunTask, ends up reported as Fail with OnFail run.
            NV nv = FindParameter(name);
            if (nv == null)
            {
                throw new NVMissingException(name);
            }
            return nv;
        }

        /// <summary>
        /// Returns a parameter of this task, or any parent task 
        /// if one couldn't be found it returns a new internal nv 
        /// holding the default value 
        /// </summary>
        /// <param name="name"></param>
        /// <returns>the value of the parameter or default value supplied (as a string)</returns>
        public NV FindOptionalParameter(string name, string value)
        {
            // The default NV is created fresh on each call and never added to Values, so it is
            // returned to the caller only. Three overloads, for string, int and bool defaults,
            // follow the same pattern.
            NV nv = FindParameter(name);
            if (nv == null)
            {
                nv = new NV(name, value, true);
            }
            return nv;
        }

        public NV FindOptionalParameter(string name, int value)
        {
            NV nv = FindParameter(name);
            if (nv == null)
            {
                nv = new NV(name, value, true);
            }
            return nv;
        }

        public NV FindOptionalParameter(string name, bool value)
        {
            NV nv = FindParameter(name);
            if (nv == null)
            {
                nv = new NV(name, value, true);
            }
            return nv;
        }

        /// <summary>
        /// Returns a parameter of this task, or any parent task 
        /// null if one couldn't be found
        /// </summary>
        /// <param name="name"></param>
        /// <returns>the value of the parameter as a string</returns>
        public NV FindParameter(string name)
        {
            // walk self and ancestors to see if there was a param specified
            Task work = this;
            // The nearest definition wins. If a child defines ServiceName and its parent defines
            // both ServiceName and ServiceTimeout, the child's ServiceName and the parent's
            // ServiceTimeout are returned. When the root is reached without a match, the loop
            // breaks and null is returned.
            do
            {
                if (!work.Values.Exists(name))
                {
                    if (work.Parent == null) break;
                    work = work.Parent;
                }
                else
                {
                    return work.Values[name];
                }
            } while (work != null);

            return null;
        }

        /// <summary>
        /// Runs the tasks in collection order and adds up their failure counts. An exception that
        /// escapes one task stops the rest of the collection, prints Fail and the message, and
        /// returns the count reached so far.
        /// </summary>
        public int RunTask(StatusWriter writer, TaskCollection tasks)
        {
            int run = 0;
            try
            {
                foreach (Task t in tasks)
                {
                    run += t.RunTask(writer);
                }
            }
            catch (Exception ex)
            {
                if (writer != null) writer.WriteStatusResult(false);
                if (writer != null) writer.WriteStatusLine(ex.Message);
            }
            return run;
        }

        /// <summary>
        /// Returns the number of failed executions in this task and in whatever follow-up tasks it
        /// ran, so 0 means everything succeeded. If no class in this assembly carries a matching
        /// TaskAttribute, nothing executes and 0 is returned. Only the assembly that defines Task
        /// is searched.
        /// </summary>
        public int RunTask(StatusWriter writer)
        {
            int run = 0; 

            // spin through all the attributes in all types defined in this (exe) assembly 
            foreach (Type t in this.GetType().Assembly.GetTypes())
            {
                // Names are compared case-insensitively further down, so a task named
                // "startservice" matches [TaskAttribute("StartService")]. If several classes share
                // a name, each one is executed in turn.
                TaskAttribute[] customAttributes = (TaskAttribute[])t.GetCustomAttributes(typeof(TaskAttribute), true);
                
                // see if there actually was an attribute 
                if ((customAttributes != null) && (customAttributes.Length > 0))
                {
                    // spin through all attributes on the type 
                    foreach (TaskAttribute ta in customAttributes)
                    {
                        // match the task attribute name with our task 
                        if (String.Compare(ta.Name, Name, true) == 0)
                        {
                            try
                            {
                                if (writer != null) writer.WriteStatus(t.Name);
                                // The type needs a public parameterless constructor and must
                                // derive from TaskAction. Failures at this point, and in
                                // CallStack.Add, go to the outer catch.
                                TaskAction action = (TaskAction)Activator.CreateInstance(t, false);
                                // The record is added before Execute runs, so it exists even when
                                // the action throws. It is timed by SetStart and SetEnd around the
                                // call.
                                TaskCallInfo tci = CallStack.Add(this);

                                int result = -1;
                                try
                                {
                                    tci.SetStart();
                                    result = action.Execute(this);
                                    tci.SetEnd(result);

                                    // Zero is the only value that counts as success; -1 and every
                                    // other nonzero result take the OnFail path.
                                    if (result == 0)
                                    {

                                        if (writer != null) writer.WriteStatusResult(true);
                                        run += RunTask(writer, OnSuccess);
                                    }
                                    else
                                    {
                                        if (writer != null) writer.WriteStatusResult(false);
                                        run += RunTask(writer, OnFail);
                                        // Adds one for this task's own failure, on top of whatever
                                        // the OnFail tasks reported.
                                        run++;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // result is still -1 here because Execute threw before
                                    // assigning it, so the call record shows -1.
                                    tci.SetEnd(result);
                                    if (writer != null) writer.WriteStatusResult(false);
                                    if (writer != null) writer.WriteStatusLine(e.Message);
                                    run += RunTask(writer, OnFail);
                                    run++;
                                }
                            }
                            catch (Exception ex)
                            {                                
                                // Only creation or cast failures reach this point. They fail the
                                // task like a throwing Execute: OnFail runs and the task counts.
                                if (writer != null) writer.WriteStatusResult(false);
                                if (writer != null) writer.WriteStatusLine(ex.Message);
                                run += RunTask(writer, OnFail);
                                run++;
                            }
                        }
                    }
                }
            }
            return run;
        }

        #endregion

        #region IXmlClassWriter Members

        /// <summary>
        /// Writes the same layout that Process_Xml reads: a Task element with a Name attribute, an
        /// optional NVCollection of NV elements, and optional OnSuccess and OnFail wrappers that
        /// hold child Task elements. The children are written recursively. Description and Param
        /// are not written.
        /// </summary>
        void IXmlClassWriter.WriteXml(System.Xml.XmlWriter w)
        {
            w.WriteStartElement("Task");

            w.WriteAttributeString("Name", Name);

            // Checking Count avoids writing an empty NVCollection element. If every parameter is
            // internal, the element is still written but has no NV children.
            if (Values.Count > 0)
            {
                w.WriteStartElement("NVCollection");
                {
                    foreach (NV nv in Values)
                    {
                        // Internal parameters, such as the defaults created by
                        // FindOptionalParameter, are left out of the saved XML.
                        if (!nv.Internal)
                        {
                            w.WriteStartElement("NV");
                            w.WriteAttributeString("Name", nv.Name);
                            w.WriteAttributeString("DataType", nv.Type);

                            // Protected values are stored as "base64:" followed by the Base64 of
                            // the DPAPI output, instead of the plain text.
                            if (nv.Encrypt) 
                                w.WriteAttributeString("Value", Encrypt(nv.Value));
                             else
                                w.WriteAttributeString("Value", nv.Value);

                            w.WriteEndElement();
                        }
                    }
                }
                w.WriteEndElement();
            }

            if (OnSuccess.Count > 0)
            {
                w.WriteStartElement("OnSuccess");
                {
                    foreach (Task t in OnSuccess)
                    {
                        ((IXmlClassWriter)t).WriteXml(w);
                    }
                }
                w.WriteEndElement();
            }

            if (OnFail.Count > 0)
            {
                w.WriteStartElement("OnFail");
                {
                    foreach (Task t in OnFail)
                    {
                        ((IXmlClassWriter)t).WriteXml(w);
                    }
                }
                w.WriteEndElement();
            }

            w.WriteEndElement();
        }
        #endregion
        /// <summary>
        /// A single static instance that uses the machine store, so any account on the same
        /// computer can reverse values written by any task.
        /// </summary>
        static Encryption encryption = new Encryption(Encryption.Store.USE_MACHINE_STORE);

        /// <summary>
        /// Converts the value to UTF-8 and protects it, using the UTF-8 text of Global.APP_ID as
        /// entropy. Only a Decrypt call on the same machine, with that same entropy, can recover
        /// it.
        /// </summary>
        private string Encrypt(string value)
        {
            return String.Format("base64:{0}",
                    System.Convert.ToBase64String(encryption.Encrypt(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(Global.APP_ID.ToString()))));
        }

        /// <summary>
        /// Wraps the Windows data protection calls CryptProtectData and CryptUnprotectData from
        /// Crypt32.dll. The store chosen at construction decides whether data is tied to the local
        /// machine or to the current user.
        /// </summary>
        internal class Encryption
        {
            /// <summary>
            /// Matches the Win32 CRYPTPROTECT_PROMPTSTRUCT layout. InitPromptstruct fills it with
            /// no window and no prompt text.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CRYPTPROTECT_PROMPTSTRUCT
            {
                public int cbSize;
                public int dwPromptFlags;
                public IntPtr hwndApp;
                public string szPrompt;
            }

            /// <summary>
            /// Matches the Win32 DATA_BLOB: a byte count and a pointer to unmanaged memory holding
            /// those bytes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct DATA_BLOB
            {
                public int cbData;
                public IntPtr pbData;
            }

            // DllImport for CryptProtectData()
            [DllImport("Crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            private static extern bool CryptProtectData(ref DATA_BLOB pDataIn,
                                                        string szDataDescr,
                                                        ref DATA_BLOB pOptionalEntropy,
                                                        IntPtr pvReserved,
                                                        ref CRYPTPROTECT_PROMPTSTRUCT pPromptStruct,
                                                        int dwFlags,
                                                        ref DATA_BLOB pDataOut);

            // DllImport for CryptUnprotectData()
            [DllImport("Crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn,
                                                          string szDataDescr,
                                                          ref DATA_BLOB pOptionalEntropy,
                                                          IntPtr pvReserved,
                                                          ref CRYPTPROTECT_PROMPTSTRUCT pPromptStruct,
                                                          int dwFlags,
                                                          ref DATA_BLOB pDataOut);

            // constants
            private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
            /// <summary>
            /// Combined with CRYPTPROTECT_UI_FORBIDDEN in the machine-store path, so that
            /// protection uses the machine key and never shows UI.
            /// </summary>
            private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

            private Store store;

            /// <summary>
            /// USE_MACHINE_STORE is 1 and USE_USER_STORE is 2.
            /// </summary>
            public enum Store { USE_MACHINE_STORE = 1, USE_USER_STORE };



            public Encryption(Store tempStore)
            {
                store = tempStore;
            }
            // function wrapper for the CryptProtectData() API
            public byte[] Encrypt(byte[] plainText, byte[] optionalEntropy)
            {
                // The plaintext is copied into unmanaged memory, flags and entropy are chosen by
                // store, CryptProtectData is called, and the ciphertext is copied back into a
                // managed array. Every failure is re-thrown with a prefix, giving messages such as
                // "Exception encrypting. Encryption failed. Error Code 87".
                bool retVal = false;

                // create and initialize the DATA_BLOB structure for the plaintext data
                DATA_BLOB plainTextBlob = new DATA_BLOB();
                DATA_BLOB cipherTextBlob = new DATA_BLOB();
                DATA_BLOB entropyBlob = new DATA_BLOB();

                CRYPTPROTECT_PROMPTSTRUCT prompt = new CRYPTPROTECT_PROMPTSTRUCT();
                this.InitPromptstruct(ref prompt);

                int dwFlags;

                try
                {
                    // create the entropy blob
                    // use the local_machine store
                    // create and initalize the DATA_BLOB structure for the optional entropy data
                    try
                    {
                        int iLen = plainText.Length;
                        plainTextBlob.pbData = Marshal.AllocHGlobal(iLen);
                        if (IntPtr.Zero == plainTextBlob.pbData)
                        {
                            throw new Exception("Unable to allocate plaintext buffer.");
                        }
                        plainTextBlob.cbData = iLen;
                        Marshal.Copy(plainText, 0, plainTextBlob.pbData, iLen);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Exception marshalling data. " + ex.Message);
                    }

                    // Only the machine store passes entropy. In the user store the entropy blob
                    // stays zeroed (count 0, null pointer), so optionalEntropy is ignored.
                    if (Store.USE_MACHINE_STORE == this.store)
                    {
                        // using the machine store, should be capable of decrypting
                        // when logged in under a different account
                        dwFlags = CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE;
                        // A null entropy argument becomes a zero-length buffer, so the allocation
                        // and copy still run with a length of 0.
                        if (optionalEntropy == null)
                            optionalEntropy = new byte[0];

                        try
                        {
                            int iLen = optionalEntropy.Length;
                            entropyBlob.pbData = Marshal.AllocHGlobal(optionalEntropy.Length);
                            if (IntPtr.Zero == entropyBlob.pbData)
                            {
                                throw new Exception("Unable to allocate entropy data buffer.");
                            }
                            Marshal.Copy(optionalEntropy, 0, entropyBlob.pbData, iLen);
                            entropyBlob.cbData = iLen;
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Exception entropy marshalling data. " + ex.Message);
                        }
                    }
                    else
                    {
                        // using the user store
                        dwFlags = CRYPTPROTECT_UI_FORBIDDEN;
                    }

                    retVal = CryptProtectData(ref plainTextBlob,
                                              "",
                                              ref entropyBlob,
                                              IntPtr.Zero,
                                              ref prompt,
                                              dwFlags,
                                              ref cipherTextBlob);
                    // CryptProtectData signals failure by returning false. The Win32 error code is
                    // then read through GetLastWin32Error, which the SetLastError import enables.
                    if (false == retVal)
                    {
                        throw new Exception("Encryption failed. " + GetErrorMessage(Marshal.GetLastWin32Error()));
                    }

                    if (IntPtr.Zero != entropyBlob.pbData)
                    {
                        // free the entropy buffer
                        Marshal.FreeHGlobal(entropyBlob.pbData);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Exception encrypting. " + ex.Message);
                }

                // create the return array
                byte[] baRet = new byte[cipherTextBlob.cbData];
                // CryptProtectData fills cipherTextBlob with a buffer it allocated. Its bytes are
                // copied out here, using cbData as the length.
                Marshal.Copy(cipherTextBlob.pbData, baRet, 0, cipherTextBlob.cbData);

                return baRet;
            }

            // function wrapper for the CryptUnprotectData API
            // decrypt with either USE_MACHINE_STORE or USE_USER_STORE
            // based on the parameter passed at construction time
            public byte[] Decrypt(byte[] cipherText, byte[] optionalEntropy)
            {
                // Mirrors Encrypt with CryptUnprotectData. The same store and the same entropy
                // bytes used for protection must be supplied, or the call fails and throws
                // "Exception decrypting. Decryption failed. Error Code n".
                bool retVal = false;

                // create and initialize the data blobs

                DATA_BLOB plainTextBlob = new DATA_BLOB();
                DATA_BLOB cipherBlob = new DATA_BLOB();

                CRYPTPROTECT_PROMPTSTRUCT prompt = new CRYPTPROTECT_PROMPTSTRUCT();
                this.InitPromptstruct(ref prompt);

                try
                {
                    try
                    {
                        int cipherLen = cipherText.Length;
                        cipherBlob.pbData = Marshal.AllocHGlobal(cipherLen);
                        if (IntPtr.Zero == cipherBlob.pbData)
                        {
                            throw new Exception("Unable to allocate cipherText buffer.");
                        }
                        cipherBlob.cbData = cipherLen;
                        Marshal.Copy(cipherText, 0, cipherBlob.pbData, cipherBlob.cbData);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Exception marshalling data. " + ex.Message);
                    }

                    // create the entropy blob
                    DATA_BLOB entropyBlob = new DATA_BLOB();

                    // use the local_machine store
                    int dwFlags;
                    // Store rules match Encrypt: the machine store uses the local-machine flag and
                    // passes entropy, while the user store sends an empty entropy blob.
                    if (Store.USE_MACHINE_STORE == store)
                    {
                        dwFlags = CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE;
                        if (optionalEntropy == null)
                            optionalEntropy = new byte[0];

                        try
                        {
                            int entropyLen = optionalEntropy.Length;
                            entropyBlob.pbData = Marshal.AllocHGlobal(entropyLen);
                            if (IntPtr.Zero == entropyBlob.pbData)
                            {
                                throw new Exception("Unable to allocate entropy buffer.");
                            }
                            entropyBlob.cbData = entropyLen;
                            Marshal.Copy(optionalEntropy, 0, entropyBlob.pbData, entropyLen);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Exception entropy marshalling data. " + ex.Message);
                        }
                    }
                    else
                    {
                        // using the user store
                        dwFlags = CRYPTPROTECT_UI_FORBIDDEN;
                    }

                    retVal = CryptUnprotectData(
                         ref cipherBlob,
                         null,
                         ref entropyBlob,
                         IntPtr.Zero,
                         ref prompt,
                         dwFlags,
                         ref plainTextBlob
                         );
                    if (false == retVal)
                    {
                        throw new Exception("Decryption failed. " + GetErrorMessage(Marshal.GetLastWin32Error()));
                    }

                    if (IntPtr.Zero != cipherBlob.pbData)
                    {
                        Marshal.FreeHGlobal(cipherBlob.pbData);
                    }
                    if (IntPtr.Zero != entropyBlob.pbData)
                    {
                        Marshal.FreeHGlobal(entropyBlob.pbData);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Exception decrypting. " + ex.Message);
                }

                byte[] baRet = new byte[plainTextBlob.cbData];

                // The plaintext length is taken from the blob that CryptUnprotectData returned,
                // not from the ciphertext length.
                Marshal.Copy(plainTextBlob.pbData, baRet, 0, plainTextBlob.cbData);

                return baRet;
            }

            /// <summary>
            /// cbSize is set to the marshalled size of the struct. Flags are 0, with no owner
            /// window and no prompt string.
            /// </summary>
            void InitPromptstruct(ref CRYPTPROTECT_PROMPTSTRUCT ps)
            {
                ps.cbSize = Marshal.SizeOf(typeof(CRYPTPROTECT_PROMPTSTRUCT));
                ps.dwPromptFlags = 0;
                ps.hwndApp = IntPtr.Zero;
                ps.szPrompt = null;
            }

            /// <summary>
            /// Reports only the numeric Win32 code, with no system message text.
            /// </summary>
            private static string GetErrorMessage(int errorCode)
            {
                return String.Format("Error Code {0}", errorCode);
            }
            

        }
    }

    /// <summary>
    /// The name in this attribute is what Task.RunTask compares, case-insensitively, with a task's
    /// Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TaskAttribute : Attribute
    {
        // keep these variables 
        private String _Name;

        public String Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        public TaskAttribute() { }

        public TaskAttribute(String name)
        {
            this.Name = name;
        }
    }

    /// <summary>
    /// Records each task call in the order RunTask started it. ToString renders the records as a
    /// fixed-width table.
    /// </summary>
    public class TaskCallStack : CollectionBase
    {
        public TaskCallInfo this[int index]
        {
            get
            {
                return (TaskCallInfo)List[index];
            }
        }

        public TaskCallStack() { }

        /// <summary>
        /// Creates a record that captures the task's name at this moment; timing is added later
        /// through the returned object.
        /// </summary>
        public TaskCallInfo Add(Task task)
        {
            TaskCallInfo trace = new TaskCallInfo(task);
            List.Add(trace);
            return trace;
        }

        public override String ToString() 
        {
            StringBuilder s = new StringBuilder();
            s.Append("\r\n");
            s.Append("-------------------------------------------------------------------------------\r\n");
            // Columns are left-aligned in widths 20, 25, 25 and 10. Longer values are not cut, so
            // they push the following columns to the right.
            s.AppendFormat("{0,-20} {1,-25} {2,-25} {3,-10} \r\n", "Task", "Started", "Completed", "Result");
            s.Append("-------------------------------------------------------------------------------\r\n");
            foreach (TaskCallInfo tci in List)
            {
                // A record that has not yet received SetEnd, such as a task whose Execute is still
                // running, prints its Completed as 0001-01-01 00:00:00.000.
                s.AppendFormat("{0,-20} {1,-25} {2,-25} {3,-10}\r\n", tci.Name, tci.Started.ToString("yyyy-MM-dd HH:mm:ss.fff"), tci.Completed.ToString("yyyy-MM-dd HH:mm:ss.fff"), tci.Result );
            }
            return s.ToString(); 
        }

    }

    /// <summary>
    /// Holds the name, local start and end times, and integer result of one task execution.
    /// </summary>
    public class TaskCallInfo
    {
        private String _name;
        private DateTime _started;
        private DateTime _completed;
        private int _result;

        public String Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public DateTime Started
        {
            get
            {
                return _started;
            }
            set
            {
                _started = value;
            }
        }

        public DateTime Completed
        {
            get
            {
                return _completed;
            }
            set
            {
                _completed = value;
            }
        }

        public int Result
        {
            get
            {
                return _result;
            }
            set
            {
                _result = value;
            }
        }

        public TaskCallInfo() { }
  
        public TaskCallInfo(Task task)
        {
            this.Name = task.Name ;
        }

        public void  SetStart()
        {
            // Uses local time, as shown in the CallStack table.
            Started = DateTime.Now ;
        }

        public void SetEnd()
        {
            Completed = DateTime.Now;
        }

        /// <summary>
        /// RunTask uses this overload on both the success and the exception path, so every finished
        /// call stores both an end time and a result.
        /// </summary>
        public void SetEnd(int result)
        {
            Completed = DateTime.Now;
            Result = result; 
        }

        public void SetResult(int result)
        {
            Result = result ; 
        }


    }

    public class TaskCollection : CollectionBase
    {
        // constructor 

        /// <summary>
        /// Initializes a new empty instance of the TaskCollection class.
        /// </summary>
        public TaskCollection()
        {
            // empty
        }

        // implementation 

        public int Add(Task task)
        {
            // Returns the index at which the task was added.
            return List.Add(task);
        }
    }



}
