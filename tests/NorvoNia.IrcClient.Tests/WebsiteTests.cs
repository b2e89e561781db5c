/*
 * Integration tests for WebsiteApiClient against StandInServer, covering accounts, profiles, Top
 * 1000 votes, song requests and media. Each class derives from StandInTest, so logins go through
 * LoginAsync and those clients are disposed after the test. A few cases use a bare client in a
 * using block when no login is needed or the login should fail. Most cases check both the result a
 * call returns and the change seen by a later read. Refusals are checked through
 * WebsiteApiException and its StatusCode.
 */
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;
using Xunit;

namespace NorvoNia.IrcClient.Tests;

public class AccountTests : StandInTest
{
    [Fact]
    public async Task LoginGivesRolesCsrfAndAnIrcTokenAndAWrongPasswordTheServersMessage()
    {
        // Each staff account passes its own password. The default password in LoginAsync serves
        // Sam, Vera and Lotte.
        var (_, dj) = await LoginAsync("DjMarco", "draaien123");
        Assert.True(dj.IsAuthenticated && dj.IsDj && !dj.IsOwner && !dj.IsGuest);
        Assert.NotEmpty(dj.Csrf);
        Assert.NotEmpty(dj.Irc.Token);
        // For this account the IRC nick is the account name with _client appended, while Account
        // keeps the bare name.
        Assert.Equal(("DjMarco_client", "DjMarco"), (dj.Irc.Nick, dj.Irc.Account));
        var (_, owner) = await LoginAsync("Nora", "eigenaar123");
        Assert.True(owner.IsOwner && !owner.IsDj);

        // A plain client is used because this login is expected to fail.
        using var api = new WebsiteApiClient();
        var error = await Assert.ThrowsAsync<WebsiteApiException>(() => api.LoginAsync("Sam", "fout", false));
        // The exception carries the server's message text and the HTTP status, here 401.
        Assert.Equal(("Onjuiste gebruikersnaam of wachtwoord.", 401), (error.Message, error.StatusCode));
    }

    [Fact]
    public async Task RememberedCookiesRestoreTheSessionUntilLogout()
    {
        // The login uses remember: true, and ExportCookies copies the resulting cookies out so a
        // second client can import them.
        var (api, _) = await LoginAsync("Lotte", remember: true);
        var cookies = api.ExportCookies();
        using var restored = new WebsiteApiClient();
        restored.ImportCookies(cookies);
        var session = await restored.BootstrapAsync();
        Assert.True(session!.IsAuthenticated);
        Assert.Equal("Lotte", session.Account);

        // After logout the restoring client is anonymous. So is a third client given the same
        // exported cookies, which shows the session ended on the server and not only in local
        // cookies.
        await restored.LogoutAsync();
        Assert.False((await restored.BootstrapAsync())!.IsAuthenticated);
        using var again = new WebsiteApiClient();
        again.ImportCookies(cookies);
        Assert.False((await again.BootstrapAsync())!.IsAuthenticated);
    }
}

public class ProfileTests : StandInTest
{
    [Fact]
    public async Task LeaderboardIsOrderedByTheChosenType()
    {
        using var api = new WebsiteApiClient();
        // Each leaderboard type is paired with the entry field it should sort by.
        foreach (var (type, metric) in new (string, Func<ChatLeaderboardEntry, int>)[] { ("chats", e => e.Chats), ("requests", e => e.Requests), ("total", e => e.TotalScore) })
        {
            var board = await api.GetChatLeaderboardAsync(type);
            Assert.Equal(type, board.Type);
            Assert.True(board.Items.Count > 2);
            // Items must be in descending order of that field, and MetricValue must mirror it: for
            // requests, MetricValue equals Requests.
            Assert.Equal(board.Items.Select(metric).OrderDescending(), board.Items.Select(metric));
            Assert.Equal(board.Items.Select(metric), board.Items.Select(e => e.MetricValue));
        }
    }

    [Fact]
    public async Task SavedChatStyleShowsInTheProfile()
    {
        var (api, session) = await LoginAsync("Vera");
        // Italic is not set and must come back false. The colour is given in upper case and must
        // come back unchanged.
        await api.SaveChatStyleAsync(new ChatStyleInfo { Color = "#AA3300", Bold = true, Font = "Georgia" }, session.Csrf);
        // Profiles are fetched by IRC nick, and the result is a dictionary keyed by that nick.
        var style = (await api.FetchUserProfilesAsync([session.Irc.Nick], session.Csrf))[session.Irc.Nick].Style;
        Assert.Equal(("#AA3300", true, false, "Georgia"), (style.Color, style.Bold, style.Italic, style.Font));
    }
}

