/*
 * Models one entry in the admin request queue and the results returned for listing, deleting and
 * announcing requests. Display properties are computed on each read from the raw fields. Song and
 * AltSong join artist and title with an em dash, or fall back to whichever part is not blank. The
 * Has and Display pairs swap in fixed placeholder text when those values are blank.
 */
using System.Collections.Generic;

namespace NorvoNia.IrcClient.Models;

public sealed class AdminRequestItem
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public int ExtraPoints { get; init; }
    public int SongId { get; init; }
    public int QueuePosition { get; init; }
    public string AltArtist { get; init; } = string.Empty;
    public string AltTitle { get; init; } = string.Empty;
    public string Time { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// The only settable member, so it can be toggled after the item is built, while every other
    /// field is init-only.
    /// </summary>
    public bool AnnounceWithVote { get; set; }

    /// <summary>
    /// Example: Artist "A" with blank Title gives "A". Blank Artist with Title "T" gives "T". When
    /// both are blank, Title is returned unchanged, so it may be empty or whitespace.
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

    /// <summary>
    /// Zero or negative points show an em dash. 1500 shows as "+1,500", with the group separator
    /// taken from the current culture through N0.
    /// </summary>
    public string ExtraPointsText => ExtraPoints <= 0 ? "—" : $"+{ExtraPoints:N0}";
    /// <summary>
    /// Only position 1 gets the fixed label. Any other value, including 0 or a negative, renders as
    /// "#n".
    /// </summary>
    public string QueueLabel => QueuePosition == 1 ? "VOLGENDE" : $"#{QueuePosition}";

    public string AltSong
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(AltArtist))
            {
                return string.IsNullOrWhiteSpace(AltTitle)
                    ? AltArtist
                    : $"{AltArtist} — {AltTitle}";
            }

            return AltTitle;
        }
    }

    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    /// <summary>
    /// Tests the combined AltSong, so this is true when either the alt artist or the alt title is
    /// non-blank.
    /// </summary>
    public bool HasAltSong => !string.IsNullOrWhiteSpace(AltSong);
    public string MessageDisplay => HasMessage ? Message : "Geen bericht meegegeven";
    public string AltSongDisplay => HasAltSong ? AltSong : "Geen alternatief opgegeven";
}

public sealed class AdminRequestQueueState
{
    public IReadOnlyList<AdminRequestItem> Items { get; init; } = System.Array.Empty<AdminRequestItem>();
    /// <summary>
    /// Set independently of Items, so it is not guaranteed to equal Items.Count.
    /// </summary>
    public int Count { get; init; }
}

public sealed class AdminRequestDeleteResult
{
    public int DeletedId { get; init; }
    public int Affected { get; init; }
    public string Message { get; init; } = string.Empty;
    public string EndpointVersion { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty queue state, so it is non-null unless explicitly set to null.
    /// </summary>
    public AdminRequestQueueState Queue { get; init; } = new();
}

public sealed class AdminRequestAnnouncementResult
{
    public bool VoteEnabled { get; init; }
    public int PollInfoId { get; init; }
    public string Message { get; init; } = string.Empty;
    public string VoteArtist { get; init; } = string.Empty;
    public string VoteTitle { get; init; } = string.Empty;
}
