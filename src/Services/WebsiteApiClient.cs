using NorvoNia.IrcClient.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace NorvoNia.IrcClient.Services;

/// <summary>
/// Koppelt deze desktop IRC-client aan NorvoNia.
///
/// Deze client gebruikt geen wachtwoord voor IRC. De website maakt eerst een
/// geldige websitesessie + korte IRC-token aan. Gasten kunnen via ?action=guest met IRC aan de slag.
/// </summary>
public sealed class WebsiteApiClient : IDisposable
{
    /// <summary>
    /// Candidate API entry files, tried in order by ResolveApiAsync. The first one whose bootstrap
    /// action answers with ok becomes _apiUri. With a single entry, a failure there leaves nothing
    /// else to try, and resolution fails as a whole.
    /// </summary>
    private static readonly Uri[] ApiUris =
    {
        new("https://norvonia.nl/api/irc_client.php"),
    };

    /// <summary>
    /// Set only by ResolveApiAsync after a successful bootstrap. Once true, EnsureApiResolvedAsync
    /// returns without any network traffic, so the API address is chosen at most once per
    /// successful instance.
    /// </summary>
    private bool _apiResolved;

    /// <summary>
    /// Kept as a field so Dispose can release it alongside the HttpClient. It is the handler that
    /// binds the cookie container below to every request.
    /// </summary>
    private readonly HttpClientHandler _handler;
    /// <summary>
    /// One HttpClient is reused for every call, so connections and the cookies attached by its
    /// handler are shared. It has no base address, so each method builds an absolute URI itself,
    /// either from _apiUri or from a URL the caller passes in.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the website session cookies. Because the handler uses this container, a cookie set by
    /// the bootstrap, login or guest reply is sent automatically on all later requests to that
    /// host. ExportCookies, ImportCookies and ClearCookies read and change this same store.
    /// </summary>
    private readonly CookieContainer _cookies = new();
    /// <summary>
    /// Shared serializer settings for the calls that pass _json. Case-insensitive reading tolerates
    /// keys that differ in casing from the JsonPropertyName values. WhenWritingNull drops null
    /// members from request bodies, so GuestAsync with a null nick posts only the action key and no
    /// nick key at all.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Gate for all diagnostic output. When false, Debug and DebugHttp return before building any
    /// text, so the debug strings cost nothing.
    /// </summary>
    public bool DebugEnabled { get; set; }
    /// <summary>
    /// Raised once per Debug call with one formatted block of text. Handlers run on whatever thread
    /// the awaiting method resumes on, and after ConfigureAwait(false) that need not be the
    /// caller's thread.
    /// </summary>
    public event EventHandler<string>? DebugLine;

    /// <summary>
    /// Single exit point for diagnostics. Every dump, parse error and parsed-payload summary in
    /// this class goes through here, so DebugEnabled switches all of them at once.
    /// </summary>
    private void Debug(string line)
    {
        if (!DebugEnabled) return;
        DebugLine?.Invoke(this, line);
    }

    /// <summary>
    /// Builds a multi-line dump of one request and its response, used by the admin endpoints. It
    /// includes the method and URI, an optional caller-built request summary, the status, all
    /// headers and the raw body. The caller must already have read the body into raw, because the
    /// content stream is not read again here.
    /// </summary>
    private void DebugHttp(string title, HttpMethod method, Uri endpoint, HttpResponseMessage response, string raw, string? requestSummary = null)
    {
        if (!DebugEnabled) return;

        var sb = new StringBuilder();
        sb.AppendLine($"===== {title} =====");
        sb.AppendLine($"Tijd: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}");
        sb.AppendLine($"Request: {method} {endpoint}");
        // The summary is optional. Callers build it themselves and report only whether a CSRF
        // token is present, never its value.
        if (!string.IsNullOrWhiteSpace(requestSummary))
            sb.AppendLine($"Request data: {requestSummary}");
        sb.AppendLine($"HTTP: {(int)response.StatusCode} {response.ReasonPhrase}");

        sb.AppendLine("Response headers:");
        // Set-Cookie values are masked so session cookies never reach the debug output. Every
        // other response header is printed with its values joined by commas.
        foreach (var h in response.Headers)
            sb.AppendLine($"  {h.Key}: {(h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase) ? "<verborgen>" : string.Join(", ", h.Value))}");

        // Content headers such as type and length belong to the content object, not to
        // response.Headers, so they are listed in a second pass.
        if (response.Content != null)
        {
            foreach (var h in response.Content.Headers)
                sb.AppendLine($"  {h.Key}: {string.Join(", ", h.Value)}");
        }

        sb.AppendLine("Response body RAW:");
        // An empty body is shown as a placeholder, so an empty reply shows up plainly in the log
        // instead of as a blank line.
        sb.AppendLine(raw.Length == 0 ? "<LEEG>" : raw);
        sb.AppendLine("==============================");
        Debug(sb.ToString());
    }

    /// <summary>
    /// Starts at the first candidate so helpers such as ChatEndpoint always have a base URI.
    /// ResolveApiAsync overwrites it with the candidate that actually answered.
    /// </summary>
    private Uri _apiUri = ApiUris[0];

