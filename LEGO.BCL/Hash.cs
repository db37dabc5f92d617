/*
 * Hashes text with SHA-256 and renders the 32-byte digest as 64 hex digits, two per byte, in the
 * chosen case.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LEGO.BCL
{
    public static class Hash
    {
        /// <summary>
        /// The hex SHA-256 of the text's UTF-8 bytes.
        /// </summary>
        public static string ComputeSHA256Hash(string text, bool lowerCase)
        {
            // A new hasher is made and disposed on every call.
            using (var sha256 = SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(text));
                return string.Concat(bytes.Select(b => b.ToString(lowerCase ? "x2" : "X2")));
            }
        }
    }
}
