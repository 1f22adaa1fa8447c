/*
 * Base exception for the SMTP client; SmtpMailSender throws it with the server's full reply text
 * whenever a reply code differs from the expected one.
 */
using System;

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
        /// Deserialization constructor required for the [Serializable] type.
        /// </summary>
        protected SmtpClientException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
