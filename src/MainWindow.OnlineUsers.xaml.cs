/*
 * Builds the online-user side panel, drives the bold, italic and colour chat-style controls, and
 * loads inline images into chat panels. RenderOnlineUsers passes each IRC user through
 * BuildOnlineView, which merges the channel prefix with any cached profile from the shared
 * _profiles dictionary. It then splits the users into a DJ section and a chatters section, and
 * each row gets badges, a tooltip and a context menu. The style handlers replace _currentStyle
 * with a new ChatStyleInfo, repaint the buttons and then persist it: guests save to local
 * settings, signed-in users save through the API and then refresh profiles. Images download off
 * the UI thread and are frozen before being handed to the Dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorvoNia.IrcClient.Models;

namespace NorvoNia.IrcClient;

public partial class MainWindow : Window
{
    /// <summary>
    /// The loading TextBlock is a placeholder already in the panel, and its presence decides
    /// whether the result is still wanted. If it was removed before the download finished, neither
    /// the image nor the error text is shown.
    /// </summary>
    private async Task LoadInlineMediaAsync(StackPanel panel, TextBlock loading, string url, string senderName)
    {
        try
        {
            // ConfigureAwait(false) lets the rest of the method run on a pool thread, so the
            // bitmap below is built off the UI thread and only the Dispatcher callbacks touch
            // elements.
            var bytes = await _api.DownloadMediaAsync(url).ConfigureAwait(false);
            BitmapImage source;
            using (var stream = new MemoryStream(bytes, writable: false))
            {
                source = new BitmapImage();
                source.BeginInit();
                // OnLoad makes EndInit read all pixels right away, so the bitmap stays valid after
                // the using block disposes the stream.
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.StreamSource = stream;
                source.EndInit();
                // Freezing makes the bitmap, created on a background thread, usable from the UI
                // thread inside the Dispatcher callback.
                source.Freeze();
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // If the panel was cleared or re-rendered while downloading, the placeholder is
                // gone and nothing is added.
                if (!panel.Children.Contains(loading)) return;
                panel.Children.Remove(loading);
                var image = new Image
                {
                    Source = source,
                    MaxWidth = 280,
                    MaxHeight = 190,
                    Stretch = Stretch.Uniform,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Klik om te vergroten"
                };
                var frame = new Border
                {
                    Child = image,
                    Margin = new Thickness(26, 2, 6, 5),
                    Padding = new Thickness(4),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(199, 214, 222)),
                    BorderThickness = new Thickness(1),
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                image.MouseLeftButtonUp += (_, _) =>
                {
                    // The viewer receives the raw downloaded bytes, captured by this closure,
                    // rather than the frozen bitmap.
                    var viewer = new MediaViewerWindow(bytes, "Afbeelding van " + senderName) { Owner = this };
                    viewer.ShowDialog();
                };
                panel.Children.Add(frame);
            });
        }
        catch
        {
            // Download and decode failures both land here. The placeholder becomes an error
            // message only if it is still in the panel.
            await Dispatcher.InvokeAsync(() =>
            {
                if (panel.Children.Contains(loading)) loading.Text = "Media kon niet worden geladen.";
            });
        }
    }

    private async void Bold_Click(object sender, RoutedEventArgs e)
    {
        // A new ChatStyleInfo is created instead of mutating the old one, and all four fields are
        // copied so only Bold flips.
        _currentStyle = new ChatStyleInfo { Color = _currentStyle.Color, Bold = !_currentStyle.Bold, Italic = _currentStyle.Italic, Font = _currentStyle.Font };
        ApplyStyleButtons();
        // Buttons are repainted before the awaited save, so the toggle shows even while the save
        // is still pending.
        await PersistCurrentStyleAsync();
    }

    private async void Italic_Click(object sender, RoutedEventArgs e)
    {
        _currentStyle = new ChatStyleInfo { Color = _currentStyle.Color, Bold = _currentStyle.Bold, Italic = !_currentStyle.Italic, Font = _currentStyle.Font };
        ApplyStyleButtons();
        await PersistCurrentStyleAsync();
    }

    private void Color_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click. Each entry keeps its hex colour in Tag, and the same
        // hex drives the entry's own foreground.
        var menu = new ContextMenu();
        foreach (var item in new[]
        {
            ("Zwart", "#111111"), ("Blauw", "#008EE8"), ("Cyaan", "#00A7C7"), ("Rood", "#D93A52"),
            ("Roze", "#E64E8B"), ("Paars", "#7B4FE0"), ("Groen", "#1A8F5A"), ("Oranje", "#D97706"), ("Grijs", "#5D6670")
        })
        {
            var mi = new MenuItem { Header = item.Item1, Foreground = SafeColorBrush(item.Item2), FontWeight = FontWeights.Bold, Tag = item.Item2 };
            // The handler reads its own item's Tag through the captured mi. Bold, italic and font
            // are carried over from the current style.
            mi.Click += async (_, _) => { _currentStyle = new ChatStyleInfo { Color = (string)mi.Tag!, Bold = _currentStyle.Bold, Italic = _currentStyle.Italic, Font = _currentStyle.Font }; ApplyStyleButtons(); await PersistCurrentStyleAsync(); };
            menu.Items.Add(mi);
        }
        menu.PlacementTarget = ColorButton;
        menu.IsOpen = true;
    }

    private void ApplyStyleButtons()
    {
        // Does nothing if any of the three buttons is null.
        if (BoldButton == null || ItalicButton == null || ColorButton == null) return;
        // One highlight colour marks an active toggle, and a null background leaves the button at
        // its default look.
        BoldButton.Background = _currentStyle.Bold ? new SolidColorBrush(Color.FromRgb(201, 232, 247)) : null;
        ItalicButton.Background = _currentStyle.Italic ? new SolidColorBrush(Color.FromRgb(201, 232, 247)) : null;
        ColorButton.Foreground = SafeColorBrush(_currentStyle.Color);
    }

    private async Task PersistCurrentStyleAsync()
    {
        // Without a session nothing is persisted, and the style lives only in memory.
        if (_session is null) return;
        if (_session.IsGuest)
        {
            // Guests store only colour, bold and italic in local settings; the font is not saved
            // for them. Guests stop here, with no server call and no profile refresh.
            _settings.GuestChatColor = _currentStyle.Color;
            _settings.GuestChatBold = _currentStyle.Bold;
            _settings.GuestChatItalic = _currentStyle.Italic;
            _settingsService.Save(_settings);
            RenderChatHistory();
            return;
        }

        try
        {
            // The server's returned style replaces the local one, so the buttons are repainted
            // from what was saved. Profiles for the last known user list are then reloaded.
            _currentStyle = await _api.SaveChatStyleAsync(_currentStyle, _session.Csrf);
            ApplyStyleButtons();
            await RefreshUserProfilesAsync(_lastIrcUsers);
        }
        catch (Exception ex)
        {
            // On failure the error shows in the status bar, and _currentStyle keeps the locally
            // toggled value.
            StatusText.Text = ex.Message;
        }
    }

    private void RenderOnlineUsers(IReadOnlyList<IrcUserInfo> users)
    {
        if (OnlineUsersPanel is null) return;
        OnlineUsersPanel.Children.Clear();
        // An empty list shows a placeholder instead of section headers.
        if (users.Count == 0)
        {
            OnlineUsersPanel.Children.Add(new TextBlock
            {
                Text = "Nog niet verbonden",
                Foreground = new SolidColorBrush(Color.FromRgb(158, 171, 181)),
                Margin = new Thickness(8)
            });
            return;
        }

        var viewUsers = users.Select(BuildOnlineView).ToList();
        // Both groups are sorted by display name, case-insensitively in the current culture. The
        // DJ section is added first, and a section is skipped when it is empty.
        var djUsers = viewUsers.Where(x => x.IsDjGroup).OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        var chatters = viewUsers.Where(x => !x.IsDjGroup).OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (djUsers.Count > 0)
        {
            OnlineUsersPanel.Children.Add(CreateSectionHeader("DJ"));
            foreach (var user in djUsers) OnlineUsersPanel.Children.Add(CreateUserRow(user));
        }
        if (chatters.Count > 0)
        {
            OnlineUsersPanel.Children.Add(CreateSectionHeader("CHATTERS"));
            foreach (var user in chatters) OnlineUsersPanel.Children.Add(CreateUserRow(user));
        }
    }

    private OnlineUserView BuildOnlineView(IrcUserInfo ircUser)
    {
        UserProfileInfo? profile;
        // _profiles is locked because it is shared state. A nick with no cached profile leaves
        // profile null, and the defaults below apply.
        lock (_profiles) _profiles.TryGetValue(ircUser.Nick, out profile);
        // An owner prefix '~' also counts as moderator, and '&' or '@' alone means moderator.
        var hasOwner = ircUser.Prefix.Contains('~');
        var hasModerator = hasOwner || ircUser.Prefix.Contains('&') || ircUser.Prefix.Contains('@');
        var profileRole = profile?.RoleKey;
        // A profile role wins; otherwise the prefix decides. For example, no profile with an empty
        // prefix gives "guest".
        var role = profileRole ?? (hasOwner ? "owner" : hasModerator ? "moderator" : "guest");
        // A non-DJ whose role is "member" or "guest" is upgraded by the prefix. For example,
        // profile role "member" with prefix "@" and IsDj false becomes "moderator", while the same
        // user with IsDj true stays "member".
        if (profile?.IsDj != true && (role is "member" or "guest"))
        {
            if (hasOwner) role = "owner";
            else if (hasModerator) role = "moderator";
        }
        // The DJ section holds every owner and moderator by prefix, plus any user whose profile is
        // marked DJ.
        var isDjGroup = hasModerator || profile?.IsDj == true;
        return new OnlineUserView
        {
            WireNick = ircUser.Nick,
            DisplayName = CanonicalVisibleName(ircUser.Nick, profile?.DisplayName),
            Prefix = ircUser.Prefix,
            RoleKey = role,
            IsDjGroup = isDjGroup,
            AvatarUrl = profile?.AvatarUrl ?? string.Empty,
            StatusText = profile?.StatusText ?? string.Empty,
            StatusIcon = profile?.StatusIcon ?? "●",
            Level = profile?.Level ?? 0,
            Chats = profile?.Chats ?? 0,
            Requests = profile?.Requests ?? 0,
            Rank = profile?.Rank ?? 0,
            RankTotal = profile?.RankTotal ?? 0,
            RankChats = profile?.RankChats ?? 0,
            RankRequests = profile?.RankRequests ?? 0
        };
    }

    private FrameworkElement CreateSectionHeader(string title)
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(35, 43, 50)),
            Padding = new Thickness(10, 7, 10, 7),
            Child = new TextBlock
            {
                Text = title,
                FontFamily = new FontFamily("Verdana"),
                FontSize = 12 * (_settings.ChatZoomPercent / 100.0),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            }
        };
    }

    private FrameworkElement CreateUserRow(OnlineUserView user)
    {
        // Zoom factor shared by all text in the row; ChatZoomPercent 150 gives 1.5, so the 14pt
        // name becomes 21.
        var factor = _settings.ChatZoomPercent / 100.0;
        var grid = new Grid { Margin = new Thickness(8, 6, 8, 6) };
        // With avatars off the first column has zero width and the avatar is collapsed, so the
        // text starts at the left edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = _settings.ShowUserAvatars ? new GridLength(38) : new GridLength(0) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var avatar = CreateAvatarHost();
        avatar.Visibility = _settings.ShowUserAvatars ? Visibility.Visible : Visibility.Collapsed;
        if (_settings.ShowUserAvatars && !string.IsNullOrWhiteSpace(user.AvatarUrl))
        {
            // The URL goes into Tag before the avatar load starts. The load is fire-and-forget and
            // is not awaited.
            avatar.Tag = user.AvatarUrl;
            _ = LoadAvatarAsync(avatar, user.AvatarUrl);
        }
        Grid.SetColumn(avatar, 0);
        grid.Children.Add(avatar);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = user.DisplayName,
            FontFamily = new FontFamily("Verdana"),
            FontSize = 14 * factor,
            FontWeight = FontWeights.Bold,
            Foreground = RoleBrush(user.RoleKey),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Status text takes precedence, and the stats line appears only when there is no status.
        if (!string.IsNullOrWhiteSpace(user.StatusText))
        {
            textStack.Children.Add(new TextBlock
            {
                Text = user.StatusIcon + " " + user.StatusText,
                FontFamily = new FontFamily("Verdana"),
                FontSize = 10.5 * factor,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 177, 190)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        else if (user.Chats > 0 || user.Requests > 0 || user.Rank > 0)
        {
            var stats = new List<string>();
            if (user.Chats > 0) stats.Add($"{user.Chats:N0} chats");
            if (user.Requests > 0) stats.Add($"{user.Requests:N0} verzoekjes");
            // For example, Chats 3200, Requests 0 and Rank 7 give "3,200 chats · #7"; the
            // separators follow the current culture.
            if (user.Rank > 0) stats.Add($"#{user.Rank}");
            textStack.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", stats),
                FontFamily = new FontFamily("Verdana"),
                FontSize = 10 * factor,
                Foreground = new SolidColorBrush(Color.FromRgb(126, 169, 183)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        // MaxWidth lets several badges wrap onto extra lines instead of pushing the name column
        // narrower.
        var badges = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 105
        };
        if (user.Level >= 100)
            badges.Children.Add(CreateUserMetaBadge("⭐", "Level 100+", Color.FromRgb(225, 178, 54), factor));
        // The chat badges are exclusive: 5000 or more gives the legend badge, and 2500 to 4999
        // gives the active badge.
        if (user.Chats >= 5000)
            badges.Children.Add(CreateUserMetaBadge("🏆", "Chat Legend", Color.FromRgb(255, 167, 38), factor));
        else if (user.Chats >= 2500)
            badges.Children.Add(CreateUserMetaBadge("🔥", "Actieve chatter", Color.FromRgb(255, 104, 83), factor));
        if (user.Rank > 0)
        {
            // Rank colour tiers are #1, #2–10, #11–100 and anything above 100.
            var rankColor = user.Rank == 1 ? Color.FromRgb(255, 209, 102) : user.Rank <= 10 ? Color.FromRgb(82, 224, 243) : user.Rank <= 100 ? Color.FromRgb(127, 191, 255) : Color.FromRgb(126, 169, 183);
            badges.Children.Add(CreateUserMetaBadge($"#{user.Rank}", $"Plaats #{user.Rank} totaal ({user.RankTotal:N0}: {user.RankChats:N0} chats + {user.RankRequests:N0} verzoekjes)", rankColor, factor));
        }
        // The raw IRC prefix is shown as a badge coloured by the computed role, not by the prefix
        // itself.
        if (!string.IsNullOrWhiteSpace(user.Prefix))
            badges.Children.Add(CreateUserMetaBadge(user.Prefix, "IRC kanaalrol", RoleColor(user.RoleKey), factor));
        Grid.SetColumn(badges, 2);
        grid.Children.Add(badges);

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(22, 29, 36)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(35, 255, 255, 255)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
            ContextMenu = BuildUserContextMenu(user),
            ToolTip = BuildUserToolTip(user)
        };
    }

    private static Border CreateUserMetaBadge(string text, string tooltip, Color color, double factor)
    {
        return new Border
        {
            CornerRadius = new CornerRadius(9),
            BorderBrush = new SolidColorBrush(color),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(28, color.R, color.G, color.B)),
            Padding = new Thickness(5, 1.5, 5, 1.5),
            Margin = new Thickness(2, 1, 0, 1),
            ToolTip = tooltip,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 9.5 * factor,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(color),
                FontFamily = new FontFamily("Verdana")
            }
        };
    }

    private static string BuildUserToolTip(OnlineUserView user)
    {
        // Zero values are omitted, except that the name and the right-click hint are always
        // present.
        var lines = new List<string> { user.DisplayName };
        if (user.Level > 0) lines.Add($"Level {user.Level}");
        if (user.Chats > 0) lines.Add($"{user.Chats:N0} chats");
        if (user.Requests > 0) lines.Add($"{user.Requests:N0} verzoekjes");
        if (user.Rank > 0) lines.Add($"Top luisteraars: #{user.Rank}");
        if (user.Chats >= 5000) lines.Add("🏆 Chat Legend");
        else if (user.Chats >= 2500) lines.Add("🔥 Actieve chatter");
        if (!string.IsNullOrWhiteSpace(user.StatusText)) lines.Add(user.StatusIcon + " " + user.StatusText);
        lines.Add("Rechtermuisknop voor privéchat en beschikbare acties");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Matching is case-insensitive. Unknown keys, including "guest", fall to the default cyan.
    /// </summary>
    private static Color RoleColor(string roleKey) => roleKey.ToLowerInvariant() switch
    {
        "owner" => Color.FromRgb(190, 120, 255),
        "moderator" => Color.FromRgb(255, 158, 64),
        "dj" => Color.FromRgb(255, 96, 112),
        "vip" => Color.FromRgb(255, 209, 102),
        "member" => Color.FromRgb(105, 194, 255),
        _ => Color.FromRgb(82, 224, 243)
    };

    private ContextMenu BuildUserContextMenu(OnlineUserView user)
    {
        var menu = new ContextMenu();
        // Nicks are compared case-insensitively, so a user is treated as self regardless of letter
        // case.
        var isSelf = string.Equals(user.WireNick, _irc.CurrentNick, StringComparison.OrdinalIgnoreCase);
        var isProtected = IsProtectedContextNick(user.WireNick);

        var statsItem = new MenuItem { Header = "👤 Profiel / statistieken" };
        statsItem.Click += (_, _) => ShowUserStats(user);
        menu.Items.Add(statsItem);

        // Private chat needs a signed-in session with the private-messages feature, a different
        // user and a nick that is not protected. The item is still shown but disabled otherwise.
        var privateItem = new MenuItem { Header = "💬 Privé gesprek", IsEnabled = !isSelf && !isProtected && _session?.IsAuthenticated == true && _session.Features.PrivateMessages };
        privateItem.Click += (_, _) => OpenPrivateConversation(user.WireNick, true);
        menu.Items.Add(privateItem);

        // Moderation entries appear only for channel managers and never for the user's own row or
        // a protected nick.
        if (_session?.CanManageChannel == true && !isSelf && !isProtected)
        {
            menu.Items.Add(new Separator());
            var kick = new MenuItem { Header = "↪ Kick…" };
            kick.Click += async (_, _) => await RunContextModerationAsync(user, ModerationActionKind.Kick);
            menu.Items.Add(kick);
            var timed = new MenuItem { Header = "⏱ Tijdelijk bannen + kick…" };
            timed.Click += async (_, _) => await RunContextModerationAsync(user, ModerationActionKind.TimedBanKick);
            menu.Items.Add(timed);
            var permanent = new MenuItem { Header = "⛔ Permanent bannen + kick…" };
            permanent.Click += async (_, _) => await RunContextModerationAsync(user, ModerationActionKind.PermanentBanKick);
            menu.Items.Add(permanent);
            var unban = new MenuItem { Header = "✓ Ban opheffen" };
            unban.Click += async (_, _) => await RunContextUnbanAsync(user);
            menu.Items.Add(unban);
        }
        return menu;
    }

    /// <summary>
    /// Unlike the tooltip, this dialog always lists chats and requests, even at zero, and also
    /// shows the role key.
    /// </summary>
    private void ShowUserStats(OnlineUserView user)
    {
        var lines = new List<string>
        {
            user.DisplayName,
            "Rol: " + user.RoleKey
        };
        if (user.Level > 0) lines.Add($"Level: {user.Level}");
        lines.Add($"Chats: {user.Chats:N0}");
        lines.Add($"Verzoekjes: {user.Requests:N0}");
        if (user.Rank > 0) lines.Add($"Top luisteraars: #{user.Rank} · {user.RankTotal:N0} totaal");
        if (user.Chats >= 5000) lines.Add("Badge: 🏆 Chat Legend");
        else if (user.Chats >= 2500) lines.Add("Badge: 🔥 Actieve chatter");
        if (user.Level >= 100) lines.Add("Badge: ⭐ Level 100+");
        if (!string.IsNullOrWhiteSpace(user.StatusText)) lines.Add("Status: " + user.StatusIcon + " " + user.StatusText);
        // Shown as a modal message box owned by this window, so it blocks input to the window
        // until closed.
        System.Windows.MessageBox.Show(this, string.Join("\n", lines), "NorvoNia profiel", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
