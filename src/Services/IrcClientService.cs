/*
 * Runs a chat client for one fixed IRC channel over a WebSocket and reconnects after a 30-second
 * delay whenever a connection ends. StartAsync launches RunConnectionLoopAsync, which calls
 * ConnectOnceAsync for each attempt. ConnectOnceAsync opens the socket, starts capability
 * negotiation and runs a receive loop beside an application PING loop. Each received line goes
 * through HandleLineAsync: it advances the CAP/SASL/registration handshake, maintains the user
 * dictionary guarded by _gate, and raises events for status, messages, users and topic. Every
 * outbound line goes through SendRawAsync, where _sendLock serialises socket writes; public
 * moderation and chat methods need IsConnected first.
 */
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using NorvoNia.IrcClient.Models;

namespace NorvoNia.IrcClient.Services;

/// <summary>
/// Continuations use ConfigureAwait(false), so events are raised from the connection and receive
/// loops, not on the caller's context.
/// </summary>
public sealed class IrcClientService : IAsyncDisposable
{
    /// <summary>
    /// Guards only _users; events are raised after it is released, so handlers never run while it
    /// is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One permit, so at most one SendAsync is in flight on the socket at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Keyed case-insensitively, so "Alice" and "alice" share one entry, matching the
    /// case-insensitive nick comparisons in HandleLineAsync.
    /// </summary>
    private readonly Dictionary<string, IrcUserInfo> _users = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Collects capability tokens across CAP LS continuation lines until the final line arrives;
    /// cleared after use and on each reset.
    /// </summary>
    private readonly List<string> _advertisedCaps = new();
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    /// <summary>
    /// Set by ConnectOnceAsync and nulled by CloseSocketQuietlyAsync; SendRawAsync reads it fresh
    /// on every call.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Called before every connection attempt except the first, which uses _initialBootstrap.
    /// </summary>
    private Func<CancellationToken, Task<IrcBootstrap?>>? _refreshBootstrap;
    private IrcBootstrap? _initialBootstrap;
    private string _currentNick = string.Empty;
    private string _saslAccount = string.Empty;
    private string _saslToken = string.Empty;
    /// <summary>
    /// Reset to the fixed channel for each connection; ResetConnectionState rejects any bootstrap
    /// that names another.
    /// </summary>
    private string _channel = "#NorvoNia";
    /// <summary>
    /// When true, RunConnectionLoopAsync exits at its next check. StopAsync sets it, and so do the
    /// nick-rejection numerics 433 and 437, so a refused nick is not retried.
    /// </summary>
    private bool _manualStop;
    /// <summary>
    /// True only from the server's echo of our own JOIN until a KICK of us or the end of the
    /// connection.
    /// </summary>
    private bool _joined;
    /// <summary>
    /// _capEnded, _saslRequested, _registrationSent and _namesCollecting are per-connection
    /// handshake flags, cleared together in ResetConnectionState.
    /// </summary>
    private bool _capEnded;
    private bool _saslRequested;
    private bool _registrationSent;
    private bool _namesCollecting;

    public event EventHandler<IrcConnectionStatus>? StatusChanged;
    public event EventHandler<IrcChatMessage>? MessageReceived;
    public event EventHandler<IrcPrivateMessage>? PrivateMessageReceived;
    public event EventHandler<IReadOnlyList<IrcUserInfo>>? UsersChanged;
    public event EventHandler<string>? ProtocolLineReceived;
    public event EventHandler<string>? ProtocolLineSent;
    public event EventHandler<string>? ChannelTopicChanged;

    /// <summary>
    /// Both conditions are needed: a socket can be open before the JOIN echo, or after we were
    /// kicked.
    /// </summary>
    public bool IsConnected => _joined && _socket?.State == WebSocketState.Open;
    public string CurrentNick => _currentNick;

    /// <summary>
    /// Stops any earlier loop first, which also raises a Disconnected status. It then starts a new
    /// loop without awaiting it, so this returns once the loop reaches its first await. The linked
    /// token lets either the caller's token or StopAsync cancel the loop.
    /// </summary>
    public async Task StartAsync(
        IrcBootstrap initialBootstrap,
        Func<CancellationToken, Task<IrcBootstrap?>> refreshBootstrap,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(initialBootstrap);
        ArgumentNullException.ThrowIfNull(refreshBootstrap);
        await StopAsync().ConfigureAwait(false);
        // Must come after StopAsync, which sets the flag to true.
        _manualStop = false;
        _initialBootstrap = initialBootstrap;
        _refreshBootstrap = refreshBootstrap;
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Not awaited here; StopAsync awaits it and swallows its outcome.
        _runTask = RunConnectionLoopAsync(_runCts.Token);
    }

