/*
 * Wraps Windows DPAPI (ProtectedData) so strings can be stored encrypted as Base64 text, bound to
 * the current user by default. Null or empty input maps to an empty string in both directions.
 * Unprotect also returns an empty string for malformed Base64 or data it cannot decrypt, so an
 * empty result means either nothing was stored or decryption failed.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EvlaTra.Launcher.Helpers;

public static class Dpapi
{
    public static string Protect(string? plain)
        => Protect(plain, null, DataProtectionScope.CurrentUser);

    public static string Unprotect(string? b64)
        => Unprotect(b64, null, DataProtectionScope.CurrentUser);

    public static string Protect(string? plain, byte[]? entropy, DataProtectionScope scope)
    {
        if (string.IsNullOrEmpty(plain))
            return string.Empty;

        byte[] plainBytes = Array.Empty<byte>();
        byte[]? protectedBytes = null;

        try
        {
            plainBytes = Encoding.UTF8.GetBytes(plain);
            protectedBytes = ProtectedData.Protect(plainBytes, entropy, scope);
            return Convert.ToBase64String(protectedBytes);
        }
        finally
        {
            // The scratch buffers are zeroed in finally so the plaintext bytes do not linger after
            // a return or an exception; the returned Base64 string itself cannot be wiped.
            if (plainBytes.Length > 0)
                CryptographicOperations.ZeroMemory(plainBytes);

            if (protectedBytes is not null && protectedBytes.Length > 0)
                CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public static string Unprotect(string? b64, byte[]? entropy, DataProtectionScope scope)
    {
        if (string.IsNullOrEmpty(b64))
            return string.Empty;

        byte[]? protectedBytes = null;
        byte[]? plainBytes = null;

        try
        {
            protectedBytes = Convert.FromBase64String(b64);
            // Entropy and scope must match the values used when protecting, or decryption throws
            // and the catch below yields an empty string.
            plainBytes = ProtectedData.Unprotect(protectedBytes, entropy, scope);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            if (protectedBytes is not null && protectedBytes.Length > 0)
                CryptographicOperations.ZeroMemory(protectedBytes);

            if (plainBytes is not null && plainBytes.Length > 0)
                CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

       public static bool TryUnprotect(string? b64, out string plaintext, byte[]? entropy = null, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        plaintext = string.Empty;

        if (string.IsNullOrEmpty(b64))
            return false;

        try
        {
            plaintext = Unprotect(b64, entropy, scope);
            // An empty result counts as failure because Unprotect reports every error as an empty
            // string.
            return plaintext.Length > 0;
        }
        catch
        {
            plaintext = string.Empty;
            return false;
        }
    }

}
