/*
 * Sends e-mail over SMTP through a component that holds one current message and one set of
 * connection settings and forwards its message and connection properties to those two objects.
 * Synchronous sends create an SmtpMailSender, connect it with the connection settings and send.
 * The Begin/End pairs run the same Send overloads through delegate BeginInvoke and EndInvoke. The
 * message and settings can be written to or read from SOAP files or base64 strings, and Clone
 * copies the client by round-tripping it through a BinaryFormatter. A nested wrapper returned by
 * Synchronized locks on the wrapped client around each call, and most send overloads replace the
 * current message, so a later parameterless Send or BeginSend reuses it.
 */
namespace Belverel.Framework.Messaging.Smtp {
  using System;
  using System.ComponentModel;
  using System.Collections;
  using System.IO;
  using System.Text;
  using System.Runtime.Serialization.Formatters.Binary;
  using System.Runtime.Serialization.Formatters.Soap;
  using System.Runtime.Serialization;
  /// <summary>
  /// Serialization writes and restores only the message and the connection settings, through
  /// GetObjectData and the constructor taking SerializationInfo; the other fields are rebuilt by
  /// the chained constructor.
  /// </summary>
  [Serializable]
  sealed class SmtpClient:Component,ISmtpClient {
    #region Globals
    

    /// <summary>
    /// Created by InitializeComponent in the component-designer style; nothing else in this class
    /// reads it.
    /// </summary>
    private System.ComponentModel.Container components;

    /// <summary>
    /// The current message: read by Send() and the message properties, and overwritten by every
    /// Send or BeginSend overload that is given a message.
    /// </summary>
    private IEmailMessage emailMessage;
    /// <summary>
    /// Server list and credentials passed to SmtpMailSender.Connect on each send; the indexer,
    /// enumerator and connection properties read through to it.
    /// </summary>
    private IConnectionArgs connectionArgs;

    /// <summary>
    /// Cached delegates whose BeginInvoke and EndInvoke drive the asynchronous sends; each is bound
    /// in the full constructor to the Send overload that matches its signature.
    /// </summary>
    private BeginSend beginSend;
    private BeginSendAll beginSendAll;
    #endregion
    #region SmtpClient(..) Constructors 

    //Constructor Chaining
    public SmtpClient(IContainer container):this("localhost",25) {
      // Chains to the default host and port first, then registers with the container so the
      // container disposes this component along with its other members.
      container.Add(this);
    }
    /// <summary>
    /// With no arguments the client targets localhost on port 25.
    /// </summary>
    public SmtpClient():this("localhost",25) {}
    /// <summary>
    /// Rebuilds a client from the two values GetObjectData stores; the keys must match those in
    /// GetObjectData, and a value of another type becomes null through the as casts.
    /// </summary>
    public SmtpClient(SerializationInfo info,StreamingContext context):this(info.GetValue("connectionArgs",typeof(IConnectionArgs)) as IConnectionArgs,info.GetValue("emailMessage",typeof(IEmailMessage)) as IEmailMessage) {}
    /// <summary>
    /// The new client shares the same settings and message objects as the source, not copies, so a
    /// change made through either client shows in both.
    /// </summary>
    public SmtpClient(SmtpClient smtpClient):this(smtpClient.connectionArgs,smtpClient.emailMessage) {}
    public SmtpClient(string hostName):this(hostName,25) {}
    public SmtpClient(int port):this("localhost",port) {}
    /// <summary>
    /// Wraps the host and port in a new ConnectionArgs, then gives the client a fresh empty
    /// EmailMessage through the next constructor.
    /// </summary>
    public SmtpClient(string hostName,int port):this((IConnectionArgs)new ConnectionArgs(hostName,port)) {}
    public SmtpClient(IConnectionArgs connectionArgs):this(connectionArgs,new EmailMessage()) {}


    /// <summary>
    /// Every other constructor ends here, so this is the one place where the fields and delegates
    /// are set up.
    /// </summary>
    public SmtpClient(IConnectionArgs connectionArgs,IEmailMessage emailMessage) {
      InitializeComponent();
      
      this.connectionArgs = connectionArgs;
      this.emailMessage = emailMessage;

      // Both delegates wrap this instance's Send overloads, so an asynchronous send uses this
      // client's fields at the moment the worker runs.
      beginSend = new BeginSend(Send);
      beginSendAll = new BeginSendAll(Send);
    }

    #endregion
    #region IConnectionArgs Members

    /// <summary>
    /// Reads or replaces a server in the connection settings by position; the range rules are those
    /// of the connection settings' own indexer.
    /// </summary>
    public SmtpServer this[int index] {
      get {
        return connectionArgs[index];
      }
      set {
        connectionArgs[index] = value;
      }
    }

    #endregion

    #region IEmailMessage Members

    /// <summary>
    /// This and the following message properties only read and write the current message, so after
    /// a Send overload replaces that message they refer to the new one.
    /// </summary>
    public string FromAddress {
      get {
        return emailMessage.FromAddress;
      }
      set {
        emailMessage.FromAddress = value;
      }
    }

