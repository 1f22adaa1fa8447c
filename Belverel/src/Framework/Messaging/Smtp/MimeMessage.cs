using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;

namespace Belverel.Framework.Messaging.Smtp
{
	/// <summary>
	/// MimeMessage is a internal class used for specifying the Mime Message in a mail which is sent 
	/// from the client. 
	/// </summary>
	internal sealed class MimeMessage
	{
		private const string CrLf = "\r\n";

		/// <summary>
		/// Private constructor for MimeMessage so it can't be instantiated 
		/// outside this class; makes it a static class.
		/// </summary>
		private MimeMessage()
		{

		}
		/// <summary>
		/// This method generates the Mime Message according to the contents of 
		/// the message.
		/// </summary>
		/// <param name="emailMessage">emailMessage is the message whose Mime Message is 
		/// generateed.</param>
		/// <returns> return the generated Mime Message.</returns>
		public static string GenerateMimeMessage (IEmailMessage emailMessage)
		{
            boundary = Guid.NewGuid().ToString();

			StringBuilder mimeMessage = new StringBuilder();

			//Appends the From address and FromName to the message String
			if (emailMessage.FromName != String.Empty)
			{
                if (IsAscii(emailMessage.FromName))
                {
                    mimeMessage.AppendFormat("From: \"{0}\" <{1}>{2}", emailMessage.FromName, emailMessage.FromAddress, CrLf);
                }else
                {
                    mimeMessage.AppendFormat("From: \"{0}\" <{1}>{2}", ConvertHeader(emailMessage.FromName, emailMessage.BodyEncoding), emailMessage.FromAddress, CrLf);
                }

			}
			else
			{
				mimeMessage.AppendFormat("From: <{0}>{1}", emailMessage.FromAddress, CrLf);
			}

			//Appends the ToAddress and ToName to the message String
			if (emailMessage.ToName != String.Empty)
			{
                if (IsAscii(emailMessage.ToName))
                {
				    mimeMessage.AppendFormat("To: \"{0}\" <{1}>{2}", emailMessage.ToName, emailMessage.ToAddress, CrLf);
                }else
                {
                    mimeMessage.AppendFormat("To: \"{0}\" <{1}>{2}", ConvertHeader(emailMessage.ToName, emailMessage.BodyEncoding), emailMessage.ToAddress, CrLf);
                }
			}
			else
			{
				mimeMessage.AppendFormat("To: <{0}>{1}", emailMessage.ToAddress, CrLf);
			}

			//Appends the Recepient Addresses and Recepient Names to the message String
			foreach (EmailAddress emailAddress in emailMessage.Recipients)
			{
                if (emailAddress.Name != String.Empty)
                {
                    if (IsAscii(emailAddress.Name))
                    {
                        mimeMessage.AppendFormat("To: \"{0}\" <{1}>{2}", emailAddress.Name, emailAddress.Address, CrLf);
                    }else
                    {
                        mimeMessage.AppendFormat("To: \"{0}\" <{1}>{2}", ConvertHeader(emailAddress.Name, emailMessage.BodyEncoding), emailAddress.Address, CrLf);
                    }
                }else
                {
                    mimeMessage.AppendFormat("To: <{0}>{1}", emailAddress.Address, CrLf);
                }
			}

			//Appends the CC addresses and CC names to the message String

			foreach (EmailAddress ccAddress in emailMessage.CcAddresses)
			{
				if (ccAddress.Name != String.Empty)
				{
                    if (IsAscii(ccAddress.Name))
                    {
                        mimeMessage.AppendFormat("CC: \"{0}\" <{1}>{2}", ccAddress.Name, ccAddress.Address, CrLf);
                    }else
                    {
                        mimeMessage.AppendFormat("CC: \"{0}\" <{1}>{2}", ConvertHeader(ccAddress.Name, emailMessage.BodyEncoding), ccAddress.Address, CrLf);
                    }
                    
				}
				else
				{
					mimeMessage.AppendFormat("CC: <{0}>{1}", ccAddress.Address, CrLf);
				}
			}
			//Appends the Subject to the message String
			if (emailMessage.Subject != String.Empty)
			{
                if (IsAscii(emailMessage.Subject))
                {
				    mimeMessage.AppendFormat("Subject: {0}{1}",emailMessage.Subject,CrLf);
                }else
                {
                    mimeMessage.AppendFormat("Subject: {0}{1}", ConvertHeader(emailMessage.Subject, emailMessage.BodyEncoding), CrLf);
                }
			}
			//Appends the Date to the message String
			mimeMessage.AppendFormat("Date: {0}{1}", DateTime.Now.ToUniversalTime().ToString("r", System.Globalization.DateTimeFormatInfo.InvariantInfo), CrLf);
			//Appends the Priority to the message String
			mimeMessage.AppendFormat("X-Priority: {0}{1}",((int)emailMessage.Priority).ToString(),CrLf);
			//Appends the Return Receipt Header to the message String
			if (emailMessage.RequestReturnReceipt)
			{
				mimeMessage.AppendFormat("Return-Receipt-To: {0}{1}", 
                    emailMessage.ReturnReceiptTo != string.Empty ? emailMessage.ReturnReceiptTo : emailMessage.FromName != String.Empty ? 
                    string.Format ("{0} <{1}>", emailMessage.FromName, emailMessage.FromAddress): emailMessage.FromAddress, CrLf);
			}
			//Appends the X-Mailer to the message
			mimeMessage.AppendFormat("X-Mailer: Contoso SMTP Client, Version: {0}{1}",Assembly.GetExecutingAssembly().GetName().Version.ToString(),CrLf);

			//Appends the other Headers to the message String
			foreach (Header header in emailMessage.Headers)
			{
                if (IsAscii(header.Value))
                {
				    mimeMessage.AppendFormat("{0}: {1}{2}",header.Name,header.Value,CrLf);
                }else
                {
                    mimeMessage.AppendFormat("{0}: {1}{2}", header.Name, ConvertHeader(header.Value, emailMessage.BodyEncoding), CrLf);
                }
			}
			//Appends the other mime headers
			mimeMessage.AppendFormat("MIME-Version: 1.0{0}",CrLf);
			mimeMessage.AppendFormat ("Content-Type: multipart/mixed; boundary=\"{0}\"{1}",boundary,CrLf);
			mimeMessage.AppendFormat("This is a multi-part message in MIME format.{0}{1}",CrLf,CrLf);
			
			//Appends the body of the message
			mimeMessage.AppendFormat ("--{0}{1}",boundary,CrLf);

			//Appends the content type and character encoding
			if (emailMessage.BodyFormat == MailFormat.Text)
			{
				mimeMessage.AppendFormat ("Content-Type: text/plain; charset=\"{0}\"{1}",emailMessage.BodyEncoding.BodyName,CrLf);
			}else
			{
				mimeMessage.AppendFormat ("Content-Type: text/html; charset=\"{0}\"{1}", emailMessage.BodyEncoding.BodyName,CrLf);
			}
			//Appends the Base-64 encoded data
			mimeMessage.AppendFormat ("Content-Transfer-Encoding: base64{0}{1}",CrLf,CrLf);
			
			//Encodes the body using the encoding 
			string body = emailMessage.Body;

			if (emailMessage.BodyType == BodyType.File)
			{
				body = emailMessage.BodyEncoding.GetString(IOBase.ReadFile(emailMessage.Body));
			}

			if (emailMessage.EncryptMessage && emailMessage.EncryptionKey != String.Empty)
			{
				body = EncryptMessage(emailMessage.EncryptionKey, emailMessage.BodyEncoding.GetBytes(body));
			}
			else
			{
				body = System.Convert.ToBase64String(emailMessage.BodyEncoding.GetBytes(body));
			}
			mimeMessage.AppendFormat ("{0}{1}{2}",IOBase.SplitBase64String(body),CrLf,CrLf);

			//Appends Attachments to the message
			foreach (Attachment attachment in emailMessage.Attachments)
			{
				mimeMessage.AppendFormat ("--{0}{1}",boundary,CrLf);
				mimeMessage.AppendFormat ("Content-Type: {0}; name=\"{1}\"{2}",attachment.ContentType,attachment.FileName,CrLf);
				mimeMessage.AppendFormat ("Content-Transfer-Encoding: base64{0}",CrLf);
				mimeMessage.AppendFormat ("Content-Disposition: attachment; filename=\"{0}\"{1}{2}",attachment.FileName,CrLf,CrLf);
				mimeMessage.AppendFormat ("{0}{1}{2}",attachment.FileBase64Data,CrLf,CrLf);
			}
			//Appends the End of Message boundary
			mimeMessage.AppendFormat ("--{0}--{1}",boundary,CrLf);

            return mimeMessage.ToString();
		}

