/*
 * Handles the channel context actions and the account-dependent parts of the main window. Kick,
 * timed ban, permanent ban and unban are sent over the IRC connection, but only after a rights
 * check on the current `_session`, a connection check and a confirmation from the user. Avatar
 * boxes start with a placeholder glyph, which is replaced by a downloaded image only if the box's
 * Tag still holds that URL. Roles, name colours and display names come from the `_profiles` map
 * (read under its lock), the channel prefixes in `_lastIrcUsers`, and nicks with their
 * `_web`/`_client` suffixes removed. `ApplySession` and `ApplyLoggedOutState` switch the controls
 * between the signed-in and signed-out layouts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorvoNia.IrcClient.Models;

namespace NorvoNia.IrcClient;

public partial class MainWindow
{
    private async Task RunContextModerationAsync(OnlineUserView user, ModerationActionKind kind)
    {
        // Reads the field once, so the null check and the rights check both look at the same
        // session object.
        var session = _session;
        if (session is null || !session.CanManageChannel)
        {
            StatusText.Text = "Je account heeft geen DJ/MOD-kanaalrechten.";
            return;
        }

        if (!_irc.IsConnected)
        {
            StatusText.Text = "IRC is nog niet verbonden.";
            return;
        }

        // Owner makes the dialog modal over this window. ShowDialog returns a nullable bool, so
        // both false and null count as a cancel.
        var dialog = new ModerationActionWindow(user.DisplayName, kind)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // A kind other than these three sends nothing and leaves the status text as it was.
            switch (kind)
            {
                case ModerationActionKind.Kick:
                    await _irc.KickAsync(user.WireNick, dialog.Reason);
                    StatusText.Text = $"Kick voor {user.DisplayName} naar de IRC-server gestuurd.";
                    break;
                case ModerationActionKind.TimedBanKick:
                    await _irc.TimedBanAndKickAsync(user.WireNick, dialog.DurationMinutes, dialog.Reason);
                    StatusText.Text = $"Tijdelijke ban ({FormatBanDuration(dialog.DurationMinutes)}) + kick voor {user.DisplayName} verstuurd.";
                    break;
                case ModerationActionKind.PermanentBanKick:
                    await _irc.BanAndKickAsync(user.WireNick, dialog.Reason);
                    StatusText.Text = $"Permanente ban + kick voor {user.DisplayName} verstuurd.";
                    break;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Unlike the moderation path, a missing right or a dropped connection returns here with no
    /// status message.
    /// </summary>
    private async Task RunContextUnbanAsync(OnlineUserView user)
    {
        var session = _session;
        if (session is null || !session.CanManageChannel || !_irc.IsConnected)
        {
            return;
        }

        if (System.Windows.MessageBox.Show(
                this,
                $"Ban voor {user.DisplayName} opheffen?",
                "NorvoNia moderatie",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _irc.UnbanAsync(user.WireNick);
            StatusText.Text = $"Ban voor {user.DisplayName} is ter opheffing naar de IRC-server gestuurd.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Picks the largest unit that divides the minutes exactly, checking weeks (10080 minutes)
    /// first, then days (1440), then hours. For example, 2880 is not a multiple of 10080 but 2880 %
    /// 1440 == 0, so it gives "2 dag/dagen". 90 gives "90 minuten". 0 matches the first test and
    /// gives "0 week/weken".
    /// </summary>
    private static string FormatBanDuration(int minutes)
    {
        if (minutes % 10080 == 0) return $"{minutes / 10080} week/weken";
        if (minutes % 1440 == 0) return $"{minutes / 1440} dag/dagen";
        if (minutes % 60 == 0) return $"{minutes / 60} uur";
        return $"{minutes} minuten";
    }

    /// <summary>
    /// A 32×32 rounded box. ClipToBounds trims a later image to the rounded corners, and the
    /// placeholder stays until LoadAvatarAsync swaps in the image.
    /// </summary>
    private static Border CreateAvatarHost()
    {
        return new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(5),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(65, 82, 96)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(107, 130, 146)),
            BorderThickness = new Thickness(1),
            Child = CreateDefaultAvatarContent()
        };
    }

    private static FrameworkElement CreateDefaultAvatarContent()
    {
        return new TextBlock
        {
            Text = "👤",
            FontSize = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// The 8-second timeout limits how long an avatar download can run. The user agent is added to
    /// every request made through this client.
    /// </summary>
    private static HttpClient CreateAvatarHttpClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NorvoNia-IRC-Client/1.1");
        return client;
    }

    private async Task LoadAvatarAsync(Border host, string url)
    {
        try
        {
            using var response = await AvatarHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return;
            var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return;
            var bytes = await response.Content.ReadAsByteArrayAsync();
            if (bytes.Length == 0 || bytes.Length > 5 * 1024 * 1024) return;

            BitmapImage image;
            using (var stream = new MemoryStream(bytes, writable: false))
            {
                image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the MemoryStream can be
                // disposed right after. Freeze makes the bitmap unmodifiable so it can be shared
                // across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Decodes at 64 pixels wide, twice the 32-pixel display size.
                image.DecodePixelWidth = 64;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
            }

            // The caller must put the URL in host.Tag. If the Tag has changed during the download,
            // this result is stale and is dropped.
            if (!string.Equals(host.Tag as string, url, StringComparison.Ordinal))
            {
                return;
            }

            host.Child = new Image
            {
                Width = 32,
                Height = 32,
                Stretch = Stretch.UniformToFill,
                Source = image
            };
        }
        catch
        {
        }
    }

    /// <summary>
    /// The profile role wins, but a plain member or guest who is not a DJ is raised by the IRC
    /// prefix: '~' means owner, '&amp;' or '@' means moderator. For example, RoleKey "member" with
    /// prefix "@" gives "moderator", while a DJ profile keeps "member". With no profile, the prefix
    /// alone decides, falling back to "guest".
    /// </summary>
    private string ResolveRoleForNick(string nick, UserProfileInfo? profile = null)
    {
        if (profile is null)
        {
            lock (_profiles)
            {
                _profiles.TryGetValue(nick, out profile);
            }
        }

        var prefix = _lastIrcUsers.FirstOrDefault(x => string.Equals(x.Nick, nick, StringComparison.OrdinalIgnoreCase))?.Prefix ?? string.Empty;
        var ircOwner = prefix.Contains('~');
        var ircStaff = ircOwner || prefix.Contains('&') || prefix.Contains('@');
        var role = profile?.RoleKey ?? (ircOwner ? "owner" : ircStaff ? "moderator" : "guest");
        if (profile?.IsDj != true && (role == "member" || role == "guest"))
        {
            if (ircOwner) role = "owner";
            else if (ircStaff) role = "moderator";
        }

        return role;
    }

    /// <summary>
    /// IRC services get one fixed colour, whatever their role.
    /// </summary>
    private static Brush NameBrush(string nick, string role) => IsIrcServiceNick(nick)
        ? new SolidColorBrush(Color.FromRgb(36, 105, 132))
        : RoleBrush(role);

    /// <summary>
    /// Services and the nick "Botje" are protected, with suffixes and spaces ignored and case not
    /// mattering.
    /// </summary>
    private static bool IsProtectedContextNick(string nick)
    {
        if (IsIrcServiceNick(nick)) return true;
        var visible = VisibleFallbackNick(nick).Trim();
        return visible.Equals("Botje", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsIrcServiceNick(string nick)
    {
        var visible = VisibleFallbackNick(nick).Trim();
        return visible.Equals("NickServ", StringComparison.OrdinalIgnoreCase)
            || visible.Equals("ChanServ", StringComparison.OrdinalIgnoreCase)
            || visible.Equals("BotServ", StringComparison.OrdinalIgnoreCase)
            || visible.Equals("MemoServ", StringComparison.OrdinalIgnoreCase)
            || visible.Equals("OperServ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The role match ignores case. Any unknown role gets the default colour. A new brush is
    /// created on each call.
    /// </summary>
    private static Brush RoleBrush(string role) => role.ToLowerInvariant() switch
    {
        "owner" => new SolidColorBrush(Color.FromRgb(197, 140, 255)),
        "moderator" => new SolidColorBrush(Color.FromRgb(255, 159, 67)),
        "dj" => new SolidColorBrush(Color.FromRgb(255, 115, 125)),
        "vip" => new SolidColorBrush(Color.FromRgb(255, 209, 42)),
        "member" => new SolidColorBrush(Color.FromRgb(137, 220, 255)),
        _ => new SolidColorBrush(Color.FromRgb(127, 230, 255))
    };

    private string ResolveVisibleName(string wireNick)
    {
        lock (_profiles)
        {
            if (_profiles.TryGetValue(wireNick, out var profile))
            {
                return CanonicalVisibleName(wireNick, profile.DisplayName);
            }
        }

        return CanonicalVisibleName(wireNick, null);
    }

    /// <summary>
    /// Uses the profile display name without its suffix, or the wire nick without its suffix if
    /// that is blank. If the signed-in user's stripped wire nick matches case-insensitively, the
    /// session nick is returned with its own casing. For example, "Foo_web2" with session nick
    /// "foo" gives "foo".
    /// </summary>
    private string CanonicalVisibleName(string wireNick, string? profileDisplayName = null)
    {
        var resolved = VisibleFallbackNick(profileDisplayName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(resolved))
        {
            resolved = VisibleFallbackNick(wireNick);
        }

        var session = _session;
        if (session is { IsAuthenticated: true } && VisibleFallbackNick(wireNick).Equals(session.Nick, StringComparison.OrdinalIgnoreCase))
        {
            return session.Nick;
        }

        return resolved;
    }

    /// <summary>
    /// Trims, then removes a trailing "_web" plus digits, then a trailing "_client" plus digits, in
    /// that order. So "Foo_client3" gives "Foo", and "Foo_web_client" gives "Foo_web", because the
    /// _web rule runs first and finds no match at the end. Null gives an empty string.
    /// </summary>
    private static string VisibleFallbackNick(string wireNick)
    {
        var value = (wireNick ?? string.Empty).Trim();
        value = Regex.Replace(value, "_web\\d*$", string.Empty, RegexOptions.IgnoreCase);
        value = Regex.Replace(value, "_client\\d*$", string.Empty, RegexOptions.IgnoreCase);
        return value;
    }

    /// <summary>
    /// Finds whole tokens in free text, bounded by anything other than letters, digits, '_' or '-',
    /// that end in _web or _client plus optional digits, and keeps only the base. For example, "hoi
    /// Foo_web1!" gives "hoi Foo!". Backtracking leaves inner underscores alone, so "a_b_client"
    /// gives "a_b". Null or whitespace input is returned as is, with null becoming an empty string.
    /// </summary>
    private static string NormalizeTechnicalNickText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text ?? string.Empty;
        }

        return Regex.Replace(
            text,
            "(?<![A-Za-z0-9_\\-])([A-Za-z0-9_\\-]+)_(?:web|client)\\d*(?![A-Za-z0-9_\\-])",
            "$1",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Guests get their saved colour and bold/italic settings with Verdana as the font. Accounts
    /// start from a default ChatStyleInfo. ApplyStyleButtons runs in both cases so the buttons
    /// match the new style.
    /// </summary>
    private void ApplySession(UserSession session, string status)
    {
        _session = session;

        if (session.IsGuest)
        {
            _currentStyle = new ChatStyleInfo
            {
                Color = _settings.GuestChatColor,
                Bold = _settings.GuestChatBold,
                Italic = _settings.GuestChatItalic,
                Font = "Verdana"
            };
            ApplyStyleButtons();
        }
        else
        {
            _currentStyle = new ChatStyleInfo();
            ApplyStyleButtons();
        }

        _twitchWindow.SetChannel(session.TwitchChannel);
        UserIdentityText.Text = $"{session.Nick} · #NorvoNia";
        AccountStateText.Text = session.IsGuest ? $"Gast: {session.Nick}" : $"Account: {session.Nick}";
        LoginButton.Visibility = Visibility.Collapsed;
        GuestButton.Visibility = Visibility.Collapsed;
        LogoutButton.Visibility = Visibility.Visible;
        ModeratorButton.Visibility = session.CanManageChannel ? Visibility.Visible : Visibility.Collapsed;
        DjTab.Visibility = session.CanManageChannel ? Visibility.Visible : Visibility.Collapsed;
        // The admin requests tab needs channel rights and a real account, so it stays hidden for
        // guests.
        AdminRequestsTab.Visibility = session.CanManageChannel && !session.IsGuest ? Visibility.Visible : Visibility.Collapsed;
        if (session.CanManageChannel)
        {
            DjActionStatusText.Text = session.IsOwner
                ? "Owner-kanaalbeheer actief."
                : session.IsModerator ? "Moderator-kanaalbeheer actief." : "DJ-kanaalbeheer actief.";
            RefreshDjUserList();
        }
        GifButton.IsEnabled = session.Features.Gifs;
        UploadButton.IsEnabled = session.Features.Uploads;
        EmojiButton.IsEnabled = true;
        LeaderboardButton.IsEnabled = true;
        CommandsButton.IsEnabled = true;
        // The user list shows a loading line until the IRC list arrives.
        OnlineUsersPanel.Children.Clear();
        OnlineUsersPanel.Children.Add(new TextBlock
        {
            Text = "IRC-lijst laden…",
            Foreground = Brushes.White,
            Margin = new Thickness(8)
        });
        OnlineCountText.Text = "verbinden…";
        StatusText.Text = status;
        _requestTabLoaded = false;
        // Started without awaiting. The discard keeps this method synchronous.
        _ = RefreshRequestStatusAsync(_selectedRequestTrackId);
    }

    /// <summary>
    /// Resets the visible state to signed-out: account-only buttons are disabled and the DJ and
    /// admin request tabs are hidden and emptied.
    /// </summary>
    private void ApplyLoggedOutState()
    {
        UserIdentityText.Text = "#NorvoNia";
        AccountStateText.Text = "Niet aangemeld";
        LoginButton.Visibility = Visibility.Visible;
        GuestButton.Visibility = Visibility.Visible;
        LogoutButton.Visibility = Visibility.Collapsed;
        ModeratorButton.Visibility = Visibility.Collapsed;
        GifButton.IsEnabled = false;
        UploadButton.IsEnabled = false;
        EmojiButton.IsEnabled = false;
        LeaderboardButton.IsEnabled = false;
        CommandsButton.IsEnabled = false;
        DjTab.Visibility = Visibility.Collapsed;
        AdminRequestsTab.Visibility = Visibility.Collapsed;
        AdminRequestsTabHeaderText.Text = "Admin Verzoekjes";
        AdminRequestsCountText.Text = "0";
        AdminRequestsList.ItemsSource = null;
        AdminRequestsEmptyText.Visibility = Visibility.Visible;
        DjUserComboBox.Items.Clear();
        DjTopicBox.Clear();
        DjActionStatusText.Text = "Niet ingelogd.";
        OnlineUsersPanel.Children.Clear();
        OnlineUsersPanel.Children.Add(new TextBlock
        {
            Text = "Nog niet verbonden",
            Foreground = Brushes.White,
            Margin = new Thickness(8)
        });
        OnlineCountText.Text = "0 online";
        // The counters are zeroed before UpdateUnreadHeaders and UpdateChannelNewMessagesButton
        // run, so both show the cleared values.
        _mainChatUnread = 0;
        _channelConversationUnread = 0;
        _channelMessagesWhileScrolled = 0;
        UpdateUnreadHeaders();
        UpdateChannelNewMessagesButton();
        ConnectionStateText.Text = "IRC offline";
        StatusText.Text = "Uitgelogd · #NorvoNia staat vast";
        SetRequestLoggedOutState();
    }
}
