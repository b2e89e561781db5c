/*
 * End-to-end xUnit tests for the IRC client and the website API. Each test makes account peers by
 * logging in and guest peers by taking a guest session. It then acts through a peer's Irc service
 * or Api and waits for the events, user lists or raw protocol lines it expects. To show that
 * something did not arrive, a test first waits for a later message from the same source and only
 * then checks Saw, so a wrongly delivered line would already have come in.
 */
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;
using Xunit;

namespace NorvoNia.IrcClient.Tests;

// The IRC tests share the one channel, so they run one after another.
[Collection("irc")]
public class ChannelTests : StandInTest
{
    [Fact]
    public async Task AccountAndGuestJoinAndSeeEachOther()
    {
        var api = Own(new WebsiteApiClient());
        var session = await api.GuestAsync("Bezoeker1");
        // A guest session counts as signed in for the site but joins IRC anonymously, which is why
        // it carries no token.
        Assert.True(session.IsAuthenticated && session.IsGuest && session.Irc.AllowAnonymous);
        Assert.Empty(session.Irc.Token);
        var guest = await ConnectAsync(api, session);
        var sam = await AccountPeerAsync("Sam");

        // Each side must see the other: the account user appears under the nick Sam_client with
        // the account name Sam attached, while the guest's nick is the name it chose.
        await guest.WaitUsersAsync(u => u.Any(x => x.Nick == "Sam_client" && x.Account == "Sam"));
        await sam.WaitUsersAsync(u => u.Any(x => x.Nick == "Bezoeker1"));
        // The server's capability list came over a continuation line, and SASL still signed Sam in.
        Assert.True(sam.Saw<Line>(l => l.Text.Contains(" CAP * LS * :")));
    }

    [Fact]
    public async Task ChannelMessagesAndActionsReachOthersWithTheirKeyAndEchoBack()
    {
        var sam = await AccountPeerAsync("Sam");
        var guest = await GuestPeerAsync("Bezoeker2");
        await sam.Irc.SendMessageAsync("hallo allemaal");
        var received = await guest.WaitAsync<IrcChatMessage>(m => m.Text == "hallo allemaal");
        var echo = await sam.WaitAsync<IrcChatMessage>(m => m.Text == "hallo allemaal");
        Assert.Equal(("Sam_client", false), (received.Nick, received.IsAction));
        // A message from someone else must not carry "rd-" in its key, and the sender's echo must
        // carry the same key, so both copies can be matched as one message.
        Assert.DoesNotContain("rd-", received.MessageKey);
        Assert.Equal(received.MessageKey, echo.MessageKey);

        // /me becomes an action: others get the text without the command and with IsAction set,
        // and the sender's echo has the same key.
        await guest.Irc.SendMessageAsync("/me zwaait");
        var action = await sam.WaitAsync<IrcChatMessage>(m => m.Text == "zwaait");
        Assert.Equal(("Bezoeker2", true), (action.Nick, action.IsAction));
        await guest.WaitAsync<IrcChatMessage>(m => m.IsAction && m.MessageKey == action.MessageKey);
        // A slash command such as /join is not sent as chat; SendMessageAsync throws instead.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sam.Irc.SendMessageAsync("/join #x"));
    }

    [Fact]
    public async Task PrivateMessageReachesOnlyItsPeer()
    {
        var from = await GuestPeerAsync("Bezoeker3");
        var to = await GuestPeerAsync("Bezoeker4");
        var other = await GuestPeerAsync("Bezoeker5");
        await from.Irc.SendPrivateMessageAsync(to.Nick, "psst");
        var received = await to.WaitAsync<IrcPrivateMessage>(m => m.Text == "psst");
        // The receiver sees the sender as its peer and the message as incoming, while the sender's
        // own copy is outgoing with the receiver as peer.
        Assert.Equal((from.Nick, false), (received.PeerNick, received.IsOutgoing));
        await from.WaitAsync<IrcPrivateMessage>(m => m.Text == "psst" && m.IsOutgoing && m.PeerNick == to.Nick);

        // The third guest must get this later channel message before the check, so a misrouted
        // "psst" would already be in its lines.
        await from.Irc.SendMessageAsync("klaar");
        await other.WaitAsync<IrcChatMessage>(m => m.Text == "klaar");
        Assert.False(other.Saw<Line>(l => l.Text.Contains("psst")));
    }

