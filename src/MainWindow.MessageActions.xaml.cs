/*
 * Builds the per-message chat controls of the main window and handles the chat action buttons. The
 * controls are a vote card for request entries and a row of reply and reaction buttons with
 * reaction badges. The actions are emoji insertion, GIF picking, image upload and fun commands,
 * each of which ends by placing text in the input or sending it over IRC. Reaction state is cached
 * in _interactionStates by message key. ToggleReactionAsync posts a toggle, then
 * RefreshInteractionStatesAsync fetches fresh state, stores changed entries on the UI thread and
 * re-renders the history, which rebuilds the badge rows from that cache. Most handlers first check
 * _session (present, authenticated, not a guest, feature flags) and report results or exception
 * messages in StatusText.
 */
using System.IO;
using System.Text.RegularExpressions;
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.IO.Path;

namespace NorvoNia.IrcClient;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lays the card out as a two-column grid: the star column stacks a header, the song and the
    /// day total (formatted with N0, so 12345 shows with group separators), and the auto column
    /// holds the vote button.
    /// </summary>
    private FrameworkElement CreateRequestVoteCardRow(RequestVoteCardInfo card)
    {
        // Every font size scales with the chat zoom; at 125 the header becomes 10.5 * 1.25 =
        // 13.125.
        var zoom = _settings.ChatZoomPercent / 100.0;
        var border = new Border
        {
            Tag = $"vote:{card.MessageId}",
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(201, 214, 223)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(4, 3, 4, 3)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "TOP 1000 STEMACTIE",
            Foreground = new SolidColorBrush(Color.FromRgb(9, 116, 181)),
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Verdana"),
            FontSize = 10.5 * zoom
        });
        stack.Children.Add(new TextBlock
        {
            Text = card.Song,
            Foreground = Brushes.Black,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Verdana"),
            FontSize = 13 * zoom,
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"{card.TotalPoints:N0} punten vandaag",
            Foreground = new SolidColorBrush(Color.FromRgb(71, 83, 93)),
            FontFamily = new FontFamily("Verdana"),
            FontSize = 10.5 * zoom,
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(stack, 0);
        grid.Children.Add(stack);

        // A null session fails the pattern, so voting needs a non-guest session plus the card's
        // own CanVote flag.
        var canVote = _session is { IsGuest: false } && card.CanVote;
        // The label checks UserVoted first, so an already voted card reads "Gestemd" even when
        // canVote is false. With Points 5, canVote true and no vote yet, the button reads "Stem
        // +5" and is enabled; it is enabled only in that case.
        var button = new Button
        {
            Tag = card,
            Content = card.UserVoted ? "Gestemd" : canVote ? $"Stem +{card.Points}" : "Login nodig",
            IsEnabled = canVote && !card.UserVoted,
            MinWidth = 112,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.Bold
        };
        // The card travels in the button's Tag, which is how the click handler learns which card
        // was pressed.
        button.Click += RequestList_VoteClick;
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Acts only on a Button whose Tag is a RequestVoteCardInfo and only for a non-guest session;
    /// anything else returns silently. Because the method is async void, the catch keeps failures
    /// of the vote call or of either refresh from escaping and shows their message instead.
    /// </summary>
    private async void RequestVoteCard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Button { Tag: RequestVoteCardInfo card } || _session is null || _session.IsGuest)
            {
                return;
            }

            var result = await _api.CastRequestVoteAsync(card.MessageId, _session.Csrf);
            StatusText.Text = $"+{result.Points} punten voor {result.Artist} — {result.Title}.";
            RenderChatHistory();
            await RefreshLiveDjAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Returns null for system messages and for messages without a nick, so such lines get no
    /// action row. The compact flag only changes the margins, the badge padding and the badge font
    /// size.
    /// </summary>
    private StackPanel? CreateMessageActions(IrcChatMessage message, bool compact)
    {
        if (message.IsSystem || string.IsNullOrWhiteSpace(message.Nick))
        {
            return null;
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = compact ? new Thickness(6, 0, 0, 0) : new Thickness(26, 0, 6, 3)
        };

        // TryFindResource yields null when the style key is missing, so the buttons then fall back
        // to their default look.
        var style = TryFindResource("ChatActionButtonStyle") as Style;
        var reply = new Button
        {
            Content = "↩",
            ToolTip = "Beantwoorden",
            Tag = message,
            Style = style
        };
        reply.Click += ReplyMessage_Click;
        actions.Children.Add(reply);

        // The react button appears only when the server enables reactions. It stays disabled for
        // guests and for messages without a MessageKey, because a toggle is sent by that key.
        if (_session?.Features.Reactions == true)
        {
            var react = new Button
            {
                Content = "♡",
                ToolTip = _session.IsGuest ? "Log in met een account om te reageren" : "Reageren",
                Tag = message,
                IsEnabled = !_session.IsGuest && !string.IsNullOrWhiteSpace(message.MessageKey),
                Style = style
            };
            react.Click += Reaction_Click;
            actions.Children.Add(react);
        }

        if (!string.IsNullOrWhiteSpace(message.MessageKey)
            && _interactionStates.TryGetValue(message.MessageKey, out var state))
        {
            // Only reactions with a non-null, non-empty name list become badges. For 👍 with names
            // a and b, the badge reads "👍 2" and its tooltip reads "a, b".
            foreach (var reaction in state.Reactions.Where(x => x.Value is { Count: > 0 }))
            {
                var who = string.Join(", ", reaction.Value);
                actions.Children.Add(new Border
                {
                    Background = ThemeBrush("ChatReactionBadgeBrush", Color.FromRgb(232, 238, 242)),
                    BorderBrush = ThemeBrush("ChatBorderBrush", Color.FromRgb(195, 207, 214)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = compact ? new Thickness(4, 0, 4, 0) : new Thickness(5, 2, 5, 2),
                    Margin = new Thickness(2, 0, 0, 0),
                    ToolTip = who,
                    Child = new TextBlock
                    {
                        Text = $"{reaction.Key} {reaction.Value.Count}",
                        Foreground = ThemeBrush("ChatReactionTextBrush", Color.FromRgb(44, 59, 68)),
                        FontSize = (compact ? 9.5 : 11) * (_settings.ChatZoomPercent / 100.0)
                    }
                });
            }
        }

        return actions;
    }

    /// <summary>
    /// MessageBox here is the message input control, as its Text and Focus use shows. The stored
    /// _replyTarget stays set until CancelReply clears it.
    /// </summary>
    private void ReplyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: IrcChatMessage message })
        {
            return;
        }

        _replyTarget = message;
        var who = CanonicalVisibleName(message.Nick);
        ReplyText.Text = $"Antwoord op {who}: \"{ReplyPreview(message.Text)}\"";
        ReplyBar.Visibility = Visibility.Visible;
        MessageBox.Focus();
    }

    private void CancelReply_Click(object sender, RoutedEventArgs e) => CancelReply();

    /// <summary>
    /// The null checks let this run even when the named reply elements are not available, while
    /// _replyTarget is still cleared.
    /// </summary>
    private void CancelReply()
    {
        _replyTarget = null;
        if (ReplyBar is not null)
        {
            ReplyBar.Visibility = Visibility.Collapsed;
        }
        if (ReplyText is not null)
        {
            ReplyText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Trims the text and collapses every whitespace run to one space. A text that is a single
    /// recognized media link gets a fixed label. Longer texts are cut to 87 characters plus an
    /// ellipsis, so a 100-character message shows 88 characters.
    /// </summary>
    private static string ReplyPreview(string text)
    {
        var clean = Regex.Replace((text ?? string.Empty).Trim(), @"\s+", " ");
        if (TryGetInlineMediaUrl(clean, out _))
        {
            return "Afbeelding / GIF";
        }
        return clean.Length <= 90 ? clean : clean[..87] + "…";
    }

    /// <summary>
    /// Opens a menu of four fixed emoji anchored at the clicked button, and each item toggles that
    /// emoji on this message. No session or a guest session opens nothing.
    /// </summary>
    private void Reaction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: IrcChatMessage message } || _session is null || _session.IsGuest)
        {
            return;
        }

        var menu = new ContextMenu
        {
            PlacementTarget = sender as Button
        };

        foreach (var emoji in new[] { "👍", "❤️", "😂", "🤔" })
        {
            var item = new MenuItem
            {
                Header = emoji,
                FontSize = 18,
                Tag = emoji
            };
            // The handler reads the emoji from item.Tag at click time, and ToggleReactionAsync
            // catches its own errors, so this async lambda does not throw.
            item.Click += async (_, _) => await ToggleReactionAsync(message, (string)item.Tag);
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// Does not change the cache locally: after the toggle it re-fetches the state of just this
    /// key, so the badges show what the server reports. A failure of either call only sets
    /// StatusText.
    /// </summary>
    private async Task ToggleReactionAsync(IrcChatMessage message, string emoji)
    {
        if (_session is null || _session.IsGuest || string.IsNullOrWhiteSpace(message.MessageKey))
        {
            return;
        }

        try
        {
            await _api.ToggleIrcReactionAsync(message.MessageKey, emoji, _session.Csrf);
            await RefreshInteractionStatesAsync(new[] { message.MessageKey });
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Two states are equal when Redacted matches, both hold the same emoji keys, and each emoji
    /// lists the same names in the same order, compared case-insensitively. Order counts: [a, b]
    /// against [b, a] is unequal and causes a re-render.
    /// </summary>
    private static bool InteractionStateEquals(IrcInteractionState left, IrcInteractionState right)
    {
        if (left.Redacted != right.Redacted || left.Reactions.Count != right.Reactions.Count)
        {
            return false;
        }

        foreach (var reaction in left.Reactions)
        {
            if (!right.Reactions.TryGetValue(reaction.Key, out var names)
                || reaction.Value.Count != names.Count
                || !reaction.Value.SequenceEqual(names, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// With no explicit keys, the whole chat history is used. Blank keys are dropped, duplicates
    /// are removed ordinally and only the last 100 are kept, so 150 distinct keys send the newest
    /// 100 in history order.
    /// </summary>
    private async Task RefreshInteractionStatesAsync(IEnumerable<string>? requestedKeys = null)
    {
        if (_session is not { IsAuthenticated: true, Features.Reactions: true })
        {
            return;
        }

        var keys = (requestedKeys ?? _chatHistory.Select(x => x.MessageKey))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .TakeLast(100)
            .ToArray();
        if (keys.Length == 0)
        {
            return;
        }

        try
        {
            var states = await _api.GetIrcInteractionStatesAsync(keys, _session.Csrf);
            // Applies the update and the re-render through the Dispatcher, so both run on the UI
            // thread whichever thread the await resumed on.
            await Dispatcher.InvokeAsync(() =>
            {
                var changed = false;
                // A key is replaced only when it is new or differs, and keys missing from the
                // response keep their cached state. History is rebuilt only when something
                // changed.
                foreach (var state in states)
                {
                    if (!_interactionStates.TryGetValue(state.Key, out var existing)
                        || !InteractionStateEquals(existing, state.Value))
                    {
                        _interactionStates[state.Key] = state.Value;
                        changed = true;
                    }
                }
                if (changed)
                {
                    RenderChatHistory();
                }
            });
        }
        catch
        {
            // Reacties blijven optioneel; een mislukte aanvraag stopt de chat niet.
        }
    }

    /// <summary>
    /// Accepts a font only from the fixed list, matched case-insensitively; anything else, null
    /// included, becomes Verdana. "system-ui" maps to Segoe UI. A case variant such as "arial"
    /// passes and is used with its own spelling.
    /// </summary>
    private static FontFamily SafeFont(string font)
    {
        var allowed = new[] { "system-ui", "Arial", "Verdana", "Tahoma", "Trebuchet MS", "Georgia", "Courier New" };
        var selected = allowed.Contains(font ?? string.Empty, StringComparer.OrdinalIgnoreCase) ? font : "Verdana";
        return new FontFamily(selected == "system-ui" ? "Segoe UI" : selected);
    }

    /// <summary>
    /// Only the #RRGGBB form is converted, so names, three-digit or alpha forms fall back to the
    /// near-black default. The empty catch lets a conversion failure reach the same fallback.
    /// </summary>
    private static Brush SafeColorBrush(string color)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(color) && Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$"))
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            }
        }
        catch
        {
        }
        return new SolidColorBrush(Color.FromRgb(17, 17, 17));
    }

    /// <summary>
    /// Looks up the signed-in user's profile by IRC nick first, then by a display name equal to the
    /// session nick ignoring case. The lookup runs under the same lock on _profiles that other code
    /// takes. It copies that profile's Style into the current style and refreshes the style
    /// buttons; a guest session or a missing profile leaves the style unchanged.
    /// </summary>
    private void SyncCurrentStyleFromProfile()
    {
        if (_session is null || _session.IsGuest)
        {
            return;
        }

        UserProfileInfo? profile;
        lock (_profiles)
        {
            if (!_profiles.TryGetValue(_session.Irc.Nick, out profile))
            {
                profile = _profiles.Values.FirstOrDefault(x => string.Equals(x.DisplayName, _session.Nick, StringComparison.OrdinalIgnoreCase));
            }
        }
        if (profile is null)
        {
            return;
        }

        _currentStyle = profile.Style;
        ApplyStyleButtons();
    }

    private void Leaderboard_Click(object sender, RoutedEventArgs e)
    {
        if (_session is not { IsAuthenticated: true })
        {
            StatusText.Text = "Log eerst in met je account of als gast.";
            return;
        }

        // Show keeps the leaderboard modeless, and Owner ties it to this window.
        var window = new LeaderboardWindow(_api)
        {
            Owner = this
        };
        window.Show();
    }

    /// <summary>
    /// Checks the login first and then the IRC link. It offers the dialog every listed user except
    /// service nicks and the client's own nick, as visible names with blanks removed. Cancelling or
    /// returning empty text does nothing.
    /// </summary>
    private async void Commands_Click(object sender, RoutedEventArgs e)
    {
        if (_session is not { IsAuthenticated: true })
        {
            StatusText.Text = "Log eerst in met je account of als gast.";
            return;
        }

        if (!_irc.IsConnected)
        {
            StatusText.Text = "IRC is nog niet verbonden.";
            return;
        }

        var users = _lastIrcUsers
            .Where(x => !IsIrcServiceNick(x.Nick) && !string.Equals(x.Nick, _irc.CurrentNick, StringComparison.OrdinalIgnoreCase))
            .Select(x => ResolveVisibleName(x.Nick))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

        var window = new FunCommandsWindow(users, _session.Nick)
        {
            Owner = this
        };
        if (window.ShowDialog() != true || string.IsNullOrWhiteSpace(window.CommandText))
        {
            return;
        }

        ChannelConversationTab.IsSelected = true;
        // When the command is not sent at once, it goes into the input with the caret at the end
        // for editing.
        if (!window.SendImmediately)
        {
            MessageBox.Text = window.CommandText;
            MessageBox.CaretIndex = MessageBox.Text.Length;
            MessageBox.Focus();
            return;
        }

        try
        {
            await _irc.SendMessageAsync(window.CommandText);
            // The status names only the first word, so "/slap bob" reports "Commando /slap
            // verstuurd."
            StatusText.Text = $"Commando {window.CommandText.Split(' ', 2)[0]} verstuurd.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void Emoji_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        foreach (var emoji in new[] { "😀", "😂", "🤣", "😊", "😍", "😘", "😎", "🤔", "😮", "😢", "😭", "😡", "👍", "👎", "👏", "🙏", "❤️", "🔥", "⭐", "🎵", "🎶", "🎧", "📻", "🥳", "🍻", "☕", "💯", "😉", "🤪", "🕺" })
        {
            var item = new MenuItem
            {
                Header = emoji,
                FontSize = 18,
                Tag = emoji
            };
            item.Click += (_, _) =>
            {
                var value = (string)item.Tag;
                // Inserts at the caret instead of appending, then moves the caret past the insert.
                // Length counts UTF-16 units, so "❤️" advances it by 2 and the caret lands after
                // the whole emoji.
                var index = MessageBox.CaretIndex;
                MessageBox.Text = MessageBox.Text.Insert(index, value);
                MessageBox.CaretIndex = index + value.Length;
                MessageBox.Focus();
            };
            menu.Items.Add(item);
        }
        menu.PlacementTarget = EmojiButton;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Checks the login and the GIF feature before the picker, and the IRC link only after a GIF is
    /// chosen, right before sending.
    /// </summary>
    private async void Gif_Click(object sender, RoutedEventArgs e)
    {
        if (_session is not { IsAuthenticated: true })
        {
            StatusText.Text = "Log eerst in met je account of als gast.";
            return;
        }
        if (!_session.Features.Gifs)
        {
            StatusText.Text = "GIFs staan momenteel uit op NorvoNia.";
            return;
        }

        var picker = new GifPickerWindow(_api) { Owner = this };
        if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedGifUrl))
        {
            return;
        }

        if (!_irc.IsConnected)
        {
            StatusText.Text = "IRC is nog niet verbonden.";
            return;
        }

        try
        {
            // With a private conversation active, the GIF URL goes only to that nick; otherwise it
            // goes to the channel. The status is then restored to match.
            var privateNick = ActivePrivateNick();
            StatusText.Text = string.IsNullOrWhiteSpace(privateNick) ? "GIF versturen…" : $"GIF privé naar {ResolveVisibleName(privateNick)} versturen…";
            if (string.IsNullOrWhiteSpace(privateNick))
            {
                await _irc.SendMessageAsync(picker.SelectedGifUrl);
            }
            else
            {
                await _irc.SendPrivateMessageAsync(privateNick, picker.SelectedGifUrl);
            }
            StatusText.Text = string.IsNullOrWhiteSpace(privateNick) ? "Verbonden · #NorvoNia" : $"Privégesprek met {ResolveVisibleName(privateNick)}";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// The checks run in order: login, guest (uploads need an account), upload feature, then IRC
    /// link, each with its own status message.
    /// </summary>
    private async void UploadImage_Click(object sender, RoutedEventArgs e)
    {
        if (_session is not { IsAuthenticated: true })
        {
            StatusText.Text = "Log eerst in met je account of als gast.";
            return;
        }
        if (_session.IsGuest)
        {
            StatusText.Text = "Afbeeldingen uploaden vereist momenteel een NorvoNia account; de bestaande website-upload accepteert geen gastsessie.";
            return;
        }
        if (!_session.Features.Uploads)
        {
            StatusText.Text = "Afbeeldingen uploaden staat momenteel uit op NorvoNia.";
            return;
        }
        if (!_irc.IsConnected)
        {
            StatusText.Text = "IRC is nog niet verbonden.";
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Afbeelding kiezen",
            Filter = "Afbeeldingen|*.jpg;*.jpeg;*.png;*.gif;*.webp|JPEG|*.jpg;*.jpeg|PNG|*.png|GIF|*.gif|WEBP|*.webp",
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The upload button is disabled while the upload and the send run, and the finally block
        // re-enables it on success, failure and non-image results alike.
        UploadButton.IsEnabled = false;
        try
        {
            StatusText.Text = $"Uploaden: {Path.GetFileName(dialog.FileName)}…";
            var upload = await _api.UploadImageAsync(dialog.FileName, _session.Csrf);
            // The server-reported type decides: anything other than image is rejected after the
            // upload, before any URL is sent.
            if (!string.Equals(upload.Type, "image", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Dit bestand is geen afbeelding.");
            }
            var privateNick = ActivePrivateNick();
            if (string.IsNullOrWhiteSpace(privateNick))
            {
                await _irc.SendMessageAsync(upload.PublicUrl);
            }
            else
            {
                await _irc.SendPrivateMessageAsync(privateNick, upload.PublicUrl);
            }
            StatusText.Text = string.IsNullOrWhiteSpace(privateNick)
                ? "Afbeelding geüpload en naar de chat gestuurd."
                : $"Afbeelding privé naar {ResolveVisibleName(privateNick)} gestuurd.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            UploadButton.IsEnabled = true;
        }
    }

    private static bool TryGetInlineMediaUrl(string text, out string url)
    {
        url = string.Empty;
        text = (text ?? string.Empty).Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        var giphy = Regex.IsMatch(host, @"^(?:media\d*|media|i)\.giphy\.com$", RegexOptions.IgnoreCase);
        var website = host is "norvonia.nl" or "www.norvonia.nl";
        var path = uri.AbsolutePath.ToLowerInvariant();
        var image = path.EndsWith(".jpg") || path.EndsWith(".jpeg") || path.EndsWith(".png") || path.EndsWith(".gif") || path.EndsWith(".webp");
        var uploadEndpoint = website && path.EndsWith("/api/chat/chat_media.php");
        if (!giphy && !uploadEndpoint && !(website && image))
        {
            return false;
        }

        url = uri.ToString();
        return true;
    }
}
