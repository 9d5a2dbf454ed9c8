/*
 * Encrypt UTF-8 encodes the text, draws a fresh 16-byte salt and has Transform run AES with a key
 * and IV derived from the password and that salt. Decrypt splits the Base64 back into salt and
 * ciphertext and runs Transform the other way.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PWSHHelpCtrl
{
    // password-based encryption of the editor's strings: AES with a key derived from the password
    // (PBKDF2) and a random salt; the text is Base64 of salt and ciphertext
    static class EncDec
    {
        const int SaltLength = 16;
        const int Iterations = 10000;

        public static string Encrypt(string plaintext, string password)
        {
            byte[] Salt = new byte[SaltLength];
            using (RandomNumberGenerator Random = RandomNumberGenerator.Create())
            {
                Random.GetBytes(Salt);
            }
            byte[] Data = Encoding.UTF8.GetBytes(plaintext);
            byte[] Cipher = Transform(true, Data, password, Salt);
            // The layout is salt first, then ciphertext. For "abc" (3 UTF-8 bytes), AES pads to
            // one 16-byte block, so Result is 32 bytes and the Base64 text is 44 characters.
            byte[] Result = new byte[SaltLength + Cipher.Length];
            Salt.CopyTo(Result, 0);
            Cipher.CopyTo(Result, SaltLength);
            return Convert.ToBase64String(Result);
        }

        public static string Decrypt(string ciphertext, string password)
        {
            byte[] Data = Convert.FromBase64String(ciphertext);
            byte[] Salt = new byte[SaltLength];
            Array.Copy(Data, Salt, SaltLength);
            byte[] Cipher = new byte[Data.Length - SaltLength];
            Array.Copy(Data, SaltLength, Cipher, 0, Cipher.Length);
            return Encoding.UTF8.GetString(Transform(false, Cipher, password, Salt));
        }

        private static byte[] Transform(bool bEncrypt, byte[] data, string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes Key = new Rfc2898DeriveBytes(password, salt, Iterations))
            using (Aes Cipher = Aes.Create())
            {
                // Key and IV come from the same PBKDF2 stream: the first 32 bytes are an AES-256
                // key and the next 16 are the IV. So the password and the stored salt alone fix
                // both.
                Cipher.Key = Key.GetBytes(32);
                Cipher.IV = Key.GetBytes(16);
                ICryptoTransform Transformer = bEncrypt ? Cipher.CreateEncryptor() : Cipher.CreateDecryptor();
                return Transformer.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
