using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;

namespace NorvoNia.IrcClient;

public partial class MainWindow
{
    private const int MaxChatHistory = 500;
    private readonly Dictionary<string, StackPanel> _inlineMediaPanels = new(StringComparer.Ordinal);

    // ── IRC events (raised on the connection's thread) ──

    private void Irc_StatusChanged(object? sender, IrcConnectionStatus status)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            ConnectionStateText.Text = status.State switch
            {
                IrcConnectionState.Connecting => "IRC verbinden…",
                IrcConnectionState.Authenticating => "IRC aanmelden…",
                IrcConnectionState.Joining => "#NorvoNia joinen…",
                IrcConnectionState.Connected => "IRC online",
                IrcConnectionState.Reconnecting => "IRC opnieuw verbinden…",
                IrcConnectionState.Error => "IRC fout",
                _ => "IRC offline"
            };
            StatusText.Text = status.Message;
        });
    }

    private void Irc_MessageReceived(object? sender, IrcChatMessage message)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (message.MessageKey.Length > 0 && _chatHistory.Any(x => x.MessageKey == message.MessageKey))
            {
                return;
            }

            _chatHistory.Add(message);
            if (_chatHistory.Count > MaxChatHistory)
            {
                _chatHistory.RemoveRange(0, _chatHistory.Count - MaxChatHistory);
            }

            if (!message.IsSystem && !string.Equals(message.Nick, _irc.CurrentNick, StringComparison.OrdinalIgnoreCase))
            {
                if (!ChatMainTab.IsSelected) _mainChatUnread++;
                if (!ChannelConversationTab.IsSelected) _channelConversationUnread++;
                else if (ChatMainTab.IsSelected && !IsScrolledToBottom(ChatList)) _channelMessagesWhileScrolled++;
                UpdateUnreadHeaders();
                UpdateChannelNewMessagesButton();
            }

            RenderChatHistory();
            _ = HandleAutoReplyAsync(message);
        });
    }

    private void Irc_PrivateMessageReceived(object? sender, IrcPrivateMessage message)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            var state = OpenPrivateConversation(message.PeerNick, false);
            state.History.Add(message);
            if (!message.IsOutgoing)
            {
                if (!state.Tab.IsSelected) state.Unread++;
                else if (ChatMainTab.IsSelected && !IsScrolledToBottom(state.List)) state.PendingWhileScrolled++;
                if (!ChatMainTab.IsSelected) _mainChatUnread++;
            }

            UpdatePrivateTabHeader(state);
            UpdatePrivateNewMessagesButton(state);
            UpdateUnreadHeaders();
            RenderPrivateConversation(state);
        });
    }

    private void Irc_UsersChanged(object? sender, IReadOnlyList<IrcUserInfo> users)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            _lastIrcUsers = users;
            OnlineCountText.Text = $"{users.Count} online";
            RenderOnlineUsers(users);
            RefreshDjUserList();
            await RefreshUserProfilesAsync(users);
        });
    }

    private void Irc_ProtocolLineReceived(object? sender, string line) => AppendProtocolLine("<< " + line);

    private void Irc_ProtocolLineSent(object? sender, string line) => AppendProtocolLine(">> " + line);

    private void AppendProtocolLine(string line)
    {
        if (!_settings.ProtocolDebugEnabled)
        {
            return;
        }

        // PING/PONG blijft verborgen, ook met tags of een serverprefix ervoor.
        var command = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
            .SkipWhile(x => x.StartsWith('@') || x.StartsWith(':'))
            .FirstOrDefault() ?? string.Empty;
        if (command.Equals("PING", StringComparison.OrdinalIgnoreCase) || command.Equals("PONG", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _ = Dispatcher.InvokeAsync(() => AppendSystemLine(line));
    }

    private void AppendSystemLine(string text)
    {
        _chatHistory.Add(new IrcChatMessage(DateTimeOffset.Now, string.Empty, text, IsSystem: true));
        RenderChatHistory();
    }

    // ── Rendering ──

    private void RenderChatHistory()
    {
        if (ChatList is null)
        {
            return;
        }

        var rows = new List<(DateTimeOffset Time, FrameworkElement Row)>();
        foreach (var message in _chatHistory)
        {
            if (CreateChatRow(message, withActions: true) is { } row) rows.Add((message.Time, row));
        }

        foreach (var card in _requestVoteCards.Values.OrderBy(x => x.MessageId))
        {
            var time = DateTimeOffset.TryParse(card.CreatedAt, out var created) ? created : DateTimeOffset.MaxValue;
            rows.Add((time, CreateRequestVoteCardRow(card)));
        }

        RenderRows(ChatList, rows.OrderBy(x => x.Time).Select(x => x.Row));

        // Media die in geen enkele lijst meer staat, hoeft niet bewaard te blijven.
        foreach (var key in _inlineMediaPanels.Where(x => OwningList(x.Value) is null).Select(x => x.Key).ToArray())
        {
            _inlineMediaPanels.Remove(key);
        }
    }

    private void RenderPrivateConversation(PrivateConversationState state)
    {
        var rows = state.History
            .Select(x => new IrcChatMessage(x.Time, x.IsOutgoing ? _irc.CurrentNick : x.PeerNick, x.Text, x.IsAction))
            .Select(x => CreateChatRow(x, withActions: false))
            .OfType<FrameworkElement>();
        RenderRows(state.List, rows);
    }

    private void RenderRows(ListBox list, IEnumerable<FrameworkElement> rows)
    {
        var viewer = FindScrollViewer(list);
        var stickToBottom = IsScrolledToBottom(viewer);
        var offset = viewer?.VerticalOffset ?? 0;

        list.Items.Clear();
        foreach (var row in rows)
        {
            list.Items.Add(row);
        }

        if (stickToBottom) ScrollListToBottom(list);
        else viewer!.ScrollToVerticalOffset(offset);
    }

    private static ListBox? OwningList(FrameworkElement element)
    {
        for (var parent = element.Parent; parent is FrameworkElement node; parent = node.Parent)
        {
            if (parent is ListBox list) return list;
        }
        return null;
    }

    private FrameworkElement? CreateChatRow(IrcChatMessage message, bool withActions)
    {
        var margin = _settings.ChatDensity switch
        {
            "comfortable" => new Thickness(4, 5, 4, 5),
            "normal" => new Thickness(4, 2, 4, 2),
            _ => new Thickness(4, 0, 4, 0)
        };

        var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
        if (_settings.ShowChatTimestamps)
        {
            line.Inlines.Add(new Run($"[{message.Time:HH:mm}] ") { Foreground = ThemeBrush("ChatTimestampBrush", Color.FromRgb(0x61, 0x70, 0x79)) });
        }

        if (message.IsSystem)
        {
            if (!_settings.ShowSystemMessages)
            {
                return null;
            }

            line.Inlines.Add(new Run(NormalizeTechnicalNickText(message.Text)) { Foreground = ThemeBrush("ChatSystemBrush", Color.FromRgb(0x50, 0x60, 0x6B)), FontStyle = FontStyles.Italic });
            line.Margin = margin;
            return line;
        }

        if (_interactionStates.TryGetValue(message.MessageKey, out var interaction) && interaction.Redacted)
        {
            return null;
        }

        UserProfileInfo? profile;
        lock (_profiles) _profiles.TryGetValue(message.Nick, out profile);
        var name = ResolveVisibleName(message.Nick);
        var isOwn = string.Equals(message.Nick, _irc.CurrentNick, StringComparison.OrdinalIgnoreCase);
        var style = isOwn && _session?.IsGuest == true ? _currentStyle : profile?.Style ?? new ChatStyleInfo();
        var text = FunCommandService.TryExpand(message.Text, name, out var expanded, message.MessageKey.Length > 0 ? message.MessageKey : null)
            ? expanded
            : message.Text;

        line.Inlines.Add(new Run(message.IsAction ? $"* {name} " : message.IsNotice ? $"-{name}- " : $"{name}: ")
        {
            Foreground = NameBrush(message.Nick, ResolveRoleForNick(message.Nick, profile)),
            FontWeight = FontWeights.Bold
        });

        var content = new StackPanel();
        content.Children.Add(line);
        if (TryGetInlineMediaUrl(message.Text, out var mediaUrl))
        {
            var key = message.MessageKey + "|" + message.Time.ToUnixTimeMilliseconds() + "|" + mediaUrl;
            if (!_inlineMediaPanels.TryGetValue(key, out var media))
            {
                media = new StackPanel();
                var loading = new TextBlock { Text = "Media laden…", Margin = new Thickness(26, 2, 6, 5), Foreground = ThemeBrush("ChatSystemBrush", Color.FromRgb(0x50, 0x60, 0x6B)) };
                media.Children.Add(loading);
                _inlineMediaPanels[key] = media;
                _ = LoadInlineMediaAsync(media, loading, mediaUrl, name);
            }

            // Geladen media wordt hergebruikt: eerst los van de rij die bij het opnieuw opbouwen verdwijnt.
            (media.Parent as Panel)?.Children.Remove(media);
            content.Children.Add(media);
        }
        else
        {
            line.Inlines.Add(new Run(text)
            {
                Foreground = SafeChatColorBrush(style.Color),
                FontFamily = SafeFont(style.Font),
                FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = style.Italic || message.IsAction ? FontStyles.Italic : FontStyles.Normal
            });
        }

        var actions = withActions ? CreateMessageActions(message, _settings.CompactMessageActions) : null;
        if (actions is null || !_settings.CompactMessageActions)
        {
            if (actions is not null) content.Children.Add(actions);
            content.Margin = margin;
            return content;
        }

        var grid = new Grid { Margin = margin };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(content);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        return grid;
    }

    private Brush ThemeBrush(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    // ── Scrolling and unread counters ──

    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer viewer) return viewer;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            if (FindScrollViewer(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        }
        return null;
    }

    private static bool IsScrolledToBottom(ListBox list) => IsScrolledToBottom(FindScrollViewer(list));

    private static bool IsScrolledToBottom(ScrollViewer? viewer) => viewer is null || viewer.VerticalOffset >= viewer.ScrollableHeight - 1;

    private static bool IsAtBottom(ScrollChangedEventArgs e) => e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight - 1;

    private void ScrollListToBottom(ListBox list)
    {
        if (list.Items.Count == 0) return;
        if (FindScrollViewer(list) is { } viewer) viewer.ScrollToEnd();
        else list.ScrollIntoView(list.Items[list.Items.Count - 1]);
    }

    private void ChatList_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_channelMessagesWhileScrolled > 0 && IsAtBottom(e))
        {
            _channelMessagesWhileScrolled = 0;
            UpdateChannelNewMessagesButton();
        }
    }

    private void ChannelNewMessages_Click(object sender, RoutedEventArgs e)
    {
        _channelMessagesWhileScrolled = 0;
        UpdateChannelNewMessagesButton();
        ScrollListToBottom(ChatList);
    }

    private void UpdateUnreadHeaders()
    {
        if (ChatMainTab is null || ChannelConversationTab is null) return;
        ChatMainTab.Header = _mainChatUnread > 0 ? $"Chat ({_mainChatUnread})" : "Chat";
        ChannelConversationTab.Header = _channelConversationUnread > 0 ? $"#NorvoNia ({_channelConversationUnread})" : "#NorvoNia";
    }

    private void UpdateChannelNewMessagesButton()
    {
        ChannelNewMessagesButton.Visibility = _channelMessagesWhileScrolled > 0 ? Visibility.Visible : Visibility.Collapsed;
        ChannelNewMessagesButton.Content = _channelMessagesWhileScrolled == 1 ? "↓ 1 nieuw bericht" : $"↓ {_channelMessagesWhileScrolled} nieuwe berichten";
    }

    // ── Private conversations ──

    private PrivateConversationState OpenPrivateConversation(string wireNick, bool select)
    {
        if (!_privateConversations.TryGetValue(wireNick, out var state))
        {
            var list = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = ChatList.Background,
                Foreground = ChatList.Foreground,
                FontSize = ChatList.FontSize,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            var newMessages = new Button
            {
                Visibility = Visibility.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(12, 4, 12, 4)
            };
            var grid = new Grid();
            grid.Children.Add(list);
            grid.Children.Add(newMessages);
            var header = new TextBlock();
            var tab = new TabItem { Header = header, Content = grid, Tag = wireNick };
            var created = new PrivateConversationState { WireNick = wireNick, Tab = tab, HeaderText = header, List = list, NewMessagesButton = newMessages };
            newMessages.Click += (_, _) =>
            {
                created.PendingWhileScrolled = 0;
                UpdatePrivateNewMessagesButton(created);
                ScrollListToBottom(list);
            };
            list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
            {
                if (created.PendingWhileScrolled > 0 && IsAtBottom(e))
                {
                    created.PendingWhileScrolled = 0;
                    UpdatePrivateNewMessagesButton(created);
                }
            }));
            _privateConversations[wireNick] = created;
            ConversationTabs.Items.Add(tab);
            UpdatePrivateTabHeader(created);
            state = created;
        }

        if (select)
        {
            ChatMainTab.IsSelected = true;
            state.Tab.IsSelected = true;
        }

        return state;
    }

    private void CloseAllPrivateConversations()
    {
        foreach (var state in _privateConversations.Values)
        {
            ConversationTabs.Items.Remove(state.Tab);
        }

        _privateConversations.Clear();
        ChannelConversationTab.IsSelected = true;
    }

    private void UpdatePrivateTabHeader(PrivateConversationState state)
    {
        var name = ResolveVisibleName(state.WireNick);
        state.HeaderText.Text = state.Unread > 0 ? $"💬 {name} ({state.Unread})" : $"💬 {name}";
        state.HeaderText.FontWeight = state.Unread > 0 ? FontWeights.Bold : FontWeights.Normal;
    }

    private void UpdatePrivateNewMessagesButton(PrivateConversationState state)
    {
        state.NewMessagesButton.Visibility = state.PendingWhileScrolled > 0 ? Visibility.Visible : Visibility.Collapsed;
        state.NewMessagesButton.Content = state.PendingWhileScrolled == 1 ? "↓ 1 nieuw bericht" : $"↓ {state.PendingWhileScrolled} nieuwe berichten";
    }

    // ── Website data ──

    private async Task RefreshUserProfilesAsync(IReadOnlyList<IrcUserInfo> users)
    {
        var session = _session;
        if (session is not { IsAuthenticated: true } || users.Count == 0)
        {
            return;
        }

        _profileRefreshCts?.Cancel();
        var cts = new CancellationTokenSource();
        _profileRefreshCts = cts;
        try
        {
            var profiles = await _api.FetchUserProfilesAsync(users.Select(x => x.Nick), session.Csrf, cts.Token);
            if (cts.IsCancellationRequested)
            {
                return;
            }

            lock (_profiles)
            {
                foreach (var profile in profiles)
                {
                    _profiles[profile.Key] = profile.Value;
                }
            }

            RenderOnlineUsers(_lastIrcUsers);
            RefreshDjUserList();
            RenderChatHistory();
            foreach (var conversation in _privateConversations.Values)
            {
                UpdatePrivateTabHeader(conversation);
                RenderPrivateConversation(conversation);
            }
            SyncCurrentStyleFromProfile();
        }
        catch
        {
            // Profielen zijn aanvullend; de chat werkt ook zonder.
        }
    }

    private async Task RefreshLiveDjAsync()
    {
        if (_liveDjBusy)
        {
            return;
        }

        _liveDjBusy = true;
        try
        {
            var live = await _api.GetLiveDjAsync();
            LiveDjText.Text = live is { IsLive: true } ? $"🎙 Live: {live.Name}" : "Geen live DJ";
        }
        catch
        {
            LiveDjText.Text = "Live DJ niet bekend";
        }
        finally
        {
            _liveDjBusy = false;
        }
    }

    private async Task RefreshRequestVoteCardsAsync()
    {
        if (_requestVoteCardsBusy || _session is not { IsAuthenticated: true, Features.RequestVoteCards: true })
        {
            return;
        }

        _requestVoteCardsBusy = true;
        try
        {
            var cards = await _api.GetRequestVoteCardsAsync(_requestVoteCardsSince);
            if (cards.Count == 0)
            {
                return;
            }

            foreach (var card in cards)
            {
                _requestVoteCards[card.MessageId] = card;
                _requestVoteCardsSince = Math.Max(_requestVoteCardsSince, card.MessageId);
            }
            RenderChatHistory();
        }
        catch
        {
            // Stemkaarten worden bij de volgende tik opnieuw geprobeerd.
        }
        finally
        {
            _requestVoteCardsBusy = false;
        }
    }

    // ── Layout ──

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        var compact = string.Equals(_settings.UiDensity, "compact", StringComparison.OrdinalIgnoreCase);
        FontSize = compact ? 12 : 13;
        TopBar.Padding = compact ? new Thickness(6, 2, 6, 2) : new Thickness(10, 6, 10, 6);

        // Een smal venster geeft de chat de volle breedte.
        var narrow = ActualWidth > 0 && ActualWidth < 900;
        OnlineSidebar.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        var sidebarColumn = string.Equals(_settings.UserListPosition, "left", StringComparison.OrdinalIgnoreCase) ? PrimaryColumn : SecondaryColumn;
        sidebarColumn.Width = new GridLength(narrow ? 0 : Math.Clamp(_settings.UserListWidth, 230d, 420d));
    }
}