    [Fact]
    public async Task WrongTokenFailsAuthentication()
    {
        var (api, session) = await LoginAsync("Vera");
        // Nick, account and WebSocket address come from a real login and only the token is wrong,
        // so the failure can come only from the token check.
        var wrong = new UserSession { Irc = new IrcBootstrap { Token = "onjuist", Nick = session.Irc.Nick, Account = session.Irc.Account, WssUrl = session.Irc.WssUrl } };
        var end = Assert.IsType<IrcConnectionStatus>(await JoinAsync(Own(new Peer(api, wrong))));
        Assert.Equal(IrcConnectionState.Error, end.State);
        Assert.Contains("authenticatie is mislukt", end.Message);
    }

    [Fact]
    public async Task NickInUseEndsTheJoinWithTheServersReason()
    {
        var first = await AccountPeerAsync("Lotte");
        var (api, session) = await LoginAsync("Lotte");
        var second = Own(new Peer(api, session));
        // The second login of Lotte asks for the nick the first peer already holds, so the join
        // must end in Error with the server's reason quoting that nick.
        await second.Irc.StartAsync(session.Irc, async ct => (await api.BootstrapAsync(ct))?.Irc);
        var end = await second.WaitAsync<IrcConnectionStatus>(s => s.State == IrcConnectionState.Error);
        Assert.Contains($"'{first.Nick}' kan niet worden gebruikt: Deze naam is al in gebruik", end.Message);
    }

    [Fact]
    public async Task ProfilesCountTheChatsJustSent()
    {
        var mila = await AccountPeerAsync("Mila", "modereren123");
        // Profiles are read by nick through the site API, with the session's CSRF token.
        async Task<int> ChatsAsync() => (await mila.Api.FetchUserProfilesAsync([mila.Nick], mila.Session.Csrf))[mila.Nick].Chats;
        var before = await ChatsAsync();
        await mila.Irc.SendMessageAsync("een");
        await mila.Irc.SendMessageAsync("twee");
        // Waiting for the echo of the last line means both messages went through the server before
        // the count is read again; the count is compared with its earlier value because the
        // account's state carries over between tests.
        await mila.WaitAsync<IrcChatMessage>(m => m.Text == "twee");
        Assert.Equal(before + 2, await ChatsAsync());
    }

    [Fact]
    public async Task LiveDjIsLiveWhileTheDjIsInTheChannel()
    {
        var listener = await GuestPeerAsync("Bezoeker6");
        var dj = await AccountPeerAsync("DjMarco", "draaien123");
        var live = await listener.Api.GetLiveDjAsync();
        Assert.Equal((true, "DjMarco"), (live!.IsLive, live.Name));

        // The mark is taken before StopAsync so the wait only accepts a user list from after the
        // DJ left.
        var mark = listener.Mark;
        await dj.Irc.StopAsync();
        await listener.WaitUsersAsync(u => u.All(x => x.Nick != dj.Nick), mark);
        Assert.False((await listener.Api.GetLiveDjAsync())!.IsLive);
    }
}

[Collection("irc")]
public class ModerationTests : StandInTest
{
    /// <summary>
    /// A nick missing from the list gives "?", which matches no expected prefix, not even the empty
    /// one of a plain user.
    /// </summary>
    private static string PrefixOf(IReadOnlyList<IrcUserInfo> users, string nick) => users.FirstOrDefault(u => u.Nick == nick)?.Prefix ?? "?";

    private Task<Peer> DjAsync() => AccountPeerAsync("DjMarco", "draaien123");

    [Fact]
    public async Task DjGivesAndTakesOperatorAndVoice()
    {
        var dj = await DjAsync();
        var guest = await GuestPeerAsync("Luisteraar1");
        // Each change is checked in turn on the guest's view: operator gives "@", taking it away
        // leaves no prefix, voice gives "+"; the DJ must keep "@" at every step.
        foreach (var (change, prefix) in new (Func<Task>, string)[]
        {
            (() => dj.Irc.SetOperatorAsync(guest.Nick, true), "@"),
            (() => dj.Irc.SetOperatorAsync(guest.Nick, false), ""),
            (() => dj.Irc.SetVoiceAsync(guest.Nick, true), "+"),
        })
        {
            var mark = guest.Mark;
            await change();
            await guest.WaitUsersAsync(u => PrefixOf(u, guest.Nick) == prefix && PrefixOf(u, dj.Nick) == "@", mark);
        }
    }

