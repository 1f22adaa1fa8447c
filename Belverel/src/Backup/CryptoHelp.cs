/*
 * Decrypts files written as a 16-byte salt, a 16-byte IV and then AES-CBC data, with the key
 * derived from the password and salt (PBKDF2, 10000 rounds). Progress is reported in bytes read.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Belverel.Backup
{
    public delegate void CryptoProgressCallBack(int min, int max, int value);

    public class CryptoHelp
    {
        public static void DecryptFile(string inFile, string outFile, string password, CryptoProgressCallBack callback)
        {
            using (FileStream fin = File.OpenRead(inFile))
            using (FileStream fout = File.Create(outFile))
            using (Aes aes = Aes.Create())
            {
                byte[] salt = new byte[16];
                byte[] iv = new byte[16];
                if (fin.Read(salt, 0, 16) != 16 || fin.Read(iv, 0, 16) != 16)
                    throw new CryptographicException(String.Format("{0} is not an encrypted file.", inFile));

                aes.Key = new Rfc2898DeriveBytes(password, salt, 10000).GetBytes(32);
                aes.IV = iv;

                using (CryptoStream cs = new CryptoStream(fin, aes.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    byte[] buffer = new byte[4096];
                    int read;
                    while ((read = cs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fout.Write(buffer, 0, read);
                        if (callback != null)
                            callback(0, (int)fin.Length, (int)fin.Position);
                    }
                }
            }
        }
    }
}
