/*
 * Holds one leaderboard row and one page of rows, turning raw counts into display text. MetricText
 * picks a unit suffix from MetricLabel. Badges builds its text from the role flags and from
 * thresholds on level and chat count. The page state records the board type, the limit and whether
 * more rows exist.
 */
using System.Collections.Generic;

namespace NorvoNia.IrcClient.Models;

public sealed class ChatLeaderboardEntry
{
    public int Rank { get; init; }
    public int UserId { get; init; }
    public string Username { get; init; } = string.Empty;
    public int Chats { get; init; }
    public int Requests { get; init; }
    public int TotalScore { get; init; }
    public string MetricLabel { get; init; } = "totaal";
    public int MetricValue { get; init; }
    public int Level { get; init; }
    public bool IsDj { get; init; }
    public bool IsVip { get; init; }
    public string AvatarUrl { get; init; } = string.Empty;

    public string RankText => $"#{Rank}";
    /// <summary>
    /// Only "chats" and "verzoekjes" get their own suffix. Any other label, including the default
    /// or an unknown value, falls back to "totaal".
    /// </summary>
    public string MetricText => MetricLabel switch
    {
        "chats" => $"{MetricValue:N0} chats",
        "verzoekjes" => $"{MetricValue:N0} verzoekjes",
        _ => $"{MetricValue:N0} totaal"
    };
    public string DetailText => $"{Chats:N0} chats · {Requests:N0} verzoekjes";
    /// <summary>
    /// The chat badges are exclusive: 6000 chats gives only the top one, 3000 gives the second, and
    /// under 2500 gives neither. With no badges the result is an empty string.
    /// </summary>
    public string Badges
    {
        get
        {
            var badges = new List<string>();
            if (IsDj) badges.Add("🎙 DJ");
            if (IsVip) badges.Add("💯 VIP");
            if (Level >= 100) badges.Add("⭐ Level 100+");
            if (Chats >= 5000) badges.Add("🏆 Chat Legend");
            else if (Chats >= 2500) badges.Add("🔥 Actieve chatter");
            return string.Join("  ", badges);
        }
    }
}

public sealed class ChatLeaderboardState
{
    public string Type { get; init; } = "total";
    public int Limit { get; init; }
    public bool HasMore { get; init; }
    public IReadOnlyList<ChatLeaderboardEntry> Items { get; init; } = System.Array.Empty<ChatLeaderboardEntry>();
}
