using System.IO;
using System.Security.Cryptography;
using System.Text;
using ValbeLix.Core.Backend;

namespace ValbeLix.App.Services;

/// <summary>
/// Windows-native implementation of ISecretStore. Stores each secret as a
/// DPAPI-encrypted file under %AppData%\ValbeLix — decryptable only by the
/// same user on the same machine, no native keychain.
/// </summary>
public sealed class DpapiSecretStore : ISecretStore
{
    /// <summary>
    /// The folder is created on every access, so reads and writes never fail because it is missing.
    /// </summary>
    private static string Dir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// The key becomes the file name as given, so it must be valid in a Windows file name.
    /// </summary>
    private static string PathFor(string key) => Path.Combine(Dir, key + ".bin");

    public string? Get(string key)
    {
        try
        {
            var path = PathFor(key);
            if (!File.Exists(path)) return null;
            var encrypted = File.ReadAllBytes(path);
            // CurrentUser scope: only the same Windows account can decrypt this file.
            var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null; // Corrupt file or different user — treat as missing
        }
    }

    public void Set(string key, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        // Overwrites any existing secret for this key.
        File.WriteAllBytes(PathFor(key), encrypted);
    }

    public void Delete(string key)
    {
        // Deleting a missing key is allowed, and any failure here is ignored.
        try { File.Delete(PathFor(key)); }
        catch { /* Already gone */ }
    }
}