    public string FromName {
      get {
        return emailMessage.FromName;
      }
      set {
        emailMessage.FromName = value;
      }
    }

    public string ToAddress {
      get {
        return emailMessage.ToAddress;
      }
      set {
        emailMessage.ToAddress = value;
      }
    }

    public string ToName {
      get {
        return emailMessage.ToName;
      }
      set {
        emailMessage.ToName = value;
      }
    }

    public EmailAddressCollection Recipients {
      get {
        return emailMessage.Recipients;
      }
      set {
        emailMessage.Recipients = value;
      }
    }

    public EmailAddressCollection BccAddresses {
      get {
        return emailMessage.BccAddresses;
      }
      set {
        emailMessage.BccAddresses = value;
      }
    }

    public EmailAddressCollection CcAddresses {
      get {
        return emailMessage.CcAddresses;
      }
      set {
        emailMessage.CcAddresses = value;
      }
    }

    public AttachmentCollection Attachments {
      get {
        return emailMessage.Attachments;
      }
      set {
        emailMessage.Attachments = value;
      }
    }

    public HeaderCollection Headers {
      get {
        return emailMessage.Headers;
      }
      set {
        emailMessage.Headers = value;
      }
    }

    public string ReturnReceiptTo {
      set {
        emailMessage.ReturnReceiptTo = value;
      }
      get {
        return emailMessage.ReturnReceiptTo;
      }
    }

    public string Subject {
      set {
        emailMessage.Subject = value;
      }
      get {
        return emailMessage.Subject;
      }
    }

    public string Body {
      get {
        return emailMessage.Body;
      }
      set {
        emailMessage.Body = value;
      }
    }

    public string EncryptionKey {
      get {
        return emailMessage.EncryptionKey;
      }
      set {
        emailMessage.EncryptionKey = value;
      }
    }

    public Encoding BodyEncoding {
      get {
        return emailMessage.BodyEncoding;
      }
      set {
        emailMessage.BodyEncoding = value;
      }
    }

    public BodyFormat BodyFormat {
      get {
        return emailMessage.BodyFormat;
      }
      set {
        emailMessage.BodyFormat = value;
      }
    }

    public BodyType BodyType {
      get {
        return emailMessage.BodyType;
      }
      set {
        emailMessage.BodyType = value;
      }
    }

    public MessagePriority Priority {
      get {
        return emailMessage.Priority;
      }
      set {
        emailMessage.Priority = value;
      }
    }

    public bool EncryptMessage {
      get {
        return emailMessage.EncryptMessage;
      }
      set {
        emailMessage.EncryptMessage = value;
      }
    }

    public bool RequestReturnReceipt {
      get {
        return emailMessage.RequestReturnReceipt;
      }
      set {
        emailMessage.RequestReturnReceipt = value;
      }
    }

    #endregion

    #region IConnectionArgs Members

    /// <summary>
    /// This and the following connection properties read and write the shared connection settings
    /// directly, so changes take effect on the next send.
    /// </summary>
    public SmtpServerCollection SmtpServers {
      get {
        return connectionArgs.SmtpServers;
      }
      set {
        connectionArgs.SmtpServers = value;
      }
    }

    public string UserName {
      get {
        return connectionArgs.UserName;
      }
      set {
        connectionArgs.UserName = value;
      }
    }

    public string Password {
      get {
        return connectionArgs.Password;
      }
      set {
        connectionArgs.Password = value;
      }
    }

    public string HostName {
      get {
        return connectionArgs.HostName;
      }
      set {
        connectionArgs.HostName = value;
      }
    }

    public string LogToFileName {
      set {
        connectionArgs.LogToFileName = value;
      }
      get {
        return connectionArgs.LogToFileName;
      }
    }

    public bool InitialMultilineResponse {
      get {
        return connectionArgs.InitialMultilineResponse;
      }
      set {
        connectionArgs.InitialMultilineResponse = value;
      }
    }

    public int Port {
      get {
        return connectionArgs.Port;
      }
      set {
        connectionArgs.Port = value;
      }
    }

    public int Retries {
      get {
        return connectionArgs.Retries;
      }
      set {
        connectionArgs.Retries = value;
      }
    }

    public int ReceiveTimeout {
      get {
        return connectionArgs.ReceiveTimeout;
      }
      set {
        connectionArgs.ReceiveTimeout = value;
      }
    }

    public int ActiveIndex {
      get {
        return connectionArgs.ActiveIndex;
      }
      set {
        connectionArgs.ActiveIndex = value;
      }
    }

    #endregion

    #region ISmtpClient Members

    /// <summary>
    /// Write-only; a null value is passed to IOBase.CheckForNull before the field is replaced.
    /// </summary>
    public IEmailMessage EmailMessage {
      set {
        IOBase.CheckForNull(value);
        emailMessage = value;
      }
    }