public class Top1000Tests : StandInTest
{
    [Fact]
    public async Task VotesMoveBalanceAndPointsAndPastTheLimitsAreRefused()
    {
        var (api, session) = await LoginAsync("Vera");
        // Asking for three entries must give positions 1 to 3 in descending points.
        var top = await api.GetTop1000Async(3);
        Assert.Equal([1, 2, 3], top.Select(t => t.Position));
        Assert.Equal(top.Select(t => t.Points).OrderDescending(), top.Select(t => t.Points));

        var track = top[2];
        var before = await api.GetTop1000VoteStatusAsync(track.Id);
        Assert.Equal((true, track.Points), (before.LoggedIn, before.Track.Points));
        // One vote at the per-vote maximum lowers the balance by that amount, raises the track's
        // points by it, and shrinks today's allowance by it. With MaxPerVote 10 and Balance 100,
        // result.Balance is 90.
        var result = await api.VoteTop1000Async(track.Id, before.MaxPerVote, session.Csrf);
        var after = await api.GetTop1000VoteStatusAsync(track.Id);
        Assert.Equal(before.Balance - before.MaxPerVote, result.Balance);
        Assert.Equal((result.Balance, before.Track.Points + before.MaxPerVote), (after.Balance, after.Track.Points));
        Assert.Equal(before.RemainingToday - before.MaxPerVote, after.RemainingToday);

        // One point over the per-vote maximum is refused.
        await Assert.ThrowsAsync<WebsiteApiException>(() => api.VoteTop1000Async(track.Id, before.MaxPerVote + 1, session.Csrf));
        // Spends the daily allowance in maximum-sized votes until less than one full vote is left.
        while ((await api.GetTop1000VoteStatusAsync(track.Id)).RemainingToday >= before.MaxPerVote)
            await api.VoteTop1000Async(track.Id, before.MaxPerVote, session.Csrf);
        var last = await api.GetTop1000VoteStatusAsync(track.Id);
        // With too little allowance left the vote is refused, and neither the balance nor the
        // points change.
        await Assert.ThrowsAsync<WebsiteApiException>(() => api.VoteTop1000Async(track.Id, before.MaxPerVote, session.Csrf));
        var unchanged = await api.GetTop1000VoteStatusAsync(track.Id);
        Assert.Equal((last.Balance, last.Track.Points), (unchanged.Balance, unchanged.Track.Points));
    }

    [Fact]
    public async Task VsVoteGivesTheChosenTrackTheSettingsPoints()
    {
        var (api, session) = await LoginAsync("Vera");
        // The VS pair must offer two distinct tracks and a positive Points amount.
        var vs = await api.GetTop1000VsAsync();
        Assert.True(vs.LoggedIn && vs.Points > 0);
        Assert.NotEqual(vs.Left!.Id, vs.Right!.Id);
        var before = (await api.GetTop1000VoteStatusAsync(vs.Right.Id)).Track.Points;
        var result = await api.VoteTop1000VsAsync(vs.Right.Id, session.Csrf);
        // A VS vote leaves the balance as it was shown before and adds exactly vs.Points to the
        // chosen track.
        Assert.Equal(vs.Balance, result.Balance);
        Assert.Equal(before + vs.Points, (await api.GetTop1000VoteStatusAsync(vs.Right.Id)).Track.Points);
    }
}

