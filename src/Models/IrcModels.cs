/*
 * Immutable records for connection status, channel users, channel messages and private messages.
 * Optional flags default to false and the key and account default to empty.
 */
using System;

namespace NorvoNia.IrcClient.Models;

public sealed record IrcConnectionStatus(IrcConnectionState State, string Message);

public sealed record IrcUserInfo(string Nick, string Prefix, string Account = "")
{
    /// <summary>
    /// True if the prefix contains any of ~, &amp; or @, so a "+" prefix alone is not an operator.
    /// </summary>
    public bool IsOperator => Prefix.Contains('~') || Prefix.Contains('&') || Prefix.Contains('@');
    public string DisplayName => string.IsNullOrEmpty(Prefix) ? Nick : $"{Prefix} {Nick}";
}

public sealed record IrcChatMessage(
    DateTimeOffset Time,
    string Nick,
    string Text,
    bool IsAction = false,
    bool IsNotice = false,
    bool IsSystem = false,
    string MessageKey = "");

public sealed record IrcPrivateMessage(
    DateTimeOffset Time,
    string PeerNick,
    string Text,
    bool IsOutgoing = false,
    bool IsAction = false);