    /// <summary>
    /// Write-only, like EmailMessage; the new settings are used by the next Connect call.
    /// </summary>
    public IConnectionArgs ConnectionArgs {
      set {
        IOBase.CheckForNull(value);
        connectionArgs = value;
      }
    }

    #endregion

    #region ToString
    /// <summary>
    /// Yields "host:port" from the connection settings, for example "localhost:25" for a client
    /// built with the parameterless constructor.
    /// </summary>
    public override string ToString() {
      return String.Format("{0}:{1}",HostName,Port);
    }
		#endregion
    #region Synchronized Methods
    /// <summary>
    /// Wraps the given client without copying it, so callers that go through the wrapper and
    /// callers that use the client directly share the same state.
    /// </summary>
    public static ISmtpClient Synchronized(ISmtpClient smtpClient) {
      return Synchronized(smtpClient,false);
    }

    /// <summary>
    /// With deepCopy the wrapper receives a Clone of the client, a separate object graph, so later
    /// changes to the original do not reach it.
    /// </summary>
    public static ISmtpClient Synchronized(ISmtpClient smtpClient,bool deepCopy) {
      if (!deepCopy)
        return new SyncSmtpClient(smtpClient);
      else
        return new SyncSmtpClient(smtpClient.Clone() as ISmtpClient);
    }

    /// <summary>
    /// The instance forms wrap this client through the static overloads.
    /// </summary>
    public ISmtpClient Synchronized() {
      return Synchronized(this);
    }

    public ISmtpClient Synchronized(bool deepCopy) {
      return Synchronized(this,deepCopy);
    }
    /// <summary>
    /// A thread-safe SmtpClient
    /// </summary>
    [Serializable]
    sealed class SyncSmtpClient:ISmtpClient {
      /// <summary>
      /// The wrapped client is also the lock object, so two wrappers around one client serialize
      /// against each other.
      /// </summary>
      private ISmtpClient smtpClient;
      private SyncSmtpClient() {}
      internal SyncSmtpClient(ISmtpClient smtpClient) {
        this.smtpClient = smtpClient;
      }

      #region IConnectionArgs Members

      /// <summary>
      /// Every member below is an explicit interface implementation, so callers reach it only
      /// through ISmtpClient or one of the interfaces it includes.
      /// </summary>
      SmtpServer IConnectionArgs.this[int index] {
        get {
          lock (smtpClient) {
            return smtpClient[index];
          }
        }
        set {
          lock (smtpClient) {
            smtpClient[index] = value;
          }
        }
      }

      #endregion

      #region IEmailMessage Members

      /// <summary>
      /// The lock covers one read or write of the wrapped client; a sequence of calls through the
      /// wrapper can still be interleaved with other threads between calls.
      /// </summary>
      string IEmailMessage.FromAddress {
        get {
          lock (smtpClient) {
            return smtpClient.FromAddress;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.FromAddress = value;
          }
        }
      }

      string IEmailMessage.FromName {
        get {
          lock (smtpClient) {
            return smtpClient.FromName;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.FromName = value;
          }
        }
      }

      string IEmailMessage.ToAddress {
        get {
          lock (smtpClient) {
            return smtpClient.ToAddress;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.ToAddress = value;
          }
        }
      }

      string IEmailMessage.ToName {
        get {
          lock (smtpClient) {
            return smtpClient.ToName;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.ToName = value;
          }
        }
      }

      /// <summary>
      /// For collection properties the lock covers only fetching or storing the collection
      /// reference, not any later use of the returned collection.
      /// </summary>
      EmailAddressCollection IEmailMessage.Recipients {
        get {
          lock (smtpClient) {
            return smtpClient.Recipients;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.Recipients = value;
          }
        }
      }

      EmailAddressCollection IEmailMessage.BccAddresses {
        get {
          lock (smtpClient) {
            return smtpClient.BccAddresses;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.BccAddresses = value;
          }
        }
      }

      Belverel.Framework.Messaging.Smtp.EmailAddressCollection Belverel.Framework.Messaging.Smtp.IEmailMessage.CcAddresses {
        get {
          lock (smtpClient) {
            return smtpClient.CcAddresses;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.CcAddresses = value;
          }
        }
      }

      AttachmentCollection Belverel.Framework.Messaging.Smtp.IEmailMessage.Attachments {
        get {
          lock (smtpClient) {
            return smtpClient.Attachments;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.Attachments = value;
          }
        }
      }

      HeaderCollection Belverel.Framework.Messaging.Smtp.IEmailMessage.Headers {
        get {
          lock (smtpClient) {
            return smtpClient.Headers;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.Headers = value;
          }
        }
      }

      string IEmailMessage.ReturnReceiptTo {
        get {
          lock (smtpClient) {
            return smtpClient.ReturnReceiptTo;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.ReturnReceiptTo = value;
          }
        }
      }

      string IEmailMessage.Subject {
        get {
          lock (smtpClient) {
            return smtpClient.Subject;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.Subject = value;
          }
        }
      }

      string IEmailMessage.Body {
        get {
          lock (smtpClient) {
            return smtpClient.Body;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.Body = value;
          }
        }
      }

