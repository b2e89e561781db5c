/*
 * Mutable state for a song request vote card, plus the immutable result of casting a vote. Song
 * joins artist and title the same way as the admin request item.
 */
namespace NorvoNia.IrcClient.Models;

public sealed class RequestVoteCardInfo
{
    public int MessageId { get; set; }
    public int RequestId { get; set; }
    public int PollInfoId { get; set; }
    public string Artist { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 500 when not assigned, while TotalPoints defaults to 0.
    /// </summary>
    public int Points { get; set; } = 500;
    public int TotalPoints { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public bool UserVoted { get; set; }
    public bool CanVote { get; set; }

    /// <summary>
    /// Example: Artist "A" with blank Title gives "A". When both are blank, Title is returned
    /// unchanged.
    /// </summary>
    public string Song
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Artist))
            {
                return string.IsNullOrWhiteSpace(Title)
                    ? Artist
                    : $"{Artist} — {Title}";
            }

            return Title;
        }
    }
}

public sealed class RequestVoteCastResult
{
    public int MessageId { get; init; }
    public int PollInfoId { get; init; }
    public string Artist { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public int Points { get; init; }
    public int TotalPoints { get; init; }
}
