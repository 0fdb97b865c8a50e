using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalreDex.Agent;

/// <summary>
/// Keeps one UTF-8 string per file, protected by DPAPI for the current user and without extra
/// entropy, so any process of the same user (the updater reading the device token) can read it.
/// </summary>
internal static class DpapiSecretStore
{
    /// <summary>
    /// Creates the folder and replaces the file atomically; an empty value is stored as well.
    /// </summary>
    public static void Write(string path, string value) =>
        AtomicFile.WriteAllBytes(path, ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    public static string Read(string path) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(
            File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// False with an empty value when the file is missing or cannot be decrypted, for example
    /// after it was copied from another user's profile.
    /// </summary>
    public static bool TryRead(string path, out string value)
    {
        value = string.Empty;
        try
        {
            if (!File.Exists(path)) return false;
            value = Read(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CryptographicException)
        {
            return false;
        }
    }
}
