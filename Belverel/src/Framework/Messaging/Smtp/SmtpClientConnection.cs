/*
 * Wraps an SmtpTcpClient in a connection that opens to the first reachable server in the
 * connection arguments and sends command text as ASCII bytes. It returns each received response as
 * a string. Connect must succeed before Send or Receive, which throw SmtpClientConnectionException
 * while not connected. Disconnect closes the socket and drops the arguments, so a later Connect
 * can start over. When the log file name is not empty, every sent and received string is written
 * to Log with a UTC timestamp, and each CRLF is shown as "<CRLF>".
 */
using System;
using DLL = System.Net;
using DLLS = System.Net.Sockets;
using SYS = System.Text;
using SC = Belverel.Framework.Messaging.Smtp;

namespace Belverel.Framework.Messaging.Smtp
{
    internal sealed class SmtpClientConnection
    {
        private SmtpTcpClient tcpClient;
        private IConnectionArgs connectionArgs;
        private bool isConnected;
        /// <summary>
        /// Reused by Send to hold the encoded bytes of the latest command.
        /// </summary>
        private byte[] buffer;
        internal bool Connected
        {
            get 
            { 
                return isConnected; 
            }
        }
        internal SmtpClientConnection()
        {            
        }
        /// <summary>
        /// Tries servers in list order and gives each one Retries + 1 attempts, all on the same
        /// SmtpTcpClient instance; for example, 2 servers with Retries 1 allow up to 4 attempts.
        /// The first success records the server index in ActiveIndex and returns. With an empty
        /// server list neither loop runs, so no exception is thrown and Connected stays false.
        /// </summary>
        internal void Connect(IConnectionArgs connectionArgs)
        {
            if(isConnected)
                throw new SmtpClientConnectionException("Already connected.");
            this.connectionArgs = connectionArgs;
            tcpClient = new SmtpTcpClient();
            for(int i = 0; i < connectionArgs.SmtpServers.Count; i++)
            {
                for(int j = 0; j <= connectionArgs.Retries; j++)
                {
                    try
                    {
                        tcpClient.Connect(this.connectionArgs[i].HostName, this.connectionArgs[i].Port);
                        tcpClient.ReceiveTimeout = this.connectionArgs.ReceiveTimeout;
                        this.connectionArgs.ActiveIndex = i;
                        isConnected = true;
                    }
                    catch(DLLS.SocketException ex)
                    {
                        // Only a socket failure on the final attempt of the final server is fatal;
                        // that failure closes the client and is rethrown wrapped, with the socket
                        // error's message.
                        if( (i == connectionArgs.SmtpServers.Count - 1) && (j == connectionArgs.Retries) )
                        {
                            tcpClient.Close();
                            throw new SmtpClientConnectionException(ex.Message, ex);
                        }
                        // Moves to the next attempt; once j passes Retries, the outer loop moves
                        // to the next server.
                        continue;
                    }
                    // Reached only when the try block completed, meaning a server accepted the
                    // connection.
                    return;
                }
            }
        }
        /// <summary>
        /// Throws when not connected, so a second Disconnect in a row fails instead of doing
        /// nothing.
        /// </summary>
        internal void Disconnect()
        {
            if(!isConnected)
                throw new SmtpClientConnectionException("Not connected.");
            connectionArgs = null;
            tcpClient.Close();
            tcpClient = null;
            isConnected = false;
        }
        internal void Send(string smtpCommand)
        {
            if(!isConnected)
                throw new SmtpClientConnectionException("Not connected.");
            if(connectionArgs.LogToFileName != String.Empty)
                Log.Write( String.Format("[{0}]Sent: {1}", DateTime.Now.ToUniversalTime().ToString("r"), smtpCommand.Replace("\r\n", "<CRLF>")) );
            // ASCII encoding turns any non-ASCII character into '?' before it goes on the wire.
            buffer = SYS.Encoding.ASCII.GetBytes(smtpCommand);
            tcpClient.Send(buffer, 0, buffer.Length);
        }
        internal string Receive()
        {
            if(!isConnected)
                throw new SmtpClientConnectionException("Not connected.");
            // Returns whatever one SmtpTcpClient.Receive call yields; the received log line adds a
            // trailing "<CRLF>" marker after it.
            string smtpResponse = tcpClient.Receive();
            if(connectionArgs.LogToFileName != String.Empty)
                Log.Write( String.Format("[{0}]Received: {1}<CRLF>", DateTime.Now.ToUniversalTime().ToString("r"), smtpResponse.Replace("\r\n", "<CRLF>")) );
            return smtpResponse;
        }
    }
}
