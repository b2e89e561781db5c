// Stand-in for the NorvoNia servers: the IRC network over WebSocket (wss://irc.chat-host.example:8443/irc, subprotocol
// text.ircv3.net) with its one channel #NorvoNia and the token SASL that the website's services give.
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace NorvoNia.StandIn;

internal sealed class IrcConnection(WebSocket socket)
{
    public WebSocket Socket { get; } = socket;
    public Channel<string> Out { get; } = Channel.CreateUnbounded<string>();
    public HashSet<string> Caps { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string Nick { get; set; } = "*";
    public string? User { get; set; }
    public string RealName { get; set; } = "";
    public Account? Account { get; set; }
    public string Sasl { get; set; } = "";
    public bool Negotiating { get; set; }
    public bool Registered { get; set; }
    public bool Quit { get; set; }
    public bool InChannel { get; set; }
    public bool Owner { get; set; }
    public bool Op { get; set; }
    public bool Voice { get; set; }
    public string Mask => $"{Nick}!{User ?? Nick}@{(Account is null ? "gast" : "lid")}.norvonia.nl";
    public string Prefix => Owner ? "~" : Op ? "@" : Voice ? "+" : "";
    public bool Operator => InChannel && (Owner || Op);
    public void Send(string line) => Out.Writer.TryWrite(line);
}

internal sealed class IrcHub(StandInState state)
{
    public const string Channel = "#NorvoNia";
    private const string Server = "irc.chat-host.example";
    private const string Capabilities = "message-tags server-time account-tag extended-join batch echo-message sasl=PLAIN";

    private readonly StandInState _state = state;
    private readonly List<IrcConnection> _clients = [];
    private readonly Dictionary<string, DateTimeOffset> _bans = new(StringComparer.OrdinalIgnoreCase);
    private string _topic = Seed.Topic;
    private bool _inviteOnly;
    private bool _moderated;

    // Callers hold _state.Gate.
    public IEnumerable<IrcConnection> Members => _clients.Where(c => c.InChannel);

