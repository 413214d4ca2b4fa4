/*
 * Provides password-based string encryption and decryption plus decryption of files written with a
 * trailing padding count. Crypt and the EncryptString/DecryptString pairs derive a 32-byte key and
 * then a 16-byte IV from one password stream with a fixed salt, so they read each other's output.
 * DecryptFile builds an AES-CBC decryptor without padding via CreateDecryptor, whose key is itself
 * recovered through Crypt, and then trims the decrypted stream with UnpaddingStream.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SQLUpdater
{
    class CryptoHelper
    {
        private static string _defaultKey = "<DEFAULT_KEY_PLACEHOLDER>";
        private static string _defaultVector = "<DEFAULT_VECTOR_PLACEHOLDER>";
        private static string _defaultPasswd = "<DEFAULT_PASSWORD_PLACEHOLDER>";

        /// <summary>
        /// Encrypting turns UTF-16 text into Base64 ciphertext; decrypting expects Base64 and
        /// returns UTF-16 text.
        /// </summary>
        public static string Crypt(string s_Data, string s_Password, bool b_Encrypt)
        {
            byte[] salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            using (PasswordDeriveBytes key = new PasswordDeriveBytes(s_Password, salt))
            using (Rijndael rDel = Rijndael.Create())
            {
                // Key and IV come from consecutive GetBytes calls on the same generator, so
                // swapping these two lines would change both and break decryption of existing
                // data.
                rDel.Key = key.GetBytes(32);
                // Generate the IV from the password (16 bytes, because block size of AES is 128 bit)
                rDel.IV = key.GetBytes(16);
                // Get an encryptor or a decryptor
                using (ICryptoTransform cTransform = b_Encrypt ? rDel.CreateEncryptor() : rDel.CreateDecryptor())
                {
                    // Get the input data as a byte array depending of crypt or decrypt request
                    byte[] b_Input = b_Encrypt ? Encoding.Unicode.GetBytes(s_Data) : Convert.FromBase64String(s_Data);
                    // Transform the data and return a string Base64 encoded or normal encoded
                    return b_Encrypt ? Convert.ToBase64String(cTransform.TransformFinalBlock(b_Input, 0, b_Input.Length)) : Encoding.Unicode.GetString(cTransform.TransformFinalBlock(b_Input, 0, b_Input.Length));
                }
            }
        }
		
		public static ICryptoTransform CreateDecryptor()
        {
            using (var aes = new AesCryptoServiceProvider()
            {
                KeySize = 256,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.None,
                BlockSize = 128
            })
            {
                // The stored key is decrypted with Crypt using a password that is first
                // Base64-decoded and read as ASCII; the result is again Base64 and becomes the raw
                // AES key.
                return aes.CreateDecryptor(Convert.FromBase64String(Crypt(_defaultKey, new ASCIIEncoding().GetString(Convert.FromBase64String(_defaultPasswd)), false)), Convert.FromBase64String(_defaultVector));
            }
        }

        /// <summary>
        /// The returned stream is owned by the caller and starts at position 0; any failure while
        /// opening, decrypting or trimming yields null.
        /// </summary>
        public static MemoryStream DecryptFile(string fileName)
        {
            try 
            {
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                using (var cs = new CryptoStream(fs, CreateDecryptor(), CryptoStreamMode.Read))
                {
                    // Created outside the using blocks so it stays open after the file and crypto
                    // streams are closed.
                    var tmpMemoryStream = new MemoryStream();
                    cs.CopyTo(tmpMemoryStream);
                    // Needed because the decryptor uses no padding, so trailing fill bytes would
                    // otherwise remain.
                    UnpaddingStream(tmpMemoryStream);
                    return tmpMemoryStream;
                }
            } 
            catch (Exception)
            {
            }
            return null;
        }

        public static Stream UnpaddingStream(Stream stream)
        {
            stream.Flush();
            // The last four bytes are read as ASCII digits; a stream shorter than four bytes makes
            // this seek throw, which DecryptFile turns into null.
            stream.Seek(stream.Length - 4, SeekOrigin.Begin);
            var tmp = new byte[4];
            stream.Read(tmp, 0, 4);
            var tmpUnpadding = 0;
            // The count includes the four trailer bytes themselves: a 100-byte stream ending in
            // "0012" is cut to 88 bytes. A trailer that does not parse leaves the length
            // unchanged.
            if (Int32.TryParse(new ASCIIEncoding().GetString(tmp), out tmpUnpadding) == true)
            {
                // reset length to get rid of unpadding bytes
                stream.SetLength(stream.Length - tmpUnpadding);
            }
            stream.Position = 0;

            return stream;
        }

        private static byte[] EncryptString(byte[] clearText, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();

            using (Rijndael alg = Rijndael.Create())
            {
                alg.Key = Key;
                alg.IV = IV;

                using (CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(clearText, 0, clearText.Length);
                    // Closing flushes the final padded block into ms before ToArray; reading
                    // earlier would miss it.
                    cs.Close();
                    return ms.ToArray();
                }
            }

        }

        /// <summary>
        /// Produces the same Base64 output as Crypt with encryption selected, since key, IV and
        /// text encoding are derived the same way.
        /// </summary>
        public static string EncryptString(string clearText, string Password)
        {
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);

            using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }))
            {

                return Convert.ToBase64String(EncryptString(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16)));
            }
        }

        private static byte[] DecryptString(byte[] cipherData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();

            using (Rijndael alg = Rijndael.Create())
            {
                alg.Key = Key;
                alg.IV = IV;
                using (CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(cipherData, 0, cipherData.Length);
                    // Closing processes the last block and strips padding; a wrong password or
                    // corrupt data fails here.
                    cs.Close();
                    return ms.ToArray();
                }
            }
        }

        public static string DecryptString(string cipherText, string Password)
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }))
            {
                byte[] decryptedData = DecryptString(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));
                return Encoding.Unicode.GetString(decryptedData);
            }
        }
    }
}
