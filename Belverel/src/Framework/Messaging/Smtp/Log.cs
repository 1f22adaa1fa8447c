using System.IO;

namespace Belverel.Framework.Messaging.Smtp
{
	/// <summary>
	/// Log is a internal class used for specifying how the log should be written to a 
	/// new file.
	/// </summary>
	internal sealed class Log
	{
		private static StreamWriter streamWriter;

		internal static bool Opened;
		
		/// <summary>
		///Private constructor for Log so it can't be instanitated outside this class.
		/// </summary>
		private Log()
		{

		}
		///<summary>
		///Opens a log file and writes into the file Append mode.
		///</summary>
		///<param name="path">Path for writing the log file.</param>
		internal static void OpenWrite (string path)
		{			
			//Opens a file and writes in it in append mode.
			streamWriter = new StreamWriter (new FileStream (path, FileMode.Append, FileAccess.Write, FileShare.None));
			streamWriter.AutoFlush = true;
			Opened = true;
		}
		/// <summary>
		/// Close the opened log file.
		/// </summary>
		internal static void Close ()
		{
            if (streamWriter != null)
            {
                streamWriter.Dispose();
                streamWriter = null;
                Opened = false;
            }
		}
		/// <summary>
		/// Write into the opened log file.
		/// </summary>
		/// <param name="log">log should contain the text written into the log file</param>
		internal static void Write (string log)
		{
			//Writes the log
		    streamWriter.WriteLine(log);
		}
	}
}
