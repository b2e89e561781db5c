using System.Windows;
using System.Windows.Controls;
using NorvoNia.IrcClient.Models;

namespace NorvoNia.IrcClient;

public partial class MainWindow
{
    private async Task RefreshTop1000Async()
    {
        if (_top1000Busy)
        {
            return;
        }

        _top1000Busy = true;
        UpdateTop1000LoadControls();
        Top1000StatusText.Text = "Top 1000 laden…";
        try
        {
            var tracks = await _api.GetTop1000Async(_top1000Limit);
            _top1000Tracks.Clear();
            _top1000Tracks.AddRange(tracks);
            Top1000List.ItemsSource = null;
            Top1000List.ItemsSource = _top1000Tracks;
            Top1000StatusText.Text = $"{_top1000Tracks.Count} nummers geladen.";

            if (_top1000Vs is null)
            {
                _top1000Vs = await _api.GetTop1000VsAsync();
                RenderTop1000Vs(_top1000Vs);
                if (!_top1000VsUserToggled)
                {
                    _top1000VsExpanded = _settings.Top1000VsExpanded && _top1000Vs.Enabled;
                }
                ApplyTop1000VsExpanded();
            }
        }
        catch (Exception ex)
        {
            Top1000StatusText.Text = ex.Message;
        }
        finally
        {
            _top1000Busy = false;
            UpdateTop1000LoadControls();
        }
    }

    private void ApplyTop1000VsExpanded()
    {
        Top1000VsPanel.Visibility = _top1000VsExpanded ? Visibility.Visible : Visibility.Collapsed;
        Top1000VsToggleButton.Content = _top1000VsExpanded ? "VS Nummers ▲" : "VS Nummers ▼";
    }

    private void Top1000VsToggle_Click(object sender, RoutedEventArgs e)
    {
        _top1000VsUserToggled = true;
        _top1000VsExpanded = !_top1000VsExpanded;
        _settings.Top1000VsExpanded = _top1000VsExpanded;
        _settingsService.Save(_settings);
        ApplyTop1000VsExpanded();
    }

    private async void Top1000VsLeft_Click(object sender, RoutedEventArgs e)
    {
        if (_top1000Vs?.Left is { } track) await VoteTop1000VsAsync(track.Id);
    }

    private async void Top1000VsRight_Click(object sender, RoutedEventArgs e)
    {
        if (_top1000Vs?.Right is { } track) await VoteTop1000VsAsync(track.Id);
    }

    private async void Top1000List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Top1000List.SelectedItem is not Top1000TrackInfo track)
        {
            return;
        }

        _selectedTop1000Track = track;
        Top1000VoteInfoText.Text = $"{track.Artist} — {track.Title} · stemstatus laden…";
        try
        {
            var status = await _api.GetTop1000VoteStatusAsync(track.Id);
            if (!ReferenceEquals(_selectedTop1000Track, track))
            {
                return;
            }

            var points = status.RankingHidden ? string.Empty : $" · {status.Track.Points:N0} punten";
            Top1000VoteInfoText.Text = status.LoggedIn
                ? $"{status.Track.Artist} — {status.Track.Title}{points} · max {status.MaxPerVote:N0} per stem · vandaag nog {status.RemainingToday:N0} van {status.MaxPerTrackDay:N0}"
                : $"{status.Track.Artist} — {status.Track.Title}{points} · log in met je account om te stemmen.";
            Top1000BalanceText.Text = status.LoggedIn ? status.Balance.ToString("N0") : "—";
        }
        catch (Exception ex)
        {
            Top1000VoteInfoText.Text = ex.Message;
        }
    }

    private async void Top1000Vote_Click(object sender, RoutedEventArgs e)
    {
        var track = _selectedTop1000Track;
        if (track is null)
        {
            Top1000VoteInfoText.Text = "Selecteer eerst een nummer.";
            return;
        }

        if (_session is not { IsAuthenticated: true, IsGuest: false } session)
        {
            Top1000VoteInfoText.Text = "Log in met je account om te stemmen.";
            return;
        }

        if (!int.TryParse(Top1000PointsBox.Text.Trim(), out var points) || points <= 0)
        {
            Top1000VoteInfoText.Text = "Vul een geldig aantal punten in.";
            return;
        }

        Top1000VoteButton.IsEnabled = false;
        try
        {
            var result = await _api.VoteTop1000Async(track.Id, points, session.Csrf);
            Top1000BalanceText.Text = result.Balance.ToString("N0");
            Top1000VoteInfoText.Text = result.Message;
        }
        catch (Exception ex)
        {
            Top1000VoteInfoText.Text = ex.Message;
        }
        finally
        {
            Top1000VoteButton.IsEnabled = true;
        }
    }
}
