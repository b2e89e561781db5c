namespace NorvoNia.IrcClient.Services;

public sealed record ThemePreset(
    string Key,
    string Name,
    string Accent,
    string AppBackground,
    string AppChrome,
    string Panel,
    string PanelAlt,
    string Sidebar,
    string Border,
    string Cyan,
    string LightSurface,
    string LightPanel,
    string LightBorder,
    string LightText,
    string Muted,
    string ChatSurface,
    string ChatToolbar,
    string ChatBorder,
    string ChatTimestamp,
    string ChatSystem,
    string ChatAction,
    string ChatActionHover,
    string ChatReactionBadge)
{
    /// <summary>
    /// The theme ComboBox holds preset objects directly, so this makes it display the readable
    /// name.
    /// </summary>
    public override string ToString() => Name;
}
