/*
 * Lists the SMTP commands, and each value's position picks its wire text in SmtpCommands.
 */
namespace Belverel.Framework.Messaging.Smtp
{
	internal enum Command
	{
		HELO,
		AUTH,
		MAIL,
		RCPT,
		DATA,
		RSET,
		VRFY,
		EXPN,
		HELP,
		NOOP,
		QUIT
	}
}
