/*
 * Encrypts and decrypts online-ordering secrets with Windows DPAPI at machine scope and a fixed
 * entropy, and stores the ciphertext as Base64. Any account on the same machine can decrypt it,
 * but another machine cannot. Byte buffers are cleared in finally blocks whether or not the call
 * throws.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NORRELIX.Shared
{
    public static class OnlineOrderingSecretProtector
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PrinoRia.OnlineOrdering.ConnectionSecret.v1");

        public static string Protect(string secret)
        {
            // Null or empty input gives an empty string, which TryUnprotectValue later rejects.
            if (string.IsNullOrEmpty(secret)) return string.Empty;
            byte[] plain = Encoding.UTF8.GetBytes(secret);
            try
            {
                // Decrypting needs the same entropy bytes, so changing the entropy text makes
                // every stored secret unreadable.
                byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(protectedBytes);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }

        public static bool TryUnprotect(string protectedValue, out string secret)
        {
            // This adds a 32-character minimum: a 31-character secret that decrypts still returns
            // false, though secret then holds that text.
            return TryUnprotectValue(protectedValue, out secret) && secret.Length >= 32;
        }

        public static bool TryUnprotectValue(string protectedValue, out string value)
        {
            value = string.Empty;
            if (string.IsNullOrWhiteSpace(protectedValue)) return false;
            byte[] protectedBytes = null;
            byte[] plain = null;
            try
            {
                protectedBytes = Convert.FromBase64String(protectedValue);
                // Bytes from another machine, altered bytes or a different entropy throw
                // CryptographicException, which is mapped to false.
                plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
                value = Encoding.UTF8.GetString(plain);
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (FormatException)
            {
                // Input with characters outside Base64, such as '-', lands here and returns false.
                return false;
            }
            finally
            {
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
                if (plain != null) Array.Clear(plain, 0, plain.Length);
            }
        }
    }
}
