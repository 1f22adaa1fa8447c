/*
 * Drives one SMTP session over SmtpClientConnection. Connect opens the socket, optionally opens
 * the log, and reads the greeting. It then sends HELO and, when both user name and password are
 * non-empty, runs AUTH LOGIN. SendMessage then runs MAIL, RCPT and DATA for one message. Each
 * protocol step sends a command, stores the reply in smtpResponse, and throws SmtpClientException
 * with that reply when its three-digit code is not the one expected. Dispose, also reached through
 * Close, sends QUIT, disconnects, resets the argument and message state, and closes the log.
 */
using System;
using System.Text;
using DLL = System.Net;

namespace Belverel.Framework.Messaging.Smtp
{
    internal sealed class SmtpMailSender : ISmtpClientProtocol, IDisposable
    {
        private const string CrLf = "\r\n";
        private const string Dot = ".";
        /// <summary>
        /// Latest server reply; every step overwrites it, and it becomes the exception message when
        /// a code check fails.
        /// </summary>
        private string smtpResponse = String.Empty;

        private IConnectionArgs connectionArgs;
        private IEmailMessage emailMessage;
        private SmtpClientConnection smtpConnection;

        /// <summary>
        /// The reply codes are implemented explicitly, so the steps reach them by casting this to
        /// ISmtpClientProtocol and comparing against the parsed code.
        /// </summary>
        int ISmtpClientProtocol.SystemStatus
        {
            get { return 211; }
        }
        int ISmtpClientProtocol.HelpMessage
        {
            get { return 214; }
        }
        int ISmtpClientProtocol.ServiceReady
        {
            get { return 220; }
        }
        int ISmtpClientProtocol.ServiceClosing
        {
            get { return 221; }
        }
        int ISmtpClientProtocol.AuthSuccessful
        {
            get { return 235; }
        }
        int ISmtpClientProtocol.ActionOK
        {
            get { return 250; }
        }
        int ISmtpClientProtocol.UserNotLocalWillForward
        {
            get { return 251; }
        }
        int ISmtpClientProtocol.ServerChallenge
        {
            get { return 334; }
        }
        int ISmtpClientProtocol.StartMailInput
        {
            get { return 354; }
        }
        int ISmtpClientProtocol.ServiceNotAvailable
        {
            get { return 421; }
        }
        int ISmtpClientProtocol.ActionNotTaken
        {
            get { return 450; }
        }
        int ISmtpClientProtocol.ActionAborted
        {
            get { return 451; }
        }
        int ISmtpClientProtocol.InsufficientStorage
        {
            get { return 452; }
        }
        int ISmtpClientProtocol.UnrecognizedCommand
        {
            get { return 500; }
        }
        int ISmtpClientProtocol.SyntaxErrorInArguments
        {
            get { return 501; }
        }
        int ISmtpClientProtocol.CommandNotImplemented
        {
            get { return 502; }
        }
        int ISmtpClientProtocol.BadCommandSequence
        {
            get { return 503; }
        }
        int ISmtpClientProtocol.CommandNotImplementedForParameter
        {
            get { return 504; }
        }
        int ISmtpClientProtocol.MailboxUnavailable
        {
            get { return 550; }
        }
        int ISmtpClientProtocol.UserNotLocal
        {
            get { return 551; }
        }
        int ISmtpClientProtocol.StorageAllocationExceeded
        {
            get { return 552; }
        }
        int ISmtpClientProtocol.MailboxNameNotAllowed
        {
            get { return 553; }
        }
        int ISmtpClientProtocol.TransactionFailed
        {
            get { return 554; }
        }