      string IEmailMessage.EncryptionKey {
        get {
          lock (smtpClient) {
            return smtpClient.EncryptionKey;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.EncryptionKey = value;
          }
        }
      }

      Encoding IEmailMessage.BodyEncoding {
        get {
          lock (smtpClient) {
            return smtpClient.BodyEncoding;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.BodyEncoding = value;
          }
        }
      }

      BodyFormat IEmailMessage.BodyFormat {
        get {
          lock (smtpClient) {
            return smtpClient.BodyFormat;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.BodyFormat = value;
          }
        }
      }

      BodyType IEmailMessage.BodyType {
        get {
          lock (smtpClient) {
            return smtpClient.BodyType;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.BodyType = value;
          }
        }
      }

      MessagePriority IEmailMessage.Priority {
        get {
          lock (smtpClient) {
            return smtpClient.Priority;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.Priority = value;
          }
        }
      }

      bool IEmailMessage.EncryptMessage {
        get {
          lock (smtpClient) {
            return smtpClient.EncryptMessage;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.EncryptMessage = value;
          }
        }
      }

      bool IEmailMessage.RequestReturnReceipt {
        get {
          lock (smtpClient) {
            return smtpClient.RequestReturnReceipt;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.RequestReturnReceipt = value;
          }
        }
      }

      #endregion

      #region IConnectionArgs Members

      SmtpServerCollection IConnectionArgs.SmtpServers {
        get {
          lock (smtpClient) {
            return smtpClient.SmtpServers;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.SmtpServers = value;
          }
        }
      }

      string IConnectionArgs.UserName {
        get {
          lock (smtpClient) {
            return smtpClient.UserName;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.UserName = value;
          }
        }
      }

      string IConnectionArgs.Password {
        get {
          lock (smtpClient) {
            return smtpClient.Password;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.Password = value;
          }
        }
      }

      string IConnectionArgs.HostName {
        get {
          lock (smtpClient) {
            return smtpClient.HostName;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.HostName = value;
          }
        }
      }

      string IConnectionArgs.LogToFileName {
        set {
          lock (smtpClient) {
            smtpClient.LogToFileName = value;
          }
        }
        get {
          lock (smtpClient) {
            return smtpClient.LogToFileName;
          }
        }
      }

      bool IConnectionArgs.InitialMultilineResponse {
        get {
          lock (smtpClient) {
            return smtpClient.InitialMultilineResponse;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.InitialMultilineResponse = value;
          }
        }
      }

      int IConnectionArgs.Port {
        get {
          lock (smtpClient) {
            return smtpClient.Port;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.Port = value;
          }
        }
      }

      int IConnectionArgs.Retries {
        get {
          lock (smtpClient) {
            return smtpClient.Retries;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.Retries = value;
          }
        }
      }

      int IConnectionArgs.ReceiveTimeout {
        get {
          lock (smtpClient) {
            return smtpClient.ReceiveTimeout;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.ReceiveTimeout = value;
          }
        }
      }

      int IConnectionArgs.ActiveIndex {
        get {
          lock (smtpClient) {
            return smtpClient.ActiveIndex;
          }
        }
        set {
          lock (smtpClient) {
            smtpClient.ActiveIndex = value;
          }
        }
      }

      #endregion

      #region ISmtpClient Members

      /// <summary>
      /// Replaces the inner client's message or settings under the lock; the inner setter still
      /// performs its null check.
      /// </summary>
      IEmailMessage ISmtpClient.EmailMessage {
        set {
          lock (smtpClient) {
            smtpClient.EmailMessage = value;
          }
        }
      }

      IConnectionArgs ISmtpClient.ConnectionArgs {
        set {
          lock (smtpClient) {
            smtpClient.ConnectionArgs = value;
          }
        }
      }

      #endregion

      /// <summary>
      /// Not locked; it forwards to the inner client's ToString, which reads the host and port.
      /// </summary>
      public override string ToString() {
        return smtpClient.ToString();
      }

      /// <summary>
      /// Held for the whole send, so a synchronous send blocks every other wrapper call on the same
      /// client until it finishes.
      /// </summary>
      void ISmtpClient.Send() {
        lock (smtpClient) {
          smtpClient.Send();
        }
      }

      void ISmtpClient.Send(IEmailMessage emailMessage) {
        lock (smtpClient) {
          smtpClient.Send(emailMessage);
        }
      }

      void ISmtpClient.Send(params IEmailMessage[] emailMessages) {
        lock (smtpClient) {
          smtpClient.Send(emailMessages);
        }
      }

      /// <summary>
      /// The lock covers only starting the asynchronous call; the worker then runs Send on the
      /// inner client without this lock.
      /// </summary>
      IAsyncResult ISmtpClient.BeginSend() {
        lock (smtpClient) {
          return smtpClient.BeginSend();
        }
      }

      IAsyncResult ISmtpClient.BeginSend(IEmailMessage emailMessage) {
        lock (smtpClient) {
          return smtpClient.BeginSend(emailMessage);
        }
      }

