using System;
using System.Net.Sockets;
using System.Runtime.Serialization;

namespace Belverel.Framework.Messaging.Smtp
{
    [Serializable]
    internal class SmtpClientException : ApplicationException
    {
        public SmtpClientException()
        {
        }

        public SmtpClientException(string message) : base(message)
        {
        }

        public SmtpClientException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor, needed so the exception can cross serialization boundaries
        /// along with the [Serializable] attribute.
        /// </summary>
        protected SmtpClientException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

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

        protected SmtpClientConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
