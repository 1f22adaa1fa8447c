/*
 * Maps each Command value to its wire text by array position, so the array order must match the
 * enum's declaration order.
 */
namespace Belverel.Framework.Messaging.Smtp
{
    internal sealed class SmtpCommands
    {
        private static readonly string[] commands = { "HELO", "AUTH LOGIN", "MAIL FROM:", "RCPT TO:", "DATA", "RSET", "VRFY", "EXPN", "HELP", "NOOP", "QUIT" };
        internal static string GetCommand(Command command)
        {
            return SmtpCommands.commands[ (int)command ];
        }
    }
}
