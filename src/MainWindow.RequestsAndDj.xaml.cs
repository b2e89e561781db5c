/*
 * Drives three areas of the main window: the Top 1000 "VS" vote and list paging, the song request
 * box, and the DJ/moderator tools for the IRC channel. Website calls go through _api and IRC
 * commands through _irc, and each result is written straight into named controls on the UI thread.
 * Shared fields carry state between handlers: _session gates every action, _requestStatus holds
 * the last request-box answer that submitting relies on, and _selectedRequestTrackId links a track
 * picked in Top 1000 or search to the request form. Busy flags (_top1000Busy, _requestBusy,
 * _adminRequestsBusy) and loaded flags stop overlapping or repeated loads when tabs are switched.
 */
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;

namespace NorvoNia.IrcClient {
    public partial class MainWindow : System.Windows.Window {
        
        /// <summary>
        /// Casts a vote for one side of the Top 1000 VS poll and then reloads the whole VS state,
        /// so the screen shows the next pair and the server's balance.
        /// </summary>
        private async System.Threading.Tasks.Task VoteTop1000VsAsync(int pollInfoId) {
            UserSession? userSession = this._session;
            // Guests count as signed in but still cannot vote, so only full account sessions get
            // past this check.
            if (((userSession == null) || (userSession.IsAuthenticated == false)) 
                    || userSession.IsGuest) {
                this.Top1000StatusText.Text = "Log in met je account om een plaat te kiezen.";
                return;
            }
            try {
                // Both buttons are disabled while the request is in flight so a second click
                // cannot send a duplicate vote, and the finally block turns them back on even when
                // the call throws.
                this.Top1000VsLeftButton.IsEnabled = false;
                this.Top1000VsRightButton.IsEnabled = false;
                Top1000VoteResult result = await this._api.VoteTop1000VsAsync(pollInfoId, userSession.Csrf);
                this.Top1000StatusText.Text = result.Message;
                // The vote result's balance is shown at once; RenderTop1000Vs below overwrites it
                // again from the refreshed state when that state reports a logged-in user.
                this.Top1000BalanceText.Text = result.Balance.ToString("N0");
                Top1000VsState refreshed = await this._api.GetTop1000VsAsync();
                this._top1000Vs = refreshed;
                this.RenderTop1000Vs(this._top1000Vs);
            } 
            catch (System.Exception ex) {
                this.Top1000StatusText.Text = ex.Message;
            } 
            finally {
                // Only IsEnabled is restored here; whether each button is shown at all is decided
                // by Visibility in RenderTop1000Vs, so a side with no track stays hidden.
                this.Top1000VsLeftButton.IsEnabled = true;
                this.Top1000VsRightButton.IsEnabled = true;
            }
        }
        