        /// <summary>
        /// Checks if the text contains only ASCII characters
        /// </summary>
        /// <param name="chars">chars is the text which needs to be checked</param>
        /// <returns>True if the text is plain ASCII, otherwise false</returns>
        private static bool IsAscii (string chars)
        {
              for (int i = 0 ; i < chars.Length; i++)
              {
                  if (((int)chars[i]) > 127)
                  {
                      return false;
                  }
              }
              return true;
        }
        /// <summary>
        /// Converts the header for foreign character set.
        /// </summary>
        /// <param name="header">header to be converted</param>
        /// <param name="encoding">encoding is the character encoding</param>
        /// <returns>converted header</returns>
        private static string ConvertHeader (string header, Encoding encoding)
        {
            return string.Format ("=?{0}?B?{1}?=", encoding.BodyName, Convert.ToBase64String (encoding.GetBytes(header)));
        }
        /// <summary>
        /// Converts a string to its UUEncoded character form
        /// </summary>
        /// <param name="chars">The string to be encoded</param>
        /// <returns>Returns the UUEncoded string</returns>
        private static string UUEncode (string chars)
		{
			StringBuilder uuencoded = new StringBuilder();

			for (int i = 1; i < chars.Length; i+=4)
			{
				uuencoded.Append(System.Convert.ToString((char)(((System.Convert.ToChar(chars.Substring (i - 1,1)) - ' ') * 4) +
					((System.Convert.ToChar(chars.Substring (i,1)) - ' ') / 16))));
				uuencoded.Append(System.Convert.ToString((char)((System.Convert.ToChar(chars.Substring (i,1)) % 16 * 16) + 
					((System.Convert.ToChar(chars.Substring (i + 1,1)) - ' ') / 4))));
				uuencoded.Append(System.Convert.ToString((char)((System.Convert.ToChar(chars.Substring (i + 1,1)) % 4 * 64) + 
					System.Convert.ToChar(chars.Substring (i + 2,1)) - ' ')));
			}
			
			return uuencoded.ToString();
		}
		/// <summary>
		/// Encrypts the text with a key
		/// </summary>
		/// <param name="key">key for encrypting the text</param>
		/// <param name="text">text to be encrypted</param>
		/// <returns>the encrypted text</returns>
		private static string EncryptMessage (string key, byte[] text)
		{
			using (MemoryStream memoryStream = new MemoryStream ())
			{
				using (CryptoStream cryptoStream = new CryptoStream (memoryStream, new RijndaelManaged().CreateEncryptor(Encoding.Unicode.GetBytes(key), new byte[16]), CryptoStreamMode.Write))
				{
					cryptoStream.Write (text, 0, text.Length);
					cryptoStream.FlushFinalBlock ();
				}
				
				return Convert.ToBase64String (memoryStream.ToArray());	
			}
		}

        static string boundary = String.Empty;
	}
}
