using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;

namespace NorvoNia.IrcClient;

public partial class MainWindow : Window
{
    // ── Admin request: complete and refresh the queue ──
    private async void AdminRequestsApprove_Click(object sender, RoutedEventArgs e)
    {
        // The handler does nothing without a bound item or channel-management rights. Guests are
        // rejected even if CanManageChannel is set.
        if ((sender as Button)?.CommandParameter is not AdminRequestItem item)
        {
            return;
        }

        if (_session is null || !_session.CanManageChannel || _session.IsGuest)
        {
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            $"Verzoekje van {item.Name} afhandelen?\n\n{item.Song}",
            "Admin Verzoekjes",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            AdminRequestsStatusText.Text = $"{item.Song} afhandelen…";
            var result = await _api.CompleteAdminRequestAsync(item.Id, _session.Csrf);
            // The server response carries the updated queue, so the list, count, empty text and
            // tab header are all refreshed from it without a separate reload.
            AdminRequestsList.ItemsSource = result.Queue.Items;
            AdminRequestsCountText.Text = result.Queue.Count.ToString();
            AdminRequestsEmptyText.Visibility = result.Queue.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The count is dropped from the tab header when the queue is empty.
            AdminRequestsTabHeaderText.Text = result.Queue.Count > 0
                ? $"Admin Verzoekjes ({result.Queue.Count})"
                : "Admin Verzoekjes";
            AdminRequestsStatusText.Text = $"✓ SQL verwijderd: ID {result.DeletedId} · resterend {result.Queue.Count} · {result.EndpointVersion}";
        }
        catch (Exception ex)
        {
            // On failure the list keeps its previous contents.
            AdminRequestsStatusText.Text = ex.Message;
        }
    }

    // ── Request vote card (Tag = RequestVoteCardInfo) ──
    private async void RequestList_VoteClick(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not RequestVoteCardInfo card)
        {
            return;
        }

        // The session is read once, so the null check and the CSRF token refer to the same object.
        var session = _session;
        if (session is null || session.IsGuest)
        {
            AppendSystemLine("Log in met je NorvoNia-account om via de stemkaart te stemmen.");
            return;
        }

        var button = (Button)sender;
        // The button is disabled while the vote is in flight to block a second click.
        button.IsEnabled = false;
        button.Content = "Stemmen…";
        try
        {
            var result = await _api.CastRequestVoteAsync(card.MessageId, session.Csrf);
            card.UserVoted = true;
            card.CanVote = false;
            card.TotalPoints = result.TotalPoints;
            button.Content = "Gestemd";
            RenderChatHistory();
            AppendSystemLine($"+{result.Points} punten voor {result.Artist} — {result.Title}.");
        }
        catch (WebsiteApiException ex) when (ex.StatusCode == 409)
        {
            card.UserVoted = true;
            card.CanVote = false;
            button.Content = "Al gestemd";
            RenderChatHistory();
        }
        catch (Exception ex)
        {
            // On any other error the button is re-enabled and its original label restored so the
            // vote can be retried.
            button.IsEnabled = true;
            button.Content = $"Stem +{card.Points}";
            AppendSystemLine($"Stemmen mislukt: {ex.Message}");
        }
    }

    // ── Request search ──
    private async Task SearchRequestTracksAsync()
    {
        var query = RequestSearchBox.Text.Trim();
        // The query is trimmed first, so whitespace does not count toward the two-character
        // minimum.
        if (query.Length < 2)
        {
            RequestResultText.Text = "Vul minimaal 2 tekens in om te zoeken.";
            return;
        }

        try
        {
            _requestBusy = true;
            RequestResultText.Text = "Muziekbibliotheek doorzoeken…";
            // Old results are cleared up front so they are not shown next to a failed or empty
            // search.
            RequestSearchResults.ItemsSource = null;
            // Defaults to "artist" when nothing is selected or the item has no Tag.
            var searchType = (RequestSearchType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "artist";
            var results = await _api.SearchRequestTracksAsync(query, searchType);
            RequestSearchResults.ItemsSource = results;
            RequestResultText.Text = results.Count == 0
                ? "Geen nummers gevonden."
                : $"{results.Count} resultaat/resultaten gevonden.";
        }
        catch (Exception ex)
        {
            RequestResultText.Text = ex.Message;
        }
        finally
        {
            // Reset in finally so a failed search does not leave the flag set.
            _requestBusy = false;
        }
    }
}