      IAsyncResult ISmtpClient.BeginSend(AsyncCallback callback,object state) {
        lock (smtpClient) {
          return smtpClient.BeginSend(callback,state);
        }
      }

      IAsyncResult ISmtpClient.BeginSend(AsyncCallback callback,object state,IEmailMessage emailMessage) {
        lock (smtpClient) {
          return smtpClient.BeginSend(callback,state,emailMessage);
        }
      }

      /// <summary>
      /// EndSend must receive a result from BeginSend and EndSendAll a result from BeginSendAll,
      /// because each casts to its own delegate.
      /// </summary>
      void ISmtpClient.EndSend(IAsyncResult ar) {
        lock (smtpClient) {
          smtpClient.EndSend(ar);
        }
      }

      IAsyncResult ISmtpClient.BeginSendAll(params IEmailMessage[] emailMessages) {
        lock (smtpClient) {
          return smtpClient.BeginSendAll(emailMessages);
        }
      }

      IAsyncResult ISmtpClient.BeginSendAll(AsyncCallback callback,object state,IEmailMessage[] emailMessages) {
        lock (smtpClient) {
          return smtpClient.BeginSendAll(callback,state,emailMessages);
        }
      }

      void ISmtpClient.EndSendAll(IAsyncResult ar) {
        lock (smtpClient) {
          smtpClient.EndSendAll(ar);
        }
      }
      #region Reset Methods
      void IEmailMessage.ResetMailMessageState() {
        lock (smtpClient) {
          smtpClient.ResetMailMessageState();
        }
      }

      void IConnectionArgs.ResetConnectionArgsState() {
        lock (smtpClient) {
          smtpClient.ResetConnectionArgsState();
        }
      }
      #endregion

      #region IEnumerable Members

      /// <summary>
      /// Returns the inner client's enumerator over its connection settings; enumeration after the
      /// return is not under the lock.
      /// </summary>
      IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        lock (smtpClient) {
          return smtpClient.GetEnumerator();
        }
      }

      #endregion
      #region ISerializable Members

      /// <summary>
      /// Serializing through the wrapper writes the inner client's message and settings under the
      /// inner client's keys.
      /// </summary>
      void ISerializable.GetObjectData(SerializationInfo info,StreamingContext context) {
        lock (smtpClient) {
          smtpClient.GetObjectData(info,context);
        }
      }
      #endregion
      #region ClientSend Methods

      /// <summary>
      /// The shadowing parameter in the next overloads is the object serialized, while
      /// this.smtpClient is both the lock and the object called.
      /// </summary>
      void ISmtpClient.SerializeSmtpClient(string fileName) {
        lock (smtpClient) {
          smtpClient.SerializeSmtpClient(fileName);
        }
      }

      void ISmtpClient.SerializeSmtpClient(string fileName,ISmtpClient smtpClient) {
        lock (this.smtpClient) {
          this.smtpClient.SerializeSmtpClient(fileName,smtpClient);
        }
      }

      string ISmtpClient.SerializeSmtpClient() {
        lock (smtpClient) {
          return smtpClient.SerializeSmtpClient();
        }
      }

      string ISmtpClient.SerializeSmtpClient(ISmtpClient smtpClient) {
        lock (this.smtpClient) {
          return this.smtpClient.SerializeSmtpClient(smtpClient);
        }
      }

      /// <summary>
      /// Taken without the lock; SmtpClient's deserialize methods read only their arguments, not
      /// instance fields.
      /// </summary>
      ISmtpClient ISmtpClient.DeserializeSmtpClient(string source,bool inline) {
        return smtpClient.DeserializeSmtpClient(source,inline);
      }

      void ISmtpClient.SerializeEmailMessage(string fileName) {
        lock (smtpClient) {
          smtpClient.SerializeEmailMessage(fileName);
        }
      }

      void ISmtpClient.SerializeEmailMessage(string fileName,IEmailMessage emailMessage) {
        lock (smtpClient) {
          smtpClient.SerializeEmailMessage(fileName,emailMessage);
        }
      }

      string ISmtpClient.SerializeEmailMessage() {
        lock (smtpClient) {
          return smtpClient.SerializeEmailMessage();
        }
      }

      string ISmtpClient.SerializeEmailMessage(IEmailMessage emailMessage) {
        lock (smtpClient) {
          return smtpClient.SerializeEmailMessage(emailMessage);
        }
      }

      IEmailMessage ISmtpClient.DeserializeEmailMessage(string source,bool inline) {
        return smtpClient.DeserializeEmailMessage(source,inline);
      }

      void ISmtpClient.SerializeConnectionArgs(string fileName) {
        lock (smtpClient) {
          smtpClient.SerializeConnectionArgs(fileName);
        }
      }

      void ISmtpClient.SerializeConnectionArgs(string fileName,IConnectionArgs connectionArgs) {
        lock (smtpClient) {
          smtpClient.SerializeConnectionArgs(fileName,connectionArgs);
        }
      }