        /// <summary>
        /// Must be the first read after the socket opens, because the server's greeting is waiting
        /// there; anything other than 220 aborts the connect.
        /// </summary>
        void ISmtpClientProtocol.Init()
        {
            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ServiceReady)
                throw new SmtpClientException(this.smtpResponse);
            if(connectionArgs.InitialMultilineResponse)
            {
                // "220-" lines go on until the "220 " line; any other code fails the connect.
                while(this.smtpResponse.Length > 3 && this.smtpResponse[3] == '-')
                {
                    this.smtpResponse = smtpConnection.Receive();
                    if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ServiceReady)
                        throw new SmtpClientException(this.smtpResponse);
                }
            }
        }
        /// <summary>
        /// Announces the local DNS host name, for example "HELO myhost\r\n", and requires 250.
        /// </summary>
        void ISmtpClientProtocol.Helo()
        {
            smtpConnection.Send(SmtpCommands.GetCommand(Command.HELO) + " " + DLL.Dns.GetHostName() + CrLf);
            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ActionOK)
                throw new SmtpClientException(this.smtpResponse);
        }
        /// <summary>
        /// Runs the AUTH LOGIN exchange: after a 334 challenge the user name is sent
        /// Base64-encoded, and after a second 334 the password is sent the same way. The server
        /// must then answer 235. For example, the user name "user" is sent as "dXNlcg==".
        /// </summary>
        void ISmtpClientProtocol.Auth()
        {
            smtpConnection.Send(SmtpCommands.GetCommand(Command.AUTH) + CrLf);
            this.smtpResponse = smtpConnection.Receive();

            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ServerChallenge)
                throw new SmtpClientException(this.smtpResponse);
            // Encoding.ASCII turns non-ASCII characters in the credentials into '?' before the
            // Base64 step.
            smtpConnection.Send(Convert.ToBase64String( Encoding.ASCII.GetBytes(connectionArgs.UserName) ) + CrLf);

            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ServerChallenge)
                throw new SmtpClientException(this.smtpResponse);
            smtpConnection.Send(Convert.ToBase64String( Encoding.ASCII.GetBytes(connectionArgs.Password) ) + CrLf);

            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).AuthSuccessful)
                throw new SmtpClientException(this.smtpResponse);
        }
        /// <summary>
        /// Sends "MAIL FROM:&lt;address&gt;\r\n" and requires 250; an empty sender address is
        /// rejected before anything is sent.
        /// </summary>
        void ISmtpClientProtocol.Mail()
        {
            if(this.emailMessage.FromAddress == String.Empty)
                throw new SmtpClientException("From address is missing.");
            smtpConnection.Send(SmtpCommands.GetCommand(Command.MAIL) + "<" + this.emailMessage.FromAddress + ">" + "\r\n");
            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ActionOK)
                throw new SmtpClientException(this.smtpResponse);
        }
        /// <summary>
        /// ToAddress gets the first RCPT. Each non-empty address in Recipients, BccAddresses and
        /// CcAddresses then gets its own RCPT, in that order. Any reply other than 250 throws,
        /// including 251.
        /// </summary>
        void ISmtpClientProtocol.Rcpt()
        {
            if(this.emailMessage.ToAddress == String.Empty)
                throw new SmtpClientException("To address is missing.");

            smtpConnection.Send(SmtpCommands.GetCommand(Command.RCPT) + "<" + this.emailMessage.ToAddress + ">" + "\r\n");
            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ActionOK)
                throw new SmtpClientException(this.smtpResponse);

            this.SendRecipientsAddresses(this.emailMessage.Recipients);
            this.SendRecipientsAddresses(this.emailMessage.BccAddresses);
            this.SendRecipientsAddresses(this.emailMessage.CcAddresses);
        }
        /// <summary>
        /// After the 354 go-ahead, sends the whole MIME text from MimeMessage.GenerateMimeMessage
        /// in one Send. It then sends the end-of-data marker and requires 250.
        /// </summary>
        void ISmtpClientProtocol.Data()
        {
            smtpConnection.Send(SmtpCommands.GetCommand(Command.DATA) + CrLf);
            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).StartMailInput)
                throw new SmtpClientException(this.smtpResponse);

            smtpConnection.Send( MimeMessage.GenerateMimeMessage(this.emailMessage) );
            // The leading CRLF ends the last content line, so the dot stands alone on its own line
            // as the end-of-data marker.
            smtpConnection.Send("\r\n" + Dot + "\r\n");

            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ActionOK)
                throw new SmtpClientException(this.smtpResponse);
        }
        /// <summary>
        /// Clears the current mail transaction on the server; requires 250.
        /// </summary>
        void ISmtpClientProtocol.Rset()
        {
            smtpConnection.Send(SmtpCommands.GetCommand(Command.RSET) + CrLf);
            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ActionOK)
                throw new SmtpClientException(this.smtpResponse);
        }
        void ISmtpClientProtocol.NoOp()
        {
            smtpConnection.Send(SmtpCommands.GetCommand(Command.NOOP) + CrLf);
            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ActionOK)
                throw new SmtpClientException(this.smtpResponse);
        }
        /// <summary>
        /// Requires 221; any other reply throws.
        /// </summary>
        void ISmtpClientProtocol.Quit()
        {
            smtpConnection.Send(SmtpCommands.GetCommand(Command.QUIT) + CrLf);
            this.smtpResponse = smtpConnection.Receive();
            if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ServiceClosing)
                throw new SmtpClientException(this.smtpResponse);
        }
        /// <summary>
        /// QUIT and Disconnect run only while connected. If Quit throws, the disconnect and
        /// argument reset after it are skipped. The message state is reset independently of the
        /// connection, and the log is closed if it is open, since Log is used through shared
        /// members.
        /// </summary>
        public void Dispose()
        {
            if((this.smtpConnection != null) && (this.smtpConnection.Connected))
            {
                ((ISmtpClientProtocol)this).Quit();
                this.smtpConnection.Disconnect();
                this.smtpConnection = null;
                this.connectionArgs.ResetConnectionArgsState();
                this.connectionArgs = null;                
            }
            if(this.emailMessage != null)
            {
                this.emailMessage.ResetMailMessageState();
                this.emailMessage = null;
            }
            if(Log.Opened)
                Log.Close();
        }

        /// <summary>
        /// The connection object is created only here, and Dispose sets it to null.
        /// </summary>
        internal SmtpMailSender()
        {
            this.smtpConnection = new SmtpClientConnection();
        }
        /// <summary>
        /// Order matters: the socket is opened first, then the log, then greeting, HELO and
        /// optional AUTH. Opening the log before Init means the greeting and all later traffic get
        /// logged.
        /// </summary>
        internal void Connect(IConnectionArgs connectionArgs)
        {
            this.connectionArgs = connectionArgs;
            this.smtpConnection.Connect(this.connectionArgs);
            if(this.connectionArgs.LogToFileName != String.Empty)
            {               
                // A log that is already open is closed first, so the new file takes over.
                if(Log.Opened)
                    Log.Close();
                Log.OpenWrite(this.connectionArgs.LogToFileName);
            }

            ((ISmtpClientProtocol)this).Init();
            ((ISmtpClientProtocol)this).Helo();
            if( (this.connectionArgs.UserName != String.Empty) && (this.connectionArgs.Password != String.Empty) )
                ((ISmtpClientProtocol)this).Auth();
        }
        /// <summary>
        /// Requires a completed Connect. The message is kept in a field so that the steps can read
        /// it and Dispose can reset it.
        /// </summary>
        internal void SendMessage(IEmailMessage emailMessage)
        {
            this.emailMessage = emailMessage;
            ((ISmtpClientProtocol)this).Mail();
            ((ISmtpClientProtocol)this).Rcpt();
            ((ISmtpClientProtocol)this).Data();
        }
        internal void Close()
        {
            this.Dispose();
        }
        /// <summary>
        /// Reads the first three characters as the code: "250 OK" and "250-first line" both give
        /// 250. A reply shorter than 3 characters makes Substring throw, and non-digits make
        /// Int32.Parse throw.
        /// </summary>
        private int ParseSmtpResponse(string smtpResponse)
        {
            return Int32.Parse( smtpResponse.Substring(0, 3) );
        }
        /// <summary>
        /// Addresses that are empty strings are skipped; each other address needs a 250 reply, or
        /// the whole RCPT step throws.
        /// </summary>
        private void SendRecipientsAddresses(EmailAddressCollection emailAddresses)
        {
            foreach(EmailAddress ea in emailAddresses)
            {
                if(ea.Address != String.Empty)
                {
                    smtpConnection.Send(SmtpCommands.GetCommand(Command.RCPT) + "<" + ea.Address + ">" + "\r\n");
                    this.smtpResponse = smtpConnection.Receive();
                    if(ParseSmtpResponse(this.smtpResponse) != ((ISmtpClientProtocol)this).ActionOK)
                        throw new SmtpClientException(this.smtpResponse);
                }
            }
        }
    }
}
