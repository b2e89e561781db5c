/*
 * Pins the client to one fixed channel and server address, and refuses slash commands that could
 * leave or replace that connection.
 */
using System.Linq;

namespace NorvoNia.IrcClient.Services;

public sealed class FixedIrcPolicy
{
    private static readonly string[] BlockedCommands = ["join", "part", "server", "connect", "disconnect", "raw", "quote"];

    public string Channel => "#NorvoNia";
    public string WssUrl => "wss://irc.chat-host.example:8443/irc";

    public bool IsAllowedUserInput(string input, out string? reason)
    {
        reason = null;
        var trimmed = (input ?? string.Empty).Trim();
        if (!trimmed.StartsWith('/'))
            return true;

        // Only the first word after the slash counts, lower-cased, so " /JOIN #x" is refused with
        // a reason, while plain text, "/" alone or "/me" pass.
        var parts = trimmed[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var command = parts.FirstOrDefault()?.ToLowerInvariant() ?? string.Empty;
        if (BlockedCommands.Contains(command))
        {
            reason = $"/{command.ToUpperInvariant()} is uitgeschakeld. Deze client blijft altijd op {Channel}.";
            return false;
        }

        return true;
    }
}