      string ISmtpClient.SerializeConnectionArgs() {
        lock (smtpClient) {
          return smtpClient.SerializeConnectionArgs();
        }
      }

      string ISmtpClient.SerializeConnectionArgs(IConnectionArgs connectionArgs) {
        lock (smtpClient) {
          return smtpClient.SerializeConnectionArgs(connectionArgs);
        }
      }

      IConnectionArgs ISmtpClient.DeserializeConnectionArgs(string source,bool inline) {
        return smtpClient.DeserializeConnectionArgs(source,inline);
      }
      #endregion
      #region ICloneable Members

      /// <summary>
      /// Returns a clone of the inner client, not a new wrapper.
      /// </summary>
      object ICloneable.Clone() {
        lock (smtpClient) {
          return smtpClient.Clone();
        }
      }

      #endregion
    }
    #endregion
    #region ISerializable Members

    /// <summary>
    /// The permission demand on SerializationFormatter applies whenever a formatter calls this
    /// method.
    /// </summary>
    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand,SerializationFormatter=true)]
    public void GetObjectData(SerializationInfo info,StreamingContext context) {
      // The only data stored; the serialization constructor reads these two keys back, so a name
      // change here must be made there as well.
      info.AddValue("emailMessage",emailMessage);
      info.AddValue("connectionArgs",connectionArgs);
    }

    #endregion
    #region ClientSend Methods
    #region Soap
    /// <summary>
    /// Writes this whole client, meaning its message and settings, as SOAP to the file.
    /// </summary>
    public void SerializeSmtpClient(string fileName) {
      SerializeSmtpClient(fileName,this);
    }

    public void SerializeSmtpClient(string fileName,ISmtpClient smtpClient) {
      // FileMode.Create replaces an existing file of that name, and FileShare.None keeps other
      // openers out until the write is done.
      using (FileStream fileStream = new FileStream(fileName,FileMode.Create,FileAccess.Write,FileShare.None)) {
        SoapFormatter soapFormatter = new SoapFormatter();
        soapFormatter.Serialize(fileStream, smtpClient);
      }
    }

    public string SerializeSmtpClient() {
      return SerializeSmtpClient(this);
    }

    /// <summary>
    /// Keeps the SOAP output in memory and returns it as base64, so it can be passed back to
    /// DeserializeSmtpClient with inline set to true.
    /// </summary>
    public string SerializeSmtpClient(ISmtpClient smtpClient) {
      using (MemoryStream memoryStream = new MemoryStream()) {
        SoapFormatter soapFormatter = new SoapFormatter();
        soapFormatter.Serialize(memoryStream, smtpClient);
        return Convert.ToBase64String(memoryStream.ToArray());
      }
    }

    /// <summary>
    /// inline selects the form of source: false means a file path, true means base64 text produced
    /// by a string Serialize method.
    /// </summary>
    public ISmtpClient DeserializeSmtpClient(string source,bool inline) {
      ISmtpClient smtpClient;
      if (!inline) {
        using (FileStream fileStream = new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read)) {
          SoapFormatter soapFormatter = new SoapFormatter();
          // The as cast returns null, not an exception, when the file holds a graph that is not an
          // ISmtpClient.
          smtpClient = soapFormatter.Deserialize(fileStream) as ISmtpClient;
        }
      }
      else {
        using (MemoryStream memoryStream = new MemoryStream()) {
          // A source that is not valid base64 fails here, before any deserializing.
          byte[] bytes = Convert.FromBase64String(source);
          memoryStream.Write(bytes,0,bytes.Length);
          // Write leaves the position at the end of the data, so the stream is rewound or the
          // formatter would read nothing.
          memoryStream.Seek(0,System.IO.SeekOrigin.Begin);

          SoapFormatter soapFormatter = new SoapFormatter();
          smtpClient = soapFormatter.Deserialize(memoryStream) as ISmtpClient;
        }
      }
      // Null when the deserialized object does not implement ISmtpClient.
      return smtpClient;
    }

    /// <summary>
    /// Writes only the current message, without the connection settings.
    /// </summary>
    public void SerializeEmailMessage(string fileName) {
      SerializeEmailMessage(fileName,emailMessage);
    }

    /// <summary>
    /// Same SOAP file layout as SerializeSmtpClient, with the given message as the root object.
    /// </summary>
    public void SerializeEmailMessage(string fileName,IEmailMessage emailMessage) {
      using (FileStream fileStream = new FileStream(fileName,FileMode.Create,FileAccess.Write,FileShare.None)) {
        SoapFormatter soapFormatter = new SoapFormatter();
        soapFormatter.Serialize(fileStream, emailMessage);
      }
    }

    public string SerializeEmailMessage() {
      return SerializeEmailMessage(emailMessage);
    }

    /// <summary>
    /// Base64 form of the message's SOAP bytes, readable by DeserializeEmailMessage with inline set
    /// to true.
    /// </summary>
    public string SerializeEmailMessage(IEmailMessage emailMessage) {
      using (MemoryStream memoryStream = new MemoryStream()) {
        SoapFormatter soapFormatter = new SoapFormatter();
        soapFormatter.Serialize(memoryStream, emailMessage);
        return Convert.ToBase64String(memoryStream.ToArray());
      }
    }

    /// <summary>
    /// Same path-or-base64 choice as DeserializeSmtpClient; returns null when the root object is
    /// not an IEmailMessage, and does not change the current message.
    /// </summary>
    public IEmailMessage DeserializeEmailMessage(string source,bool inline) {
      IEmailMessage mailMessage;
      if (!inline) {
        using (FileStream fileStream = new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read)) {
          SoapFormatter soapFormatter = new SoapFormatter();
          mailMessage = soapFormatter.Deserialize(fileStream) as IEmailMessage;
        }
      }
      else {
        using (MemoryStream memoryStream = new MemoryStream()) {
          byte[] bytes = Convert.FromBase64String(source);
          memoryStream.Write(bytes,0,bytes.Length);
          memoryStream.Seek(0,System.IO.SeekOrigin.Begin);

          SoapFormatter soapFormatter = new SoapFormatter();
          mailMessage = soapFormatter.Deserialize(memoryStream) as IEmailMessage;
        }
      }
      return mailMessage;
    }

    /// <summary>
    /// Writes only the connection settings, including the stored user name and password in SOAP
    /// form.
    /// </summary>
    public void SerializeConnectionArgs(string fileName) {
      SerializeConnectionArgs(fileName,connectionArgs);
    }

    public void SerializeConnectionArgs(string fileName,IConnectionArgs connectionArgs) {
      using (FileStream fileStream = new FileStream(fileName,FileMode.Create,FileAccess.Write,FileShare.None)) {
        SoapFormatter soapFormatter = new SoapFormatter();
        soapFormatter.Serialize(fileStream, connectionArgs);
      }
    }

    public string SerializeConnectionArgs() {
      return SerializeConnectionArgs(connectionArgs);
    }

    public string SerializeConnectionArgs(IConnectionArgs connectionArgs) {
      using (MemoryStream memoryStream = new MemoryStream()) {
        SoapFormatter soapFormatter = new SoapFormatter();
        soapFormatter.Serialize(memoryStream, connectionArgs);
        return Convert.ToBase64String(memoryStream.ToArray());
      }
    }

    /// <summary>
    /// Mirrors DeserializeEmailMessage for connection settings; the result is not assigned to this
    /// client until passed to the ConnectionArgs setter.
    /// </summary>
    public IConnectionArgs DeserializeConnectionArgs(string source,bool inline) {
      IConnectionArgs mailMessage;
      if (!inline) {
        using (FileStream fileStream = new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read)) {
          SoapFormatter soapFormatter = new SoapFormatter();
          mailMessage = soapFormatter.Deserialize(fileStream) as IConnectionArgs;
        }
      }
      else {
        using (MemoryStream memoryStream = new MemoryStream()) {
          byte[] bytes = Convert.FromBase64String(source);
          memoryStream.Write(bytes,0,bytes.Length);
          memoryStream.Seek(0,System.IO.SeekOrigin.Begin);

          SoapFormatter soapFormatter = new SoapFormatter();
          mailMessage = soapFormatter.Deserialize(memoryStream) as IConnectionArgs;
        }
      }
      return mailMessage;
    }
    #endregion
    #endregion
    #region Send Methods
    
    /// <summary>
    /// Initialize this Client with the *.Mail.Smtp.EmailMessage
    /// </summary>
    public void Send() {
      // Sends the current message; with the parameterless constructor that message is the empty
      // EmailMessage created at construction.
      Send(emailMessage);
    }

    /// <summary>
    /// Initialize this Client with the *.Mail.Smtp.EmailMessage
    /// </summary>
    public void Send(IEmailMessage emailMessage) {
      // Checks for null before the message replaces the current one, so a null argument leaves the
      // client unchanged.
      IOBase.CheckForNull(emailMessage);
      this.emailMessage = emailMessage;
      // One sender per call: it connects, sends this message and is disposed at the end of the
      // using block even if sending fails.
      using (SmtpMailSender smtpMailSender = new SmtpMailSender()) {
        smtpMailSender.Connect(connectionArgs);
        smtpMailSender.SendMessage(this.emailMessage);
      }
    }

    /// <summary>
    /// Iterates over the emailMessages and send each message.
    /// </summary>
    public void Send(params IEmailMessage[] emailMessages) {
      // A null array goes to IOBase.CheckForNull; an empty array sends nothing and opens no
      // connection.
      IOBase.CheckForNull(emailMessages);
      if (emailMessages.Length > 0) {
        using (SmtpMailSender smtpMailSender = new SmtpMailSender()) {
          smtpMailSender.Connect(connectionArgs);
          // All messages share one connection, and each element must be an EmailMessage instance
          // because the foreach casts to that class.
          foreach (EmailMessage emailMessage in emailMessages) {
            // After the loop the current message is the last one sent, or the one that failed, if
            // an exception stops the loop.
            this.emailMessage = emailMessage;
            smtpMailSender.SendMessage(this.emailMessage);
          }
        }
      }
    }
    #endregion
    #region Begin/End Send Methods
    
    /// <summary>
    /// Starts an asynchronous request to send an MailMessage
    /// </summary>
    /// <returns>An IAsyncResult that references the asynchronous send.</returns>
    public IAsyncResult BeginSend() {
      // Same as the callback overload with no callback and no state; EndSend must still be called
      // to see any failure.
      return BeginSend(null,null);
    }

    /// <summary>
    /// Initialize *.Mail.Smtp.EmailMessage and starts an asynchronous request to send an MailMessage
    /// </summary>
    /// <returns>An IAsyncResult that references the asynchronous send.</returns>
    public IAsyncResult BeginSend(IEmailMessage emailMessage) {
      return BeginSend(null,null,emailMessage);
    }

    /// <summary>
    /// Starts an asynchronous request to send an MailMessage.
    /// </summary>
    /// <returns>An IAsyncResult that references the asynchronous send.</returns>
    public IAsyncResult BeginSend(AsyncCallback callback,object state) {
      // Runs Send() on the delegate worker, which reads the current message when the worker runs,
      // so a later change to the message before that point is what gets sent.
      return beginSend.BeginInvoke(callback,state);
    }

    /// <summary>
    /// Initialize *.Mail.Smtp.EmailMessage and Starts an asynchronous request to send an MailMessage.
    /// </summary>
    /// <returns>An IAsyncResult that references the asynchronous send.</returns>
    public IAsyncResult BeginSend(AsyncCallback callback,object state,IEmailMessage emailMessage) {
      // The check and the field update happen on the caller's thread before the worker starts.
      IOBase.CheckForNull(emailMessage);
      this.emailMessage = emailMessage;
      // The worker sends the message it was handed, not the field a later call may overwrite.
      return new BeginSend(delegate { Send(emailMessage); }).BeginInvoke(callback,state);
    }

    /// <summary>
    /// Ends an asynchronous request to send an MailMessage.
    /// </summary>
    public void EndSend(IAsyncResult ar) {
      // The cast works for both the cached delegate and the one built in the three-argument
      // BeginSend, since both are BeginSend instances and the result carries its own delegate.
      try {
        ((BeginSend)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate).EndInvoke(ar);
      }
      catch (Exception e) {
        throw e;
      }
    }

    /// <summary>
    /// Starts an asynchronous request to send MailMessages.
    /// </summary>
    /// <returns>An IAsyncResult that references the asynchronous send..</returns>
    public IAsyncResult BeginSendAll(params IEmailMessage[] emailMessages)
    {
      // Same as the callback overload with no callback and no state.
      return BeginSendAll(null,null,emailMessages);
    }

    /// <summary>
    /// Starts an asynchronous request to send MailMessages.
    /// </summary>
    /// <returns>An IAsyncResult that references the asynchronous send..</returns>
    public IAsyncResult BeginSendAll(AsyncCallback callback,object state,params IEmailMessage[] emailMessages)
    {
      // The array is handed to the worker by reference, so changing its elements before the worker
      // reads them changes what is sent.
      return beginSendAll.BeginInvoke(emailMessages,callback,state);
    }

    /// <summary>
    /// Ends an asynchronous request to send MailMessages.
    /// </summary>
    public void EndSendAll(IAsyncResult ar) {
      // EndInvoke waits for the worker and rethrows any exception raised by the batch Send.
      try {
        beginSendAll.EndInvoke(ar);
      }
      catch (Exception e) {
        throw e;
      }
    }
    #endregion

    #region Miscelaneous methods 
    
    /// <summary>
    /// Both reset methods delegate to the current message or settings object; what they clear is
    /// defined there.
    /// </summary>
    public void ResetMailMessageState() {
      emailMessage.ResetMailMessageState();
    }
    public void ResetConnectionArgsState() {
      connectionArgs.ResetConnectionArgsState();
    }    

    #endregion

    #region IEnumerable Members

    /// <summary>
    /// Enumerating the client enumerates its connection settings, whatever that object yields.
    /// </summary>
    public IEnumerator GetEnumerator() {
      return connectionArgs.GetEnumerator();
    }

    #endregion

    void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
    }

    #region ICloneable Members

    /// <summary>
    /// Serializes this client, which stores only its message and settings, then rebuilds a new
    /// client from those bytes through the serialization constructor, so the copy shares no object
    /// with the original.
    /// </summary>
    public object Clone() {
      using (MemoryStream memoryStream = new MemoryStream()) {
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        binaryFormatter.Serialize(memoryStream, this);
        // Rewinds the stream so the BinaryFormatter reads the graph it has just written from the
        // start.
        memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
        return binaryFormatter.Deserialize(memoryStream);
      }
    }

    #endregion
  }
}
