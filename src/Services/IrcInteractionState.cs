/*
 * Holds a redaction flag and a mutable map from each key to a list of strings.
 */
using System.Collections.Generic;

namespace NorvoNia.IrcClient.Services;

public sealed class IrcInteractionState
{
    public bool Redacted { get; init; }
    public Dictionary<string, List<string>> Reactions { get; init; } = new();
}