        /// <summary>
        /// Copies a VS state into the panel: title, info line, balance, both tracks and the two
        /// choice buttons.
        /// </summary>
        private void RenderTop1000Vs(Top1000VsState state) {
            this.Top1000VsTitle.Text = (state.Enabled ? state.Title : "VS Nummers staat uit");
            // Example: with an empty subtitle and Points = 5, the info line becomes "Kies één van
            // de twee.  ·  +5 punten per keuze"; with Points 0 or less the suffix is left off.
            string info = (string.IsNullOrWhiteSpace(state.Subtitle) ? "Kies één van de twee." : state.Subtitle.Trim());
            if (state.Points > 0) {
                info = (info + ("  ·  +" + (state.Points + " punten per keuze")));
            }
            this.Top1000VsInfoText.Text = info;
            this.Top1000BalanceText.Text = (state.LoggedIn ? state.Balance.ToString("N0") : "Log in om te kiezen");
            RenderTop1000VsTrack(state.Left, this.Top1000VsLeftArtist, this.Top1000VsLeftTitle, this.Top1000VsLeftMeta);
            RenderTop1000VsTrack(state.Right, this.Top1000VsRightArtist, this.Top1000VsRightTitle, this.Top1000VsRightMeta);
            // A choice button is shown only when the poll is enabled and that side has a track, so
            // a half-filled pair gets a single button.
            this.Top1000VsLeftButton.Visibility = ((state.Enabled && (state.Left != null)) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            this.Top1000VsRightButton.Visibility = ((state.Enabled && (state.Right != null)) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
        }
        
        /// <summary>
        /// Fills the three text blocks for one side of the pair; a null track blanks all three so
        /// no text from the previous pair remains.
        /// </summary>
        private static void RenderTop1000VsTrack(Top1000VsTrack? track, System.Windows.Controls.TextBlock artist, System.Windows.Controls.TextBlock title, System.Windows.Controls.TextBlock meta) {
            if (track == null) {
                artist.Text = System.String.Empty;
                title.Text = System.String.Empty;
                meta.Text = System.String.Empty;
                return;
            }
            artist.Text = track.Artist.ToUpperInvariant();
            title.Text = track.Title;
            // The meta line joins the optional flag and the optional year with three spaces.
            // Example: section "nl" and year 1985 give "🇳🇱   1985"; an unknown section and year 0
            // give an empty line.
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            string flag = Top1000SectionFlag(track.Section);
            if (flag.Length > 0) {
                parts.Add(flag);
            }
            if (track.Year > 0) {
                parts.Add(track.Year.ToString());
            }
            meta.Text = string.Join("   ", parts);
        }
        
        /// <summary>
        /// Turns a free-text section code into a flag emoji, accepting several spellings per
        /// language. The input is null-safe, trimmed and upper-cased first, so " dui " matches the
        /// German flag. Any other value gives an empty string, which RenderTop1000VsTrack treats as
        /// "no flag".
        /// </summary>
        private static string Top1000SectionFlag(string section) {
            string key = ((section ?? System.String.Empty).Trim().ToUpperInvariant());
            if (((key == "NED") 
                        || ((key == "NL") || (key == "NEDERLANDS")))) {
                return "🇳🇱";
            }
            if (((key == "ENG") 
                        || ((key == "EN") || (key == "ENGELS")))) {
                return "🇬🇧";
            }
            if ((((key == "GER") 
                        || (key == "DE")) 
                        || ((key == "DUI") 
                        || (key == "DUITS")))) {
                return "🇩🇪";
            }
            return System.String.Empty;
        }
        
        /// <summary>
        /// Rounds any requested page size up to the next of 50, 100, 150, 200 or 250, and caps it
        /// at 250. Examples: 0 gives 50, 75 gives 100, 300 gives 250.
        /// </summary>
        private static int NormalizeTop1000Limit(int value) {
            if ((value <= 50)) {
                return 50;
            }
            if ((value <= 100)) {
                return 100;
            }
            if ((value <= 150)) {
                return 150;
            }
            if ((value <= 200)) {
                return 200;
            }
            return 250;
        }
        
        /// <summary>
        /// Selects the combo item whose Tag holds the current _top1000Limit. Items whose Tag is not
        /// a number are skipped.
        /// </summary>
        private void SetTop1000PageSizeSelection() {
            if ((this.Top1000PageSizeBox == null)) {
                return;
            }
            foreach (System.Windows.Controls.ComboBoxItem item in this.Top1000PageSizeBox.Items.OfType<System.Windows.Controls.ComboBoxItem>()) {
                int itemLimit = 0;
                if ((int.TryParse(item.Tag?.ToString(), out itemLimit) && (itemLimit == this._top1000Limit))) {
                    this.Top1000PageSizeBox.SelectedItem = item;
                    return;
                }
            }
            // When no item matches and nothing is selected yet, the second item is chosen. Setting
            // SelectedIndex raises the SelectionChanged handler below, which applies that item's
            // limit.
            if (((this.Top1000PageSizeBox.Items.Count > 0) 
                        && (this.Top1000PageSizeBox.SelectedIndex < 0))) {
                this.Top1000PageSizeBox.SelectedIndex = 1;
            }
        }
        
        /// <summary>
        /// The More button stays off at the 250 cap, because Top1000More_Click could not grow the
        /// list past it anyway; both controls are off while a load runs.
        /// </summary>
        private void UpdateTop1000LoadControls() {
            if ((this.Top1000MoreButton != null)) {
                this.Top1000MoreButton.IsEnabled = ((this._top1000Busy == false) 
                            && (this._top1000Limit < 250));
            }
            if ((this.Top1000PageSizeBox != null)) {
                this.Top1000PageSizeBox.IsEnabled = (this._top1000Busy == false);
            }
        }
        
        /// <summary>
        /// Applies a page size picked in the combo box, saves it to the settings, and reloads the
        /// list only after the tab has loaded once and no load is running.
        /// </summary>
        private async void Top1000PageSize_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            System.Windows.Controls.ComboBoxItem? selectedItem = (this.Top1000PageSizeBox?.SelectedItem as System.Windows.Controls.ComboBoxItem);
            if ((selectedItem == null)) {
                return;
            }
            int selectedLimit = 0;
            if ((int.TryParse(selectedItem.Tag?.ToString(), out selectedLimit) == false)) {
                return;
            }
            selectedLimit = NormalizeTop1000Limit(selectedLimit);
            // This equality check also absorbs the SelectionChanged that
            // SetTop1000PageSizeSelection raises after Top1000More_Click has already stored the
            // new limit, so that path does not reload twice.
            if ((this._top1000Limit == selectedLimit)) {
                return;
            }
            this._top1000Limit = selectedLimit;
            this._settings.Top1000PageSize = selectedLimit;
            this._settingsService.Save(this._settings);
            this.UpdateTop1000LoadControls();
            if ((this._top1000Loaded && (this._top1000Busy == false))) {
                await this.RefreshTop1000Async();
            }
        }
        
        /// <summary>
        /// Grows the list by one step of 50. Example: 100 becomes 150. At 250 the sum 300
        /// normalizes back to 250, equals the current limit, and nothing happens.
        /// </summary>
        private async void Top1000More_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (this._top1000Busy) {
                return;
            }
            int newLimit = NormalizeTop1000Limit((this._top1000Limit + 50));
            if ((newLimit == this._top1000Limit)) {
                return;
            }
            // The limit is stored before the combo box is synced, so the SelectionChanged raised
            // by SetTop1000PageSizeSelection sees an unchanged limit and returns early.
            this._top1000Limit = newLimit;
            this._settings.Top1000PageSize = this._top1000Limit;
            this._settingsService.Save(this._settings);
            this.SetTop1000PageSizeSelection();
            await this.RefreshTop1000Async();
        }
        
