/*
 * Click handlers for admin song requests, triggered by buttons whose CommandParameter carries the
 * AdminRequestItem. Both bail out unless the session can manage the channel and is not a guest.
 * Announcing first posts a chat line over IRC and, only when the item asks for a vote, then calls
 * the API to link a vote button. Completing asks for confirmation, deletes through the API and
 * then refreshes the request list in the background. Results and errors go to
 * AdminRequestsStatusText.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using NorvoNia.IrcClient.Models;
using System.Windows;
using System.Windows.Controls;

namespace NorvoNia.IrcClient;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static, so every MainWindow instance shares this one client.
    /// </summary>
    private static readonly HttpClient AvatarHttp = CreateAvatarHttpClient();

    /// <summary>
    /// Per private-chat UI state: the peer's nick, its message history and the tab controls that
    /// show it.
    /// </summary>
    private sealed class PrivateConversationState
    {
        public required string WireNick { get; init; }
        public List<IrcPrivateMessage> History { get; } = [];
        public required TabItem Tab { get; init; }
        public required TextBlock HeaderText { get; init; }
        public required ListBox List { get; init; }
        public required Button NewMessagesButton { get; init; }
        public int Unread { get; set; }
        /// <summary>
        /// Messages that arrived while the list was scrolled away from the bottom, kept apart from
        /// Unread.
        /// </summary>
        public int PendingWhileScrolled { get; set; }
    }

    private string DisplayUserNick(IrcUserInfo x) => ResolveVisibleName(x.Nick);

    private async void AdminRequestAnnounce_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { CommandParameter: AdminRequestItem item }) return;
        if (!_irc.IsConnected)
        {
            AdminRequestsStatusText.Text = "IRC is nog niet verbonden.";
            return;
        }
        var session = _session;
        if (session is null || !session.CanManageChannel || session.IsGuest) return;

        // Tells the catch whether the chat line already went out, so an API failure reports the
        // announcement as posted.
        var posted = false;
        try
        {
            // Blank values get a Dutch fallback; otherwise the value is trimmed, e.g. "  Song  "
            // becomes "Song".
            var name = string.IsNullOrWhiteSpace(item.Name) ? "een luisteraar" : item.Name.Trim();
            var song = string.IsNullOrWhiteSpace(item.Song) ? "het aangevraagde nummer" : item.Song.Trim();
            await _irc.SendMessageAsync($"🎵 {name}, jouw verzoekje {song} komt eraan!");
            posted = true;
            if (!item.AnnounceWithVote)
            {
                AdminRequestsStatusText.Text = $"Aankondiging voor {name} is in de chat geplaatst.";
                return;
            }

            var result = await _api.SendAdminRequestAnnouncementAsync(item.Id, item.SongId, true, _session.Csrf);
            if (result.VoteEnabled)
            {
                AdminRequestsStatusText.Text = $"✓ Aankondiging geplaatst + Stemknop +500 · lied-ID {result.PollInfoId} · {result.VoteArtist} — {result.VoteTitle}.";
            }
            else
            {
                // The message tells apart a song ID that could not be linked from a request with
                // no song ID (0 or less).
                AdminRequestsStatusText.Text = item.SongId > 0
                    ? $"Aankondiging geplaatst, maar lied-ID {item.SongId} kon niet aan musicpoll_info worden gekoppeld."
                    : "Aankondiging geplaatst, maar dit verzoekje heeft geen lied-ID voor de Top 1000-koppeling.";
            }
        }
        catch (Exception ex)
        {
            AdminRequestsStatusText.Text = item.AnnounceWithVote && posted
                ? $"Aankondiging geplaatst; Stemknop +500 kon niet worden gekoppeld: {ex.Message}"
                : ex.Message;
        }
    }

    private async void AdminRequestComplete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { CommandParameter: AdminRequestItem item }) return;
        var session = _session;
        if (session is null || !session.CanManageChannel || session.IsGuest) return;
        // Cancel is the default button, and any result other than OK aborts the delete.
        if (System.Windows.MessageBox.Show(this,
            $"Verzoekje #{item.Id}, {item.Artist} — {item.Title}, definitief verwijderen van requests.tracks?",
            "NorvoNia", MessageBoxButton.OKCancel,
            MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;

        AdminRequestsStatusText.Text = $"Verzoekje {item.Id} wordt verwijderd…";
        try
        {
            var result = await _api.CompleteAdminRequestAsync(item.Id, session.Csrf);
            var status = result.Message;
            AdminRequestsStatusText.Text = string.IsNullOrWhiteSpace(status)
                ? "Verzoekje uit de lijst verwijderd."
                : status;
            // Not awaited, and showStatus false keeps the message set above on screen.
            _ = RefreshAdminRequestsAsync(showStatus: false);
        }
        catch (Exception ex)
        {
            AdminRequestsStatusText.Text = ex.Message;
        }
    }
}
