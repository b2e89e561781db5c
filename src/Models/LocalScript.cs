/*
 * A user-defined local script, either an alias or an auto-reply, with trigger, response and a
 * string match mode.
 */
namespace NorvoNia.IrcClient.Models;

public sealed class LocalScriptEntry
{
    /// <summary>
    /// Each new entry gets a fresh GUID as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = string.Empty;
    public LocalScriptKind Kind { get; set; }
    public string Trigger { get; set; } = string.Empty;
    public string Response { get; set; } = string.Empty;
    public string MatchMode { get; set; } = "contains";

    /// <summary>
    /// Any kind other than Alias is labelled as an auto-reply.
    /// </summary>
    public string TypeLabel => Kind == LocalScriptKind.Alias ? "Alias" : "Auto-reply";
}
