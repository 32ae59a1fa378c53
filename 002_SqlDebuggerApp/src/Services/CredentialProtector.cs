using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SqlDebugger.App.Services;

/// <summary>
/// Keeps a remembered password out of the settings file as plain text. On Windows it is the
/// Data Protection API for the current user; elsewhere AES-GCM with a random key kept in a file
/// only this user may read, in the settings folder.
/// </summary>
public static class CredentialProtector
{
    const string Dpapi = "dpapi:", Aes = "aes:";
    static readonly byte[] Purpose = Encoding.UTF8.GetBytes("RalteVia.SqlDebugger.Password");

    public static string Protect(string password)
    {
        var plain = Encoding.UTF8.GetBytes(password);
        if (OperatingSystem.IsWindows())
            return Dpapi + Convert.ToBase64String(ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser));
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(Key(create: true)!, tag.Length))
            aes.Encrypt(nonce, plain, cipher, tag, Purpose);
        return Aes + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>
    /// Null when there is nothing to unprotect or it can't be: protected by another user, on
    /// another computer, or damaged. The password is then asked for again.
    /// </summary>
    public static string? Unprotect(string? protectedPassword)
    {
        if (string.IsNullOrEmpty(protectedPassword)) return null;
        try
        {
            if (protectedPassword.StartsWith(Dpapi, StringComparison.Ordinal) && OperatingSystem.IsWindows())
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedPassword[Dpapi.Length..]), Purpose, DataProtectionScope.CurrentUser));
            if (protectedPassword.StartsWith(Aes, StringComparison.Ordinal) && Key(create: false) is { } key)
            {
                var data = Convert.FromBase64String(protectedPassword[Aes.Length..]);
                int n = AesGcm.NonceByteSizes.MaxSize, t = AesGcm.TagByteSizes.MaxSize;
                var plain = new byte[data.Length - n - t];
                using var aes = new AesGcm(key, t);
                aes.Decrypt(data.AsSpan(0, n), data.AsSpan(n + t), data.AsSpan(n, t), plain, Purpose);
                return Encoding.UTF8.GetString(plain);
            }
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException or IOException) { }
        return null;
    }

    /// <summary>The per-user key (32 bytes); made on first use, readable by this user only.</summary>
    static byte[]? Key(bool create)
    {
        var path = Path.Combine(SettingsStore.SettingsFolder, "credential.key");
        if (File.Exists(path) && File.ReadAllBytes(path) is { Length: 32 } existing) return existing;
        if (!create || OperatingSystem.IsWindows()) return null;
        Directory.CreateDirectory(SettingsStore.SettingsFolder);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var file = new FileStream(path, new FileStreamOptions
               { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            file.Write(key);
        return key;
    }
}
