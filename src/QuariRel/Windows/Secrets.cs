/*
 * Encrypts and decrypts strings with Windows DPAPI, using the current user's scope and a fixed
 * entropy value, and stores the result as Base64. The Entropy used by Unprotect must match the one
 * used by Protect. If it changes, values saved earlier come back as empty strings.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace QuariRel.Windows
{
    /// <summary>Kullanıcıya özel şifreleme.</summary>
    public static class Secrets
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuariRel/1");

        public static string Protect(string plain)
        {
            // Null or empty input gives an empty string, and Unprotect maps that empty string back
            // to empty.
            if (string.IsNullOrEmpty(plain)) return string.Empty;
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText)) return string.Empty;
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception) { return string.Empty; }
        }
    }
}
