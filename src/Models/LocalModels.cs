/*
 * Declares enumerations for connection lifecycle states and local script kinds.
 */
namespace NorvoNia.IrcClient.Models;

public enum IrcConnectionState
{
    Disconnected,
    Connecting,
    Authenticating,
    Joining,
    Connected,
    Reconnecting,
    Error
}

public enum LocalScriptKind
{
    Alias,
    AutoReply
}
