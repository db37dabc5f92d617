using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LEGO.BCL
{
    /// <summary>
    /// AES string cipher: Base64 text holding a 16-byte salt, a 16-byte IV and the cipher bytes,
    /// the 256-bit key derived from the passphrase with Rfc2898DeriveBytes.
    /// </summary>
    public static class StringCipher
    {
        const int SaltSize = 16;
        const int IvSize = 16;
        const int KeySize = 32;
        const int Iterations = 1000;

        public static string Decrypt(string cipherText, string passPhrase)
        {
            var bytes = Convert.FromBase64String(cipherText);
            var salt = bytes.Take(SaltSize).ToArray();
            var iv = bytes.Skip(SaltSize).Take(IvSize).ToArray();
            var cipher = bytes.Skip(SaltSize + IvSize).ToArray();

            using (var password = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(password.GetBytes(KeySize), iv))
            using (var stream = new CryptoStream(new MemoryStream(cipher), decryptor, CryptoStreamMode.Read))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
