using System.Security.Cryptography;
using System.Text;

namespace SqlRestore.App.Services;

/// <summary>
/// Seals the saved passwords with Windows data protection for the current user, so settings.json
/// never holds one in the clear and a copy of it opens on no other account.
/// </summary>
public static class CredentialProtector
{
    /// <summary>The sealed password, base64; null for no password.</summary>
    public static string? Protect(string? password) => string.IsNullOrEmpty(password)
        ? null
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// The password again; empty for none, and for one sealed on another account or computer, so
    /// that entry fails like a wrong password instead of stopping the app.
    /// </summary>
    public static string Unprotect(string? protectedPassword)
    {
        if (string.IsNullOrEmpty(protectedPassword))
            return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return "";
        }
    }
}
