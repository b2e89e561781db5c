// Stand-in for the NorvoNia servers: the one in-memory state that its website API and its IRC side share.
using System.Security.Cryptography;

namespace NorvoNia.StandIn;

internal sealed record ChatStyle(string Color, bool Bold, bool Italic, string Font);

internal sealed record Media(string Name, string Mime, byte[] Bytes);

internal sealed class Account
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public required string Password { get; init; }
    public required string Role { get; init; }
    public int Level { get; init; }
    public int Chats { get; set; }
    public int Requests { get; set; }
    public int Balance { get; set; }
    public ChatStyle Style { get; set; } = new("#111111", false, false, "Verdana");
    public string WireNick => Name + "_client";
    public string Avatar => Name.ToLowerInvariant() + ".png";
    public bool Staff => Role is "owner" or "dj" or "moderator";
    public int Total => Chats + 10 * Requests;
}

internal sealed class Session
{
    public string Id { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
    public string Csrf { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    public Account? Account { get; init; }
    public string? Guest { get; init; }
}

internal sealed class Track
{
    public required int Id { get; init; }
    public required string Artist { get; init; }
    public required string Title { get; init; }
    public int Year { get; init; }
    public string Language { get; init; } = "";
    public int Points { get; set; }
    public int LastPosition { get; init; }
    public bool Active { get; init; } = true;
}

internal sealed class RequestItem
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public required string Artist { get; init; }
    public required string Title { get; init; }
    public string AltArtist { get; init; } = "";
    public string AltTitle { get; init; } = "";
    public string Message { get; init; } = "";
    public string Time { get; init; } = DateTime.Now.ToString("HH:mm");
    public int ExtraPoints { get; init; }
    public int SongId { get; init; }
}

internal sealed class VoteCard
{
    public required int MessageId { get; init; }
    public required int RequestId { get; init; }
    public required Track Song { get; init; }
    public HashSet<int> Voters { get; } = [];
    public string CreatedAt { get; } = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss");
}

internal sealed class StandInState
{
    public const int MaxPerVote = 100, MaxPerTrackDay = 250, VsPoints = 25, CardPoints = 500, QueueLimit = 25, MaxExtraPoints = 500, MemberBonus = 50;

    private readonly Dictionary<string, (Account Account, DateTimeOffset Until)> _tokens = [];
    private int _nextId = 1;

    public object Gate { get; } = new();
    public List<Account> Accounts { get; } = Seed.Accounts.Select((a, i) => new Account
    {
        Id = i + 1, Name = a.Name, Password = a.Password, Role = a.Role, Level = a.Level,
        Chats = a.Chats, Requests = a.Requests, Balance = a.Balance,
    }).ToList();
    public List<Track> Library { get; } = Seed.Library.Select(t => new Track
    {
        Id = t.Id, Artist = t.Artist, Title = t.Title, Year = t.Year, Language = t.Language, Active = t.Active,
        Points = Seed.Top1000.FirstOrDefault(p => p.Id == t.Id).Points, LastPosition = Array.FindIndex(Seed.Top1000, p => p.Id == t.Id) + 1,
    }).ToList();
    // The Top 1000 are the library's songs with a place in last year's list, under their library id.
    public IEnumerable<Track> Top1000 => Library.Where(t => t.LastPosition > 0);
    public Dictionary<string, Session> Sessions { get; } = [];
    public List<RequestItem> Queue { get; } = [];
    public List<VoteCard> Cards { get; } = [];
    public Dictionary<(int Account, int Track, DateOnly Day), int> VotedToday { get; } = [];
    public Dictionary<string, Media> Uploads { get; } = [];
    public Dictionary<string, Dictionary<string, List<string>>> Reactions { get; } = [];

    public int NextId() => _nextId++;

    public Account? FindAccount(string nameOrNick) => Accounts.FirstOrDefault(a =>
        a.Name.Equals(nameOrNick, StringComparison.OrdinalIgnoreCase) || a.WireNick.Equals(nameOrNick, StringComparison.OrdinalIgnoreCase));

    public List<Account> Ranked(Func<Account, int> metric) => Accounts.OrderByDescending(metric).ThenBy(a => a.Id).ToList();

    public int Rank(Account account, Func<Account, int> metric) => Ranked(metric).IndexOf(account) + 1;

    public List<Track> Top1000Ranked() => Top1000.OrderByDescending(t => t.Points).ThenBy(t => t.LastPosition).ToList();

    // The VS pair: the two neighbours in the ranking whose points lie closest together.
    public (Track Left, Track Right) VsPair()
    {
        var ranked = Top1000Ranked();
        var i = Enumerable.Range(0, ranked.Count - 1).MinBy(i => ranked[i].Points - ranked[i + 1].Points);
        return (ranked[i], ranked[i + 1]);
    }

    public int SongPoints(Track song) => Cards.Where(c => c.Song == song).Sum(c => c.Voters.Count * CardPoints);

    public string IssueToken(Account account)
    {
        foreach (var old in _tokens.Where(t => t.Value.Until < DateTimeOffset.UtcNow).Select(t => t.Key).ToList())
            _tokens.Remove(old);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _tokens[token] = (account, DateTimeOffset.UtcNow.AddMinutes(10));
        return token;
    }

    public DateTimeOffset TokenExpiry(string token) => _tokens[token].Until;

    public Account? CheckToken(string account, string token) =>
        _tokens.TryGetValue(token, out var t) && t.Until > DateTimeOffset.UtcNow && t.Account.Name.Equals(account, StringComparison.OrdinalIgnoreCase)
            ? t.Account : null;
}