    public WebsiteApiClient()
    {
        // Automatic decompression means gzip or deflate bodies arrive already unpacked in
        // ReadFromJsonAsync and ReadAsStringAsync.
        _handler = new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
        // Every request, including image uploads and media downloads, is limited to 15 seconds. A
        // timeout surfaces as a cancellation exception from the awaited call, not as a
        // WebsiteApiException, and ResolveApiAsync does not catch it.
        _http = new HttpClient(_handler) { BaseAddress = null, Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("NorvoNia-IRC-Client/6.0");
    }

    /// <summary>
    /// Runs the bootstrap request directly and returns the session the server reports for the
    /// current cookies. It returns null when no candidate answered with ok. A successful call also
    /// marks the API as resolved, so later methods skip their own bootstrap.
    /// </summary>
    public async Task<UserSession?> BootstrapAsync(CancellationToken ct = default)
    {
        var resolved = await ResolveApiAsync(ct).ConfigureAwait(false);
        return resolved?.Session;
    }

    /// <summary>
    /// Leest de actuele DJ-status. De unieke URL (milliseconden) laat geen
    /// oude cache meer matchen.
    /// </summary>
    public async Task<LiveDjInfo?> GetLiveDjAsync(CancellationToken ct = default)
    {
        // On a fresh instance this first call runs a bootstrap request whose session result is
        // discarded. Every later call returns here at once.
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        // The millisecond timestamp makes each URI unique, so no cache can answer with an older DJ
        // state. The query is appended to the full API file URI; it is not resolved relative to
        // it.
        var endpoint = new Uri($"{_apiUri.ToString()}?action=live_dj&_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        using var response = await _http.GetAsync(endpoint, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        LiveDjResponse? payload = null;
        // Any parse failure leaves payload null. The check below then turns that into an exception
        // that still carries the HTTP status.
        try { payload = JsonSerializer.Deserialize<LiveDjResponse>(raw, _json); } catch { }

        // Three conditions must all hold: a 2xx status, a parsed body and ok set to true. For the
        // message, the server's error text is preferred over the fixed fallback.
        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
            throw new WebsiteApiException(payload?.Error ?? "Live DJ kon niet worden geladen.", (int)response.StatusCode);

        // A missing name becomes an empty string, and surrounding whitespace is trimmed, so
        // callers can test Name.Length directly.
        return new LiveDjInfo { IsLive = payload.Live, Name = (payload.Name ?? string.Empty).Trim() };
    }

    /// <summary>
    /// Tries each candidate's bootstrap action in order. A 404, a reply with ok false, or an
    /// HttpRequestException moves on to the next candidate. Any other exception, such as a timeout
    /// cancellation, propagates to the caller. On the first success it records the URI and returns
    /// it together with the mapped session.
    /// </summary>
    private async Task<(Uri Uri, UserSession Session)?> ResolveApiAsync(CancellationToken ct = default)
    {
        foreach (var uri in ApiUris)
        {
            try
            {
                using var response = await _http.GetAsync(new Uri(uri.ToString() + "?action=bootstrap"), ct).ConfigureAwait(false);
                // A 404 means there is no API file at this address, so the body is not parsed at
                // all.
                if (response.StatusCode == HttpStatusCode.NotFound) continue;

                // ReadAsync turns an empty or invalid JSON body into a payload with ok false
                // instead of throwing, so such replies also fall through to the next candidate.
                var payload = await ReadAsync(response, ct).ConfigureAwait(false);
                if (!payload.Ok) continue;

                // Both fields are set together, so later calls build their endpoints from the URI
                // that actually worked.
                _apiUri = uri;
                _apiResolved = true;
                return (uri, Map(payload));
            }
            catch (HttpRequestException)
            {
                // Probeer de volgende API-URI.
            }
        }

        // Reached only when every candidate failed. BootstrapAsync passes this on as a null
        // session, and EnsureApiResolvedAsync turns it into an exception.
        return null;
    }

    /// <summary>
    /// Guard run at the start of nearly every API method. After one successful resolution it
    /// returns at once. Otherwise it runs a full bootstrap, and when no candidate answers it throws
    /// WebsiteApiException with status 503.
    /// </summary>
    private async Task EnsureApiResolvedAsync(CancellationToken ct)
    {
        if (_apiResolved) return;
        var resolved = await ResolveApiAsync(ct).ConfigureAwait(false);
        if (resolved is null)
            throw new WebsiteApiException("De NorvoNia client-API kon niet worden gevonden.", 503);
    }

    /// <summary>
    /// Posts the credentials as JSON together with action login and the remember flag. Success is
    /// decided only by the ok flag in the body. The mapped session carries the new CSRF token and
    /// IRC token, and any cookie the server sets lands in the shared container.
    /// </summary>
    public async Task<UserSession> LoginAsync(string login, string password, bool remember, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        using var response = await _http.PostAsJsonAsync(_apiUri, new { action = "login", login, password, remember }, _json, ct).ConfigureAwait(false);
        var payload = await ReadAsync(response, ct).ConfigureAwait(false);
        // On failure the actual HTTP status goes into the exception, even when it is 200, because
        // a reply can carry ok false with a success status.
        if (!payload.Ok) throw new WebsiteApiException(payload.Error ?? "Inloggen mislukt.", (int)response.StatusCode);
        return Map(payload);
    }

    /// <summary>
    /// Guest counterpart of LoginAsync. A null nick is left out of the JSON body entirely because
    /// of the null-ignoring serializer options. The result is mapped through the same Map as login
    /// and bootstrap.
    /// </summary>
    public async Task<UserSession> GuestAsync(string? nick, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        using var response = await _http.PostAsJsonAsync(_apiUri, new { action = "guest", nick }, _json, ct).ConfigureAwait(false);
        var payload = await ReadAsync(response, ct).ConfigureAwait(false);
        if (!payload.Ok) throw new WebsiteApiException(payload.Error ?? "Gastlogin mislukt.", (int)response.StatusCode);
        return Map(payload);
    }

    /// <summary>
    /// Asks the server for profile data for a batch of nicks, sending the CSRF token in the JSON
    /// body. A reply with ok false is not an error here: the method returns an empty dictionary.
    /// The returned dictionary ignores case in its keys, so a lookup for "ABC" finds an entry the
    /// server returned as "abc".
    /// </summary>
    public async Task<IReadOnlyDictionary<string, UserProfileInfo>> FetchUserProfilesAsync(IEnumerable<string> nicks, string csrf, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        using var response = await _http.PostAsJsonAsync(
            _apiUri,
            new { action = "user_profiles", csrf, nicks },
            _json,
            ct).ConfigureAwait(false);
        var payload = await ReadAsync(response, ct).ConfigureAwait(false);
        if (!payload.Ok) return new Dictionary<string, UserProfileInfo>(StringComparer.OrdinalIgnoreCase);

        var profiles = new Dictionary<string, UserProfileInfo>(StringComparer.OrdinalIgnoreCase);
        // An ok reply without a profiles object is also treated as "no profiles" and returns the
        // empty dictionary.
        if (payload.Profiles is null) return profiles;

        // Each server entry is copied with defaults filled in. The wire nick falls back to the
        // dictionary key; the display name falls back to the wire nick and then the key. The role
        // falls back to "member", and a missing style gives a default ChatStyleInfo. Avatar paths
        // are made absolute by AbsoluteMediaUrl.
        foreach (var kvp in payload.Profiles)
        {
            var dto = kvp.Value;
            profiles[kvp.Key] = new UserProfileInfo
            {
                WireNick = dto.WireNick ?? kvp.Key,
                DisplayName = dto.DisplayName ?? dto.WireNick ?? kvp.Key,
                RoleKey = dto.RoleKey ?? "member",
                IsDj = dto.Dj,
                IsVip = dto.Vip,
                AvatarUrl = AbsoluteMediaUrl(dto.Avatar),
                StatusText = dto.StatusText ?? string.Empty,
                StatusIcon = dto.StatusIcon ?? "●",
                Level = dto.Level,
                Chats = dto.Chats,
                Requests = dto.Requests,
                Rank = dto.Rank,
                RankTotal = dto.RankTotal,
                RankChats = dto.RankChats,
                RankRequests = dto.RankRequests,
                Style = dto.Style is null ? new ChatStyleInfo() : new ChatStyleInfo
                {
                    Color = dto.Style.Color ?? "#111111",
                    Bold = dto.Style.Bold,
                    Italic = dto.Style.Italic,
                    Font = dto.Style.Font ?? "Verdana"
                }
            };
        }

        return profiles;
    }


    /// <summary>
    /// Loads one page of the chat leaderboard. A failed status, an unparsable body or ok false all
    /// throw WebsiteApiException.
    /// </summary>
    public async Task<ChatLeaderboardState> GetChatLeaderboardAsync(string type = "total", int limit = 10, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        // Any type other than "chats" or "requests", including null, is sent as "total", so the
        // server only ever sees those three values.
        type = type == "chats" || type == "requests" ? type : "total";
        // The limit is clamped to 10..100, so 5 becomes 10 and 500 becomes 100.
        limit = Math.Clamp(limit, 10, 100);
        // The timestamp keeps each URI unique so caches do not answer. The type is escaped even
        // though it can only be one of three fixed words.
        var endpoint = new Uri($"{_apiUri.ToString()}?action=leaderboard&type={Uri.EscapeDataString(type)}&limit={limit}&_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        using var response = await _http.GetAsync(endpoint, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        ChatLeaderboardResponse? payload = null;
        try { payload = JsonSerializer.Deserialize<ChatLeaderboardResponse>(raw, _json); } catch { }

        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
            throw new WebsiteApiException(payload?.Error ?? "Top luisteraars kon niet worden geladen.", (int)response.StatusCode);

        // The type the server echoes wins over the requested one. A missing items list gives an
        // empty array rather than null, and the metric label defaults to "totaal".
        return new ChatLeaderboardState
        {
            Type = payload.Type ?? type,
            Limit = payload.Limit,
            HasMore = payload.HasMore,
            Items = payload.Items?.Select(x => new ChatLeaderboardEntry
            {
                Rank = x.Rank,
                UserId = x.UserId,
                Username = x.Username ?? string.Empty,
                Chats = x.Chats,
                Requests = x.Requests,
                TotalScore = x.TotalScore,
                MetricValue = x.MetricValue,
                MetricLabel = x.MetricLabel ?? "totaal",
                Level = x.Level,
                IsDj = x.Dj,
                IsVip = x.Vip,
                AvatarUrl = AbsoluteMediaUrl(x.Avatar)
            }).ToArray() ?? Array.Empty<ChatLeaderboardEntry>()
        };
    }

 
    /// <summary>
    /// Loads the top of the chart list, mapping each row into Top1000TrackInfo.
    /// </summary>
    public async Task<IReadOnlyList<Top1000TrackInfo>> GetTop1000Async(int limit = 25, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        // The limit is clamped to 1..250, so 0 becomes 1 and 1000 becomes 250.
        limit = Math.Clamp(limit, 1, 250);
        // Resolved relative to the API file, which replaces its last segment: a base ending in
        // .../api/x.php yields .../api/top1000.php. The same rule places the other chart, request
        // and vote endpoints beside the API file.
        var endpoint = new Uri(_apiUri, $"top1000.php?limit={limit}");
        using var response = await _http.GetAsync(endpoint, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        Top1000ListResponse? payload = null;
        try { payload = JsonSerializer.Deserialize<Top1000ListResponse>(raw, _json); } catch { }
        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
            throw new WebsiteApiException(payload?.Error ?? "Top 1000 kon niet worden geladen.", (int)response.StatusCode);
        // Missing text becomes an empty string, and a missing movement marker becomes a dash, so
        // the UI never receives null.
        return payload.Data?.Select(x => new Top1000TrackInfo
        {
            Id = x.Id,
            Position = x.Position,
            Artist = x.Artist ?? string.Empty,
            Title = x.Title ?? string.Empty,
            Points = x.Points,
            Movement = x.Movement ?? "—"
        }).ToArray() ?? Array.Empty<Top1000TrackInfo>();
    }

    /// <summary>
    /// Leest huidige stemtegoed en de gebruikelijke Top 1000-regels in.
    /// </summary>
    public async Task<Top1000VoteStatus> GetTop1000VoteStatusAsync(int pollInfoId, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        // Status for one track. The id goes straight into the query and is not checked on the
        // client.
        var endpoint = new Uri(_apiUri, $"top1000-vote.php?pollinfoid={pollInfoId}");
        using var response = await _http.GetAsync(endpoint, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        Top1000VoteStatusResponse? payload = null;
        try { payload = JsonSerializer.Deserialize<Top1000VoteStatusResponse>(raw, _json); } catch { }

        // Here a missing data object also counts as failure, because every field below is read
        // from it.
        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok || payload.Data is null)
            throw new WebsiteApiException(payload?.Error ?? "Stemstatus kon niet worden geladen.", (int)response.StatusCode);

        // Nested sections are optional. A missing track keeps the requested pollInfoId as its id
        // and zero points. Missing user or limits sections read as zero.
        var data = payload.Data;
        return new Top1000VoteStatus
        {
            LoggedIn = data.LoggedIn,
            RankingHidden = data.RankingHidden,
            Track = new Top1000TrackInfo
            {
                Id = data.Track?.Id ?? pollInfoId,
                Artist = data.Track?.Artist ?? string.Empty,
                Title = data.Track?.Title ?? string.Empty,
                Points = data.Track?.Points ?? 0
            },
            Balance = data.User?.Balance ?? 0,
            MaxPerVote = data.Limits?.MaxPerVote ?? 0,
            MaxPerTrackDay = data.Limits?.MaxPerTrackDay ?? 0,
            AlreadyToday = data.Limits?.AlreadyToday ?? 0,
            RemainingToday = data.Limits?.RemainingToday ?? 0
        };
    }

    /// <summary>
    /// Brengt een stem uit op een Top 1000-nummer.
    /// </summary>
    public async Task<Top1000VoteResult> VoteTop1000Async(int pollInfoId, int points, string csrf, CancellationToken ct = default)
    {
        // Casts a vote of the given points for a track. Unlike most chat calls, this endpoint
        // takes the CSRF token as a form field, not as a header.
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        var endpoint = new Uri(_apiUri, "top1000-vote.php");

        // Form-encoded body with the server's own field names. A null CSRF token is sent as an
        // empty field rather than being left out.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["csrf"] = csrf ?? string.Empty,
            ["pollinfoid"] = pollInfoId.ToString(),
            ["punten"] = points.ToString()
        });

        using var response = await _http.PostAsync(endpoint, content, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        Top1000VoteResultResponse? payload = null;
        try { payload = JsonSerializer.Deserialize<Top1000VoteResultResponse>(raw, _json); } catch { }

        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
            throw new WebsiteApiException(payload?.Error ?? "Stemmen is mislukt.", (int)response.StatusCode);

        // Only the server message and the new balance are returned. A missing balance reads as 0,
        // and a missing message gets a fixed confirmation text.
        return new Top1000VoteResult
        {
            Message = payload.Data?.Message ?? "Stem opgeslagen.",
            Balance = payload.Data?.User?.Balance ?? 0
        };
    }

    /// <summary>
    /// Loads the current VS pairing, both sides and its settings. Failures use the reply's message
    /// field, because this endpoint's response class has no error member.
    /// </summary>
    public async Task<Top1000VsState> GetTop1000VsAsync(CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        var endpoint = new Uri(_apiUri, "top1000-vs.php");
        using var response = await _http.GetAsync(endpoint, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        Top1000VsResponse? payload = null;
        try { payload = JsonSerializer.Deserialize<Top1000VsResponse>(raw, _json); } catch { }

        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok || payload.Data is null)
            throw new WebsiteApiException(payload?.Message ?? "VS Nummers kon niet worden geladen.", (int)response.StatusCode);

        var data = payload.Data;
        // Left and Right stay null when the server sends no track for that side, so callers must
        // check each one. Missing titles and settings get fixed defaults.
        return new Top1000VsState
        {
            Enabled = data.Enabled,
            Title = data.Settings?.Title ?? "Welke plaat kies jij?",
            Subtitle = data.Settings?.Subtitle ?? string.Empty,
            Points = data.Settings?.Points ?? 0,
            LoggedIn = data.LoggedIn,
            Balance = data.Balance,
            Left = data.Left is null ? null : new Top1000VsTrack
            {
                Id = data.Left.Id,
                Artist = data.Left.Artist ?? "",
                Title = data.Left.Title ?? "",
                Year = data.Left.Year,
                Section = data.Left.Section ?? ""
            },
            Right = data.Right is null ? null : new Top1000VsTrack
            {
                Id = data.Right.Id,
                Artist = data.Right.Artist ?? "",
                Title = data.Right.Title ?? "",
                Year = data.Right.Year,
                Section = data.Right.Section ?? ""
            }
        };
    }

    /// <summary>
    /// Records a choice in the VS pairing. Unlike VoteTop1000Async, the CSRF token goes in the
    /// X-RD-CSRF header and the form carries only pollinfoid. TryAddWithoutValidation adds the
    /// header exactly as given.
    /// </summary>
    public async Task<Top1000VoteResult> VoteTop1000VsAsync(int pollInfoId, string csrf, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        var endpoint = new Uri(_apiUri, "top1000-vs.php");

        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["pollinfoid"] = pollInfoId.ToString()
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
        request.Headers.TryAddWithoutValidation("X-RD-CSRF", csrf ?? string.Empty);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        Top1000VsVoteResponse? payload = null;
        try { payload = JsonSerializer.Deserialize<Top1000VsVoteResponse>(raw, _json); } catch { }

        // As in GetTop1000VsAsync, the failure text comes from the message field of the reply.
        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
            throw new WebsiteApiException(payload?.Message ?? "Keuze opslaan is mislukt.", (int)response.StatusCode);

        // The reply is mapped into the same result type as chart votes, so callers can treat both
        // kinds of vote alike.
        return new Top1000VoteResult
        {
            Message = payload.Message ?? "Keuze opgeslagen.",
            Balance = payload.Balance
        };
    }

    /// <summary>
    /// Reads whether a request may be made now, optionally for one track. It also reports queue,
    /// user and point limits.
    /// </summary>
    public async Task<RequestStatusInfo> GetRequestStatusAsync(int pollInfoId = 0, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        // UriBuilder replaces the query wholesale. pollinfoid is only added when positive, so the
        // default 0 asks for the general status.
        var endpoint = new UriBuilder(new Uri(_apiUri, "request.php"))
        {
            Query = pollInfoId > 0 ? $"mode=status&pollinfoid={pollInfoId}" : "mode=status"
        };

        using var response = await _http.GetAsync(endpoint.Uri, ct).ConfigureAwait(false);
        var payload = await ReadRequestAsync(response, ct).ConfigureAwait(false);
        // ReadRequestAsync never returns null, so payload can be tested without a null check. An
        // ok reply without data still fails.
        if (!response.IsSuccessStatusCode || !payload.Ok || payload.Data is null)
            throw new WebsiteApiException(payload.Error ?? "Verzoekboxstatus kon niet worden geladen.", (int)response.StatusCode);

        var data = payload.Data;
        // Missing nested sections read as zero, false or empty. Track stays null when the server
        // names no track.
        return new RequestStatusInfo
        {
            Allowed = data.Allowed,
            Reason = data.Reason ?? string.Empty,
            Title = data.Title ?? string.Empty,
            Message = data.Message ?? string.Empty,
            HitlistWeekOnly = data.HitlistWeekOnly,
            TrackLocked = data.TrackLocked,
            Track = data.Track is null ? null : new RequestTrackInfo
            {
                Id = data.Track.Id,
                Artist = data.Track.Artist ?? string.Empty,
                Title = data.Track.Title ?? string.Empty,
                Active = data.Track.Active,
                Points = data.Track.Points
            },
            QueueCount = data.Queue?.Count ?? 0,
            QueueLimit = data.Queue?.Limit ?? 0,
            QueueFull = data.Queue?.Full ?? false,
            UserLoggedIn = data.User?.LoggedIn ?? false,
            UserName = data.User?.Name ?? string.Empty,
            UserBalance = data.User?.Balance ?? 0,
            AvailableExtraPoints = data.Limits?.AvailableExtraPoints ?? 0,
            MemberBonus = data.Limits?.MemberBonus ?? 0
        };
    }

    /// <summary>
    /// Searches the music library for requestable tracks by artist or title.
    /// </summary>
    public async Task<IReadOnlyList<RequestTrackInfo>> SearchRequestTracksAsync(string query, string type, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        // A null or whitespace-only query returns an empty list without any request. This happens
        // after the resolve step, so a first call may still trigger a bootstrap.
        query = (query ?? string.Empty).Trim();
        if (query.Length == 0) return Array.Empty<RequestTrackInfo>();

        // Any type other than "title" is sent as "artist". Both the type and the trimmed query are
        // URI-escaped.
        var endpoint = new UriBuilder(new Uri(_apiUri, "request.php"))
        {
            Query = $"mode=search&type={Uri.EscapeDataString(type == "title" ? "title" : "artist")}&q={Uri.EscapeDataString(query)}"
        };

        using var response = await _http.GetAsync(endpoint.Uri, ct).ConfigureAwait(false);
        var payload = await ReadRequestSearchAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || !payload.Ok)
            throw new WebsiteApiException(payload.Error ?? "Zoeken in de muziekbibliotheek is mislukt.", (int)response.StatusCode);

        // Search results carry no points. Only id, artist, title and the active flag are copied,
        // and a missing list gives an empty array.
        return payload.Data?.Items?.Select(x => new RequestTrackInfo
        {
            Id = x.Id,
            Artist = x.Artist ?? string.Empty,
            Title = x.Title ?? string.Empty,
            Active = x.Active
        }).ToArray() ?? Array.Empty<RequestTrackInfo>();
    }

    /// <summary>
    /// Submits a request form to the request endpoint, with the CSRF token as a form field.
    /// </summary>
    public async Task<RequestSubmitResult> SubmitRequestAsync(RequestSubmitData data, string csrf, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        var endpoint = new Uri(_apiUri, "request.php");

        // Null strings become empty fields rather than missing ones. Negative track ids and extra
        // points are raised to 0, so -5 is sent as "0". Invariant-culture formatting keeps the
        // numbers as plain digits.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["csrf"] = csrf ?? string.Empty,
            ["naam"] = data.Name ?? string.Empty,
            ["artiest"] = data.Artist ?? string.Empty,
            ["titel"] = data.Title ?? string.Empty,
            ["altartiest"] = data.AltArtist ?? string.Empty,
            ["alttitel"] = data.AltTitle ?? string.Empty,
            ["bericht"] = data.Message ?? string.Empty,
            ["liedid"] = Math.Max(0, data.TrackId).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["extrapunten"] = Math.Max(0, data.ExtraPoints).ToString(System.Globalization.CultureInfo.InvariantCulture)
        });

        using var response = await _http.PostAsync(endpoint, content, ct).ConfigureAwait(false);
        var payload = await ReadRequestSubmitAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || !payload.Ok)
            throw new WebsiteApiException(payload.Error ?? "Het verzoekje kon niet worden verstuurd.", (int)response.StatusCode);

