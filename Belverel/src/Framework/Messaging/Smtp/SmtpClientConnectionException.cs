/*
 * The exception SmtpClientConnection throws for wrong connection state and for socket failures. It
 * derives from SmtpClientException, so handlers for that type also catch it.
 */
using System;

namespace Belverel.Framework.Messaging.Smtp
{
    [Serializable]
    internal class SmtpClientConnectionException : SmtpClientException
    {
        public SmtpClientConnectionException()
        {
        }
        public SmtpClientConnectionException(string message) : base(message)
        {
        }
        public SmtpClientConnectionException(string message, Exception inner) : base(message, inner)
        {
        }
        /// <summary>
        /// Deserialization constructor that lets the [Serializable] type be rebuilt from serialized
        /// data.
        /// </summary>
        protected SmtpClientConnectionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
