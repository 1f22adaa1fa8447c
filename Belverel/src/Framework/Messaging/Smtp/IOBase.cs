/*
 * Static helpers for the SMTP code: reading a whole file into a byte array, wrapping base64 text
 * into fixed-width lines, and the null guard used by ConnectionArgs setters.
 */
using System;
using System.IO;
using System.Text;

namespace Belverel.Framework.Messaging.Smtp
{
	internal sealed class IOBase
	{
		internal static byte[] ReadFile(string path) 
		{
			using (MemoryStream reader = new MemoryStream())
			{
				// FileShare.None opens the file exclusively, so other opens of it fail until this
				// read finishes.
				using (Stream fsReader = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 1024, false))
				{
					byte[] fileBuffer = new byte[1024];
					long bytesToRead = fsReader.Length;
					int nBytes = 0;

					// Reads up to 1024 bytes per pass until the length seen at open is consumed or
					// Read returns 0; a 2500-byte file takes passes of 1024, 1024 and 452.
					while (bytesToRead > 0 && (nBytes = fsReader.Read(fileBuffer, 0, (int)Math.Min(bytesToRead, fileBuffer.Length))) != 0)
					{
						reader.Seek(0, SeekOrigin.End);
						reader.Write(fileBuffer, 0, nBytes);

						bytesToRead -= nBytes;
					}

					return reader.ToArray();
				}
			}
		}

		internal static string SplitBase64String(string base64) 
		{
			StringBuilder head = new StringBuilder();

			// Emits 76-character lines, each ending in CRLF. For example, 100 characters give 76 +
			// CRLF + 24 + CRLF, and empty input gives an empty string.
			for (int i = 0; i < base64.Length; i += 76) 
			{
				if (base64.Length - i > 76) 
				{
					head.Append(base64.Substring(i, 76));
				}
				else 
				{
					head.Append(base64.Substring(i, base64.Length - i));
				}

				head.Append("\r\n");
			}

			return head.ToString();
		}

		internal static void CheckForNull(object value)
		{
			if (value == null) 
			{
				throw new ArgumentNullException();
			}
		}
	}
}