public class RequestTests : StandInTest
{
    [Fact]
    public async Task RequestReachesStaffGetsOneVotePerAccountAndIsCompleted()
    {
        var (member, m) = await LoginAsync("Sam");
        var (staff, s) = await LoginAsync("Mila", "modereren123");
        // The last of the first ten Top 1000 tracks is the one requested, and the search by title
        // must find it.
        var song = (await member.GetTop1000Async(10))[^1];
        Assert.Contains(await member.SearchRequestTracksAsync(song.Title, "title"), t => t.Id == song.Id);
        var status = await member.GetRequestStatusAsync(song.Id);
        Assert.True(status.Allowed && status.UserLoggedIn);
        Assert.Equal(song.Id, status.Track!.Id);

        await member.SubmitRequestAsync(new RequestSubmitData { Name = "Sam", Message = "voor mijn moeder", TrackId = song.Id, ExtraPoints = 10 }, m.Csrf);
        // Once requested, the track reports as locked.
        Assert.True((await member.GetRequestStatusAsync(song.Id)).TrackLocked);
        // The admin queue answers 403 to a member. The staff account must see the request with its
        // message and extra points.
        Assert.Equal(403, (await Assert.ThrowsAsync<WebsiteApiException>(() => member.GetAdminRequestQueueAsync())).StatusCode);
        var item = Assert.Single((await staff.GetAdminRequestQueueAsync()).Items, i => i.SongId == song.Id);
        Assert.Equal(("voor mijn moeder", 10), (item.Message, item.ExtraPoints));

        // Announcing with voting on returns a link whose PollInfoId is the song id, and this
        // produces a vote card for members.
        var link = await staff.SendAdminRequestAnnouncementAsync(item.Id, song.Id, true, s.Csrf);
        Assert.Equal((true, song.Id), (link.VoteEnabled, link.PollInfoId));
        var card = Assert.Single(await member.GetRequestVoteCardsAsync(), c => c.RequestId == item.Id);
        Assert.True(card.CanVote);
        var vote = await member.CastRequestVoteAsync(card.MessageId, m.Csrf);
        // A vote adds the card's Points both to the card's total and to the track's Top 1000
        // points. A second vote from the same account gets 409.
        Assert.Equal(card.TotalPoints + card.Points, vote.TotalPoints);
        Assert.Equal(song.Points + card.Points, (await member.GetTop1000VoteStatusAsync(song.Id)).Track.Points);
        Assert.Equal(409, (await Assert.ThrowsAsync<WebsiteApiException>(() => member.CastRequestVoteAsync(card.MessageId, m.Csrf))).StatusCode);

        // Completing a request returns the deleted id and removes the item from the queue.
        var done = await staff.CompleteAdminRequestAsync(item.Id, s.Csrf);
        Assert.Equal(item.Id, done.DeletedId);
        Assert.DoesNotContain((await staff.GetAdminRequestQueueAsync()).Items, i => i.Id == item.Id);
    }
}

public class MediaTests : StandInTest
{
    [Fact]
    public async Task GifSearchPagesThroughItsMatches()
    {
        using var api = new WebsiteApiClient();
        var ids = new List<string>();
        var pages = 0;
        // Pages from offset 0 by following NextOffset until HasMore is false. pages counts the
        // requests made, and the empty query must need more than one.
        for (int? offset = 0; offset is not null; pages++)
        {
            var page = await api.SearchGifsAsync("", offset.Value);
            ids.AddRange(page.Items.Select(g => g.Id));
            offset = page.HasMore ? page.NextOffset : null;
        }
        Assert.True(pages > 1);
        // No id may repeat across pages, so the pages must not overlap.
        Assert.Equal(ids.Distinct(), ids);
        var dans = await api.SearchGifsAsync("dans");
        Assert.NotEmpty(dans.Items);
        // A query filters on the title, without regard to case.
        Assert.All(dans.Items, g => Assert.Contains("dans", g.Title, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task UploadedImageDownloadsAsTheSameBytesAndOtherHostsAreRefused()
    {
        var (api, session) = await LoginAsync("Sam");
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // The content is 300 bytes counting from 0 to 255 and then wrapping to run 0 to 43.
        var bytes = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        await File.WriteAllBytesAsync(path, bytes);
        var upload = await api.UploadImageAsync(path, session.Csrf);
        // The download from the returned PublicUrl must match the upload byte for byte.
        Assert.Equal(bytes, await api.DownloadMediaAsync(upload.PublicUrl));
        // A URL on another host is refused with 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<WebsiteApiException>(() => api.DownloadMediaAsync("https://example.com/plaatje.png"))).StatusCode);
    }

    [Fact]
    public async Task ReactionToggleAddsAndRemovesTheAccountName()
    {
        var (api, session) = await LoginAsync("Lotte");
        // A new random key keeps this test's reactions apart from any earlier run.
        var key = "nv-" + Guid.NewGuid().ToString("N");
        // The first toggle adds the account name under the emoji. The second removes it, and an
        // emoji with no names left disappears from Reactions entirely.
        await api.ToggleIrcReactionAsync(key, "👍", session.Csrf);
        Assert.Equal(["Lotte"], (await api.GetIrcInteractionStatesAsync([key], session.Csrf))[key].Reactions["👍"]);
        await api.ToggleIrcReactionAsync(key, "👍", session.Csrf);
        Assert.False((await api.GetIrcInteractionStatesAsync([key], session.Csrf))[key].Reactions.ContainsKey("👍"));
    }
}