    [Fact]
    public async Task TopicModeratedAndInviteOnlyHoldForOthers()
    {
        var dj = await DjAsync();
        var guest = await GuestPeerAsync("Luisteraar2");
        try
        {
            await dj.Irc.SetTopicAsync("Vanavond: de Top 1000");
            await guest.WaitAsync<Topic>(t => t.Text == "Vanavond: de Top 1000");
            await dj.Irc.SetChannelModeAsync('m', true);
            await dj.Irc.SetChannelModeAsync('i', true);
            // Only +i is awaited because it was set last; +m was sent before it, so the channel is
            // already moderated.
            await guest.WaitAsync<Line>(l => l.Text.EndsWith("MODE #NorvoNia +i"));
            await guest.Irc.SendMessageAsync("mag ik iets zeggen?");
            // 404 is the refusal for a line that cannot be sent to the channel, here a voiceless
            // guest in a moderated channel.
            await guest.WaitAsync<Line>(l => l.Text.Contains(" 404 "));

            var api = Own(new WebsiteApiClient());
            var late = Own(new Peer(api, await api.GuestAsync("Laatkomer")));
            // 473 is the refusal to join an invite-only channel.
            Assert.Contains(" 473 ", Assert.IsType<Line>(await JoinAsync(late)).Text);
        }
        finally
        {
            // Both modes are cleared even when an assertion fails, so later tests on the shared
            // channel do not meet a moderated, invite-only channel.
            await dj.Irc.SetChannelModeAsync('m', false);
            await dj.Irc.SetChannelModeAsync('i', false);
        }
        await guest.WaitAsync<Line>(l => l.Text.EndsWith("MODE #NorvoNia -i"));
        await guest.Irc.SendMessageAsync("nu wel");
        await dj.WaitAsync<IrcChatMessage>(m => m.Text == "nu wel");
        // The refused line never reached the DJ, checked after the later line did.
        Assert.False(dj.Saw<IrcChatMessage>(m => m.Text == "mag ik iets zeggen?"));
    }

    [Fact]
    public async Task KickedClientGetsTheErrorStatus()
    {
        var dj = await DjAsync();
        var guest = await GuestPeerAsync("Luisteraar3");
        await dj.Irc.KickAsync(guest.Nick, "even afkoelen");
        // A kick ends the guest's connection with an Error status whose message contains
        // "verwijderd".
        Assert.Contains("verwijderd", (await guest.WaitAsync<IrcConnectionStatus>(s => s.State == IrcConnectionState.Error)).Message);
        // The DJ must still see itself in the list, so the kick removed only the guest.
        await dj.WaitUsersAsync(u => u.All(x => x.Nick != guest.Nick) && u.Any(x => x.Nick == dj.Nick));
    }

    [Fact]
    public async Task BannedNicksCannotRejoinUntilUnbanned()
    {
        var dj = await DjAsync();
        var banned = await GuestPeerAsync("Luisteraar4");
        var timed = await GuestPeerAsync("Luisteraar5");
        await dj.Irc.BanAndKickAsync(banned.Nick, "spam");
        await dj.Irc.TimedBanAndKickAsync(timed.Nick, 10, "even pauze");
        foreach (var peer in new[] { banned, timed })
        {
            await peer.WaitAsync<IrcConnectionStatus>(s => s.State == IrcConnectionState.Error);
            // 474 is the refusal to join while banned, for both the lasting and the timed ban.
            Assert.Contains(" 474 ", Assert.IsType<Line>(await JoinAsync(peer)).Text);
        }

        await dj.Irc.UnbanAsync(timed.Nick);
        // The removed ban has the mask nick!*@*, so the bans are matched on the nick with any user
        // and host.
        await dj.WaitAsync<Line>(l => l.Text.EndsWith($"MODE #NorvoNia -b {timed.Nick}!*@*"));
        // Only the unbanned nick is expected to get back in.
        Assert.Equal(IrcConnectionState.Connected, Assert.IsType<IrcConnectionStatus>(await JoinAsync(timed)).State);
    }

    [Fact]
    public async Task ModeFromANonOperatorIsRefused()
    {
        var guest = await GuestPeerAsync("Luisteraar6");
        var other = await GuestPeerAsync("Luisteraar7");
        await guest.Irc.SetVoiceAsync(other.Nick, true);
        // 482 is the refusal of a mode change from someone who is not a channel operator.
        await guest.WaitAsync<Line>(l => l.Text.Contains(" 482 "));
        await guest.Irc.SendMessageAsync("nog steeds gewoon");
        await other.WaitAsync<IrcChatMessage>(m => m.Text == "nog steeds gewoon");
        // No MODE line reached the other guest, checked after the later chat line did.
        Assert.False(other.Saw<Line>(l => l.Text.Contains(" MODE ")));
    }
}