        /// <summary>
        /// Moves the selected Top 1000 track into the request form, switches to the Requests tab
        /// and checks that track against the request rules.
        /// </summary>
        private async void Top1000RequestSelected_Click(object sender, System.Windows.RoutedEventArgs e) {
            if ((this._selectedTop1000Track == null)) {
                this.Top1000VoteInfoText.Text = "Selecteer eerst een nummer.";
                return;
            }
            // The track id is set before the tab switch, so any load that selecting the Requests
            // tab starts already uses this track.
            this._selectedRequestTrackId = this._selectedTop1000Track.Id;
            this.RequestArtistBox.Text = this._selectedTop1000Track.Artist;
            this.RequestTitleBox.Text = this._selectedTop1000Track.Title;
            this.RequestSelectedTrackText.Text = (("Gekozen: " + this._selectedTop1000Track.Artist) 
                        + (" — " + this._selectedTop1000Track.Title));
            this.RequestsTab.IsSelected = true;
            await this.RefreshRequestStatusAsync(this._selectedRequestTrackId);
        }
        
        /// <summary>
        /// Runs per-tab work when the main tab changes. Requests and Top 1000 load lazily, once,
        /// while Admin requests reload on every visit.
        /// </summary>
        private async void MainTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // SelectionChanged is a bubbling routed event, so combo boxes and lists inside the
            // tabs raise it here too; only changes from MainTabs itself are handled.
            if ((e.Source != this.MainTabs)) {
                return;
            }
            if (this.ChatMainTab.IsSelected) {
                this._mainChatUnread = 0;
                this.UpdateUnreadHeaders();
                return;
            }
            if (this.AdminRequestsTab.IsSelected) {
                await this.RefreshAdminRequestsAsync(true);
                return;
            }
            if (((this.RequestsTab.IsSelected == true) 
                        && ((this._requestTabLoaded == false) 
                        && (this._requestBusy == false)))) {
                // The loaded flag is set before awaiting, so another tab switch or
                // RequestsTab_GotFocus during the load does not start a second one.
                this._requestTabLoaded = true;
                await this.RefreshRequestStatusAsync(this._selectedRequestTrackId);
                return;
            }
            if (((this.Top1000Tab.IsSelected == true) 
                        && ((this._top1000Loaded == false) 
                        && (this._top1000Busy == false)))) {
                this._top1000Loaded = true;
                await this.RefreshTop1000Async();
            }
        }
        