        // Only the server's confirmation text is returned, with a fixed message when it is
        // missing.
        return new RequestSubmitResult
        {
            Message = payload.Data?.Message ?? "Verzoekje verstuurd."
        };
    }

    /// <summary>
    /// Searches GIFs through a proxy file in the chat folder beside the API file.
    /// </summary>
    public async Task<GifSearchPage> SearchGifsAsync(string query, int offset = 0, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        query = (query ?? string.Empty).Trim();
        // The query is trimmed but still sent when empty. A negative offset is sent as 0.
        var endpoint = new UriBuilder(ChatEndpoint("giphy.php"))
        {
            Query = $"q={Uri.EscapeDataString(query)}&offset={Math.Max(0, offset)}"
        };

        using var response = await _http.GetAsync(endpoint.Uri, ct).ConfigureAwait(false);
        var payload = await ReadGifAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || !payload.Ok)
            throw new WebsiteApiException(payload.Error ?? "GIPHY kon niet worden geladen.", (int)response.StatusCode);

        // Items lacking either a full or a preview URL are dropped after mapping, so a page can
        // hold fewer entries than the server listed. A blank title becomes "GIF". NextOffset and
        // HasMore are passed through unchanged for paging.
        return new GifSearchPage
        {
            Items = payload.Items?.Select(x => new GifSearchResult
            {
                Id = x.Id ?? string.Empty,
                Title = string.IsNullOrWhiteSpace(x.Title) ? "GIF" : x.Title,
                PreviewUrl = x.PreviewUrl ?? string.Empty,
                Url = x.Url ?? string.Empty,
                Width = x.Width,
                Height = x.Height
            }).Where(x => x.Url.Length > 0 && x.PreviewUrl.Length > 0).ToArray() ?? Array.Empty<GifSearchResult>(),
            NextOffset = payload.NextOffset,
            HasMore = payload.HasMore
        };
    }

    /// <summary>
    /// Uploads a local image as multipart form data and returns an absolute URL for sharing it in
    /// chat.
    /// </summary>
    public async Task<ChatUploadResult> UploadImageAsync(string filePath, string csrf, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        // The file is checked before any stream is opened. A blank path or a missing file throws
        // FileNotFoundException, not WebsiteApiException.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("Afbeelding kon niet worden gevonden.", filePath);

        // These using declarations are disposed in reverse order when the method ends, so the file
        // stream stays open until the request has been sent and the reply read.
        using var form = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        using var content = new StreamContent(stream);
        // The MIME type comes only from the extension. Unknown extensions are sent as
        // application/octet-stream, and the server decides whether to accept them.
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(GetImageMime(Path.GetExtension(filePath)));
        // The part is named "file" and carries the local file name, without its directory.
        form.Add(content, "file", Path.GetFileName(filePath));

        var endpoint = ChatEndpoint("chat_upload.php");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = form };
        // The CSRF header is added only when a token is present; a blank token sends no header.
        if (!string.IsNullOrWhiteSpace(csrf)) request.Headers.TryAddWithoutValidation("X-RD-CSRF", csrf);

        // ResponseHeadersRead returns as soon as the headers arrive. ReadUploadAsync then reads
        // the body from the still-open response.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        var payload = await ReadUploadAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || !payload.Ok)
            throw new WebsiteApiException(payload.Error ?? "Afbeelding uploaden is mislukt.", (int)response.StatusCode);

        // Even an ok reply is rejected, with status 502 set locally, when it lacks a proxy path,
        // because that path is the only URL handed back to the caller.
        if (payload.File is null || string.IsNullOrWhiteSpace(payload.File.Proxy))
            throw new WebsiteApiException("Upload gelukt, maar er kwam geen beveiligde media-URL terug.", 502);

        // PublicUrl is the proxy path made absolute by AbsoluteMediaUrl. The name falls back to
        // the local file name and the type to "image".
        return new ChatUploadResult
        {
            Type = payload.Type ?? "image",
            Name = payload.File.Name ?? Path.GetFileName(filePath),
            Mime = payload.File.Mime ?? string.Empty,
            Size = payload.File.Size,
            PublicUrl = AbsoluteMediaUrl(payload.File.Proxy)
        };
    }

    /// <summary>
    /// Fetches redaction and reaction state for a batch of message keys in one POST. The body is
    /// built with JsonContent.Create, which does not use the shared _json options.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IrcInteractionState>> GetIrcInteractionStatesAsync(IEnumerable<string> keys, string csrf, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        // Blank keys are dropped and duplicates removed with ordinal comparison, so "a" and "A"
        // both stay. Only the first 100 are kept: of 150 distinct keys, only the first 100 are
        // asked for.
        var cleaned = keys.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).Take(100).ToArray();
        // When no key remains, an empty dictionary is returned without any request.
        if (cleaned.Length == 0) return new Dictionary<string, IrcInteractionState>();

        using var request = new HttpRequestMessage(HttpMethod.Post, ChatEndpoint("irc-interactions.php")) { Content = JsonContent.Create(new { state = cleaned }) };
        if (!string.IsNullOrWhiteSpace(csrf)) request.Headers.TryAddWithoutValidation("X-RD-CSRF", csrf);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var payload = await ReadIrcInteractionsAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || !payload.Ok)
            throw new WebsiteApiException(payload.Error ?? "Reacties konden niet worden geladen.", (int)response.StatusCode);

        // The result dictionary compares keys ordinally, matching the de-duplication above. A
        // missing states object gives an empty result, and missing reactions become an empty
        // dictionary.
        var result = new Dictionary<string, IrcInteractionState>(StringComparer.Ordinal);
        foreach (var kvp in payload.States ?? new())
        {
            result[kvp.Key] = new IrcInteractionState
            {
                Redacted = kvp.Value.Redacted,
                Reactions = kvp.Value.Reactions ?? new Dictionary<string, List<string>>()
            };
        }
        return result;
    }

    /// <summary>
    /// Toggles one emoji reaction on a message key through the same endpoint, with action "react".
    /// The reply is only checked for ok; the new state is not returned, and
    /// GetIrcInteractionStatesAsync reads it.
    /// </summary>
    public async Task ToggleIrcReactionAsync(string key, string emoji, string csrf, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, ChatEndpoint("irc-interactions.php")) { Content = JsonContent.Create(new { action = "react", key, emoji }) };
        if (!string.IsNullOrWhiteSpace(csrf)) request.Headers.TryAddWithoutValidation("X-RD-CSRF", csrf);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var payload = await ReadIrcInteractionsAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || !payload.Ok)
            throw new WebsiteApiException(payload.Error ?? "Reactie kon niet worden opgeslagen.", (int)response.StatusCode);
    }

    /// <summary>
    /// Downloads the raw bytes of a media URL into memory. The method needs no API base, so it
    /// skips EnsureApiResolvedAsync. The URL must parse as absolute and pass the host allow-list
    /// before any network traffic; otherwise it fails with status 400 or 403 set locally.
    /// </summary>
    public async Task<byte[]> DownloadMediaAsync(string url, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new WebsiteApiException("Ongeldige media-URL.", 400);
        if (!IsAllowedMediaHost(uri))
            throw new WebsiteApiException("Deze mediahost is niet toegestaan in de client.", 403);

        // Requests to the site's own host go through the same handler, so they carry the session
        // cookies like every other call.
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new WebsiteApiException("Media kon niet worden geladen.", (int)response.StatusCode);
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Chat endpoints live in a "chat" folder beside the API file: a base ending in .../api/x.php
    /// yields .../api/chat/giphy.php.
    /// </summary>
    private Uri ChatEndpoint(string fileName) => new(_apiUri, "chat/" + fileName);

    /// <summary>
    /// Matching ignores case because the extension is lowered first, so ".PNG" maps to image/png. A
    /// null or empty extension falls through to application/octet-stream.
    /// </summary>
    private static string GetImageMime(string extension) => (extension ?? string.Empty).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Accepts only HTTPS. The allowed hosts are the site's own host with or without www, and hosts
    /// directly under the GIF service's domain named "i", "media" or "media" followed by digits,
    /// with any casing. So a host such as media2 under that domain passes, while a deeper subdomain
    /// or any plain http URL is refused.
    /// </summary>
    private static bool IsAllowedMediaHost(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        if (uri.Host.Equals("norvonia.nl", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("www.norvonia.nl", StringComparison.OrdinalIgnoreCase)) return true;
        return System.Text.RegularExpressions.Regex.IsMatch(uri.Host, @"^(?:media\d*|media|i)\.giphy\.com$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Saves the chat style, nested under "style" beside the CSRF token in a JSON body. Success is
    /// decided only by the ok flag.
    /// </summary>
    public async Task<ChatStyleInfo> SaveChatStyleAsync(ChatStyleInfo style, string csrf, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        using var response = await _http.PostAsJsonAsync(_apiUri,
            new { action = "save_style", csrf, style = new { color = style.Color, bold = style.Bold, italic = style.Italic, font = style.Font } },
            _json, ct).ConfigureAwait(false);
        var payload = await ReadAsync(response, ct).ConfigureAwait(false);
        if (!payload.Ok)
            throw new WebsiteApiException(payload.Error ?? "Chatstijl kon niet worden opgeslagen.", (int)response.StatusCode);

        // When the server echoes a style, that version is returned, with default colour and font
        // for missing values. Otherwise the caller's own style object is returned unchanged.
        return payload.Style is null ? style : new ChatStyleInfo
        {
            Color = payload.Style.Color ?? "#111111",
            Bold = payload.Style.Bold,
            Italic = payload.Style.Italic,
            Font = payload.Style.Font ?? "Verdana"
        };
    }

    /// <summary>
    /// Logs out on the server and then forgets the local session. The response is not examined at
    /// all. Because ClearCookies runs in finally, the local cookies are expired even if resolving
    /// or the request throws, and that exception still reaches the caller.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
            using var response = await _http.PostAsJsonAsync(_apiUri, new { action = "logout" }, _json, ct).ConfigureAwait(false);
        }
        finally
        {
            ClearCookies();
        }
    }

    /// <summary>
    /// Exports the cookies the container would send to the site root, for persisting a login.
    /// Cookies scoped to a narrower path than the root, or to another host, are not included.
    /// </summary>
    public IReadOnlyList<SerializableCookie> ExportCookies()
    {
        var result = new List<SerializableCookie>();
        foreach (Cookie cookie in _cookies.GetCookies(new Uri("https://norvonia.nl/")))
        {
            // Each cookie is reduced to name, value, path, domain and expiry. Flags such as Secure
            // and HttpOnly are not exported, and ImportCookies sets them again.
            result.Add(new SerializableCookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain, cookie.Expires));
        }
        return result;
    }

    /// <summary>
    /// Restores persisted cookies into the shared container. Entries with a blank name are skipped.
    /// An empty path becomes "/" and an empty domain becomes the API host. Each cookie is marked
    /// Secure and HttpOnly, whatever the stored flags were.
    /// </summary>
    public void ImportCookies(IEnumerable<SerializableCookie> cookies)
    {
        foreach (var item in cookies)
        {
            if (string.IsNullOrWhiteSpace(item.Name)) continue;
            try
            {
                var cookie = new Cookie(item.Name, item.Value ?? string.Empty, string.IsNullOrWhiteSpace(item.Path) ? "/" : item.Path,
                    string.IsNullOrWhiteSpace(item.Domain) ? _apiUri.Host : item.Domain)
                {
                    Secure = true,
                    HttpOnly = true
                };
                // A DateTime.MinValue expiry leaves the cookie without an expiry, so it is treated
                // as a session cookie.
                if (item.Expires != DateTime.MinValue) cookie.Expires = item.Expires;
                // A CookieException, from the constructor or from Add, skips only that entry, so
                // one bad cookie does not stop the rest.
                _cookies.Add(cookie);
            }
            catch (CookieException)
            {
                // Ongeldige cookies worden overgeslagen.
            }
        }
    }

    /// <summary>
    /// Marks each root-scoped cookie as expired instead of removing it, so the container stops
    /// sending it. It covers the same scope that ExportCookies reads.
    /// </summary>
    public void ClearCookies()
    {
        foreach (Cookie c in _cookies.GetCookies(new Uri("https://norvonia.nl/")))
            c.Expired = true;
    }

    /// <summary>
    /// One of a family of readers that never throw for bad JSON. A JSON null body gives a payload
    /// with ok false and an "empty" message. Unparsable input, including an empty body, gives an
    /// "invalid" message. Other exceptions, such as I/O or cancellation, still propagate, and
    /// callers can always read payload.Error.
    /// </summary>
    private async Task<RequestApiResponse> ReadRequestAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<RequestApiResponse>(_json, ct).ConfigureAwait(false) ?? new RequestApiResponse { Ok = false, Error = "Leeg antwoord van verzoekjes-API." }; }
        catch (JsonException) { return new RequestApiResponse { Ok = false, Error = "Ongeldig antwoord van verzoekjes-API." }; }
    }

    /// <summary>
    /// Same pattern as ReadRequestAsync, for library search replies.
    /// </summary>
    private async Task<RequestSearchApiResponse> ReadRequestSearchAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<RequestSearchApiResponse>(_json, ct).ConfigureAwait(false) ?? new RequestSearchApiResponse { Ok = false, Error = "Leeg antwoord van zoek-API." }; }
        catch (JsonException) { return new RequestSearchApiResponse { Ok = false, Error = "Ongeldig antwoord van zoek-API." }; }
    }

    /// <summary>
    /// Same pattern, for request submission replies. It shares the wording of the request-status
    /// reader.
    /// </summary>
    private async Task<RequestSubmitApiResponse> ReadRequestSubmitAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<RequestSubmitApiResponse>(_json, ct).ConfigureAwait(false) ?? new RequestSubmitApiResponse { Ok = false, Error = "Leeg antwoord van verzoekjes-API." }; }
        catch (JsonException) { return new RequestSubmitApiResponse { Ok = false, Error = "Ongeldig antwoord van verzoekjes-API." }; }
    }

    /// <summary>
    /// Same pattern, for the GIF proxy reply used by SearchGifsAsync.
    /// </summary>
    private async Task<GifApiResponse> ReadGifAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<GifApiResponse>(_json, ct).ConfigureAwait(false) ?? new GifApiResponse { Ok = false, Error = "Leeg antwoord van GIPHY-proxy." }; }
        catch (JsonException) { return new GifApiResponse { Ok = false, Error = "Ongeldig antwoord van GIPHY-proxy." }; }
    }

    /// <summary>
    /// Same pattern, shared by both the state query and the reaction toggle.
    /// </summary>
    private async Task<IrcInteractionsApiResponse> ReadIrcInteractionsAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<IrcInteractionsApiResponse>(_json, ct).ConfigureAwait(false) ?? new IrcInteractionsApiResponse { Ok = false, Error = "Leeg antwoord van reactie-API." }; }
        catch (JsonException) { return new IrcInteractionsApiResponse { Ok = false, Error = "Ongeldig antwoord van reactie-API." }; }
    }

    /// <summary>
    /// Same pattern, for the upload reply. UploadImageAsync additionally requires a proxy path.
    /// </summary>
    private async Task<UploadApiResponse> ReadUploadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<UploadApiResponse>(_json, ct).ConfigureAwait(false) ?? new UploadApiResponse { Ok = false, Error = "Leeg antwoord van upload-API." }; }
        catch (JsonException) { return new UploadApiResponse { Ok = false, Error = "Ongeldig antwoord van upload-API." }; }
    }

    /// <summary>
    /// Reader for the main API file's replies: bootstrap, login, guest, profiles, style and logout.
    /// ResolveApiAsync relies on it turning bad bodies into ok false, so a broken candidate is
    /// skipped instead of throwing.
    /// </summary>
    private async Task<DesktopApiResponse> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<DesktopApiResponse>(_json, ct).ConfigureAwait(false)
                ?? new DesktopApiResponse { Ok = false, Error = "Leeg antwoord van NorvoNia." };
        }
        catch (JsonException)
        {
            return new DesktopApiResponse { Ok = false, Error = "Ongeldig antwoord van NorvoNia." };
        }
    }

    /// <summary>
    /// Builds a UserSession from a bootstrap, login or guest reply. Missing sections are replaced
    /// by empty DTOs, so each flag then reads false. The nick defaults to "Gast", and the CSRF
    /// token to an empty string.
    /// </summary>
    private static UserSession Map(DesktopApiResponse payload)
    {
        var session = payload.Session ?? new();
        var irc = payload.Irc ?? new();
        var features = payload.Features ?? new();
        return new UserSession
        {
            IsAuthenticated = session.Authenticated,
            IsGuest = session.Guest,
            Nick = session.Nick ?? "Gast",
            Account = session.Account ?? string.Empty,
            IsVip = session.Vip,
            IsDj = session.Dj,
            IsModerator = session.Moderator,
            IsOwner = session.Owner,
            Csrf = payload.Csrf ?? string.Empty,
            Irc = new IrcBootstrap
            {
                Token = irc.Token ?? string.Empty,
                Nick = irc.Nick ?? session.Nick ?? string.Empty,
                Account = irc.Account ?? session.Account ?? string.Empty,
                WssUrl = irc.WssUrl ?? "wss://irc.chat-bridge.example:8443/irc",
                Channel = irc.Channel ?? "#NorvoNia",
                Subprotocol = irc.Subprotocol ?? "text.ircv3.net",
                ExpiresAt = irc.ExpiresAt,
                AllowAnonymous = irc.AllowAnonymous
            },
            TwitchChannel = string.IsNullOrWhiteSpace(payload.Media?.TwitchChannel) ? "example_channel" : payload.Media!.TwitchChannel!,
            Features = new ClientFeatures
            {
                Uploads = features.Uploads,
                Gifs = features.Gifs,
                Reactions = features.Reactions,
                Formatting = features.Formatting,
                PrivateMessages = features.PrivateMessages,
                Moderation = features.Moderation,
                RequestVoteCards = features.RequestVoteCards
            }
        };
    }

    /// <summary>
    /// Turns a media path from the server into an absolute URL. Empty or whitespace input returns
    /// an empty string rather than a URL. Absolute URLs are kept as given. Bare file names go to
    /// the avatar folder under the site root, paths with a leading slash resolve from the site
    /// root, and other relative paths resolve from the website folder above the API folder.
    /// </summary>
    private string AbsoluteMediaUrl(string? path)
    {
        path = (path ?? string.Empty).Trim();
        if (path.Length == 0) return string.Empty;
        // Leading-slash paths are excluded before the absolute check because on Unix .NET can
        // parse "/x.png" as an absolute file URI, which would be returned unchanged.
        if (!path.StartsWith('/') && Uri.TryCreate(path, UriKind.Absolute, out var absolute)) return absolute.ToString();
        // A bare name with no slash is treated as an avatar file: "a.png" becomes the site root
        // plus "luisteraars/a.png".
        if (!path.Contains('/'))
            return new Uri(new Uri("https://norvonia.nl/"), "luisteraars/" + path).ToString();
        // A leading slash means root-relative: "/img/x.png" becomes the site root plus
        // "img/x.png".
        if (path.StartsWith('/')) return new Uri(new Uri("https://norvonia.nl/"), path.TrimStart('/')).ToString();

        // Takes the folder of the API file: a path "/api/irc_client.php" gives "/api", because the
        // slice stops at the last slash.
        var apiPath = _apiUri.AbsolutePath;
        var folder = apiPath[..Math.Max(0, apiPath.LastIndexOf('/'))];
        // A trailing "/api" is cut off, so "/api" becomes "" and then "/". A path such as
        // "uploads/x.png" then resolves under the host root, while an API in "/site/api/" would
        // give "/site/".
        var website = folder.EndsWith("/api", StringComparison.OrdinalIgnoreCase) ? folder[..^4] : folder;
        if (!website.EndsWith('/')) website += "/";
        // Keeps the API's scheme and host and passes a non-default port through; -1 tells
        // UriBuilder to use the scheme's default port.
        var baseUri = new UriBuilder(_apiUri.Scheme, _apiUri.Host, _apiUri.IsDefaultPort ? -1 : _apiUri.Port, website).Uri;
        return new Uri(baseUri, path.TrimStart('/')).ToString();
    }

    /// <summary>
    /// Creates the vote link for an announced request. When canVote is false, it returns an empty
    /// result with voting disabled and makes no request, though the resolve step still runs first.
    /// </summary>
    public async Task<AdminRequestAnnouncementResult> SendAdminRequestAnnouncementAsync(int requestId, int pollInfoId, bool canVote, string csrf, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);

        // Zonder stemknop maakt de client geen stemkoppeling aan.
        if (!canVote)
        {
            return new AdminRequestAnnouncementResult
            {
                Message = string.Empty,
                VoteEnabled = false,
                PollInfoId = 0,
                VoteArtist = string.Empty,
                VoteTitle = string.Empty
            };
        }

        var endpoint = new Uri(_apiUri, "irc_client_request_vote_link.php");
        // Only the request id and CSRF token are sent. pollInfoId appears only in the debug
        // summary, and the summary text itself states that the server reads the song id.
        using var response = await _http.PostAsJsonAsync(endpoint, new
        {
            request_id = requestId,
            csrf = csrf ?? string.Empty
        }, _json, ct).ConfigureAwait(false);

        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The summary reports only whether a CSRF token is present, never its value.
        DebugHttp("ADMIN REQUEST - STEMKNOP ATOMAIR LIEDID",
              HttpMethod.Post,
              endpoint,
              response,
              raw,
              $"request_id={requestId}; client_song_id={pollInfoId}; server_leest_liedid=JA; csrf={(string.IsNullOrWhiteSpace(csrf) ? "ONTBREEKT" : "AANWEZIG (verborgen)")}");

        AdminRequestAnnouncementResponse? payload = null;
        // Any parse exception is logged when debugging is on and leaves payload null, which the
        // check below reports as a failure.
        try
        {
            payload = JsonSerializer.Deserialize<AdminRequestAnnouncementResponse>(raw, _json);
        }
        catch (Exception ex)
        {
            Debug($"JSON PARSE ERROR (atomic vote link): {ex.GetType().Name}: {ex.Message}");
        }

        // The server's error text is used when present. Otherwise the message is built from the
        // status code and a shortened raw body.
        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
        {
            var message = payload?.Error;
            if (string.IsNullOrWhiteSpace(message))
            {
                // A body longer than 260 characters is cut: a 1000-character reply shows its first
                // 260 characters followed by an ellipsis. A blank body gets a fixed phrase.
                var compact = string.IsNullOrWhiteSpace(raw)
                    ? "lege serverresponse"
                    : raw.Length > 260 ? raw[..260] + "…" : raw;
                message = $"Stemknop-koppeling mislukt (HTTP {(int)response.StatusCode}): {compact}";
            }
            throw new WebsiteApiException(message, (int)response.StatusCode);
        }

        // Without a vote_poll object the poll id reads as 0, and artist and title are empty.
        return new AdminRequestAnnouncementResult
        {
            Message = payload.Message ?? string.Empty,
            VoteEnabled = payload.VoteEnabled,
            PollInfoId = payload.VotePoll?.PollInfoId ?? 0,
            VoteArtist = payload.VotePoll?.Artist ?? string.Empty,
            VoteTitle = payload.VotePoll?.Title ?? string.Empty
        };
    }

    /// <summary>
    /// Marks an admin request as handled by asking the action endpoint to delete it. On success it
    /// returns the deleted id, the affected count and the refreshed queue from the same reply.
    /// </summary>
    public async Task<AdminRequestDeleteResult> CompleteAdminRequestAsync(
        int requestId,
        string csrf,
        CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);

        var endpoint = new Uri(_apiUri, "irc_client_request_action.php");
        using var response = await _http.PostAsJsonAsync(endpoint, new
        {
            action = "delete_request",
            id = requestId,
            csrf
        }, _json, ct).ConfigureAwait(false);

        // The body is read as a string first, so it can go both to the debug dump and to the
        // parser.
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        DebugHttp("ADMIN REQUEST - AFGEHANDELD",
              HttpMethod.Post,
              endpoint,
              response,
              raw,
              $"action=delete_request; id={requestId}; csrf={(string.IsNullOrWhiteSpace(csrf) ? "ONTBREEKT" : "AANWEZIG (verborgen)")}");

        AdminRequestActionResponse? payload = null;
        try
        {
            payload = JsonSerializer.Deserialize<AdminRequestActionResponse>(raw, _json);
        }
        catch (Exception ex)
        {
            Debug($"JSON PARSE ERROR (delete): {ex.GetType().Name}: {ex.Message}");
        }

        // When debugging, every diagnostic field of the parsed reply is logged, so a rejected
        // delete can be traced to the endpoint version and database named in it.
        if (payload is not null)
            Debug($"Parsed delete payload: ok={payload.Ok}; id={payload.Id}; deleted={payload.Deleted}; affected={payload.Affected}; after_exists={payload.AfterExists}; endpoint={payload.EndpointVersion}; database={payload.Database}; count={payload.Count}; error={payload.Error ?? "<geen>"}");
        else
            Debug("Parsed delete payload: <NULL>");

        // Failure messages append the endpoint version, id, affected count and after-exists flag
        // whenever a payload was parsed.
        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
        {
            var details = payload is null
                ? string.Empty
                : $" [endpoint={payload.EndpointVersion}, id={payload.Id}, affected={payload.Affected}, after={payload.AfterExists}]";
            throw new WebsiteApiException(
                (payload?.Error ?? "Verzoekje kon niet worden afgehandeld.") + details,
                (int)response.StatusCode);
        }

        // De client verwijdert alleen lokaal als het endpoint aantoont dat het
        // record echt weg is.
        if (!payload.Deleted || payload.AfterExists)
        {
            // Status 500 is set locally here, because the HTTP reply itself may well have been
            // 2xx.
            throw new WebsiteApiException(
                $"SQL-delete niet bevestigd [endpoint={payload.EndpointVersion}, id={payload.Id}, affected={payload.Affected}, after={payload.AfterExists}]",
                500);
        }

        // Queue positions are numbered from 1 in the order the server sent the rows, so the third
        // item gets position 3.
        var items = payload.Items?.Select((x, index) => new AdminRequestItem
        {
            QueuePosition = index + 1,
            Id = x.Id,
            Name = x.Name ?? string.Empty,
            Artist = x.Artist ?? string.Empty,
            Title = x.Title ?? string.Empty,
            AltArtist = x.AltArtist ?? string.Empty,
            AltTitle = x.AltTitle ?? string.Empty,
            Time = x.Time ?? string.Empty,
            Message = x.Message ?? string.Empty,
            ExtraPoints = x.ExtraPoints,
            SongId = x.SongId
        }).ToArray() ?? Array.Empty<AdminRequestItem>();

        // A blank server message becomes a fixed confirmation text. The count starts at -1 in the
        // DTO, so a reply without a count falls back to the item count: a missing count with 4
        // items gives 4.
        return new AdminRequestDeleteResult
        {
            Message = string.IsNullOrWhiteSpace(payload.Message)
                ? "Verzoekje is afgehandeld."
                : payload.Message,
            EndpointVersion = payload.EndpointVersion ?? string.Empty,
            DeletedId = payload.Id,
            Affected = payload.Affected,
            Queue = new AdminRequestQueueState
            {
                Count = payload.Count >= 0 ? payload.Count : items.Length,
                Items = items
            }
        };
    }

    /// <summary>
    /// Loads the admin request queue. It logs the raw exchange and the parsed summary when
    /// debugging is on.
    /// </summary>
    public async Task<AdminRequestQueueState> GetAdminRequestQueueAsync(CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);

        // A timestamp keeps this request out of caches.
        var endpoint = new Uri(_apiUri.ToString() + $"?action=admin_requests&_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        // A failure here comes from the status, the parse or the ok flag, exactly as in the other
        // admin calls.
        using var response = await _http.GetAsync(endpoint, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        DebugHttp("ADMIN REQUEST - QUEUE OPHALEN",
                  HttpMethod.Get,
                  endpoint,
                  response,
                  raw);

        AdminRequestQueueResponse? payload = null;
        try
        {
            payload = JsonSerializer.Deserialize<AdminRequestQueueResponse>(raw, _json);
        }
        catch (Exception ex)
        {
            Debug($"JSON PARSE ERROR (queue): {ex.GetType().Name}: {ex.Message}");
        }

        // The logged item count is 0 when the items list is missing.
        if (payload is not null)
            Debug($"Parsed queue payload: ok={payload.Ok}; count={payload.Count}; items={payload.Items?.Count ?? 0}; error={payload.Error ?? "<geen>"}");
        else
            Debug("Parsed queue payload: <NULL>");

        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
            throw new WebsiteApiException(payload?.Error ?? "Admin Verzoekjes konden niet worden geladen.", (int)response.StatusCode);

        // Items are numbered from 1 in server order, the same as in CompleteAdminRequestAsync.
        var items = payload.Items?.Select((x, index) => new AdminRequestItem
        {
            QueuePosition = index + 1,
            Id = x.Id,
            Name = x.Name ?? string.Empty,
            Artist = x.Artist ?? string.Empty,
            Title = x.Title ?? string.Empty,
            AltArtist = x.AltArtist ?? string.Empty,
            AltTitle = x.AltTitle ?? string.Empty,
            Time = x.Time ?? string.Empty,
            Message = x.Message ?? string.Empty,
            ExtraPoints = x.ExtraPoints,
            SongId = x.SongId
        }).ToArray() ?? Array.Empty<AdminRequestItem>();

        // The count is passed through as sent. In this DTO it defaults to 0, so a reply without a
        // count reads as 0 even when items are present.
        return new AdminRequestQueueState
        {
            Count = payload.Count,
            Items = items
        };
    }

    /// <summary>
    /// Loads the vote cards for messages newer than the given message id.
    /// </summary>
    public async Task<IReadOnlyList<RequestVoteCardInfo>> GetRequestVoteCardsAsync(int sinceMessageId = 0, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        // A negative id is raised to 0, so -3 asks for all cards, exactly like the default.
        sinceMessageId = Math.Max(0, sinceMessageId);
        var endpoint = new Uri(_apiUri, $"chat/irc_request_vote_cards.php?since={sinceMessageId}");
        using var response = await _http.GetAsync(endpoint, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        RequestVoteCardsResponse? payload = null;
        try
        {
            payload = JsonSerializer.Deserialize<RequestVoteCardsResponse>(raw, _json);
        }
        catch (Exception ex)
        {
            Debug($"JSON PARSE ERROR (request vote cards): {ex.GetType().Name}: {ex.Message}");
        }

        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
            throw new WebsiteApiException(payload?.Error ?? "Stemkaarten konden niet worden geladen.", (int)response.StatusCode);

        // A card whose points are 0 or below is shown with 500 points; 300 stays 300. A missing
        // list gives an empty array.
        return payload.Items?.Select(x => new RequestVoteCardInfo
        {
            MessageId = x.MessageId,
            RequestId = x.RequestId,
            PollInfoId = x.PollInfoId,
            Artist = x.Artist ?? string.Empty,
            Title = x.Title ?? string.Empty,
            Points = x.Points > 0 ? x.Points : 500,
            TotalPoints = x.TotalPoints,
            UserVoted = x.UserVoted,
            CanVote = x.CanVote,
            CreatedAt = x.CreatedAt ?? string.Empty
        }).ToArray() ?? Array.Empty<RequestVoteCardInfo>();
    }

    /// <summary>
    /// Casts a vote on one request card. The body is built with JsonContent.Create, not with _json,
    /// and the CSRF token goes in the header only when present.
    /// </summary>
    public async Task<RequestVoteCastResult> CastRequestVoteAsync(int messageId, string csrf, CancellationToken ct = default)
    {
        await EnsureApiResolvedAsync(ct).ConfigureAwait(false);
        var endpoint = new Uri(_apiUri, "chat/irc_request_vote_cast.php");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new { message_id = messageId })
        };
        if (!string.IsNullOrWhiteSpace(csrf))
            request.Headers.TryAddWithoutValidation("X-RD-CSRF", csrf);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        RequestVoteCastResponse? payload = null;
        try
        {
            payload = JsonSerializer.Deserialize<RequestVoteCastResponse>(raw, _json);
        }
        catch (Exception ex)
        {
            Debug($"JSON PARSE ERROR (request vote): {ex.GetType().Name}: {ex.Message}");
        }

        if (!response.IsSuccessStatusCode || payload is null || !payload.Ok)
            throw new WebsiteApiException(payload?.Error ?? "Stemmen op het verzoeknummer is mislukt.", (int)response.StatusCode);

        // All fields come from the server reply. Missing artist or title become empty strings.
        return new RequestVoteCastResult
        {
            MessageId = payload.MessageId,
            PollInfoId = payload.PollInfoId,
            Points = payload.Points,
            TotalPoints = payload.TotalPoints,
            Artist = payload.Artist ?? string.Empty,
            Title = payload.Title ?? string.Empty
        };
    }

    /// <summary>
    /// Releases the HttpClient and then its handler. After this, any further request fails with
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _handler.Dispose();
    }

    /// <summary>
    /// Reply shape for the live-DJ action, read only by GetLiveDjAsync.
    /// </summary>
    private sealed class LiveDjResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("live")] public bool Live { get; init; }
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
    }

    /// <summary>
    /// Reply shape for the vote-card list; Items is null when the server omits the list.
    /// </summary>
    private sealed class RequestVoteCardsResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("items")] public List<RequestVoteCardDto>? Items { get; init; }
    }

    /// <summary>
    /// One vote card. The keys are the server's own names, such as artiest, titel and stemmen24,
    /// mapped to English properties.
    /// </summary>
    private sealed class RequestVoteCardDto
    {
        [JsonPropertyName("message_id")] public int MessageId { get; init; }
        [JsonPropertyName("request_id")] public int RequestId { get; init; }
        [JsonPropertyName("pollinfoid")] public int PollInfoId { get; init; }
        [JsonPropertyName("artiest")] public string? Artist { get; init; }
        [JsonPropertyName("titel")] public string? Title { get; init; }
        [JsonPropertyName("points")] public int Points { get; init; }
        /// <summary>
        /// The stemmen24 key is surfaced as TotalPoints, both here and in the cast reply.
        /// </summary>
        [JsonPropertyName("stemmen24")] public int TotalPoints { get; init; }
        [JsonPropertyName("user_voted")] public bool UserVoted { get; init; }
        [JsonPropertyName("can_vote")] public bool CanVote { get; init; }
        [JsonPropertyName("created_at")] public string? CreatedAt { get; init; }
    }

    /// <summary>
    /// Reply to a vote cast. It echoes the card, the points just given and the new total.
    /// </summary>
    private sealed class RequestVoteCastResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("message_id")] public int MessageId { get; init; }
        [JsonPropertyName("pollinfoid")] public int PollInfoId { get; init; }
        [JsonPropertyName("points")] public int Points { get; init; }
        [JsonPropertyName("stemmen24")] public int TotalPoints { get; init; }
        [JsonPropertyName("artiest")] public string? Artist { get; init; }
        [JsonPropertyName("titel")] public string? Title { get; init; }
    }
    /// <summary>
    /// Reply to the vote-link request. MessageId is read from the reply but not copied into the
    /// result.
    /// </summary>
    private sealed class AdminRequestAnnouncementResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("message_id")] public int MessageId { get; init; }
        [JsonPropertyName("vote_enabled")] public bool VoteEnabled { get; init; }
        [JsonPropertyName("vote_poll")] public AdminRequestVotePollDto? VotePoll { get; init; }
    }

    private sealed class AdminRequestVotePollDto
    {
        [JsonPropertyName("pollinfoid")] public int PollInfoId { get; init; }
        [JsonPropertyName("artiest")] public string? Artist { get; init; }
        [JsonPropertyName("titel")] public string? Title { get; init; }
    }

    /// <summary>
    /// Reply to the delete action. Deleted, AfterExists and Affected back the confirmation check in
    /// CompleteAdminRequestAsync.
    /// </summary>
    private sealed class AdminRequestActionResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("id")] public int Id { get; init; }
        [JsonPropertyName("deleted")] public bool Deleted { get; init; }
        [JsonPropertyName("affected")] public int Affected { get; init; }
        [JsonPropertyName("after_exists")] public bool AfterExists { get; init; }
        [JsonPropertyName("endpoint_version")] public string? EndpointVersion { get; init; }
        [JsonPropertyName("database")] public string? Database { get; init; }
        /// <summary>
        /// The -1 initial value marks a missing count, which CompleteAdminRequestAsync replaces
        /// with the number of items.
        /// </summary>
        [JsonPropertyName("count")] public int Count { get; init; } = -1;
        [JsonPropertyName("items")] public List<AdminRequestItemDto>? Items { get; init; }
    }

    /// <summary>
    /// Queue reply. Unlike the delete reply, a missing count stays at the int default of 0.
    /// </summary>
    private sealed class AdminRequestQueueResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("count")] public int Count { get; init; }
        [JsonPropertyName("items")] public List<AdminRequestItemDto>? Items { get; init; }
    }

    /// <summary>
    /// One queued request, shared by the queue and delete replies.
    /// </summary>
    private sealed class AdminRequestItemDto
    {
        [JsonPropertyName("id")] public int Id { get; init; }
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("artist")] public string? Artist { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("alt_artist")] public string? AltArtist { get; init; }
        [JsonPropertyName("alt_title")] public string? AltTitle { get; init; }
        [JsonPropertyName("time")] public string? Time { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("extra_points")] public int ExtraPoints { get; init; }
        [JsonPropertyName("song_id")] public int SongId { get; init; }
    }

    /// <summary>
    /// Chart list reply; the rows sit under the "data" key.
    /// </summary>
    private sealed class Top1000ListResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("data")] public List<Top1000TrackDto>? Data { get; init; }
    }

    /// <summary>
    /// One chart row. The keys pos and move map to Position and Movement.
    /// </summary>
    private sealed class Top1000TrackDto
    {
        [JsonPropertyName("id")] public int Id { get; init; }
        [JsonPropertyName("pos")] public int Position { get; init; }
        [JsonPropertyName("artist")] public string? Artist { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("points")] public int Points { get; init; }
        [JsonPropertyName("move")] public string? Movement { get; init; }
    }

    /// <summary>
    /// Vote-status reply; the data member is required by GetTop1000VoteStatusAsync.
    /// </summary>
    private sealed class Top1000VoteStatusResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("data")] public Top1000VoteStatusDto? Data { get; init; }
    }

    /// <summary>
    /// Each nested section may be missing, and the mapping then falls back to the requested id or
    /// to zero.
    /// </summary>
    private sealed class Top1000VoteStatusDto
    {
        [JsonPropertyName("logged_in")] public bool LoggedIn { get; init; }
        [JsonPropertyName("ranking_hidden")] public bool RankingHidden { get; init; }
        [JsonPropertyName("track")] public Top1000VoteTrackDto? Track { get; init; }
        [JsonPropertyName("user")] public Top1000VoteUserDto? User { get; init; }
        [JsonPropertyName("limits")] public Top1000VoteLimitsDto? Limits { get; init; }
    }

    private sealed class Top1000VoteTrackDto
    {
        [JsonPropertyName("id")] public int Id { get; init; }
        [JsonPropertyName("artist")] public string? Artist { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        /// <summary>
        /// Nullable so an absent points value can be told apart from zero; the mapping turns
        /// absence into 0.
        /// </summary>
        [JsonPropertyName("points")] public int? Points { get; init; }
    }

    /// <summary>
    /// Also reused inside the vote result to carry the new balance.
    /// </summary>
    private sealed class Top1000VoteUserDto
    {
        [JsonPropertyName("balance")] public int Balance { get; init; }
    }

    /// <summary>
    /// Daily vote limits, each read as 0 when the section is absent.
    /// </summary>
    private sealed class Top1000VoteLimitsDto
    {
        [JsonPropertyName("max_per_vote")] public int MaxPerVote { get; init; }
        [JsonPropertyName("max_per_track_day")] public int MaxPerTrackDay { get; init; }
        [JsonPropertyName("already_today")] public int AlreadyToday { get; init; }
        [JsonPropertyName("remaining_today")] public int RemainingToday { get; init; }
    }

    /// <summary>
    /// Vote result reply; a missing data section gives the default message and a balance of 0.
    /// </summary>
    private sealed class Top1000VoteResultResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("data")] public Top1000VoteResultDto? Data { get; init; }
    }

    private sealed class Top1000VoteResultDto
    {
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("user")] public Top1000VoteUserDto? User { get; init; }
    }

    /// <summary>
    /// VS reply. It has a message member and no error member, so failures report Message.
    /// </summary>
    private sealed class Top1000VsResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("data")] public Top1000VsDto? Data { get; init; }
    }

    /// <summary>
    /// Left and Right may be absent, and the mapping then leaves the matching result side null.
    /// </summary>
    private sealed class Top1000VsDto
    {
        [JsonPropertyName("enabled")] public bool Enabled { get; init; }
        [JsonPropertyName("settings")] public Top1000VsSettingsDto? Settings { get; init; }
        [JsonPropertyName("left")] public Top1000VsTrackDto? Left { get; init; }
        [JsonPropertyName("right")] public Top1000VsTrackDto? Right { get; init; }
        [JsonPropertyName("logged_in")] public bool LoggedIn { get; init; }
        [JsonPropertyName("balance")] public int Balance { get; init; }
    }

    private sealed class Top1000VsSettingsDto
    {
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("subtitle")] public string? Subtitle { get; init; }
        [JsonPropertyName("points")] public int Points { get; init; }
    }

    private sealed class Top1000VsTrackDto
    {
        [JsonPropertyName("id")] public int Id { get; init; }
        [JsonPropertyName("artist")] public string? Artist { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("year")] public int Year { get; init; }
        [JsonPropertyName("section")] public string? Section { get; init; }
    }

    /// <summary>
    /// VS vote reply. The balance sits at top level here, not under a user section.
    /// </summary>
    private sealed class Top1000VsVoteResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("balance")] public int Balance { get; init; }
    }

    /// <summary>
    /// Request-box status reply, read by ReadRequestAsync.
    /// </summary>
    private sealed class RequestApiResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("data")] public RequestStatusDto? Data { get; init; }
    }

    private sealed class RequestStatusDto
    {
        [JsonPropertyName("allowed")] public bool Allowed { get; init; }
        [JsonPropertyName("reason")] public string? Reason { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("hitlist_week_only")] public bool HitlistWeekOnly { get; init; }
        [JsonPropertyName("track_locked")] public bool TrackLocked { get; init; }
        [JsonPropertyName("track")] public RequestTrackDto? Track { get; init; }
        [JsonPropertyName("queue")] public RequestQueueDto? Queue { get; init; }
        [JsonPropertyName("user")] public RequestUserDto? User { get; init; }
        [JsonPropertyName("limits")] public RequestLimitsDto? Limits { get; init; }
    }

    /// <summary>
    /// Shared by the status reply and the search results.
    /// </summary>
    private sealed class RequestTrackDto
    {
        [JsonPropertyName("id")] public int Id { get; init; }
        [JsonPropertyName("artist")] public string? Artist { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("active")] public bool Active { get; init; }
        /// <summary>
        /// Nullable and copied as is into RequestTrackInfo by the status mapping. Search results
        /// leave it unset.
        /// </summary>
        [JsonPropertyName("points")] public int? Points { get; init; }
    }

    private sealed class RequestQueueDto
    {
        [JsonPropertyName("count")] public int Count { get; init; }
        [JsonPropertyName("limit")] public int Limit { get; init; }
        [JsonPropertyName("full")] public bool Full { get; init; }
    }

    private sealed class RequestUserDto
    {
        [JsonPropertyName("logged_in")] public bool LoggedIn { get; init; }
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("balance")] public int Balance { get; init; }
    }

    private sealed class RequestLimitsDto
    {
        [JsonPropertyName("available_extra_points")] public int AvailableExtraPoints { get; init; }
        [JsonPropertyName("member_bonus")] public int MemberBonus { get; init; }
    }

    /// <summary>
    /// Search reply; the track list sits under data.items.
    /// </summary>
    private sealed class RequestSearchApiResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("data")] public RequestSearchDataDto? Data { get; init; }
    }

    private sealed class RequestSearchDataDto
    {
        [JsonPropertyName("items")] public List<RequestTrackDto>? Items { get; init; }
    }

    /// <summary>
    /// Submission reply; only data.message is used.
    /// </summary>
    private sealed class RequestSubmitApiResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("data")] public RequestSubmitDto? Data { get; init; }
    }

    private sealed class RequestSubmitDto
    {
        [JsonPropertyName("message")] public string? Message { get; init; }
    }

    /// <summary>
    /// GIF proxy reply, including the paging fields for SearchGifsAsync.
    /// </summary>
    private sealed class GifApiResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("items")] public List<GifDto>? Items { get; init; }
        /// <summary>
        /// Nullable and passed through unchanged, so the result can have no next offset.
        /// </summary>
        [JsonPropertyName("next_offset")] public int? NextOffset { get; init; }
        [JsonPropertyName("has_more")] public bool HasMore { get; init; }
    }

    /// <summary>
    /// One GIF. Entries lacking either URL are filtered out by SearchGifsAsync.
    /// </summary>
    private sealed class GifDto
    {
        [JsonPropertyName("id")] public string? Id { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("preview_url")] public string? PreviewUrl { get; init; }
        [JsonPropertyName("url")] public string? Url { get; init; }
        [JsonPropertyName("width")] public int Width { get; init; }
        [JsonPropertyName("height")] public int Height { get; init; }
    }

    /// <summary>
    /// Reply shared by the state query and the reaction toggle.
    /// </summary>
    private sealed class IrcInteractionsApiResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        /// <summary>
        /// Keyed by the message keys sent in the request; each value holds the redaction flag and
        /// the reactions.
        /// </summary>
        [JsonPropertyName("states")] public Dictionary<string, IrcInteractionStateDto>? States { get; init; }
    }

    private sealed class IrcInteractionStateDto
    {
        [JsonPropertyName("redacted")] public bool Redacted { get; init; }
        /// <summary>
        /// Maps each emoji to a list of strings, copied straight into the result.
        /// </summary>
        [JsonPropertyName("reactions")] public Dictionary<string, List<string>>? Reactions { get; init; }
    }

    /// <summary>
    /// Upload reply; the file section must include a proxy path.
    /// </summary>
    private sealed class UploadApiResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("type")] public string? Type { get; init; }
        [JsonPropertyName("file")] public UploadFileDto? File { get; init; }
    }

    private sealed class UploadFileDto
    {
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("mime")] public string? Mime { get; init; }
        [JsonPropertyName("size")] public long Size { get; init; }
        /// <summary>
        /// The only path the client turns into a public URL, so an upload without it is rejected.
        /// </summary>
        [JsonPropertyName("proxy")] public string? Proxy { get; init; }
    }

    /// <summary>
    /// Shared reply shape for the main API file. Bootstrap, login and guest use the session, irc,
    /// features and media sections, profile lookups use profiles, and style saving uses style.
    /// </summary>
    private sealed class DesktopApiResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        /// <summary>
        /// Carried into UserSession.Csrf, which the other calls then send back as a body field or
        /// header.
        /// </summary>
        [JsonPropertyName("csrf")] public string? Csrf { get; init; }
        [JsonPropertyName("session")] public SessionDto? Session { get; init; }
        [JsonPropertyName("irc")] public IrcDto? Irc { get; init; }
        [JsonPropertyName("features")] public FeaturesDto? Features { get; init; }
        [JsonPropertyName("media")] public MediaDto? Media { get; init; }
        /// <summary>
        /// Keyed by nick. FetchUserProfilesAsync falls back to this key when wire_nick is missing.
        /// </summary>
        [JsonPropertyName("profiles")] public Dictionary<string, UserProfileDto>? Profiles { get; init; }
        /// <summary>
        /// Present when the server echoes a saved style; SaveChatStyleAsync otherwise returns the
        /// caller's style.
        /// </summary>
        [JsonPropertyName("style")] public ChatStyleDto? Style { get; init; }
    }

    /// <summary>
    /// Session flags. Each reads false when the server leaves it out or omits the whole section.
    /// </summary>
    private sealed class SessionDto
    {
        [JsonPropertyName("authenticated")] public bool Authenticated { get; init; }
        [JsonPropertyName("guest")] public bool Guest { get; init; }
        [JsonPropertyName("nick")] public string? Nick { get; init; }
        [JsonPropertyName("account")] public string? Account { get; init; }
        [JsonPropertyName("vip")] public bool Vip { get; init; }
        [JsonPropertyName("dj")] public bool Dj { get; init; }
        [JsonPropertyName("moderator")] public bool Moderator { get; init; }
        [JsonPropertyName("owner")] public bool Owner { get; init; }
    }

    /// <summary>
    /// IRC connection data for the session. Missing values are filled in by Map from the session or
    /// from fixed defaults.
    /// </summary>
    private sealed class IrcDto
    {
        [JsonPropertyName("token")] public string? Token { get; init; }
        [JsonPropertyName("nick")] public string? Nick { get; init; }
        [JsonPropertyName("account")] public string? Account { get; init; }
        [JsonPropertyName("wss_url")] public string? WssUrl { get; init; }
        [JsonPropertyName("channel")] public string? Channel { get; init; }
        [JsonPropertyName("subprotocol")] public string? Subprotocol { get; init; }
        /// <summary>
        /// Kept as the raw string the server sends; it is not parsed here.
        /// </summary>
        [JsonPropertyName("expires_at")] public string? ExpiresAt { get; init; }
        [JsonPropertyName("allow_anonymous")] public bool AllowAnonymous { get; init; }
    }

    /// <summary>
    /// Media section; a blank channel is replaced by a default in Map.
    /// </summary>
    private sealed class MediaDto
    {
        [JsonPropertyName("twitch_channel")] public string? TwitchChannel { get; init; }
    }

    /// <summary>
    /// One user profile. Missing strings are filled in by FetchUserProfilesAsync, and the numbers
    /// default to 0.
    /// </summary>
    private sealed class UserProfileDto
    {
        [JsonPropertyName("wire_nick")] public string? WireNick { get; init; }
        [JsonPropertyName("display_name")] public string? DisplayName { get; init; }
        [JsonPropertyName("role_key")] public string? RoleKey { get; init; }
        [JsonPropertyName("dj")] public bool Dj { get; init; }
        [JsonPropertyName("vip")] public bool Vip { get; init; }
        [JsonPropertyName("avatar")] public string? Avatar { get; init; }
        [JsonPropertyName("status_text")] public string? StatusText { get; init; }
        [JsonPropertyName("status_icon")] public string? StatusIcon { get; init; }
        [JsonPropertyName("level")] public int Level { get; init; }
        [JsonPropertyName("chats")] public int Chats { get; init; }
        [JsonPropertyName("requests")] public int Requests { get; init; }
        [JsonPropertyName("rank")] public int Rank { get; init; }
        [JsonPropertyName("rank_total")] public int RankTotal { get; init; }
        [JsonPropertyName("rank_chats")] public int RankChats { get; init; }
        [JsonPropertyName("rank_requests")] public int RankRequests { get; init; }
        [JsonPropertyName("style")] public ChatStyleDto? Style { get; init; }
    }

    /// <summary>
    /// Leaderboard reply; the type echoed here wins over the requested type.
    /// </summary>
    private sealed class ChatLeaderboardResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("type")] public string? Type { get; init; }
        [JsonPropertyName("limit")] public int Limit { get; init; }
        [JsonPropertyName("has_more")] public bool HasMore { get; init; }
        [JsonPropertyName("items")] public List<ChatLeaderboardItemDto>? Items { get; init; }
    }

    /// <summary>
    /// One leaderboard row. The avatar path is made absolute by AbsoluteMediaUrl.
    /// </summary>
    private sealed class ChatLeaderboardItemDto
    {
        [JsonPropertyName("rank")] public int Rank { get; init; }
        [JsonPropertyName("user_id")] public int UserId { get; init; }
        [JsonPropertyName("username")] public string? Username { get; init; }
        [JsonPropertyName("chats")] public int Chats { get; init; }
        [JsonPropertyName("requests")] public int Requests { get; init; }
        [JsonPropertyName("total_score")] public int TotalScore { get; init; }
        [JsonPropertyName("metric_value")] public int MetricValue { get; init; }
        [JsonPropertyName("metric_label")] public string? MetricLabel { get; init; }
        [JsonPropertyName("level")] public int Level { get; init; }
        [JsonPropertyName("dj")] public bool Dj { get; init; }
        [JsonPropertyName("vip")] public bool Vip { get; init; }
        [JsonPropertyName("avatar")] public string? Avatar { get; init; }
    }

    /// <summary>
    /// Style shape shared by profiles and the style-save reply. The mappings supply a default
    /// colour and font when these are missing.
    /// </summary>
    private sealed class ChatStyleDto
    {
        [JsonPropertyName("color")] public string? Color { get; init; }
        [JsonPropertyName("bold")] public bool Bold { get; init; }
        [JsonPropertyName("italic")] public bool Italic { get; init; }
        [JsonPropertyName("font")] public string? Font { get; init; }
    }

    /// <summary>
    /// Feature switches from the session reply. Any switch the server omits reads as false.
    /// </summary>
    private sealed class FeaturesDto
    {
        [JsonPropertyName("uploads")] public bool Uploads { get; init; }
        [JsonPropertyName("gifs")] public bool Gifs { get; init; }
        [JsonPropertyName("reactions")] public bool Reactions { get; init; }
        [JsonPropertyName("formatting")] public bool Formatting { get; init; }
        [JsonPropertyName("private_messages")] public bool PrivateMessages { get; init; }
        [JsonPropertyName("moderation")] public bool Moderation { get; init; }
        [JsonPropertyName("request_vote_cards")] public bool RequestVoteCards { get; init; }
    }
}
