/*
 * Shows a listener leaderboard fetched from the website API, in one of three categories (total,
 * chats, requests), with a row count that grows in steps of 10 up to 100. Every reload goes
 * through LoadAsync, which uses _busy and _reloadPending so that only one request runs at a time.
 * A load asked for while another is running is replayed once afterwards, using whatever _type and
 * _limit are current by then. Switching category resets the limit to 10 and restyles the buttons
 * through UpdateTypeButtons.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using NorvoNia.IrcClient.Services;

namespace NorvoNia.IrcClient;

public partial class LeaderboardWindow : Window
{
    private readonly WebsiteApiClient _api;
    private bool _busy;
    /// <summary>
    /// Set when a load is requested during another one; any number of such requests collapse into a
    /// single follow-up load.
    /// </summary>
    private bool _reloadPending;
    private string _type = "total";
    private int _limit = 10;

    public LeaderboardWindow(WebsiteApiClient api)
    {
        InitializeComponent();
        _api = api;
        Loaded += async (_, _) => await LoadAsync();
        // Runs before the first load so the initial "total" button is already highlighted.
        UpdateTypeButtons();
    }

    private async Task LoadAsync()
    {
        if (_busy)
        {
            _reloadPending = true;
            return;
        }
        _busy = true;
        StatusText.Text = "Laden…";
        MoreButton.IsEnabled = false;
        try
        {
            var state = await _api.GetChatLeaderboardAsync(_type, _limit);
            LeaderboardList.ItemsSource = state.Items;
            // The button stays hidden once the limit reaches 100, even when the server reports
            // more rows.
            MoreButton.Visibility = state.HasMore && _limit < 100 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = $"{state.Items.Count} luisteraars geladen";
        }
        catch (Exception ex)
        {
            LeaderboardList.ItemsSource = null;
            StatusText.Text = ex.Message;
        }
        finally
        {
            _busy = false;
            MoreButton.IsEnabled = true;
        }
        // This check comes after the finally block so _busy is already false; otherwise the
        // repeated call would only set the flag again and return.
        if (_reloadPending)
        {
            _reloadPending = false;
            await LoadAsync();
        }
    }

    private async void Type_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button) return;
        // A missing or unknown Tag falls back to "total".
        _type = button.Tag?.ToString() switch
        {
            "chats" => "chats",
            "requests" => "requests",
            _ => "total"
        };
        _limit = 10;
        UpdateTypeButtons();
        await LoadAsync();
    }

    private void UpdateTypeButtons()
    {
        foreach (var button in new[] { TotalButton, ChatsButton, RequestsButton })
        {
            var isActive = string.Equals(button.Tag?.ToString(), _type, StringComparison.OrdinalIgnoreCase);
            button.Background = new SolidColorBrush(isActive ? Color.FromRgb(23, 59, 73) : Color.FromRgb(221, 231, 236));
            button.Foreground = isActive ? Brushes.White : new SolidColorBrush(Color.FromRgb(23, 49, 61));
            button.BorderBrush = new SolidColorBrush(isActive ? Color.FromRgb(43, 180, 202) : Color.FromRgb(158, 180, 191));
        }
        SubtitleText.Text = _type switch
        {
            "chats" => "Top luisteraars met de meeste chatberichten",
            "requests" => "Top luisteraars met de meeste verzoekjes",
            _ => "Totaal: chats + verzoekjes"
        };
    }

    private async void More_Click(object sender, RoutedEventArgs e)
    {
        // For example, 95 becomes 100, and 100 stays at 100.
        _limit = Math.Min(100, _limit + 10);
        await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