        private async void AdminRequestsRefresh_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.RefreshAdminRequestsAsync(true);
        }
        
        /// <summary>
        /// Loads the open request queue for channel managers. A call made while another one runs,
        /// or without manager rights, or from a guest session, does nothing.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAdminRequestsAsync(bool showStatus) {
            if ((((this._adminRequestsBusy == false) 
                        && (this._session != null)) 
                        && (this._session.CanManageChannel && (this._session.IsGuest == false)))) {
                try {
                    this._adminRequestsBusy = true;
                    // Callers pass showStatus false for background refreshes, so the status text
                    // keeps its last value instead of flashing a loading message.
                    if (showStatus) {
                        this.AdminRequestsStatusText.Text = "Verzoekjes laden…";
                    }
                    AdminRequestQueueState state = await this._api.GetAdminRequestQueueAsync();
                    this.AdminRequestsList.ItemsSource = state.Items;
                    this.AdminRequestsCountText.Text = state.Count.ToString();
                    this.AdminRequestsEmptyText.Visibility = ((state.Count == 0) 
                                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
                    // The tab header carries the count only when requests are open. Example: 3
                    // open requests give "Admin Verzoekjes (3)", and 0 gives the plain header.
                    this.AdminRequestsTabHeaderText.Text = ((state.Count > 0) 
                                ? (("Admin Verzoekjes (" + state.Count) 
                                + ")") : "Admin Verzoekjes");
                    this.AdminRequestsStatusText.Text = ((state.Count == 0) 
                                ? "Geen openstaande verzoekjes · live controle elke 10 seconden." : ((state.Count == 1) 
                                ? "1 openstaand verzoekje · live controle elke 10 seconden." : (state.Count + " openstaande verzoekjes · live controle elke 10 seconden.")));
                } 
                catch (WebsiteApiException ex) when ((ex.StatusCode == 401) || (ex.StatusCode == 403)) {
                    this.AdminRequestsTab.Visibility = System.Windows.Visibility.Collapsed;
                    this.AdminRequestsTabHeaderText.Text = "Admin Verzoekjes";
                    this.AdminRequestsCountText.Text = "0";
                    this.AdminRequestsList.ItemsSource = null;
                } 
                catch (System.Exception ex) {
                    // Other errors are shown only when the caller asked for status or the tab is
                    // being viewed, so a failed background refresh stays quiet.
                    if ((showStatus || this.AdminRequestsTab.IsSelected)) {
                        this.AdminRequestsStatusText.Text = ex.Message;
                    }
                } 
                finally {
                    this._adminRequestsBusy = false;
                }
            }
        }
        
        /// <summary>
        /// A second lazy-load path for the Requests tab that shares the _requestTabLoaded flag with
        /// MainTabs_SelectionChanged, so only one of the two actually loads.
        /// </summary>
        private async void RequestsTab_GotFocus(object sender, System.Windows.RoutedEventArgs e) {
            if ((this._requestTabLoaded || this._requestBusy)) {
                return;
            }
            this._requestTabLoaded = true;
            await this.RefreshRequestStatusAsync(this._selectedRequestTrackId);
        }
        
        private async void RequestRefresh_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.RefreshRequestStatusAsync(this._selectedRequestTrackId);
        }
        
        private async void RequestSearch_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.SearchRequestTracksAsync();
        }
        
        /// <summary>
        /// Enter in the search box runs the search and is marked handled, so the key press goes no
        /// further.
        /// </summary>
        private async void RequestSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if ((e.Key != System.Windows.Input.Key.Enter)) {
                return;
            }
            e.Handled = true;
            await this.SearchRequestTracksAsync();
        }
        
        /// <summary>
        /// Picking a search result fills the form from that track and checks the request rules for
        /// it; a cleared selection (null) is ignored.
        /// </summary>
        private async void RequestSearchResults_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            RequestTrackInfo? track = (this.RequestSearchResults.SelectedItem as RequestTrackInfo);
            if ((track == null)) {
                return;
            }
            this._selectedRequestTrackId = track.Id;
            this.RequestArtistBox.Text = track.Artist;
            this.RequestTitleBox.Text = track.Title;
            this.RequestSelectedTrackText.Text = (("Gekozen: " + track.Artist) + (" — " + track.Title));
            await this.RefreshRequestStatusAsync(track.Id);
        }
        
        /// <summary>
        /// Asks the website whether a request may be sent now and updates the whole request form
        /// from the answer. pollInfoId 0 means no library track is chosen.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshRequestStatusAsync(int pollInfoId = 0) {
            UserSession? session = this._session;
            // Without an authenticated session the form is reset to its logged-out state and no
            // call is made; guests are allowed through here, unlike the VS vote.
            if (((session == null) || (session.IsAuthenticated == false))) {
                this.SetRequestLoggedOutState();
                return;
            }
            try {
                // Submitting is blocked for the whole check, and afterwards it is enabled only if
                // the status says Allowed.
                this._requestBusy = true;
                this.RequestSubmitButton.IsEnabled = false;
                this.RequestStatusTitle.Text = "Verzoekbox controleren…";
                this.RequestStatusMessage.Text = "Actuele uitzending, wachtrij en verzoekregels worden geladen.";
                RequestStatusInfo status = await this._api.GetRequestStatusAsync(pollInfoId);
                // The stored status is what RequestSubmit_Click validates against, so it is
                // replaced on success and cleared to null on failure.
                this._requestStatus = status;
                this.RequestStatusTitle.Text = status.Title;
                this.RequestStatusMessage.Text = status.Message;
                this.RequestQueueText.Text = System.String.Concat("Wachtrij: ", status.QueueCount.ToString("N0"), " / ", status.QueueLimit.ToString("N0"));
                this.RequestBalanceText.Text = (status.UserLoggedIn ? ("Stemsaldo: " + status.UserBalance.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("nl-NL"))) : "Stemsaldo: alleen voor leden");
                this.RequestExtraLimitText.Text = (status.UserLoggedIn ? ("Extra punten mogelijk: maximaal " + status.AvailableExtraPoints.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("nl-NL"))) : "Extra punten: alleen voor leden");
                // The name is filled from the server, falling back to the IRC nick. Only guests
                // may edit it; account users keep their account name.
                this.RequestNameBox.Text = (string.IsNullOrWhiteSpace(status.UserName) ? session.Nick : status.UserName);
                this.RequestNameBox.IsReadOnly = (session.IsGuest == false);
                // When the server returns a track, it replaces the current selection. With no
                // track and no requested id, the selection is cleared; with no track but an id,
                // the current form fields are kept.
                if ((status.Track != null)) {
                    this._selectedRequestTrackId = status.Track.Id;
                    this.RequestArtistBox.Text = status.Track.Artist;
                    this.RequestTitleBox.Text = status.Track.Title;
                    this.RequestSelectedTrackText.Text = (("Gekozen: " + status.Track.Artist) + (" — " + status.Track.Title));
                }
                else if ((pollInfoId == 0)) {
                    this._selectedRequestTrackId = 0;
                    this.RequestSelectedTrackText.Text = (status.HitlistWeekOnly ? "Kies eerst een actief Top 1000-nummer via zoeken." : "Geen nummer uit de bibliotheek geselecteerd; handmatig invullen is mogelijk.");
                }
                // A locked track cannot be changed: artist and title become read-only, and the
                // alternative fields are switched off.
                this.RequestArtistBox.IsReadOnly = status.TrackLocked;
                this.RequestTitleBox.IsReadOnly = status.TrackLocked;
                this.RequestAltArtistBox.IsEnabled = (status.TrackLocked == false);
                this.RequestAltTitleBox.IsEnabled = (status.TrackLocked == false);
                this.RequestPointsBox.IsEnabled = (status.UserLoggedIn && (status.AvailableExtraPoints > 0));
                // When extra points are unavailable the box is reset to "0", so the points check
                // in RequestSubmit_Click passes with zero.
                if ((this.RequestPointsBox.IsEnabled == false)) {
                    this.RequestPointsBox.Text = "0";
                }
                this.RequestSubmitButton.IsEnabled = status.Allowed;
                this.RequestResultText.Text = (status.Allowed ? "Verzoekje kan worden verstuurd." : status.Message);
            } 
            catch (System.Exception ex) {
                this._requestStatus = null;
                this.RequestStatusTitle.Text = "Verzoekbox niet bereikbaar";
                this.RequestStatusMessage.Text = ex.Message;
                this.RequestResultText.Text = ex.Message;
                this.RequestSubmitButton.IsEnabled = false;
            } 
            finally {
                this._requestBusy = false;
            }
        }
        
        /// <summary>
        /// Checks the form against the last request status and the user's input, sends the request,
        /// and then refreshes the status.
        /// </summary>
        private async void RequestSubmit_Click(object sender, System.Windows.RoutedEventArgs e) {
            UserSession? session = this._session;
            if (((session == null) 
                        || (session.IsAuthenticated == false))) {
                this.RequestResultText.Text = "Log eerst in met je account of als gast.";
                return;
            }
            RequestStatusInfo? status = this._requestStatus;
            // A missing status (never loaded, or the last load failed) or one that does not allow
            // requests stops here, showing the server's message when there is one.
            if (((status == null) 
                        || (status.Allowed == false))) {
                this.RequestResultText.Text = (this._requestStatus?.Message ?? "De verzoekbox is momenteel niet beschikbaar.");
                return;
            }
            string name = this.RequestNameBox.Text.Trim();
            string artist = this.RequestArtistBox.Text.Trim();
            string title = this.RequestTitleBox.Text.Trim();
            if (((name.Length == 0) 
                        || ((artist.Length == 0) 
                        || (title.Length == 0)))) {
                this.RequestResultText.Text = "Vul naam, artiest en titel in.";
                return;
            }
            int extraPoints = 0;
            // The points text must parse as a whole number that is not negative; an empty box
            // fails to parse and is rejected as well.
            if (((int.TryParse(this.RequestPointsBox.Text.Trim(), out extraPoints) == false) 
                        || (extraPoints < 0))) {
                this.RequestResultText.Text = "Vul een geldig aantal extra punten in.";
                return;
            }
            // Example: with AvailableExtraPoints 20, entering 25 is rejected with a message naming
            // 20 as the maximum; non-members may only send 0.
            if ((status.UserLoggedIn 
                        && (extraPoints > status.AvailableExtraPoints))) {
                this.RequestResultText.Text = System.String.Concat("Je kunt nu maximaal ", status.AvailableExtraPoints.ToString("N0"), " extra punten inzetten.");
                return;
            }
            if (((status.UserLoggedIn == false) 
                        && (extraPoints > 0))) {
                this.RequestResultText.Text = "Extra punten zijn alleen beschikbaar voor ingelogde leden.";
                return;
            }
            // Disabled before the call to prevent double submits. On success the status refresh
            // below decides whether to enable it again; on failure it goes back to the last known
            // Allowed value.
            this.RequestSubmitButton.IsEnabled = false;
            try {
                this.RequestResultText.Text = "Verzoekje versturen…";
                RequestSubmitResult result = await this._api.SubmitRequestAsync(new RequestSubmitData {
                    Name = name,
                    Artist = artist,
                    Title = title,
                    AltArtist = this.RequestAltArtistBox.Text.Trim(),
                    AltTitle = this.RequestAltTitleBox.Text.Trim(),
                    Message = this.RequestMessageBox.Text.Trim(),
                    TrackId = this._selectedRequestTrackId,
                    ExtraPoints = extraPoints,
                }, session.Csrf);
                this.RequestResultText.Text = result.Message;
                // Only the optional fields are cleared after a successful send; name, artist,
                // title and the chosen track id stay for the status refresh.
                this.RequestMessageBox.Clear();
                this.RequestAltArtistBox.Clear();
                this.RequestAltTitleBox.Clear();
                this.RequestPointsBox.Text = "0";
                await this.RefreshRequestStatusAsync(this._selectedRequestTrackId);
            } 
            catch (System.Exception ex) {
                this.RequestResultText.Text = ex.Message;
                this.RequestSubmitButton.IsEnabled = (this._requestStatus?.Allowed ?? false);
            }
        }
        
        /// <summary>
        /// Resets every request field and flag to its logged-out values. Clearing _requestTabLoaded
        /// makes the next tab visit load again.
        /// </summary>
        private void SetRequestLoggedOutState() {
            this._requestStatus = null;
            this._requestTabLoaded = false;
            this._selectedRequestTrackId = 0;
            this.RequestStatusTitle.Text = "Log in voor verzoekjes";
            this.RequestStatusMessage.Text = "Log in met je NorvoNia account of als gast om de verzoekbox te gebruiken.";
            this.RequestQueueText.Text = "Wachtrij: —";
            this.RequestBalanceText.Text = "Stemsaldo: —";
            this.RequestExtraLimitText.Text = "Extra punten: —";
            this.RequestSelectedTrackText.Text = "Geen nummer geselecteerd";
            this.RequestSubmitButton.IsEnabled = false;
            this.RequestResultText.Text = System.String.Empty;
        }
        
        /// <summary>
        /// Opens the DJ tab with a fresh user list, but only for sessions that can manage the
        /// channel.
        /// </summary>
        private void ModeratorButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            UserSession? userSession = this._session;
            if (((userSession == null) || (userSession.CanManageChannel == false))) {
                return;
            }
            this.DjTab.IsSelected = true;
            this.RefreshDjUserList();
        }
        
        private void Irc_ChannelTopicChanged(object? sender, string topic) {
            // The topic event may come from a thread other than the UI thread, so the update is
            // marshalled through the Dispatcher. Text the DJ is editing is not overwritten.
            this.Dispatcher.Invoke(() => {
                        if ((this.DjTopicBox.IsKeyboardFocusWithin == false)) {
                            this.DjTopicBox.Text = topic;
                        }
                    });
        }
        
        /// <summary>
        /// Rebuilds the DJ user list from _lastIrcUsers and keeps the earlier selection when that
        /// nick is still present.
        /// </summary>
        private void RefreshDjUserList() {
            if ((this.DjUserComboBox == null)) {
                return;
            }
            System.Windows.Controls.ComboBoxItem? selected = (this.DjUserComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem);
            // The selected nick is read before Items.Clear, which drops the selection.
            string? selectedNick = selected?.Tag?.ToString();
            this.DjUserComboBox.Items.Clear();
            // The user's own nick is left out. Operators (IsOperator or "@" in the prefix) come
            // first, then the rest by display name, ignoring case. Example: "@bob", "Anna" and
            // one's own nick give "@ bob" then "Anna".
            foreach (IrcUserInfo user in this._lastIrcUsers.Where(u => u.Nick.Equals(this._irc.CurrentNick, StringComparison.OrdinalIgnoreCase) == false).OrderByDescending(u => u.IsOperator || u.Prefix.Contains("@")).ThenBy(u => ResolveVisibleName(u.Nick), StringComparer.OrdinalIgnoreCase)) {
                string name = this.ResolveVisibleName(user.Nick);
                string prefix = (string.IsNullOrWhiteSpace(user.Prefix) ? string.Empty : (user.Prefix + " "));
                System.Windows.Controls.ComboBoxItem item = new System.Windows.Controls.ComboBoxItem();
                item.Content = (prefix + name);
                // The Tag keeps the raw IRC nick used in commands, while Content shows the prefix
                // and the resolved display name.
                item.Tag = user.Nick;
                this.DjUserComboBox.Items.Add(item);
                if (((string.IsNullOrWhiteSpace(selectedNick) == false) 
                            && user.Nick.Equals(selectedNick, System.StringComparison.OrdinalIgnoreCase))) {
                    this.DjUserComboBox.SelectedItem = item;
                }
            }
            // With no earlier selection to restore, the first user is selected.
            if (((this.DjUserComboBox.SelectedIndex < 0) 
                        && (this.DjUserComboBox.Items.Count > 0))) {
                this.DjUserComboBox.SelectedIndex = 0;
            }
        }
        
        /// <summary>
        /// Returns the nick to send to the server: the selected item's Tag, or else whatever text
        /// is typed in the combo box, trimmed.
        /// </summary>
        private string SelectedDjWireNick() {
            System.Windows.Controls.ComboBoxItem? selected = (this.DjUserComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem);
            string? fromTag = selected?.Tag?.ToString();
            if ((string.IsNullOrWhiteSpace(fromTag) == false)) {
                return fromTag;
            }
            return this.DjUserComboBox.Text.Trim();
        }
        
        /// <summary>
        /// Checks rights, then the IRC connection, then the target, and stops at the first failure
        /// with a status message. target is assigned first, so the out value is set on every path.
        /// </summary>
        private bool CanRunDjAction(out string target) {
            target = this.SelectedDjWireNick();
            UserSession? userSession = this._session;
            if (((userSession == null) 
                        || (userSession.CanManageChannel == false))) {
                this.DjActionStatusText.Text = "Je account heeft geen DJ/MOD-kanaalrechten.";
                return false;
            }
            if ((this._irc.IsConnected == false)) {
                this.DjActionStatusText.Text = "IRC is nog niet verbonden.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(target)) {
                this.DjActionStatusText.Text = "Selecteer eerst een gebruiker.";
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Shared wrapper for the per-user DJ buttons: validates through CanRunDjAction, runs the
        /// given IRC command on the target nick, and reports the result.
        /// </summary>
        private async System.Threading.Tasks.Task RunDjUserActionAsync(string label, System.Func<string, System.Threading.Tasks.Task> action) {
            string target;
            if ((this.CanRunDjAction(out target) == false)) {
                return;
            }
            try {
                await action(target);
                // Success here only means the command was handed to the IRC client; the text says
                // it was sent to the server, not that the server accepted it.
                this.DjActionStatusText.Text = (((label + ": ") + this.ResolveVisibleName(target)) 
                            + " · opdracht naar IRC-server gestuurd.");
            } 
            catch (System.Exception ex) {
                this.DjActionStatusText.Text = ex.Message;
            }
        }
        
        /// <summary>
        /// Asks the IRC server for the channel's names list again, for channel managers only.
        /// </summary>
        private async void DjRefreshUsers_Click(object sender, System.Windows.RoutedEventArgs e) {
            UserSession? userSession = this._session;
            if (((userSession == null) || (userSession.CanManageChannel == false))) {
                return;
            }
            try {
                await this._irc.RefreshNamesAsync();
                this.DjActionStatusText.Text = "Gebruikerslijst opnieuw opgevraagd.";
            } 
            catch (System.Exception ex) {
                this.DjActionStatusText.Text = ex.Message;
            }
        }
        
        private async void DjOpAdd_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.RunDjUserActionAsync("OP gegeven", (string nick) => this._irc.SetOperatorAsync(nick, true));
        }
        
        private async void DjOpRemove_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.RunDjUserActionAsync("OP verwijderd", (string nick) => this._irc.SetOperatorAsync(nick, false));
        }
        
        private async void DjVoiceAdd_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.RunDjUserActionAsync("Voice gegeven", (string nick) => this._irc.SetVoiceAsync(nick, true));
        }
        
        private async void DjVoiceRemove_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.RunDjUserActionAsync("Voice verwijderd", (string nick) => this._irc.SetVoiceAsync(nick, false));
        }
        
        private async void DjKick_Click(object sender, System.Windows.RoutedEventArgs e) {
            // The kick reason is read from DjReasonBox when the command runs, not when the button
            // was clicked.
            await this.RunDjUserActionAsync("Kick", (string nick) => this._irc.KickAsync(nick, this.DjReasonBox.Text));
        }
        
        private async void DjBanKick_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.RunDjUserActionAsync("Ban + kick", (string nick) => this._irc.BanAndKickAsync(nick, this.DjReasonBox.Text));
        }
        
        private async void DjUnban_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.RunDjUserActionAsync("Ban verwijderd", (string nick) => this._irc.UnbanAsync(nick));
        }
        
        /// <summary>
        /// Sends the text in the topic box as the new channel topic after checking channel rights.
        /// </summary>
        private async void DjTopicSave_Click(object sender, System.Windows.RoutedEventArgs e) {
            UserSession? userSession = this._session;
            if (((userSession == null) || (userSession.CanManageChannel == false))) {
                this.DjActionStatusText.Text = "Geen kanaalrechten.";
                return;
            }
            try {
                await this._irc.SetTopicAsync(this.DjTopicBox.Text);
                this.DjActionStatusText.Text = "Nieuw topic naar de IRC-server gestuurd.";
            } 
            catch (System.Exception ex) {
                this.DjActionStatusText.Text = ex.Message;
            }
        }
        
        /// <summary>
        /// Shared helper for channel mode buttons: mode is the mode letter, enabled picks set or
        /// unset, and label is used in the confirmation text.
        /// </summary>
        private async System.Threading.Tasks.Task SetDjChannelModeAsync(char mode, bool enabled, string label) {
            UserSession? userSession = this._session;
            if (((userSession == null) || (userSession.CanManageChannel == false))) {
                this.DjActionStatusText.Text = "Geen kanaalrechten.";
                return;
            }
            try {
                await this._irc.SetChannelModeAsync(mode, enabled);
                this.DjActionStatusText.Text = (label + " naar de IRC-server gestuurd.");
            } 
            catch (System.Exception ex) {
                this.DjActionStatusText.Text = ex.Message;
            }
        }
        
        /// <summary>
        /// Turns on moderated mode (+m) for the channel.
        /// </summary>
        private async void DjModeratedOn_Click(object sender, System.Windows.RoutedEventArgs e) {
            await this.SetDjChannelModeAsync('m', true, "Moderated +m");
        }
    }
}
