using System.Security.Principal;

namespace Belverel.Framework.Messaging.Smtp.PInvoke
{
	/// <summary>
	/// Has no members beyond an empty constructor.
	/// </summary>
	internal sealed class Win32 
	{
		public Win32()
		{
		}
	}
}
