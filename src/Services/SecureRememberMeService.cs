using System.Security.Cryptography;
using System.Text.Json;

namespace NorvoNia.IrcClient.Services;

/// <summary>
/// Onthoudt de websitesessie ("ingelogd blijven"): de cookies als JSON, versleuteld met
/// Windows DPAPI voor de huidige gebruiker, naast settings.json.
/// </summary>
public sealed class SecureRememberMeService
{
    private readonly string _filePath;

    public SecureRememberMeService()
    {
        var baseDir = ClientSettingsService.DataDirectory;
        Directory.CreateDirectory(baseDir);
        _filePath = Path.Combine(baseDir, "session.dat");
    }

    public bool HasSavedSession => File.Exists(_filePath);

    public void SaveCookies(IReadOnlyList<SerializableCookie> cookies)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(cookies);
        // CurrentUser scope means only the same Windows account can decrypt this file.
        File.WriteAllBytes(_filePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }

    public IReadOnlyList<SerializableCookie> LoadCookies()
    {
        // Throws when the file is missing or cannot be decrypted for this user; nothing here
        // catches it.
        var json = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<List<SerializableCookie>>(json) ?? new List<SerializableCookie>();
    }

    public void Clear()
    {
        if (File.Exists(_filePath))
            File.Delete(_filePath);
    }
}
