/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace Belverel.Framework.Messaging.Smtp.PInvoke
{
    /// <summary>
	/// Win32
	/// </summary>
    internal sealed class Win32
    {
        public Win32()
        {
        }
    }
}
