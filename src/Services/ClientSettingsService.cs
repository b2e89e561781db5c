/*
 * Saves the client's user preferences as one indented JSON file in a per-user local application
 * data folder, and copies chosen background images into a subfolder beside it. ClientSettings is a
 * plain bag of properties, and its initializers serve as defaults for any value the file lacks.
 * ClientSettingsService creates the folder when it is constructed. Load reads and deserializes the
 * file, and Save writes the whole object back. Both swallow exceptions, so a missing or damaged
 * file gives defaults and a failed write reports nothing to the caller.
 */
using System.IO;
using System.Text.Json;

namespace NorvoNia.IrcClient.Services;

public sealed class ClientSettings
{
    public bool TwitchVisible { get; set; }
    /// <summary>
    /// NaN means no saved position, and TwitchWindow tests for it and centres on its owner instead,
    /// so these defaults must stay NaN rather than 0.
    /// </summary>
    public double TwitchLeft { get; set; } = double.NaN;
    public double TwitchTop { get; set; } = double.NaN;
    /// <summary>
    /// 640 by 360 is 16:9, the ratio TwitchWindow enforces while resizing.
    /// </summary>
    public double TwitchWidth { get; set; } = 640;
    public double TwitchHeight { get; set; } = 360;
    public bool GuestChatBold { get; set; }
    public bool GuestChatItalic { get; set; }
    public bool ProtocolDebugEnabled { get; set; }
    public bool ApiDebugEnabled { get; set; }

    // Weergave
    public string ThemePreset { get; set; } = "radio-red";
    public string UiDensity { get; set; } = "normal";
    public string UserListPosition { get; set; } = "right";
    public double UserListWidth { get; set; } = 290;
    public bool ShowUserAvatars { get; set; } = true;
    public bool ShowChatTimestamps { get; set; } = true;
    public bool ShowSystemMessages { get; set; } = true;
    public bool CompactMessageActions { get; set; } = true;
    public string ChatDensity { get; set; } = "compact";
    public string ChatContrastMode { get; set; } = "auto";

    // Venster & gedrag
    public bool RestoreTwitchWindow { get; set; } = true;
    public bool RememberMainWindowPlacement { get; set; } = true;
    public bool HasMainWindowPlacement { get; set; }
    public double MainWindowLeft { get; set; }
    public double MainWindowTop { get; set; }
    public double MainWindowWidth { get; set; } = 1320;
    public double MainWindowHeight { get; set; } = 820;
    public bool MainWindowMaximized { get; set; }

    // Persoonlijke styling.
    public string ShellBackgroundColor { get; set; } = "";
    public string ShellBackgroundImagePath { get; set; } = "";
    public double ShellBackgroundImageOpacity { get; set; } = 0.28;
    public string ChatBackgroundColor { get; set; } = "#FFFFFF";
    public string ChatBackgroundImagePath { get; set; } = "";
    public double ChatBackgroundImageOpacity { get; set; } = 1.0;
    public string UserListBackgroundColor { get; set; } = "";
    public string UserListBackgroundImagePath { get; set; } = "";
    public double UserListBackgroundImageOpacity { get; set; } = 1.0;

    // Chat
    public bool RememberGuestName { get; set; } = true;
    public string LastGuestName { get; set; } = string.Empty;
    public string GuestChatColor { get; set; } = "#111111";
    public int ChatZoomPercent { get; set; } = 100;
    public double ChatFontSize { get; set; } = 14.0;

    // Overig
    public int Top1000PageSize { get; set; } = 100;
    public bool Top1000VsExpanded { get; set; } = true;
    public bool ScriptsEnabled { get; set; } = true;
}

public sealed class ClientSettingsService
{
    private readonly string _filePath;
    private readonly string _baseDir;
    /// <summary>
    /// Named float literals are needed because TwitchLeft and TwitchTop default to NaN; without
    /// them the serializer throws on NaN, Save swallows the error, and nothing is written.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };

    internal static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoNia", "IRC Client");

    public ClientSettingsService()
    {
        _baseDir = DataDirectory;
        Directory.CreateDirectory(_baseDir);
        _filePath = Path.Combine(_baseDir, "settings.json");
    }

    public ClientSettings Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return new ClientSettings();
            // A file holding only the JSON null literal deserializes to null, and the fallback
            // turns that into defaults.
            return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(_filePath), _json) ?? new ClientSettings();
        }
        catch
        {
            return new ClientSettings();
        }
    }

    public string ImportBackgroundImage(string sourcePath, string slot)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return string.Empty;

        // The extension is lower-cased before the check, so photo.PNG passes and is stored as
        // .png. Any other type throws, while a blank or missing source only returns empty.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not (".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif"))
            throw new InvalidOperationException("Gebruik JPG, PNG, BMP of GIF als achtergrond.");

        var backgroundDir = Path.Combine(_baseDir, "backgrounds");
        Directory.CreateDirectory(backgroundDir);
        // Only the slot's letters and digits survive, so "chat-bg" becomes "chatbg" and the file
        // becomes backgrounds/chatbg.png. A null slot, or one with no such characters, falls back
        // to background.
        var safeSlot = new string((slot ?? "background").Where(char.IsLetterOrDigit).ToArray());
        if (safeSlot.Length == 0)
            safeSlot = "background";
        var targetPath = Path.Combine(backgroundDir, safeSlot + extension);
        // Overwrite is on, so importing again into a slot replaces the earlier file with the same
        // extension, and a copy under another extension stays.
        File.Copy(sourcePath, targetPath, true);
        return targetPath;
    }

    public void Save(ClientSettings settings)
    {
        try
        {
            File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, _json));
        }
        catch
        {
        }
    }
}
