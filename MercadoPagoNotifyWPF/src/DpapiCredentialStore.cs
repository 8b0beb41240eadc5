/*
 * Encrypts strings with Windows DPAPI for the current user plus a fixed entropy and stores the
 * result as Base64 text. Unprotect needs the same user and entropy. Empty input, and any failure
 * while decoding or decrypting, both give an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MercadoPagoNotifyWPF
{
    public sealed class DpapiCredentialStore : ICredentialStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MercadoPagoNotify.Gmail.AppPassword.v1");

        public string Protect(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public string Unprotect(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            try
            {
                byte[] encrypted = Convert.FromBase64String(value);
                byte[] decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                // Malformed Base64 lands here. So does data protected under another user or with
                // other entropy. Callers see the same result as when nothing was stored.
                return "";
            }
        }
    }
}
