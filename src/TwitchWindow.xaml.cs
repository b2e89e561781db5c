/*
 * Hosts an embedded stream player in a WebView2 control inside a separate window that keeps a 16:9
 * shape. The window shares one ClientSettings instance with its creator and saves it on every
 * move, resize and close. When the user closes it, the window only hides, and Shutdown is needed
 * to really close it. The channel can change at any time, but navigation waits for the WebView2
 * core.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using NorvoNia.IrcClient.Services;

namespace NorvoNia.IrcClient;

public partial class TwitchWindow : Window
{
    private readonly ClientSettingsService _settingsService;
    private readonly ClientSettings _settings;
    private bool _ratioGuard;
    private bool _allowClose;
    private double _lastWidth;
    private double _lastHeight;
    private string _channel = "stationchannel";

    public TwitchWindow(ClientSettingsService settingsService, ClientSettings settings)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _settings = settings;
        // The floors of 400 by 225 keep 16:9. A NaN left or top means no saved position, and the
        // window then centres on its owner.
        Width = Math.Max(400, settings.TwitchWidth);
        Height = Math.Max(225, settings.TwitchHeight);
        if (!double.IsNaN(settings.TwitchLeft))
            Left = settings.TwitchLeft;
        if (!double.IsNaN(settings.TwitchTop))
            Top = settings.TwitchTop;
        if (double.IsNaN(settings.TwitchLeft) || double.IsNaN(settings.TwitchTop))
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _lastWidth = Width;
        _lastHeight = Height;
        SizeChanged += TwitchWindow_SizeChanged;
        LocationChanged += (_, _) => SaveGeometry();
        Closing += TwitchWindow_Closing;
        Loaded += TwitchWindow_Loaded;
    }

    public void SetChannel(string? channel)
    {
        var normalized = (channel ?? string.Empty).Trim();
        if (normalized.Length == 0)
            normalized = "stationchannel";
        // A blank channel maps to the default, and a name equal when case is ignored skips
        // navigation. Before load the name is only stored, and the Loaded handler navigates to it.
        if (string.Equals(_channel, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        _channel = normalized;
        if (IsLoaded)
            NavigatePlayer();
    }

    public void Shutdown()
    {
        _allowClose = true;
        Close();
    }

    private async void TwitchWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await Player.EnsureCoreWebView2Async();
            Player.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            Player.CoreWebView2.Settings.AreDevToolsEnabled = false;
            Player.CoreWebView2.NavigationCompleted += Player_NavigationCompleted;
            NavigatePlayer();
        }
        catch
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            // If WebView2 fails to start, the overlay stays up and its second child's text shows
            // an error, but only when the layout matches.
            if (LoadingOverlay.Child is System.Windows.Controls.StackPanel stack && stack.Children.Count > 1 && stack.Children[1] is System.Windows.Controls.TextBlock text)
                text.Text = "WebView2 Runtime ontbreekt of kon niet starten.";
        }
    }

    private void NavigatePlayer()
    {
        if (Player.CoreWebView2 is null)
            return;

        // Percent-escaping stops characters such as & in a channel name from altering the query.
        var channel = Uri.EscapeDataString(_channel);
        var uri = $"https://player.twitch.tv/?channel={channel}&parent=norvonia.example&parent=www.norvonia.example&autoplay=true&muted=false";
        Player.CoreWebView2.Navigate(uri);
    }

    private void Player_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
    }

    private void TwitchWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // _ratioGuard blocks the re-entry that setting Width or Height below triggers, and
        // maximized or minimized states are skipped.
        if (_ratioGuard || WindowState != WindowState.Normal)
            return;

        _ratioGuard = true;
        try
        {
            var widthDelta = Math.Abs(ActualWidth - _lastWidth);
            var heightDelta = Math.Abs(ActualHeight - _lastHeight);
            // The larger change decides which side follows. Dragging width from 640 to 800 with
            // height at 360 gives deltas of 160 and 0, so Height becomes 800 × 9 / 16 = 450.
            if (widthDelta >= heightDelta)
                Height = Math.Max(MinHeight, Width * 9.0 / 16.0);
            else
                Width = Math.Max(MinWidth, Height * 16.0 / 9.0);
            _lastWidth = Width;
            _lastHeight = Height;
            SaveGeometry();
        }
        finally
        {
            _ratioGuard = false;
        }
    }

    private void TwitchWindow_Closing(object? sender, CancelEventArgs e)
    {
        SaveGeometry();
        if (_allowClose)
            return;

        // Unless Shutdown set _allowClose, the close is cancelled and the window only hides,
        // marked as not visible.
        e.Cancel = true;
        Hide();
        _settings.TwitchVisible = false;
        _settingsService.Save(_settings);
    }

    private void SaveGeometry()
    {
        // Only normal-state bounds are stored, so maximized sizes never overwrite the saved
        // geometry.
        if (WindowState != WindowState.Normal)
            return;
        _settings.TwitchLeft = Left;
        _settings.TwitchTop = Top;
        _settings.TwitchWidth = Width;
        _settings.TwitchHeight = Height;
        _settingsService.Save(_settings);
    }
}
