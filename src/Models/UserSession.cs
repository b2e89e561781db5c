/*
 * Defines init-only data shapes for the client's optional features: GIF search pages, chat
 * uploads, song-request status and submissions, Top1000 listings and votes, a two-track vote, live
 * DJ info, the user session with its IRC bootstrap and feature flags, and user profile and
 * online-user views. Most reference-type properties start with a non-null default, so a partly
 * filled object can be read without null checks; the few nullable ones are marked with a question
 * mark. Only a handful of members compute anything: a role check and some display strings.
 */
namespace NorvoNia.IrcClient.Models;

public sealed class GifSearchResult
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "GIF";
    public string PreviewUrl { get; init; } = "";
    public string Url { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
}

public sealed class GifSearchPage
{
    /// <summary>
    /// Items defaults to a shared empty array, so a page built without results can still be
    /// enumerated.
    /// </summary>
    public IReadOnlyList<GifSearchResult> Items { get; init; } = Array.Empty<GifSearchResult>();
    /// <summary>
    /// NextOffset and HasMore are set independently; neither is derived from the other or from
    /// Items.
    /// </summary>
    public int? NextOffset { get; init; }
    public bool HasMore { get; init; }
}

public sealed class ChatUploadResult
{
    public string Type { get; init; } = "image";
    public string Name { get; init; } = "afbeelding";
    public string Mime { get; init; } = "";
    public long Size { get; init; }
    public string PublicUrl { get; init; } = "";
}

public sealed class RequestStatusInfo
{
    public bool Allowed { get; init; }
    public string Reason { get; init; } = "";
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public bool HitlistWeekOnly { get; init; }
    public string UserName { get; init; } = "";
    public bool TrackLocked { get; init; }
    public RequestTrackInfo? Track { get; init; }
    public int QueueCount { get; init; }
    public int QueueLimit { get; init; }
    public bool QueueFull { get; init; }
    public bool UserLoggedIn { get; init; }
    public int UserBalance { get; init; }
    public int AvailableExtraPoints { get; init; }
    public int MemberBonus { get; init; }
}

public sealed class RequestTrackInfo
{
    public int Id { get; init; }
    public string Artist { get; init; } = "";
    public string Title { get; init; } = "";
    public bool Active { get; init; }
    public int? Points { get; init; }
    /// <summary>
    /// Joins the artist and title with an em dash, e.g. Artist "A" and Title "B" give "A — B"; an
    /// empty artist still leaves the leading dash.
    /// </summary>
    public string Display => $"{Artist} — {Title}";
    /// <summary>
    /// Returning Display means any code that formats a track as text, such as a list showing items
    /// by ToString, shows the artist–title line.
    /// </summary>
    public override string ToString() => Display;
}

public sealed class RequestSubmitResult
{
    public string Message { get; init; } = "Verzoekje verstuurd.";
}