    /// <summary>
    /// The fields are detached before awaiting, so a second call finds nulls and only clears users
    /// and republishes the Disconnected status.
    /// </summary>
    public async Task StopAsync()
    {
        _manualStop = true;
        var cts = _runCts;
        var task = _runTask;
        _runCts = null;
        _runTask = null;
        try { cts?.Cancel(); } catch { }
        if (task is not null)
        {
            // Any fault from the loop is ignored, so disposal, clearing users and the final status
            // always happen.
            try { await task.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch { }
        }
        // Disposed only after the loop has finished, so the token is not disposed while the loop
        // still observes it.
        cts?.Dispose();
        ClearUsers();
        SetStatus(IrcConnectionState.Disconnected, "Niet verbonden");
    }

    public async Task SendMessageAsync(string text, CancellationToken ct = default)
    {
        // Line breaks become spaces so the text cannot start a second IRC command; for example
        // "hi\r\nQUIT" becomes "hi  QUIT".
        text = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        if (text.Length == 0) return;
        if (!IsConnected) throw new InvalidOperationException("De IRC-verbinding is nog niet actief.");

        if (text.StartsWith("/me ", StringComparison.OrdinalIgnoreCase))
        {
            var action = text[4..].Trim();
            if (action.Length == 0) return;
            await SendRawAsync($"PRIVMSG {_channel} :\u0001ACTION {action}\u0001", ct).ConfigureAwait(false);
            return;
        }

        // Any other slash-prefixed input is refused rather than sent as text.
        if (text.StartsWith('/'))
            throw new InvalidOperationException("Dit IRC-commando is in deze fase niet beschikbaar.");

        await SendRawAsync($"PRIVMSG {_channel} :{text}", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The target is validated before the text. Actions are capped at 350 characters and plain text
    /// at 450 via CleanIrcText.
    /// </summary>
    public async Task SendPrivateMessageAsync(string nick, string text, CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        var target = ValidateTargetNick(nick);
        text = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        if (text.Length == 0) return;

        if (text.StartsWith("/me ", StringComparison.OrdinalIgnoreCase))
        {
            // With an empty fallback, blank input stays empty and returns on the next line.
            var action = CleanIrcText(text[4..], string.Empty, 350);
            if (action.Length == 0) return;
            await SendRawAsync($"PRIVMSG {target} :\u0001ACTION {action}\u0001", ct).ConfigureAwait(false);
            return;
        }

        if (text.StartsWith('/'))
            throw new InvalidOperationException("IRC-commando's zijn niet toegestaan in een privégesprek.");

        text = CleanIrcText(text, string.Empty, 450);
        if (text.Length == 0) return;
        await SendRawAsync($"PRIVMSG {target} :{text}", ct).ConfigureAwait(false);
    }

    public async Task SetOperatorAsync(string nick, bool enabled, CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        string target = ValidateTargetNick(nick);
        // Sends "+o" or "-o" for the validated nick; whether the server accepts it depends on our
        // own channel rights.
        await SendRawAsync($"MODE {_channel} {(enabled ? "+o" : "-o")} {target}", ct).ConfigureAwait(false);
    }

    public async Task SetVoiceAsync(string nick, bool enabled, CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        string target = ValidateTargetNick(nick);
        await SendRawAsync($"MODE {_channel} {(enabled ? "+v" : "-v")} {target}", ct).ConfigureAwait(false);
    }

    public async Task SetChannelModeAsync(char mode, bool enabled, CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        // Only the 'i' and 'm' modes are accepted; anything else throws before any line is sent.
        if (mode is not ('i' or 'm')) throw new InvalidOperationException("Deze kanaalmodus is niet toegestaan vanuit de client.");
        await SendRawAsync($"MODE {_channel} {(enabled ? "+" : "-")}{mode}", ct).ConfigureAwait(false);
    }

    public async Task KickAsync(string nick, string? reason = null, CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        string target = ValidateTargetNick(nick);
        // A blank or null reason falls back to the default text, and the result is cut to 180
        // characters.
        string cleanReason = CleanIrcText(reason, "Verwijderd door NorvoNia moderator", 180);
        await SendRawAsync($"KICK {_channel} {target} :{cleanReason}", ct).ConfigureAwait(false);
    }

    public async Task BanAndKickAsync(string nick, string? reason = null, CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        string target = ValidateTargetNick(nick);
        string cleanReason = CleanIrcText(reason, "Geblokkeerd door NorvoNia moderator", 180);
        // The nick!*@* ban is set before the kick, so the kicked nick already matches the ban
        // mask.
        await SendRawAsync($"MODE {_channel} +b {target}!*@*", ct).ConfigureAwait(false);
        await SendRawAsync($"KICK {_channel} {target} :{cleanReason}", ct).ConfigureAwait(false);
    }

    public async Task TimedBanAndKickAsync(string nick, int minutes, string? reason = null, CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        // 525600 is 365 × 24 × 60, which is one year in minutes.
        if (minutes is < 1 or > 525600)
            throw new InvalidOperationException("De tijdelijke ban moet tussen 1 minuut en 1 jaar liggen.");
        string target = ValidateTargetNick(nick);
        string cleanReason = CleanIrcText(reason, "Tijdelijk geblokkeerd door NorvoNia moderator", 180);
        await SendRawAsync($"TBAN {_channel} {minutes} {target}!*@* :{cleanReason}", ct).ConfigureAwait(false);
        await SendRawAsync($"KICK {_channel} {target} :{cleanReason}", ct).ConfigureAwait(false);
    }

    public async Task UnbanAsync(string nick, CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        string target = ValidateTargetNick(nick);
        // Removes only the exact nick!*@* mask that BanAndKickAsync sets; bans set with other
        // masks are not touched.
        await SendRawAsync($"MODE {_channel} -b {target}!*@*", ct).ConfigureAwait(false);
    }

    public async Task SetTopicAsync(string topic, CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        // A blank topic stays empty, so an empty trailing parameter is sent.
        string cleanTopic = CleanIrcText(topic, string.Empty, 300);
        await SendRawAsync($"TOPIC {_channel} :{cleanTopic}", ct).ConfigureAwait(false);
    }

    public async Task RefreshNamesAsync(CancellationToken ct = default)
    {
        EnsureConnectedForChannelAction();
        await SendRawAsync($"NAMES {_channel}", ct).ConfigureAwait(false);
    }

    private void EnsureConnectedForChannelAction()
    {
        if (!IsConnected) throw new InvalidOperationException("IRC is nog niet verbonden met #NorvoNia.");
    }

    private static string ValidateTargetNick(string? nick)
    {
        // Returns the sanitised nick only when sanitising left the trimmed input unchanged. "bob"
        // passes, while "bob!x" (sanitised to "bob") and "9z" (sanitised to "RD9z") both throw.
        var clean = SanitizeNick(nick);
        if (string.IsNullOrWhiteSpace(clean) || !string.Equals(clean, (nick ?? string.Empty).Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("Ongeldige IRC-naam voor deze kanaalactie.");
        return clean;
    }

    /// <summary>
    /// Flattens line breaks, substitutes the fallback for blank input, then truncates. For example,
    /// (null, "Default", 180) gives "Default", and a 200-character reason keeps its first 180
    /// characters.
    /// </summary>
    private static string CleanIrcText(string? value, string fallback, int maxLength)
    {
        string text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        if (text.Length == 0) text = fallback;
        if (text.Length > maxLength) text = text[..maxLength];
        return text;
    }

    private async Task RunConnectionLoopAsync(CancellationToken ct)
    {
        IrcBootstrap? bootstrap = _initialBootstrap;
        bool firstAttempt = true;
        // Every pass ends in continue or break. Cancellation, StopAsync or a nick-rejection
        // numeric ends the loop; every other outcome leads to another attempt.
        while (!ct.IsCancellationRequested && !_manualStop)
        {
            if (!firstAttempt)
            {
                SetStatus(IrcConnectionState.Reconnecting, "IRC opnieuw verbinden…");
                try
                {
                    // Waits 30 seconds and then fetches fresh credentials before every reconnect.
                    await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                    bootstrap = _refreshBootstrap is null ? null : await _refreshBootstrap(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    SetStatus(IrcConnectionState.Error, "Nieuwe IRC-login ophalen mislukt: " + ex.Message);
                    // firstAttempt is already false here, so the next pass waits another 30
                    // seconds before retrying the refresh.
                    continue;
                }
            }
            firstAttempt = false;

            // A null bootstrap, from the initial one or from a refresh, only reports an error; the
            // next pass waits and refreshes again.
            if (bootstrap is null)
            {
                SetStatus(IrcConnectionState.Error, "Geen IRC-login beschikbaar.");
                continue;
            }

            try
            {
                await ConnectOnceAsync(bootstrap, ct).ConfigureAwait(false);
                // A normal return means the receive loop ended because the socket left the Open
                // state, so the loop reconnects.
                continue;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                    SetStatus(IrcConnectionState.Error, "IRC-verbinding verbroken: " + ex.Message);
            }
            finally
            {
                // Runs for every outcome, including break, so users are cleared and the socket is
                // closed before any retry or exit.
                _joined = false;
                ClearUsers();
                await CloseSocketQuietlyAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task ConnectOnceAsync(IrcBootstrap bootstrap, CancellationToken ct)
    {
        ResetConnectionState(bootstrap);
        // Without a token, the attempt proceeds only when the bootstrap explicitly allows
        // anonymous use.
        if (_saslToken.Length == 0 && !bootstrap.AllowAnonymous)
            throw new InvalidOperationException("Voor deze login is geen geldig IRC-token beschikbaar.");

        const string wssUrl = "wss://irc.chat-host.example:8443/irc";
        // The bootstrap may omit the address; if it gives one, it must equal the built-in address,
        // ignoring case and a trailing slash.
        if (!string.IsNullOrWhiteSpace(bootstrap.WssUrl)
            && !string.Equals(bootstrap.WssUrl.TrimEnd('/'), wssUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("De API meldt een ander IRC-adres dan de vaste NorvoNia-server.");
        var uri = new Uri(wssUrl);
        var socket = new ClientWebSocket();
        const string ircSubprotocol = "text.ircv3.net";
        // The IRCv3 WebSocket text subprotocol carries IRC lines as text frames.
        socket.Options.AddSubProtocol(ircSubprotocol);
        // A protocol-level keep-alive every 25 seconds, separate from the 60-second IRC PING in
        // ApplicationKeepAliveAsync.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        // Stored before ConnectAsync, so CloseSocketQuietlyAsync still disposes the socket if the
        // connect throws.
        _socket = socket;

        SetStatus(IrcConnectionState.Connecting, "WSS verbinden met NorvoNia…");
        await socket.ConnectAsync(uri, ct).ConfigureAwait(false);
        // Capability negotiation starts before NICK/USER are sent. Version 302 allows multi-line
        // LS replies, which HandleCapAsync reassembles.
        await SendRawAsync("CAP LS 302", ct).ConfigureAwait(false);

        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var receiveTask = ReceiveLoopAsync(socket, connectionCts.Token);
        var keepAliveTask = ApplicationKeepAliveAsync(connectionCts.Token);

        // The cancel runs in finally, so the keep-alive loop also stops when the receive loop
        // throws.
        try { await receiveTask.ConfigureAwait(false); }
        finally { connectionCts.Cancel(); }

        try { await keepAliveTask.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private void ResetConnectionState(IrcBootstrap bootstrap)
    {
        _channel = "#NorvoNia";
        // The check runs before any field is set from the bootstrap; a blank channel is accepted
        // and the fixed channel is used.
        if (!string.IsNullOrWhiteSpace(bootstrap.Channel)
            && !string.Equals(bootstrap.Channel, "#NorvoNia", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Alleen #NorvoNia is toegestaan.");

        _currentNick = SanitizeNick(bootstrap.Nick);
        // The fallback guest nick is used when sanitising leaves nothing.
        if (string.IsNullOrWhiteSpace(_currentNick)) _currentNick = "RDGuest";
        _saslAccount = (bootstrap.Account ?? string.Empty).Trim();
        _saslToken = (bootstrap.Token ?? string.Empty).Trim();
        _joined = false;
        _capEnded = false;
        _saslRequested = false;
        _registrationSent = false;
        _namesCollecting = false;
        _advertisedCaps.Clear();
        ClearUsers();
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // 16 KiB per read; longer messages arrive over several reads and are gathered in pending
        // until EndOfMessage.
        var buffer = new byte[16 * 1024];
        var pending = new StringBuilder();
        while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            ValueWebSocketReceiveResult result;
            try { result = await socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false); }
            catch (WebSocketException ex) { throw new InvalidOperationException(ex.Message, ex); }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                string code = socket.CloseStatus?.ToString() ?? "zonder statuscode";
                string description = string.IsNullOrWhiteSpace(socket.CloseStatusDescription)
                    ? string.Empty : " · " + socket.CloseStatusDescription;
                // A close frame becomes an exception carrying the close code and description, so
                // the loop shows an error and reconnects.
                throw new InvalidOperationException($"IRC-server sloot de WSS-verbinding ({code}{description}).");
            }
            // Binary frames are ignored.
            if (result.MessageType != WebSocketMessageType.Text) continue;

            pending.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            if (!result.EndOfMessage) continue;
            var entireMessage = pending.ToString();
            pending.Clear();
            // One message may hold several lines, split on CRLF or bare LF with empty lines
            // dropped. Each line is awaited in turn, so replies keep their order and a throwing
            // line ends the receive loop.
            foreach (var lineText in entireMessage.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
                await HandleLineAsync(lineText, ct).ConfigureAwait(false);
        }
    }

    private async Task ApplicationKeepAliveAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
            // Skips the PING when the socket is no longer open, where SendRawAsync would throw.
            if (_socket?.State == WebSocketState.Open)
                await SendRawAsync($"PING :rd-client-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", ct).ConfigureAwait(false);
        }
    }

    private async Task HandleLineAsync(string line, CancellationToken ct)
    {
        // Raised before parsing, so every raw line reaches listeners, including lines later
        // ignored.
        ProtocolLineReceived?.Invoke(this, line);
        var parsed = IrcLine.Parse(line);
        string command = parsed.Command;
        if (command.Length == 0) return;

        if (command.Equals("PING", StringComparison.OrdinalIgnoreCase))
        {
            // PONG echoes the PING's last parameter, which the server uses to match it.
            string payload = parsed.Params.LastOrDefault() ?? string.Empty;
            await SendRawAsync($"PONG :{payload}", ct).ConfigureAwait(false);
            return;
        }

        if (command.Equals("CAP", StringComparison.OrdinalIgnoreCase))
        {
            await HandleCapAsync(parsed, ct).ConfigureAwait(false);
            return;
        }

        // A bare "+" from the server invites the client to send its SASL PLAIN credentials.
        if (command.Equals("AUTHENTICATE", StringComparison.OrdinalIgnoreCase)
            && (parsed.Params.FirstOrDefault() ?? string.Empty) == "+")
        {
            SetStatus(IrcConnectionState.Authenticating, "IRC-account aanmelden…");
            await SendSaslPlainAsync(ct).ConfigureAwait(false);
            return;
        }

        // 903 means SASL succeeded; NICK/USER were held back until now, and CAP END follows them.
        if (command == "903")
        {
            await SendRegistrationAsync(ct).ConfigureAwait(false);
            await EndCapAsync(ct).ConfigureAwait(false);
            return;
        }

        // The SASL failure numerics end this connection; the loop retries after its delay with
        // refreshed credentials.
        if (command is "904" or "905" or "906" or "907")
            throw new InvalidOperationException("IRC-accountauthenticatie is mislukt.");

        // 001 is the welcome numeric, which confirms registration and leads to the JOIN.
        if (command == "001")
        {
            SetStatus(IrcConnectionState.Joining, $"Verbinden met {_channel}…");
            await SendRawAsync($"JOIN {_channel}", ct).ConfigureAwait(false);
            return;
        }

        if (command == "433")
        {
            _manualStop = true;
            var detail = parsed.Params.LastOrDefault() ?? "Nickname is already in use";
            throw new InvalidOperationException($"De IRC-naam '{_currentNick}' kan niet worden gebruikt: {detail}");
        }

        if (command == "437")
        {
            _manualStop = true;
            var detail = parsed.Params.LastOrDefault() ?? "Nickname is tijdelijk door NickServ gereserveerd";
            throw new InvalidOperationException($"De IRC-naam '{_currentNick}' kan nog niet worden gebruikt: {detail}");
        }

        // One NAMES reply carries space-separated nicks with mode prefixes in its last parameter,
        // e.g. "@alice +bob carol".
        if (command == "353")
        {
            // The first 353 after a 366 clears the list, so a NAMES refresh replaces it rather
            // than merging stale entries.
            if (!_namesCollecting)
            {
                lock (_gate) _users.Clear();
                _namesCollecting = true;
            }

            var list = parsed.Params.LastOrDefault() ?? string.Empty;
            foreach (var token in list.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var (prefix, nick) = SplitNickPrefix(token);
                if (nick.Length > 0) UpsertUser(nick, prefix);
            }
            return;
        }

        // 366 ends the NAMES batch; only now is the collected list published.
        if (command == "366")
        {
            _namesCollecting = false;
            PublishUsers();
            return;
        }

        if (command.Equals("JOIN", StringComparison.OrdinalIgnoreCase))
        {
            var nick = NickFromPrefix(parsed.Prefix);
            var channel = parsed.Params.FirstOrDefault() ?? string.Empty;
            if (!channel.Equals(_channel, StringComparison.OrdinalIgnoreCase)) return;
            // With extended-join, the second parameter is the account name, and "*" means not
            // logged in.
            var account = parsed.Params.Count > 1 && parsed.Params[1] != "*" ? parsed.Params[1] : string.Empty;
            if (nick.Length > 0) UpsertUser(nick, string.Empty, account);

            // The echo of our own JOIN marks the channel as joined and requests NAMES for the full
            // list.
            if (nick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase))
            {
                _joined = true;
                SetStatus(IrcConnectionState.Connected, "Verbonden · " + _channel);
                await SendRawAsync($"NAMES {_channel}", ct).ConfigureAwait(false);
            }
            else
            {
                PublishUsers();
                RaiseSystem(nick + " komt de chat binnen.");
            }
            return;
        }

        // PART and QUIT are not filtered by channel; any nick that leaves or quits is removed.
        if (command is "PART" or "QUIT")
        {
            var nick = NickFromPrefix(parsed.Prefix);
            if (nick.Length > 0)
            {
                RemoveUser(nick);
                if (!nick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase)) RaiseSystem(nick + " verlaat de chat.");
            }
            return;
        }

        if (command == "KICK")
        {
            // A KICK has the parameters channel, kicked nick and reason.
            var nick = parsed.Params.Count > 1 ? parsed.Params[1] : string.Empty;
            if (nick.Length > 0) RemoveUser(nick);
            // Being kicked clears _joined, so IsConnected turns false while the socket stays open;
            // the loop does not reconnect on its own.
            if (nick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase))
            {
                _joined = false;
                SetStatus(IrcConnectionState.Error, "Je bent uit " + _channel + " verwijderd.");
            }
            else if (nick.Length > 0)
            {
                RaiseSystem(nick + " is uit de chat verwijderd.");
            }
            return;
        }

        if (command == "NICK")
        {
            var oldNick = NickFromPrefix(parsed.Prefix);
            var newNick = parsed.Params.FirstOrDefault() ?? string.Empty;
            RenameUser(oldNick, newNick);
            // Keeps our own nick current, so later PRIVMSG routing and KICK checks compare against
            // the new name.
            if (oldNick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase)) _currentNick = newNick;
            return;
        }

        if (command == "MODE"
            && (parsed.Params.FirstOrDefault()?.Equals(_channel, StringComparison.OrdinalIgnoreCase) ?? false))
        {
            // Mode strings are not parsed here; a fresh NAMES request rebuilds the prefixes
            // instead, and MODE lines for other targets are ignored.
            await SendRawAsync($"NAMES {_channel}", ct).ConfigureAwait(false);
            return;
        }

        // RPL_TOPIC: 332 <eigen nick> <kanaal> :<onderwerp>
        if (command == "332")
        {
            // With parameters [me, channel, topic], the second-to-last one is the channel; fewer
            // than two parameters gives an empty channel, which never matches.
            string channel = parsed.Params.Count <= 1 ? string.Empty : parsed.Params[^2];
            string topic = parsed.Params.LastOrDefault() ?? string.Empty;
            if (channel.Equals(_channel, StringComparison.OrdinalIgnoreCase))
                ChannelTopicChanged?.Invoke(this, topic);
            return;
        }

        // TOPIC: :gebruiker!... TOPIC #NorvoNia :nieuw onderwerp
        if (command.Equals("TOPIC", StringComparison.OrdinalIgnoreCase))
        {
            string channel = parsed.Params.FirstOrDefault() ?? string.Empty;
            // A TOPIC line has the parameters channel and new topic; a missing topic is published
            // as empty.
            string topic = parsed.Params.Count > 1 ? parsed.Params[1] : string.Empty;
            if (channel.Equals(_channel, StringComparison.OrdinalIgnoreCase))
                ChannelTopicChanged?.Invoke(this, topic);
            return;
        }

        if (command.Equals("PRIVMSG", StringComparison.OrdinalIgnoreCase))
        {
            var target = parsed.Params.FirstOrDefault() ?? string.Empty;
            var text = parsed.Params.Count > 1 ? parsed.Params[1] : string.Empty;
            var nick = NickFromPrefix(parsed.Prefix);
            bool isAction = text.StartsWith("\u0001ACTION ", StringComparison.Ordinal) && text.EndsWith("\u0001", StringComparison.Ordinal);
            if (isAction) text = text[8..^1];
            var time = ParseServerTime(parsed.Tags);
            // Routing order: channel messages first, then messages addressed to us, then our own
            // echoed private messages.
            if (target.Equals(_channel, StringComparison.OrdinalIgnoreCase))
            {
                var messageKey = MessageKey(parsed.Tags, time, nick, text);
                MessageReceived?.Invoke(this, new IrcChatMessage(time, nick, text, isAction, false, false, messageKey));
            }
            else if (target.Equals(_currentNick, StringComparison.OrdinalIgnoreCase))
            {
                PrivateMessageReceived?.Invoke(this, new IrcPrivateMessage(time, nick, text, false, isAction));
            }
            else if (nick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(target))
            {
                PrivateMessageReceived?.Invoke(this, new IrcPrivateMessage(time, target, text, true, isAction));
            }
            return;
        }

        if (command.Equals("NOTICE", StringComparison.OrdinalIgnoreCase))
        {
            var text = parsed.Params.Count > 1 ? parsed.Params[1] : string.Empty;
            // Notices are shown in the channel stream whatever their target; those without text
            // are dropped.
            if (text.Length > 0)
            {
                var nick = NickFromPrefix(parsed.Prefix);
                var time = ParseServerTime(parsed.Tags);
                var messageKey = MessageKey(parsed.Tags, time, nick, text);
                MessageReceived?.Invoke(this, new IrcChatMessage(time, nick, text, false, true, false, messageKey));
            }
        }
    }

    private async Task HandleCapAsync(IrcLine parsed, CancellationToken ct)
    {
        // In "CAP * LS :caps" the parameters are [*, LS, caps], so index 1 holds the subcommand; a
        // single parameter is used as a fallback.
        var subCommand = (parsed.Params.Count > 1 ? parsed.Params[1] : parsed.Params.FirstOrDefault() ?? string.Empty).ToUpperInvariant();
        var capabilities = parsed.Params.LastOrDefault() ?? string.Empty;

        if (subCommand == "LS")
        {
            // CAP LS 302 mag de lijst over vervolgregels ("CAP * LS * :…") verdelen; pas de laatste regel rondt hem af.
            _advertisedCaps.AddRange(capabilities.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // In a continuation line "CAP * LS * :a b" the parameters are [*, LS, *, "a b"], so
            // the handler returns and waits for the final line.
            if (parsed.Params.Count > 3 && parsed.Params[2] == "*") return;
            var available = _advertisedCaps.ToArray();
            _advertisedCaps.Clear();
            // Values are stripped for matching, so "sasl=PLAIN,EXTERNAL" counts as "sasl".
            var advertised = new HashSet<string>(available.Select(x => x.Split('=', 2)[0]), StringComparer.OrdinalIgnoreCase);
            var ircv3Desired = new[] { "message-tags", "server-time", "account-tag", "account-notify", "extended-join", "batch", "draft/chathistory", "echo-message" };
            // Requests only the wanted capabilities the server advertised, in this fixed order.
            var desired = ircv3Desired.Where(advertised.Contains).ToList();
            if (_saslToken.Length > 0 && advertised.Contains("sasl"))
            {
                var saslDescriptor = available.FirstOrDefault(x => x.Equals("sasl", StringComparison.OrdinalIgnoreCase) || x.StartsWith("sasl=", StringComparison.OrdinalIgnoreCase));
                var mechanisms = saslDescriptor is not null && saslDescriptor.Contains('=') ? saslDescriptor[(saslDescriptor.IndexOf('=') + 1)..] : string.Empty;
                // With no mechanism list, PLAIN is assumed to be allowed; with a list, it must
                // include PLAIN. For example, "EXTERNAL,PLAIN" passes and "EXTERNAL" throws.
                if (mechanisms.Length == 0 || mechanisms.Split(',', StringSplitOptions.RemoveEmptyEntries).Any(x => x.Equals("PLAIN", StringComparison.OrdinalIgnoreCase)))
                {
                    desired.Add("sasl");
                    _saslRequested = true;
                }
                else
                {
                    throw new InvalidOperationException($"De IRC-server biedt SASL aan, maar niet PLAIN ({mechanisms}).");
                }
            }
            if (desired.Count > 0) await SendRawAsync("CAP REQ :" + string.Join(' ', desired), ct).ConfigureAwait(false);
            else
            {
                await SendRegistrationAsync(ct).ConfigureAwait(false);
                await EndCapAsync(ct).ConfigureAwait(false);
            }
            return;
        }

        if (subCommand == "ACK")
        {
            bool saslAck = capabilities.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(x => x.Equals("sasl", StringComparison.OrdinalIgnoreCase));
            // SASL runs only if it was both requested and acknowledged; otherwise registration and
            // CAP END follow at once.
            if (saslAck && _saslRequested)
            {
                SetStatus(IrcConnectionState.Authenticating, "IRC-account aanmelden…");
                await SendRawAsync("AUTHENTICATE PLAIN", ct).ConfigureAwait(false);
            }
            else
            {
                await SendRegistrationAsync(ct).ConfigureAwait(false);
                await EndCapAsync(ct).ConfigureAwait(false);
            }
            return;
        }

        // Ignored after CAP END. A refused SASL request fails the connection, while other refusals
        // continue without those capabilities.
        if (subCommand == "NAK" && !_capEnded)
        {
            if (_saslToken.Length > 0 && _saslRequested)
                throw new InvalidOperationException("De server accepteert SASL momenteel niet.");
            await SendRegistrationAsync(ct).ConfigureAwait(false);
            await EndCapAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task SendRegistrationAsync(CancellationToken ct)
    {
        // The flag is set before sending, so the several paths that reach this send NICK/USER only
        // once per connection.
        if (_registrationSent) return;
        _registrationSent = true;
        await SendRawAsync($"NICK {_currentNick}", ct).ConfigureAwait(false);
        await SendRawAsync($"USER {_currentNick} 0 * :NorvoNia IRC Client", ct).ConfigureAwait(false);
    }

    private async Task EndCapAsync(CancellationToken ct)
    {
        if (_capEnded) return;
        // The flag is set only after the send succeeds, so a failed send leaves negotiation marked
        // open.
        await SendRawAsync("CAP END", ct).ConfigureAwait(false);
        _capEnded = true;
    }

    private async Task SendSaslPlainAsync(CancellationToken ct)
    {
        if (_saslAccount.Length == 0 || _saslToken.Length == 0)
            throw new InvalidOperationException("IRC-accountgegevens ontbreken.");

        // SASL PLAIN carries authorisation ID, login and password separated by NUL characters;
        // here the account serves as both IDs.
        string raw = $"{_saslAccount}\0{_saslAccount}\0{_saslToken}";
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        // The Base64 payload goes out in pieces of at most 400 characters, so 850 characters
        // become 400, 400 and 50.
        for (int offset = 0; offset < payload.Length; offset += 400)
        {
            int length = Math.Min(400, payload.Length - offset);
            await SendRawAsync("AUTHENTICATE " + payload[offset..(offset + length)], ct).ConfigureAwait(false);
        }
        // SASL vereist een afsluitende lege respons als de payload exact een veelvoud van 400 is.
        if (payload.Length % 400 == 0) await SendRawAsync("AUTHENTICATE +", ct).ConfigureAwait(false);
    }

    private async Task SendRawAsync(string line, CancellationToken ct)
    {
        // Raised before the socket check, so listeners also see lines whose send then throws.
        ProtocolLineSent?.Invoke(this, RedactOutboundProtocolLine(line));
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open) throw new InvalidOperationException("WSS is niet verbonden.");
        // Each line is sent as one text frame ending in CRLF.
        var data = Encoding.UTF8.GetBytes(line + "\r\n");
        // Een WebSocket staat maar één SendAsync tegelijk toe: chat, PONG en keep-alive wachten op elkaar.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try { await socket.SendAsync(data.AsMemory(), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false); }
        finally { _sendLock.Release(); }
    }

    private static string RedactOutboundProtocolLine(string line)
    {
        if (!line.StartsWith("AUTHENTICATE ", StringComparison.OrdinalIgnoreCase)) return line;
        // 13 is the length of "AUTHENTICATE ". Only the mechanism name and the bare "+" pass
        // through unredacted.
        string payload = line[13..].Trim();
        return payload.Equals("PLAIN", StringComparison.OrdinalIgnoreCase) || payload == "+"
            ? line
            : "AUTHENTICATE [SASL DATA VERBORGEN]";
    }

    private void UpsertUser(string nick, string prefix, string account = "")
    {
        nick = nick.Trim();
        if (nick.Length == 0) return;
        lock (_gate)
        {
            if (_users.TryGetValue(nick, out var current))
            {
                // Merges into the existing entry: an empty prefix or account keeps the stored
                // value. For example, a JOIN carrying account "acc" leaves an existing "@" prefix
                // in place.
                _users[nick] = current with
                    {
                        Prefix = prefix.Length > 0 ? prefix : current.Prefix,
                        Account = account.Length > 0 ? account : current.Account
                    };
                return;
            }
            _users[nick] = new IrcUserInfo(nick, prefix, account);
        }
    }

    private void RemoveUser(string nick)
    {
        lock (_gate) _users.Remove(nick);
        // Publishes even when the nick was not in the list.
        PublishUsers();
    }

    private void RenameUser(string oldNick, string newNick)
    {
        if (oldNick.Length == 0 || newNick.Length == 0) return;
        lock (_gate)
        {
            if (_users.TryGetValue(oldNick, out var current))
            {
                _users.Remove(oldNick);
                // Removal comes first, so a case-only rename still replaces the entry under the
                // case-insensitive key.
                _users[newNick] = current with { Nick = newNick };
            }
        }
        PublishUsers();
    }

    private void PublishUsers()
    {
        List<IrcUserInfo> snapshot;
        lock (_gate)
        {
            // Sorted by highest prefix rank, then by nick ignoring case; the list is copied so
            // handlers get a stable snapshot.
            snapshot = _users.Values
                .OrderByDescending(x => PrefixRank(x.Prefix))
                .ThenBy(x => x.Nick, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        // Raised outside the lock; an empty dictionary publishes an empty list.
        UsersChanged?.Invoke(this, snapshot);
    }

    private void ClearUsers()
    {
        lock (_gate) _users.Clear();
        PublishUsers();
    }

    private void SetStatus(IrcConnectionState state, string message) => StatusChanged?.Invoke(this, new IrcConnectionStatus(state, message));

    /// <summary>
    /// System lines have an empty nick and key and use local time.
    /// </summary>
    private void RaiseSystem(string text) => MessageReceived?.Invoke(this, new IrcChatMessage(DateTimeOffset.Now, string.Empty, text, false, false, true, string.Empty));

    private async Task CloseSocketQuietlyAsync()
    {
        var socket = _socket;
        // Detached first, so concurrent SendRawAsync calls see null and fail fast instead of using
        // a closing socket.
        _socket = null;
        if (socket is null) return;
        try
        {
            // Closes only from Open or CloseReceived; other states are just disposed, and close
            // errors are ignored.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "NorvoNia client sluit", CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
        socket.Dispose();
    }

    private static string SanitizeNick(string? value)
    {
        // Keeps letters, digits and the listed symbols, up to 28 characters; for example " 9ab!c "
        // becomes "9abc".
        var raw = new string((value ?? string.Empty).Trim().Where(c => char.IsLetterOrDigit(c) || c is '-' or '[' or ']' or '\\' or '^' or '_' or '`' or '{' or '}').Take(28).ToArray());
        // A leading digit gets "RD" in front, so "9abc" becomes "RD9abc" and the result can reach
        // 30 characters.
        if (raw.Length > 0 && char.IsDigit(raw[0])) raw = "RD" + raw;
        return raw;
    }

    private static (string Prefix, string Nick) SplitNickPrefix(string token)
    {
        int index = 0;
        while (index < token.Length && token[index] is '~' or '&' or '@' or '%' or '+') index++;
        // "@+alice!u@h" splits into prefix "@+" and nick "alice"; a token made only of prefix
        // characters yields an empty nick.
        return (token[..index], token[index..].Split('!')[0]);
    }

    private static string NickFromPrefix(string? prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return string.Empty;
        int separator = prefix.IndexOf('!');
        // "nick!user@host" gives "nick"; a prefix without '!', such as a server name, is returned
        // whole.
        return separator < 0 ? prefix : prefix[..separator];
    }

    /// <summary>
    /// When a prefix holds several mode characters, the highest one wins, so "@+" ranks 3.
    /// </summary>
    private static int PrefixRank(string prefix)
    {
        if (prefix.Contains('~')) return 5;
        if (prefix.Contains('&')) return 4;
        if (prefix.Contains('@')) return 3;
        if (prefix.Contains('%')) return 2;
        if (prefix.Contains('+')) return 1;
        return 0;
    }

    private static DateTimeOffset ParseServerTime(IReadOnlyDictionary<string, string> tags)
    {
        // Uses the server-time tag converted to local time, or the local clock when the tag is
        // missing or unparsable.
        if (tags.TryGetValue("time", out var raw) && DateTimeOffset.TryParse(raw, out var parsed))
            return parsed.ToLocalTime();
        return DateTimeOffset.Now;
    }

    private static string MessageKey(IReadOnlyDictionary<string, string> tags, DateTimeOffset time, string nick, string text)
    {
        if (tags.TryGetValue("msgid", out var id) && !string.IsNullOrWhiteSpace(id))
        {
            // Characters outside the allowed set become '_', e.g. "ab c/1" becomes "ab_c_1", and
            // the result is capped at 191 characters.
            var safeId = Regex.Replace(id.Trim(), "[^A-Za-z0-9_.:\\-]", "_");
            return safeId.Length <= 191 ? safeId : safeId[..191];
        }

        // Compat-fallback voor servers zonder msgid/batch: deterministisch,
        // zodat dezelfde tijd + afzender + tekst niet opnieuw verschijnt.
        var raw = $"{time:O}||{nick}|{text}";
        // A 32-bit hash that XORs in each UTF-16 character and then multiplies, with overflow
        // allowed to wrap.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in raw)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return "rd-" + hash.ToString("x");
        }
    }

    /// <summary>
    /// Disposal is the same as StopAsync: the loop is cancelled and awaited, users are cleared, and
    /// Disconnected is raised.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private sealed class IrcLine
    {
        public string Prefix { get; private init; } = string.Empty;
        public string Command { get; private init; } = string.Empty;
        public List<string> Params { get; private init; } = new();
        public Dictionary<string, string> Tags { get; private init; } = new(StringComparer.OrdinalIgnoreCase);

        public static IrcLine Parse(string raw)
        {
            var rest = raw ?? string.Empty;
            var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string prefix = string.Empty;

            if (rest.StartsWith('@'))
            {
                var space = rest.IndexOf(' ');
                // Without a space after the tag block, nothing is stripped and the whole line is
                // parsed as prefix and command.
                if (space > 0)
                {
                    foreach (var part in rest[1..space].Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        int equals = part.IndexOf('=');
                        // A tag without '=' is stored with an empty value; a repeated key keeps
                        // its last value.
                        if (equals < 0) tags[part] = string.Empty;
                        else tags[part[..equals]] = UnescapeTag(part[(equals + 1)..]);
                    }
                    rest = rest[(space + 1)..].TrimStart();
                }
            }

            // The prefix is taken only when a space follows it.
            if (rest.StartsWith(':'))
            {
                var space = rest.IndexOf(' ');
                if (space > 0)
                {
                    prefix = rest[1..space];
                    rest = rest[(space + 1)..].TrimStart();
                }
            }

            var split = rest.IndexOf(' ');
            string command;
            string remainder;
            if (split < 0) { command = rest; remainder = string.Empty; }
            else { command = rest[..split]; remainder = rest[(split + 1)..].TrimStart(); }

            var parameters = new List<string>();
            while (remainder.Length > 0)
            {
                // A leading ':' marks the trailing parameter, which keeps its inner spaces and may
                // be empty.
                if (remainder[0] == ':')
                {
                    parameters.Add(remainder[1..]);
                    break;
                }
                var nextSpace = remainder.IndexOf(' ');
                if (nextSpace < 0)
                {
                    parameters.Add(remainder);
                    break;
                }
                parameters.Add(remainder[..nextSpace]);
                remainder = remainder[(nextSpace + 1)..].TrimStart();
            }

            // Commands are upper-cased, so HandleLineAsync can compare names and numerics with
            // plain equality.
            return new IrcLine { Prefix = prefix, Command = command.ToUpperInvariant(), Params = parameters, Tags = tags };
        }

        /// <summary>
        /// Reverses IRCv3 tag escaping: \: becomes ';', \s a space, and \r and \n line breaks, with
        /// the escaped backslash handled last.
        /// </summary>
        private static string UnescapeTag(string value) => value
            .Replace("\\:", ";", StringComparison.Ordinal)
            .Replace("\\s", " ", StringComparison.Ordinal)
            .Replace("\\r", "\r", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("\\\\", "\\", StringComparison.Ordinal);
    }
}
