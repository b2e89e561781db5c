/*
 * Main window code-behind that joins a fixed-channel IRC client to a website API session. The
 * constructor loads the settings, forces both debug flags off and saves them, restores the window
 * placement, subscribes to the IRC service events, and starts four dispatcher timers that poll
 * interactions, admin requests, request vote cards and the live DJ. On load it tries to restore a
 * remembered login from saved cookies and starts IRC only for an authenticated non-guest session;
 * otherwise it discards the saved state. Outgoing text goes through alias expansion, a policy
 * check and a connection check, and then goes either to the selected private tab's nick or to the
 * channel with an optional reply prefix. Closing saves the placement, and Closed stops the timers,
 * unsubscribes the handlers and disposes the IRC and API clients.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;

namespace NorvoNia.IrcClient;

public partial class MainWindow : Window
{
    private readonly FixedIrcPolicy _policy = new();
    private readonly WebsiteApiClient _api = new();
    private readonly SecureRememberMeService _remember = new();
    private readonly IrcClientService _irc = new();
    private readonly ClientSettingsService _settingsService = new();
    private readonly ClientSettings _settings;
    private readonly LocalScriptService _scriptService = new();
    private readonly List<LocalScriptEntry> _scripts;
    private readonly Dictionary<string, DateTimeOffset> _scriptLastRun = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UserProfileInfo> _profiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly TwitchWindow _twitchWindow;
    private CancellationTokenSource? _profileRefreshCts;
    private IReadOnlyList<IrcUserInfo> _lastIrcUsers = Array.Empty<IrcUserInfo>();
    private UserSession? _session;
    private ChatStyleInfo _currentStyle = new();
    private readonly List<IrcChatMessage> _chatHistory = [];
    /// <summary>
    /// Unlike the other keyed dictionaries here, these keys compare case-sensitively (ordinal).
    /// </summary>
    private readonly Dictionary<string, IrcInteractionState> _interactionStates = new(StringComparer.Ordinal);
    /// <summary>
    /// The four polling timers tick every 4, 10, 3 and 15 seconds. They start in the constructor
    /// and run until MainWindow_Closed stops them.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _interactionTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly System.Windows.Threading.DispatcherTimer _adminRequestTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly System.Windows.Threading.DispatcherTimer _requestVoteCardTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly System.Windows.Threading.DispatcherTimer _liveDjTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private int _mainChatUnread;
    private int _channelConversationUnread;
    private int _channelMessagesWhileScrolled;
    private bool _liveDjBusy;
    private readonly Dictionary<int, RequestVoteCardInfo> _requestVoteCards = [];
    private int _requestVoteCardsSince;
    private bool _requestVoteCardsBusy;
    private bool _adminRequestsBusy;
    /// <summary>
    /// Private conversations are keyed by nick, ignoring case. The selection handler finds them
    /// through the tab's Tag.
    /// </summary>
    private readonly Dictionary<string, PrivateConversationState> _privateConversations = new(StringComparer.OrdinalIgnoreCase);
    private ApiDebugWindow? _apiDebugWindow;
    /// <summary>
    /// When set, the next channel message gets a quoted prefix. CancelReply is called after each
    /// successful send.
    /// </summary>
    private IrcChatMessage? _replyTarget;
    private int _selectedRequestTrackId;
    private RequestStatusInfo? _requestStatus;
    private bool _requestTabLoaded;
    private bool _requestBusy;
    private readonly List<Top1000TrackInfo> _top1000Tracks = [];
    private Top1000TrackInfo? _selectedTop1000Track;
    private Top1000VsState? _top1000Vs;
    private bool _top1000Loaded;
    private bool _top1000Busy;
    private int _top1000Limit;
    private bool _top1000VsExpanded;
    private bool _top1000VsUserToggled;

    public MainWindow()
    {
        InitializeComponent();
        Title = "NorvoNia IRC Client 1.1.0";
        _settings = _settingsService.Load();
        // Both debug flags are forced off and saved on every start, so a debug choice from an
        // earlier run is not kept.
        _settings.ProtocolDebugEnabled = false;
        _settings.ApiDebugEnabled = false;
        _settingsService.Save(_settings);
        // Placement is applied before the window is shown, so the manual Left/Top/Width/Height
        // take effect at startup.
        RestoreMainWindowPlacement();
        _scripts = _scriptService.Load();
        // The Twitch window gets the same settings object and service instance as this window.
        _twitchWindow = new TwitchWindow(_settingsService, _settings);
        Loaded += MainWindow_Loaded;
        SizeChanged += MainWindow_SizeChanged;
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        _irc.StatusChanged += Irc_StatusChanged;
        _irc.MessageReceived += Irc_MessageReceived;
        _irc.PrivateMessageReceived += Irc_PrivateMessageReceived;
        _irc.UsersChanged += Irc_UsersChanged;
        _irc.ProtocolLineReceived += Irc_ProtocolLineReceived;
        _irc.ProtocolLineSent += Irc_ProtocolLineSent;
        _irc.ChannelTopicChanged += Irc_ChannelTopicChanged;
        // The starting chat style comes from the guest colour, bold and italic settings, with the
        // font fixed to Verdana.
        _currentStyle = new ChatStyleInfo { Color = _settings.GuestChatColor, Bold = _settings.GuestChatBold, Italic = _settings.GuestChatItalic, Font = "Verdana" };
        ApplyStyleButtons();
        ApplyZoom();
        ApplyClientVisualSettings();
        _top1000Limit = NormalizeTop1000Limit(_settings.Top1000PageSize);
        _top1000VsExpanded = _settings.Top1000VsExpanded;
        SetTop1000PageSizeSelection();
        UpdateTop1000LoadControls();
        ScriptsGrid.ItemsSource = _scripts;
        ScriptsEnabledCheckBox.IsChecked = _settings.ScriptsEnabled;
        // The protocol debug checkbox is hidden and unchecked, and API debug output is off,
        // matching the forced settings above.
        ProtocolDebugCheckBox.Visibility = Visibility.Collapsed;
        ProtocolDebugCheckBox.IsChecked = false;
        _api.DebugEnabled = false;
        _api.DebugLine += Api_DebugLine;
        _interactionTimer.Tick += async (_, _) => await RefreshInteractionStatesAsync(null);
        _interactionTimer.Start();
        _adminRequestTimer.Tick += async (_, _) => await RefreshAdminRequestsAsync(false);
        _adminRequestTimer.Start();
        _requestVoteCardTimer.Tick += async (_, _) => await RefreshRequestVoteCardsAsync();
        _requestVoteCardTimer.Start();
        _liveDjTimer.Tick += async (_, _) => await RefreshLiveDjAsync();
        _liveDjTimer.Start();
        // AddHandler catches the bubbling ScrollChanged routed event raised by the ScrollViewer
        // inside the list's template.
        ChatList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ChatList_ScrollChanged));
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The owner is set only once. In WPF an owned window stays above its owner and minimizes
        // with it.
        if (_twitchWindow.Owner is null)
        {
            _twitchWindow.Owner = this;
        }

        ApplyResponsiveLayout();
        ApplyApiDebugState();
        // This refresh is not awaited, so the saved-login check below starts without waiting for
        // it.
        _ = RefreshLiveDjAsync();
        if (_settings.RestoreTwitchWindow && _settings.TwitchVisible)
        {
            _twitchWindow.Show();
            TwitchButton.Content = "Twitch verbergen";
        }

        if (!_remember.HasSavedSession)
        {
            return;
        }

        // This is the message shown if the restore fails. It is replaced by the exception text
        // when bootstrapping throws.
        var status = "Niet ingelogd · #NorvoNia staat vast";
        StatusText.Text = "Opgeslagen NorvoNia-login controleren…";
        try
        {
            _api.ImportCookies(_remember.LoadCookies());
            var session = await _api.BootstrapAsync();
            // Only an authenticated, non-guest session counts. A null or guest session falls
            // through to clearing.
            if (session is not null && session.IsAuthenticated && !session.IsGuest)
            {
                ApplySession(session, "Login hersteld · IRC starten…");
                // Cookies are saved again after bootstrapping, so whatever cookies the API client
                // now holds are kept for the next start.
                _remember.SaveCookies(_api.ExportCookies());
                await StartIrcAsync(session);
                return;
            }
        }
        catch (Exception ex)
        {
            status = "Opgeslagen login kon niet worden hersteld: " + ex.Message;
        }

        // Reached when bootstrapping returns no usable session or throws. The saved cookies and
        // the in-memory cookies are both dropped, so the same login is not retried next time.
        _remember.Clear();
        _api.ClearCookies();
        StatusText.Text = status;
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Placement is saved while closing, while the window state and bounds can still be read.
        SaveMainWindowPlacement();
        _twitchWindow.Shutdown();
    }

    private void RestoreMainWindowPlacement()
    {
        if (!_settings.RememberMainWindowPlacement || !_settings.HasMainWindowPlacement)
        {
            return;
        }

        // Math.Max keeps the clamp's upper bound at least MinWidth, because Math.Clamp throws when
        // min exceeds max. For example, a saved 5000 on a 3840-wide virtual screen becomes 3840.
        var width = Math.Clamp(_settings.MainWindowWidth, MinWidth, Math.Max(MinWidth, SystemParameters.VirtualScreenWidth));
        var height = Math.Clamp(_settings.MainWindowHeight, MinHeight, Math.Max(MinHeight, SystemParameters.VirtualScreenHeight));
        var left = _settings.MainWindowLeft;
        var top = _settings.MainWindowTop;
        var virtualLeft = SystemParameters.VirtualScreenLeft;
        var virtualTop = SystemParameters.VirtualScreenTop;
        var virtualRight = virtualLeft + SystemParameters.VirtualScreenWidth;
        var virtualBottom = virtualTop + SystemParameters.VirtualScreenHeight;
        // At least 120 px horizontally and 80 px vertically must lie inside the virtual screen.
        // For example, with a 0–1920 screen, left 1850 fails because 1850 > 1800, and then the
        // whole saved placement, size included, is ignored.
        var visibleOnVirtualScreen = left + 120 >= virtualLeft && left <= virtualRight - 120 && top + 80 >= virtualTop && top <= virtualBottom - 80;
        if (!visibleOnVirtualScreen)
        {
            return;
        }

        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
        if (_settings.MainWindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void SaveMainWindowPlacement()
    {
        if (!_settings.RememberMainWindowPlacement)
        {
            return;
        }

        // When the window is maximized or minimized, RestoreBounds supplies the normal-state
        // rectangle; the maximized flag is stored separately below.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        // Bounds smaller than the minimum size are not saved, so the earlier stored placement
        // stays.
        if (bounds.Width < MinWidth || bounds.Height < MinHeight)
        {
            return;
        }

        _settings.HasMainWindowPlacement = true;
        _settings.MainWindowLeft = bounds.Left;
        _settings.MainWindowTop = bounds.Top;
        _settings.MainWindowWidth = bounds.Width;
        _settings.MainWindowHeight = bounds.Height;
        _settings.MainWindowMaximized = WindowState == WindowState.Maximized;
        _settingsService.Save(_settings);
    }

    private async void MainWindow_Closed(object? sender, EventArgs e)
    {
        // IRC and API disposal come last, after the timers stop and the handlers are removed, so
        // events raised during disposal reach no handler here.
        _profileRefreshCts?.Cancel();
        _interactionTimer.Stop();
        _adminRequestTimer.Stop();
        _requestVoteCardTimer.Stop();
        _liveDjTimer.Stop();
        _irc.StatusChanged -= Irc_StatusChanged;
        _irc.MessageReceived -= Irc_MessageReceived;
        _irc.PrivateMessageReceived -= Irc_PrivateMessageReceived;
        _irc.UsersChanged -= Irc_UsersChanged;
        _irc.ProtocolLineReceived -= Irc_ProtocolLineReceived;
        _irc.ProtocolLineSent -= Irc_ProtocolLineSent;
        _irc.ChannelTopicChanged -= Irc_ChannelTopicChanged;
        _api.DebugLine -= Api_DebugLine;
        if (_apiDebugWindow is not null)
        {
            _apiDebugWindow.Close();
            _apiDebugWindow = null;
        }

        await _irc.DisposeAsync();
        _api.Dispose();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        await SendCurrentAsync();
    }

    private async void MessageBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await SendCurrentAsync();
            // Marking the key handled stops further processing of Enter once the text has been
            // sent.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Checks run in this order: empty text, session, alias expansion, policy, connection. The
    /// policy therefore sees the expanded alias text, not what was typed.
    /// </summary>
    private async Task SendCurrentAsync()
    {
        var text = MessageBox.Text.Trim();
        if (text.Length == 0)
        {
            return;
        }

        if (_session is null || !_session.IsAuthenticated)
        {
            StatusText.Text = "Log eerst in met je account of als gast.";
            return;
        }

        // Aliases expand only while scripts are enabled.
        if (_settings.ScriptsEnabled && TryExpandAlias(text, out var expanded, out var aliasName))
        {
            text = expanded;
            ScriptsStatusText.Text = "Alias " + aliasName + " uitgevoerd.";
        }

        if (!_policy.IsAllowedUserInput(text, out var blockedReason))
        {
            StatusText.Text = blockedReason;
            return;
        }

        if (!_irc.IsConnected)
        {
            StatusText.Text = "IRC is nog niet verbonden. Wacht tot #NorvoNia online is.";
            return;
        }

        try
        {
            // Text for a private tab goes straight to that nick, and the reply prefix is not
            // applied.
            var privateNick = ActivePrivateNick();
            if (!string.IsNullOrWhiteSpace(privateNick))
            {
                await _irc.SendPrivateMessageAsync(privateNick, text);
                MessageBox.Clear();
                CancelReply();
                return;
            }

            var outgoing = text;
            if (_replyTarget is not null)
            {
                var authorLabel = CanonicalVisibleName(_replyTarget.Nick, null);
                var messagePreview = ReplyPreview(_replyTarget.Text);
                // For example, replying to Ann and typing "yes" sends "↩ Ann: {preview} — yes",
                // where the preview comes from ReplyPreview.
                outgoing = $"↩ {authorLabel}: {messagePreview} — {text}";
            }

            await _irc.SendMessageAsync(outgoing);
            // The input is cleared only after the send succeeds. If it throws, the text stays and
            // the exception message is shown.
            MessageBox.Clear();
            CancelReply();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Returns the selected tab's Tag as a nick. It returns null for the channel tab, for no
    /// selection, or for a blank Tag.
    /// </summary>
    private string? ActivePrivateNick()
    {
        if (ConversationTabs?.SelectedItem is not TabItem item || item == ChannelConversationTab)
        {
            return null;
        }

        var nick = item.Tag?.ToString();
        return string.IsNullOrWhiteSpace(nick) ? null : nick;
    }

    private void ConversationTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This event can fire while InitializeComponent is still running, before these named
        // elements are assigned, so it returns early.
        if (ConversationTabs is null || ChannelConversationTab is null || ReplyBar is null || StatusText is null)
        {
            return;
        }
        // SelectionChanged bubbles up from selectors nested inside the tabs, so only changes
        // raised by the tab control itself are handled.
        if (ReferenceEquals(e.Source, ConversationTabs) == false)
        {
            return;
        }

        if (ConversationTabs.SelectedItem is not TabItem item)
        {
            return;
        }

        CancelReply();
        if (item == ChannelConversationTab)
        {
            _channelConversationUnread = 0;
            UpdateUnreadHeaders();
            // When disconnected, the existing status text is left unchanged.
            StatusText.Text = _irc.IsConnected ? "Verbonden · #NorvoNia" : StatusText.Text;
            return;
        }

        var key = item.Tag?.ToString();
        // A tab whose Tag matches no known conversation only cancels the reply.
        if (!string.IsNullOrWhiteSpace(key) && _privateConversations.TryGetValue(key, out var state))
        {
            // Both unread counters reset when the conversation is opened. The header and the
            // new-messages button are then refreshed, and the list scrolls to the bottom.
            state.Unread = 0;
            state.PendingWhileScrolled = 0;
            UpdatePrivateTabHeader(state);
            UpdatePrivateNewMessagesButton(state);
            StatusText.Text = "Privégesprek met " + ResolveVisibleName(key);
            ScrollListToBottom(state.List);
        }
    }
}
