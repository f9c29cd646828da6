/*
 * Encrypts and decrypts a token string with Windows DPAPI, bound to the current user account, and
 * passes the ciphertext around as Base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RaldaLio.Services
{
    public class TokenProtectionService
    {
        public string Protect(string plainText)
        {
            // Blank input maps to an empty string in both directions, so an absent token
            // round-trips without calling DPAPI.
            if (string.IsNullOrWhiteSpace(plainText))
            {
                return string.Empty;
            }

            var data = Encoding.UTF8.GetBytes(plainText);
            var protectedData = ProtectedData.Protect(
                data,
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(protectedData);
        }

        public string Unprotect(string encryptedText)
        {
            if (string.IsNullOrWhiteSpace(encryptedText))
            {
                return string.Empty;
            }

            // Text that is not Base64 throws FormatException. Data protected under another user
            // account fails to decrypt with CryptographicException.
            var encryptedData = Convert.FromBase64String(encryptedText);
            var data = ProtectedData.Unprotect(
                encryptedData,
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(data);
        }
    }
}
