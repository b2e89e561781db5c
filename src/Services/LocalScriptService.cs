using System.Text.Json;
using NorvoNia.IrcClient.Models;

namespace NorvoNia.IrcClient.Services;

/// <summary>
/// Bewaart de lokale scripts (aliassen en auto-replies) als JSON naast settings.json.
/// </summary>
public sealed class LocalScriptService
{
    private readonly string _filePath;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public LocalScriptService()
    {
        var baseDir = ClientSettingsService.DataDirectory;
        Directory.CreateDirectory(baseDir);
        _filePath = Path.Combine(baseDir, "scripts.json");
    }

    public List<LocalScriptEntry> Load()
    {
        // Any read or parse failure, including a corrupt file, yields an empty list, so a later
        // Save replaces the unreadable file.
        try
        {
            if (!File.Exists(_filePath))
                return new List<LocalScriptEntry>();
            return JsonSerializer.Deserialize<List<LocalScriptEntry>>(File.ReadAllText(_filePath), _json) ?? new List<LocalScriptEntry>();
        }
        catch
        {
            return new List<LocalScriptEntry>();
        }
    }

    public void Save(List<LocalScriptEntry> scripts)
    {
        // Write errors are not caught here and reach the caller.
        File.WriteAllText(_filePath, JsonSerializer.Serialize(scripts, _json));
    }
}