public sealed class Top1000TrackInfo
{
    public int Id { get; init; }
    public int Position { get; init; }
    public string Artist { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public int Points { get; init; }
    public string Movement { get; init; } = "—";

    /// <summary>
    /// Movement is left-aligned and padded to five characters, e.g. Position 12, Movement "+3",
    /// Artist "A", Title "B" gives "12.  +3     A — B"; a longer movement is not cut off.
    /// </summary>
    public string DisplayLine => $"{Position}.  {Movement,-5}  {Artist} — {Title}";
}

public sealed class Top1000VoteStatus
{
    public bool LoggedIn { get; init; }
    public bool RankingHidden { get; init; }
    public int Balance { get; init; }
    /// <summary>
    /// Track starts as an empty instance, so a default status never has a null track.
    /// </summary>
    public Top1000TrackInfo Track { get; init; } = new();
    public int MaxPerVote { get; init; }
    public int MaxPerTrackDay { get; init; }
    public int AlreadyToday { get; init; }
    public int RemainingToday { get; init; }
}

public sealed class Top1000VoteResult
{
    public int Balance { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed class Top1000VsState
{
    public bool Enabled { get; init; }
    public string Title { get; init; } = "Welke plaat kies jij?";
    public string Subtitle { get; init; } = string.Empty;
    public int Points { get; init; }
    public bool LoggedIn { get; init; }
    public int Balance { get; init; }
    /// <summary>
    /// Left and Right have no default, so readers must handle either side being missing.
    /// </summary>
    public Top1000VsTrack? Left { get; init; }
    public Top1000VsTrack? Right { get; init; }
}

public sealed class LiveDjInfo
{
    public bool IsLive { get; init; }
    public string Name { get; init; } = string.Empty;
}

public sealed class UserSession
{
    public bool IsAuthenticated { get; init; }
    public bool IsGuest { get; init; }
    public bool IsVip { get; init; }
    public bool IsDj { get; init; }
    public bool IsModerator { get; init; }
    public bool IsOwner { get; init; }
    /// <summary>
    /// True if any one of the DJ, moderator or owner flags is set; VIP alone does not grant it, and
    /// IsAuthenticated is not checked.
    /// </summary>
    public bool CanManageChannel => IsDj || IsModerator || IsOwner;
    public string Nick { get; init; } = "Gast";
    public string Account { get; init; } = "";
    public string Csrf { get; init; } = "";
    /// <summary>
    /// Irc and Features start as fresh instances, so nested reads on a default session do not meet
    /// null.
    /// </summary>
    public IrcBootstrap Irc { get; init; } = new();
    public ClientFeatures Features { get; init; } = new();
    public string TwitchChannel { get; init; } = "stationkanaal";
}

public sealed class IrcBootstrap
{
    public string Token { get; init; } = "";
    public string Nick { get; init; } = "";
    public string Account { get; init; } = "";
    public string WssUrl { get; init; } = "";
    /// <summary>
    /// This default repeats the same text as ClientConstants.FixedChannel but is a separate
    /// literal, so changing one does not change the other.
    /// </summary>
    public string Channel { get; init; } = "#NorvoNia";
    /// <summary>
    /// Defaults to the IRCv3 WebSocket text subprotocol name.
    /// </summary>
    public string Subprotocol { get; init; } = "text.ircv3.net";
    /// <summary>
    /// The expiry is kept as raw text; nothing here parses or checks it.
    /// </summary>
    public string? ExpiresAt { get; init; }
    public bool AllowAnonymous { get; init; }
}

public sealed class ClientFeatures
{
    /// <summary>
    /// Every flag defaults to false, so a default feature set has all optional features switched
    /// off.
    /// </summary>
    public bool Uploads { get; init; }
    public bool Gifs { get; init; }
    public bool Reactions { get; init; }
    public bool Formatting { get; init; }
    public bool PrivateMessages { get; init; }
    public bool Moderation { get; init; }
    public bool RequestVoteCards { get; init; }
}

public sealed class ChatStyleInfo
{
    public string Color { get; init; } = "#111111";
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public string Font { get; init; } = "Verdana";
}

public sealed class UserProfileInfo
{
    public string WireNick { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string RoleKey { get; init; } = "member";
    public bool IsDj { get; init; }
    public bool IsVip { get; init; }
    public string AvatarUrl { get; init; } = "";
    public string StatusText { get; init; } = "";
    public string StatusIcon { get; init; } = "●";
    public int Level { get; init; }
    public int Chats { get; init; }
    public int Requests { get; init; }
    public int Rank { get; init; }
    public int RankTotal { get; init; }
    public int RankChats { get; init; }
    public int RankRequests { get; init; }
    public ChatStyleInfo Style { get; init; } = new();
}

public sealed class OnlineUserView
{
    public string WireNick { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Prefix { get; init; } = "";
    /// <summary>
    /// Defaults to "guest" here but to "member" in UserProfileInfo, so code converting between the
    /// two must not assume the same fallback.
    /// </summary>
    public string RoleKey { get; init; } = "guest";
    public bool IsDjGroup { get; init; }
    public string AvatarUrl { get; init; } = "";
    public string StatusText { get; init; } = "";
    public string StatusIcon { get; init; } = "●";
    public int Level { get; init; }
    public int Chats { get; init; }
    public int Requests { get; init; }
    public int Rank { get; init; }
    public int RankTotal { get; init; }
    public int RankChats { get; init; }
    public int RankRequests { get; init; }
}

public sealed class Top1000VsTrack
{
    public int Id { get; init; }
    public string Artist { get; init; } = "";
    public string Title { get; init; } = "";
    public int Year { get; init; }
    public string Section { get; init; } = "";
}

public sealed class RequestSubmitData
{
    public string Name { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Title { get; init; } = "";
    public string AltArtist { get; init; } = "";
    public string AltTitle { get; init; } = "";
    public string Message { get; init; } = "";
    public int TrackId { get; init; }
    /// <summary>
    /// Both default to 0, and nothing here tells an unselected track apart from a track whose id is
    /// 0.
    /// </summary>
    public int ExtraPoints { get; init; }
}