    public async Task RunAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync("text.ircv3.net").ConfigureAwait(false);
        var client = new IrcConnection(socket);
        lock (_state.Gate) _clients.Add(client);
        var writer = WriteAsync(client);
        try
        {
            var buffer = new byte[16 * 1024];
            var pending = new StringBuilder();
            while (!client.Quit)
            {
                var result = await socket.ReceiveAsync(buffer, ctx.RequestAborted).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                pending.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                var text = pending.ToString();
                var end = text.LastIndexOf('\n');
                if (end < 0) continue;
                pending.Remove(0, end + 1);
                foreach (var line in text[..end].Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    lock (_state.Gate) Handle(client, line.TrimEnd('\r'));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (_state.Gate)
            {
                Leave(client, $":{client.Mask} QUIT :Verbinding verbroken", false);
                _clients.Remove(client);
            }
            client.Out.Writer.TryComplete();
            await writer.ConfigureAwait(false);
        }
    }

    private static async Task WriteAsync(IrcConnection client)
    {
        try
        {
            await foreach (var line in client.Out.Reader.ReadAllAsync().ConfigureAwait(false))
                await client.Socket.SendAsync(Encoding.UTF8.GetBytes(line + "\r\n"), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            if (client.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Tot ziens", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
    }

    private void Handle(IrcConnection c, string line)
    {
        if (line.StartsWith('@')) line = line[(line.IndexOf(' ') + 1)..];
        if (line.StartsWith(':')) line = line[(line.IndexOf(' ') + 1)..];
        var tail = line.IndexOf(" :", StringComparison.Ordinal);
        var a = (tail < 0 ? line : line[..tail]).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (tail >= 0) a.Add(line[(tail + 2)..]);
        if (a.Count == 0) return;
        var command = a[0].ToUpperInvariant();
        a.RemoveAt(0);
        string Arg(int i) => i < a.Count ? a[i] : "";

        if (!c.Registered && command is not ("CAP" or "AUTHENTICATE" or "NICK" or "USER" or "PING" or "PONG" or "QUIT"))
        {
            Reply(c, "451", ":Je bent nog niet aangemeld");
            return;
        }
        switch (command)
        {
            case "CAP": Cap(c, Arg(0).ToUpperInvariant(), Arg(1)); break;
            case "AUTHENTICATE": Authenticate(c, Arg(0)); break;
            case "NICK": SetNick(c, Arg(0)); break;
            case "USER": c.User ??= Arg(0); c.RealName = Arg(3); TryRegister(c); break;
            case "PING": c.Send($":{Server} PONG {Server} :{Arg(0)}"); break;
            case "PONG": break;
            case "JOIN": Join(c, Arg(0)); break;
            case "PART": Leave(c, $":{c.Mask} PART {Channel}", true); break;
            case "QUIT":
                Leave(c, $":{c.Mask} QUIT :{Arg(0)}", false);
                c.Send("ERROR :Tot ziens");
                c.Quit = true;
                break;
            case "NAMES": Names(c); break;
            case "PRIVMSG" or "NOTICE": Message(c, command, Arg(0), Arg(1)); break;
            case "MODE": Mode(c, a); break;
            case "KICK": if (IsOperator(c, Arg(0))) Kick(c, Arg(1), Arg(2)); break;
            case "TBAN": TimedBan(c, a); break;
            case "TOPIC": Topic(c, a); break;
            default: Reply(c, "421", $"{command} :Onbekend commando"); break;
        }
    }

    private static void Reply(IrcConnection c, string numeric, string rest) => c.Send($":{Server} {numeric} {c.Nick} {rest}");

    private void Broadcast(string line)
    {
        foreach (var m in Members) m.Send(line);
    }

    private static void Cap(IrcConnection c, string sub, string list)
    {
        var known = Capabilities.Split(' ').Select(x => x.Split('=')[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        switch (sub)
        {
            case "LS":
                c.Negotiating = true;
                // Like a network whose list does not fit one line, a 302 client gets it over a continuation line.
                var caps = Capabilities.Split(' ');
                if (list == "302") { c.Send($":{Server} CAP * LS * :{string.Join(' ', caps[..4])}"); caps = caps[4..]; }
                c.Send($":{Server} CAP * LS :{string.Join(' ', caps)}");
                break;
            case "REQ":
                var wanted = list.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var ok = wanted.All(known.Contains);
                if (ok) c.Caps.UnionWith(wanted);
                c.Send($":{Server} CAP * {(ok ? "ACK" : "NAK")} :{list}");
                break;
            case "END":
                c.Negotiating = false;
                TryRegister(c);
                break;
        }
    }

    private void Authenticate(IrcConnection c, string data)
    {
        if (data.Equals("PLAIN", StringComparison.OrdinalIgnoreCase))
        {
            c.Sasl = "";
            c.Send("AUTHENTICATE +");
            return;
        }
        if (data != "+") c.Sasl += data;
        if (data.Length == 400) return;
        string[] parts;
        try { parts = Encoding.UTF8.GetString(Convert.FromBase64String(c.Sasl)).Split('\0'); }
        catch (FormatException) { parts = []; }
        c.Sasl = "";
        var account = c.Registered || !c.Caps.Contains("sasl") || parts.Length != 3 ? null : _state.CheckToken(parts[1], parts[2]);
        if (account is null)
        {
            Reply(c, "904", ":SASL-aanmelding mislukt");
            return;
        }
        c.Account = account;
        Reply(c, "900", $"{c.Mask} {account.Name} :Je bent aangemeld als {account.Name}");
        Reply(c, "903", ":SASL-aanmelding gelukt");
    }

    private void SetNick(IrcConnection c, string nick)
    {
        if (c.Registered) Reply(c, "447", ":Je naam wijzigen kan hier niet");
        else if (!Regex.IsMatch(nick, @"^[A-Za-z\[\]\\^_`{|}][A-Za-z0-9\[\]\\^_`{|}-]{0,29}$")) Reply(c, "432", $"{nick} :Ongeldige naam");
        else if (_clients.Any(o => o != c && o.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase))) Reply(c, "433", $"{nick} :Deze naam is al in gebruik");
        else if (_state.FindAccount(nick) is { } owner && owner != c.Account) Reply(c, "433", $"{nick} :Deze naam hoort bij een NorvoNia-account");
        else
        {
            c.Nick = nick;
            TryRegister(c);
        }
    }

    private static void TryRegister(IrcConnection c)
    {
        if (c.Registered || c.Negotiating || c.Nick == "*" || c.User is null) return;
        c.Registered = true;
        Reply(c, "001", $":Welkom bij NorvoNia, {c.Nick}");
    }

    private void Join(IrcConnection c, string channel)
    {
        if (!channel.Equals(Channel, StringComparison.OrdinalIgnoreCase)) Reply(c, "403", $"{channel} :Alleen {Channel} is beschikbaar");
        else if (c.InChannel) return;
        else if (IsBanned(c)) Reply(c, "474", $"{Channel} :Je bent verbannen uit dit kanaal (+b)");
        else if (_inviteOnly) Reply(c, "473", $"{Channel} :Dit kanaal is alleen op uitnodiging (+i)");
        else
        {
            c.InChannel = true;
            foreach (var m in Members)
                m.Send(m.Caps.Contains("extended-join") ? $":{c.Mask} JOIN {Channel} {c.Account?.Name ?? "*"} :{c.RealName}" : $":{c.Mask} JOIN {Channel}");
            if (c.Account?.Staff == true)
            {
                // The network's services give staff their status as they join.
                c.Owner = c.Account.Role == "owner";
                c.Op = !c.Owner;
                Broadcast($":ChanServ!ChanServ@services.norvonia.nl MODE {Channel} {(c.Owner ? "+q" : "+o")} {c.Nick}");
            }
            if (_topic.Length > 0) Reply(c, "332", $"{Channel} :{_topic}");
            Names(c);
        }
    }

    private void Leave(IrcConnection c, string line, bool toSelf)
    {
        if (!c.InChannel) return;
        foreach (var m in Members.Where(m => toSelf || m != c)) m.Send(line);
        c.InChannel = c.Owner = c.Op = c.Voice = false;
    }

    private void Names(IrcConnection c)
    {
        Reply(c, "353", $"= {Channel} :{string.Join(' ', Members.Select(m => m.Prefix + m.Nick))}");
        Reply(c, "366", $"{Channel} :Einde van de namenlijst");
    }

    private bool IsBanned(IrcConnection c)
    {
        foreach (var ended in _bans.Where(b => b.Value <= DateTimeOffset.UtcNow).Select(b => b.Key).ToList()) _bans.Remove(ended);
        return _bans.Keys.Any(mask => Regex.IsMatch(c.Mask, "^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
    }

    private bool IsOperator(IrcConnection c, string channel)
    {
        if (!channel.Equals(Channel, StringComparison.OrdinalIgnoreCase)) Reply(c, "403", $"{channel} :Alleen {Channel} is beschikbaar");
        else if (!c.Operator) Reply(c, "482", $"{Channel} :Je bent geen kanaaloperator");
        else return true;
        return false;
    }

    private void Message(IrcConnection c, string command, string target, string text)
    {
        if (text.Length == 0) { Reply(c, "412", ":Geen tekst om te versturen"); return; }
        var toChannel = target.Equals(Channel, StringComparison.OrdinalIgnoreCase);
        var peer = toChannel ? null : _clients.FirstOrDefault(o => o.Registered && o.Nick.Equals(target, StringComparison.OrdinalIgnoreCase));
        if (toChannel && !c.InChannel) { Reply(c, "404", $"{Channel} :Je zit niet in dit kanaal"); return; }
        if (toChannel && _moderated && !(c.Operator || c.Voice)) { Reply(c, "404", $"{Channel} :Alleen wie voice heeft mag nu praten (+m)"); return; }
        if (!toChannel && peer is null) { Reply(c, "401", $"{target} :Deze naam is niet online"); return; }

        var tags = $"@msgid=nv-{Guid.NewGuid():N};time={DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}" + (c.Account is null ? "" : $";account={c.Account.Name}");
        var line = $":{c.Mask} {command} {(toChannel ? Channel : peer!.Nick)} :{text}";
        if (toChannel && command == "PRIVMSG" && c.Account is not null) c.Account.Chats++;
        foreach (var m in toChannel ? Members : new[] { peer!, c }.Distinct())
        {
            if (m != c || c.Caps.Contains("echo-message"))
                m.Send(m.Caps.Contains("message-tags") ? tags + " " + line : line);
        }
    }

    private void Mode(IrcConnection c, List<string> a)
    {
        if (a.Count < 2 || !a[0].StartsWith('#') || !IsOperator(c, a[0])) return;
        var plus = true;
        var next = 2;
        foreach (var mode in a[1])
        {
            if (mode is '+' or '-') { plus = mode == '+'; continue; }
            var arg = mode is 'o' or 'v' or 'b' ? (next < a.Count ? a[next++] : null) : "";
            if (arg is null) continue;
            if (mode is 'o' or 'v')
            {
                var target = Members.FirstOrDefault(m => m.Nick.Equals(arg, StringComparison.OrdinalIgnoreCase));
                if (target is null) { Reply(c, "441", $"{arg} {Channel} :Die naam zit niet in het kanaal"); continue; }
                if (mode == 'o') target.Op = plus; else target.Voice = plus;
                arg = target.Nick;
            }
            else if (mode == 'b' && plus) _bans[arg] = DateTimeOffset.MaxValue;
            else if (mode == 'b' && !_bans.Remove(arg)) continue;
            else if (mode == 'i') _inviteOnly = plus;
            else if (mode == 'm') _moderated = plus;
            else if (mode != 'b') { Reply(c, "472", $"{mode} :Onbekende kanaalmodus"); continue; }
            Broadcast($":{c.Mask} MODE {Channel} {(plus ? '+' : '-')}{mode}{(arg.Length > 0 ? " " + arg : "")}");
        }
    }

    private void Kick(IrcConnection c, string nick, string reason)
    {
        var target = Members.FirstOrDefault(m => m.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase));
        if (target is null) { Reply(c, "441", $"{nick} {Channel} :Die naam zit niet in het kanaal"); return; }
        Leave(target, $":{c.Mask} KICK {Channel} {target.Nick} :{reason}", true);
    }

    private void TimedBan(IrcConnection c, List<string> a)
    {
        if (a.Count < 3 || !int.TryParse(a[1], out var minutes) || minutes < 1) { Reply(c, "461", "TBAN :Gebruik: TBAN #kanaal minuten masker :reden"); return; }
        if (!IsOperator(c, a[0])) return;
        _bans[a[2]] = DateTimeOffset.UtcNow.AddMinutes(minutes);
        Broadcast($":{c.Mask} MODE {Channel} +b {a[2]}");
    }

    private void Topic(IrcConnection c, List<string> a)
    {
        if (a.Count == 2 && IsOperator(c, a[0]))
        {
            _topic = a[1];
            Broadcast($":{c.Mask} TOPIC {Channel} :{_topic}");
        }
    }
}
