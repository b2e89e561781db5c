/*
 * Shared plumbing for the tests that talk to StandInServer. StandInTest starts the server once and
 * hands out logged-in WebsiteApiClient instances and connected Peer objects. Peer records every
 * event its IrcClientService raises, so a test can wait for a given one. Everything passed through
 * Own is disposed in reverse order after each test, so a peer closes before the API client it was
 * built on. Every connect goes through JoinAsync: note the event count, start IRC, then wait only
 * for events after that mark.
 */
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;
using NorvoNia.StandIn;
using Xunit;

namespace NorvoNia.IrcClient.Tests;

/// <summary>
/// These wrap the plain string payloads of ProtocolLineReceived and ChannelTopicChanged, so
/// WaitAsync and Saw can tell the two apart by type.
/// </summary>
public sealed record Line(string Text);

public sealed record Topic(string Text);

// One client as the app joins it: its WebsiteApiClient session and an IrcClientService, with every event it raised.
public sealed class Peer : IAsyncDisposable
{
    /// <summary>
    /// Holds every event in arrival order. All reads and writes lock the list itself.
    /// </summary>
    private readonly List<object> _events = [];
    /// <summary>
    /// Add completes this source and replaces it for every event, so a waiter holding it wakes once
    /// per new event. Continuations run asynchronously, so TrySetResult does not run a waiter's
    /// code inside the event handler.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Peer(WebsiteApiClient api, UserSession session)
    {
        Api = api;
        Session = session;
        // The handlers are attached before any StartAsync call, so no event from the connect is
        // missed.
        Irc.StatusChanged += (_, e) => Add(e);
        Irc.MessageReceived += (_, e) => Add(e);
        Irc.PrivateMessageReceived += (_, e) => Add(e);
        Irc.UsersChanged += (_, e) => Add(e);
        Irc.ChannelTopicChanged += (_, e) => Add(new Topic(e));
        Irc.ProtocolLineReceived += (_, e) => Add(new Line(e));
    }

    public WebsiteApiClient Api { get; }
    public UserSession Session { get; }
    public IrcClientService Irc { get; } = new();
    public string Nick => Session.Irc.Nick;

    /// <summary>
    /// The current event count. Pass it as from to WaitAsync to ignore events from earlier steps.
    /// </summary>
    public int Mark
    {
        get { lock (_events) return _events.Count; }
    }

    public bool Saw<T>(Func<T, bool> match)
    {
        lock (_events) return _events.OfType<T>().Any(match);
    }

    /// <summary>
    /// Scans the events from index from onward for a match. If none is found, it waits for the next
    /// Add and scans again. The ten-second deadline is fixed once, so a stream of unrelated events
    /// cannot extend it.
    /// </summary>
    public async Task<T> WaitAsync<T>(Func<T, bool> match, int from = 0)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            Task changed;
            lock (_events)
            {
                // The signal task is read under the same lock as the scan, so an event added just
                // after the scan still completes the task being awaited.
                foreach (var hit in _events.Skip(from).OfType<T>().Where(match)) return hit;
                changed = _changed.Task;
            }
            // The remaining time is clamped at zero. With no time left, WaitAsync throws
            // TimeoutException unless the task has already completed, and that exception is
            // rethrown with the nick and the expected type.
            try { await changed.WaitAsync(TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks))); }
            catch (TimeoutException) { throw new TimeoutException($"{Nick} kreeg niet de verwachte {typeof(T).Name}."); }
        }
    }

    public Task WaitUsersAsync(Func<IReadOnlyList<IrcUserInfo>, bool> match, int from = 0) => WaitAsync(match, from);

    public ValueTask DisposeAsync() => Irc.DisposeAsync();

    /// <summary>
    /// Appends the event and swaps in a fresh signal under the lock, then completes the old signal
    /// outside it.
    /// </summary>
    private void Add(object e)
    {
        TaskCompletionSource changed;
        lock (_events)
        {
            _events.Add(e);
            changed = _changed;
            _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        changed.TrySetResult();
    }
}

// Starts the stand-in servers once per run; each test disposes the clients it made.
public abstract class StandInTest : IAsyncLifetime
{
    /// <summary>
    /// Lazy makes StartAsync run once for the whole run, however many test classes derive from this
    /// one. Every InitializeAsync awaits the same task.
    /// </summary>
    private static readonly Lazy<Task<StandInServer>> Server = new(() => StandInServer.StartAsync());
    private readonly List<object> _owned = [];

    public Task InitializeAsync() => Server.Value;

    public async Task DisposeAsync()
    {
        foreach (var owned in Enumerable.Reverse(_owned))
        {
            // Async disposal is used when an object offers it. Any other owned object is disposed
            // through IDisposable.
            if (owned is IAsyncDisposable peer) await peer.DisposeAsync();
            else ((IDisposable)owned).Dispose();
        }
    }

    protected T Own<T>(T owned) where T : notnull
    {
        _owned.Add(owned);
        return owned;
    }

    protected async Task<(WebsiteApiClient Api, UserSession Session)> LoginAsync(string name, string password = "luisteren123", bool remember = false)
    {
        // The client is owned before the login call, so it is disposed even if the login throws.
        var api = Own(new WebsiteApiClient());
        return (api, await api.LoginAsync(name, password, remember));
    }

    protected async Task<Peer> AccountPeerAsync(string name, string password = "luisteren123")
    {
        var (api, session) = await LoginAsync(name, password);
        return await ConnectAsync(api, session);
    }

    protected async Task<Peer> GuestPeerAsync(string nick)
    {
        var api = Own(new WebsiteApiClient());
        return await ConnectAsync(api, await api.GuestAsync(nick));
    }

    protected async Task<Peer> ConnectAsync(WebsiteApiClient api, UserSession session)
    {
        // A peer counts as connected only if its join ended with a Connected status. A refusal
        // line or an Error status fails the test here.
        var peer = Own(new Peer(api, session));
        Assert.Equal(IrcConnectionState.Connected, Assert.IsType<IrcConnectionStatus>(await JoinAsync(peer)).State);
        return peer;
    }

    // Starts IRC as the app does and returns how the join ended: the Connected or Error status, or a refusal (473, 474).
    // A 433 can only be this nick's previous connection that the server has not dropped yet: then it tries again.
    protected static async Task<object> JoinAsync(Peer peer)
    {
        for (var attempt = 1; ; attempt++)
        {
            // Events raised before this attempt are skipped, so a status left over from an earlier
            // try cannot end this one.
            var mark = peer.Mark;
            // The token callback fetches a fresh bootstrap and returns its Irc part, or null when
            // the bootstrap itself is null.
            await peer.Irc.StartAsync(peer.Session.Irc, async ct => (await peer.Api.BootstrapAsync(ct))?.Irc);
            var end = await peer.WaitAsync<object>(e => e is IrcConnectionStatus { State: IrcConnectionState.Connected or IrcConnectionState.Error }
                || e is Line { Text: var text } && (text.Contains(" 473 ") || text.Contains(" 474 ")), mark);
            // Returns on the twentieth try, on any end that is not a status (such as a refusal
            // line), or on a status whose message lacks the nick-in-use text. Otherwise it waits
            // 50 ms and starts again.
            if (attempt == 20 || end is not IrcConnectionStatus { Message: var message } || !message.Contains("kan niet worden gebruikt")) return end;
            await Task.Delay(50);
        }
    }
}
