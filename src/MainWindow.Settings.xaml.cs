/*
 * Holds the main window's settings-side handlers: Twitch and zoom toggles, a local script editor,
 * visual theming and the login, IRC start and logout flow. Most handlers change the shared
 * _settings object, persist it through _settingsService.Save, then re-render the chat, user list
 * and private conversations. Scripts live in _scripts and are edited through ScriptsGrid; they
 * only reach disk on Save. Outgoing aliases and incoming auto-replies both pass through
 * ExpandScriptText and then IsSafeScriptOutput before anything is sent. Colors are resolved from
 * settings with fallbacks, so a bad color string or image path never stops a brush from being set.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;
using System.Text.RegularExpressions;

namespace NorvoNia.IrcClient;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each DJ button hands a mode letter, an on/off flag and a status label to
    /// SetDjChannelModeAsync.
    /// </summary>
    private async void DjModeratedOff_Click(object sender, RoutedEventArgs e) => await SetDjChannelModeAsync('m', false, "Moderated -m");
    private async void DjInviteOn_Click(object sender, RoutedEventArgs e) => await SetDjChannelModeAsync('i', true, "Invite-only +i");
    private async void DjInviteOff_Click(object sender, RoutedEventArgs e) => await SetDjChannelModeAsync('i', false, "Invite-only -i");

    /// <summary>
    /// Flips the Twitch window between shown and hidden, keeps the button text in step, and saves
    /// the new visibility on every click so it carries over to the next session.
    /// </summary>
    private void ToggleTwitch_Click(object sender, RoutedEventArgs e)
    {
        if (_twitchWindow.IsVisible)
        {
            _twitchWindow.Hide();
            _settings.TwitchVisible = false;
            TwitchButton.Content = "Twitch tonen";
        }
        else
        {
            _twitchWindow.Show();
            _twitchWindow.Activate();
            _settings.TwitchVisible = true;
            TwitchButton.Content = "Twitch verbergen";
        }

        _settingsService.Save(_settings);
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ChangeZoom(-10);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ChangeZoom(10);

    private void ZoomReset_Click(object sender, RoutedEventArgs e)
    {
        _settings.ChatZoomPercent = 100;
        ApplyZoom();
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// The zoom stays within 70–200 percent. For example, 190 plus 10 gives 200, and a further +10
    /// stays at 200; 70 minus 10 stays at 70.
    /// </summary>
    private void ChangeZoom(int delta)
    {
        _settings.ChatZoomPercent = Math.Clamp(_settings.ChatZoomPercent + delta, 70, 200);
        ApplyZoom();
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// Scales font sizes by the zoom factor. With ChatFontSize 10 at 150%, the chat list gets 15,
    /// while the message box gets Math.Max(12, 10) × 1.5 = 18, so the input box never starts below
    /// 12 before zoom.
    /// </summary>
    private void ApplyZoom()
    {
        var factor = _settings.ChatZoomPercent / 100.0;
        ChatList.FontSize = _settings.ChatFontSize * factor;
        MessageBox.FontSize = Math.Max(12, _settings.ChatFontSize) * factor;

        foreach (var conversation in _privateConversations.Values)
        {
            conversation.List.FontSize = _settings.ChatFontSize * factor;
            // Each open private conversation is re-rendered, not only resized, so its items pick
            // up the new size.
            RenderPrivateConversation(conversation);
        }

        ZoomText.Text = $"{_settings.ChatZoomPercent}%";
        RenderOnlineUsers(_lastIrcUsers);
        RenderChatHistory();
    }

    /// <summary>
    /// Uses null checks because checkbox events can fire while XAML is still loading, before the
    /// named fields are assigned.
    /// </summary>
    private void ScriptsEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (ScriptsEnabledCheckBox is null) return;
        _settings.ScriptsEnabled = ScriptsEnabledCheckBox.IsChecked == true;
        _settingsService.Save(_settings);
        if (ScriptsStatusText is not null)
            ScriptsStatusText.Text = _settings.ScriptsEnabled
                ? "Lokale scripts zijn actief."
                : "Lokale scripts zijn uitgeschakeld.";
    }

    private void ProtocolDebug_Changed(object sender, RoutedEventArgs e)
    {
        if (ProtocolDebugCheckBox is null) return;
        _settings.ProtocolDebugEnabled = false;
        _settingsService.Save(_settings);
        if (ScriptsStatusText is not null)
            ScriptsStatusText.Text = _settings.ProtocolDebugEnabled
                ? "IRC protocol debug staat aan. Ruwe regels worden in Chat getoond; PING/PONG blijft verborgen."
                : "IRC protocol debug staat uit. De normale chat blijft schoon.";
    }

    /// <summary>
    /// Adds an enabled alias with placeholder values and selects it in the grid. It is kept only in
    /// memory until Save is clicked.
    /// </summary>
    private void ScriptsAddAlias_Click(object sender, RoutedEventArgs e)
    {
        _scripts.Add(new LocalScriptEntry
        {
            Kind = LocalScriptKind.Alias,
            Name = "Nieuwe alias",
            Trigger = "alias",
            Response = "Hallo vanaf NorvoNia!",
            Enabled = true
        });
        RefreshScriptsGrid();
        ScriptsGrid.SelectedItem = _scripts[^1];
        ScriptsGrid.ScrollIntoView(_scripts[^1]);
        ScriptsStatusText.Text = "Nieuwe alias toegevoegd. Pas Trigger en Reactie aan en klik Opslaan.";
    }

    /// <summary>
    /// Adds an auto-reply template whose "contains" match and $nick placeholder show the expected
    /// form; like aliases, it stays in memory until Save.
    /// </summary>
    private void ScriptsAddReply_Click(object sender, RoutedEventArgs e)
    {
        _scripts.Add(new LocalScriptEntry
        {
            Kind = LocalScriptKind.AutoReply,
            Name = "Nieuwe auto-reply",
            Trigger = "hallo",
            Response = "Hoi $nick! 👋",
            MatchMode = "contains",
            Enabled = true
        });
        RefreshScriptsGrid();
        ScriptsGrid.SelectedItem = _scripts[^1];
        ScriptsGrid.ScrollIntoView(_scripts[^1]);
        ScriptsStatusText.Text = "Nieuwe auto-reply toegevoegd. Pas Trigger en Reactie aan en klik Opslaan.";
    }

    private void ScriptsDelete_Click(object sender, RoutedEventArgs e)
    {
        if (ScriptsGrid.SelectedItem is not LocalScriptEntry script)
        {
            ScriptsStatusText.Text = "Selecteer eerst een script.";
            return;
        }

        // Its cooldown timestamp is dropped along with the entry, so _scriptLastRun does not keep
        // stale ids.
        _scripts.Remove(script);
        _scriptLastRun.Remove(script.Id);
        RefreshScriptsGrid();
        ScriptsStatusText.Text = "Script verwijderd. Klik Opslaan om dit permanent te maken.";
    }

    private void ScriptsSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Commits the cell and then the row, so an edit still open in the grid is written into
            // the entry objects before they are serialized.
            ScriptsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ScriptsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _scriptService.Save(_scripts);

            // Reloads from disk after saving so the grid shows exactly what was persisted, not the
            // in-memory objects.
            var persisted = _scriptService.Load();
            _scripts.Clear();
            _scripts.AddRange(persisted);
            RefreshScriptsGrid();
            ScriptsStatusText.Text = $"{_scripts.Count} scripts opgeslagen in je lokale clientprofiel.";
        }
        catch (Exception ex)
        {
            ScriptsStatusText.Text = $"Opslaan mislukt: {ex.Message}";
        }
    }

    private void ScriptsReload_Click(object sender, RoutedEventArgs e)
    {
        _scripts.Clear();
        _scripts.AddRange(_scriptService.Load());
        RefreshScriptsGrid();
        ScriptsStatusText.Text = $"{_scripts.Count} scripts opnieuw geladen.";
    }

    /// <summary>
    /// Clearing and then resetting ItemsSource forces the grid to re-read _scripts after items are
    /// added, removed or replaced.
    /// </summary>
    private void RefreshScriptsGrid()
    {
        ScriptsGrid.ItemsSource = null;
        ScriptsGrid.ItemsSource = _scripts;
    }

    /// <summary>
    /// Expands "/trigger args" into an enabled alias's response. For "/Greet bob there", the key is
    /// "greet" and the args are "bob there". A trigger written as "/greet" or "greet" matches, and
    /// aliasName becomes "/greet". When the method returns false, output is the unchanged input.
    /// </summary>
    private bool TryExpandAlias(string input, out string output, out string aliasName)
    {
        output = input;
        aliasName = string.Empty;
        if (!input.StartsWith('/')) return false;

        var command = input[1..].Trim();
        if (command.Length == 0) return false;

        var separator = command.IndexOf(' ');
        var key = (separator < 0 ? command : command[..separator]).Trim().ToLowerInvariant();
        var args = separator < 0 ? string.Empty : command[(separator + 1)..].Trim();

        var alias = _scripts.FirstOrDefault(x =>
            x.Enabled &&
            x.Kind == LocalScriptKind.Alias &&
            string.Equals((x.Trigger ?? string.Empty).Trim().TrimStart('/'), key, StringComparison.OrdinalIgnoreCase));
        if (alias is null) return false;

        var expanded = ExpandScriptText(alias.Response, _irc.CurrentNick, input, args);
        // A blocked expansion reports its reason in the status text and returns false, so the
        // caller sees no alias.
        if (!IsSafeScriptOutput(expanded, out var reason))
        {
            ScriptsStatusText.Text = $"Alias geblokkeerd: {reason}";
            return false;
        }

        output = expanded;
        aliasName = "/" + key;
        return true;
    }

    /// <summary>
    /// Answers one incoming chat message with at most one auto-reply. Messages from system,
    /// notices, empty nick or text, or our own nick are skipped. Entries on a 15-second cooldown or
    /// with unsafe output are passed over, and the first remaining match sends.
    /// </summary>
    private async Task HandleAutoReplyAsync(IrcChatMessage message)
    {
        if (!_settings.ScriptsEnabled || !_irc.IsConnected) return;
        if (message.IsSystem || message.IsNotice || string.IsNullOrWhiteSpace(message.Nick) || string.IsNullOrWhiteSpace(message.Text)) return;
        if (string.Equals(CanonicalVisibleName(message.Nick), CanonicalVisibleName(_irc.CurrentNick), StringComparison.OrdinalIgnoreCase)) return;

        var now = DateTimeOffset.UtcNow;
        // ToArray takes a snapshot, so changes to _scripts during the awaits below cannot break
        // the loop.
        foreach (var entry in _scripts.Where(x => x.Enabled && x.Kind == LocalScriptKind.AutoReply).ToArray())
        {
            var trigger = (entry.Trigger ?? string.Empty).Trim();
            if (trigger.Length == 0 || !MatchesAutoReply(message.Text, trigger, entry.MatchMode)) continue;
            if (_scriptLastRun.TryGetValue(entry.Id, out var lastRun) && now - lastRun < TimeSpan.FromSeconds(15)) continue;

            var response = ExpandScriptText(entry.Response, CanonicalVisibleName(message.Nick), message.Text, string.Empty);
            if (!IsSafeScriptOutput(response, out var reason)) continue;

            // The timestamp is recorded before sending, so a failed send still starts that entry's
            // 15-second cooldown.
            _scriptLastRun[entry.Id] = now;
            try
            {
                // After ConfigureAwait(false) the code may run off the UI thread, so status
                // updates go through Dispatcher.Invoke.
                await Task.Delay(350).ConfigureAwait(false);
                await _irc.SendMessageAsync(response).ConfigureAwait(false);
                Dispatcher.Invoke(() => ScriptsStatusText.Text = $"Auto-reply '{entry.Name}' reageerde op {CanonicalVisibleName(message.Nick)}.");
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => ScriptsStatusText.Text = $"Auto-reply fout: {ex.Message}");
            }
            // The loop stops after the first entry that tried to send, whether the send succeeded
            // or failed.
            break;
        }
    }

    /// <summary>
    /// A null or unknown mode falls back to a case-insensitive "contains". With "exact", only the
    /// message is trimmed, so "  hallo " matches trigger "hallo"; "starts" trims only the message's
    /// leading spaces.
    /// </summary>
    private static bool MatchesAutoReply(string text, string trigger, string mode)
    {
        return (mode ?? "contains").ToLowerInvariant() switch
        {
            "exact" => string.Equals(text.Trim(), trigger, StringComparison.OrdinalIgnoreCase),
            "starts" => text.TrimStart().StartsWith(trigger, StringComparison.OrdinalIgnoreCase),
            _ => text.Contains(trigger, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Line breaks in the template are turned into spaces first. Then $nick, $me, $text, $1- and
    /// $time (local HH:mm) are replaced without regard to case. The result is cut to 400 characters
    /// and trimmed.
    /// </summary>
    private string ExpandScriptText(string template, string nick, string text, string args)
    {
        var result = (template ?? string.Empty)
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Trim();

        result = result
            .Replace("$nick", nick, StringComparison.OrdinalIgnoreCase)
            .Replace("$me", CanonicalVisibleName(_irc.CurrentNick), StringComparison.OrdinalIgnoreCase)
            .Replace("$text", text, StringComparison.OrdinalIgnoreCase)
            .Replace("$1-", args, StringComparison.OrdinalIgnoreCase)
            .Replace("$time", DateTime.Now.ToString("HH:mm"), StringComparison.OrdinalIgnoreCase);
        if (result.Length > 400) result = result[..400];
        return result.Trim();
    }

    /// <summary>
    /// Allows only one non-empty line of plain text or a "/me " action. For example, "/me waves"
    /// passes, while "/join #x" is rejected because it starts with "/".
    /// </summary>
    private static bool IsSafeScriptOutput(string text, out string reason)
    {
        reason = string.Empty;
        var cleaned = (text ?? string.Empty).Trim();
        if (cleaned.Length == 0) { reason = "lege uitvoer"; return false; }
        if (cleaned.Contains('\r') || cleaned.Contains('\n')) { reason = "meerdere IRC-regels zijn niet toegestaan"; return false; }
        if (cleaned.StartsWith('/') && !cleaned.StartsWith("/me ", StringComparison.OrdinalIgnoreCase))
        {
            reason = "alleen gewone tekst en /me zijn toegestaan";
            return false;
        }
        return true;
    }

    /// <summary>
    /// "light" and "dark" force the text palette. Any other value means auto, which picks light
    /// text when the background luminance is below 0.38. For example, #808080 gives about 0.216, so
    /// it gets light text. An unparseable background gives dark text.
    /// </summary>
    private bool ChatUsesLightText()
    {
        var mode = (_settings.ChatContrastMode ?? "auto").ToLowerInvariant();
        if (mode == "light") return true;
        if (mode == "dark") return false;

        // Auto mode derives the effective text color from the active chat background.
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(_settings.ChatBackgroundColor ?? "#FFFFFF");
            return RelativeLuminance(color) < 0.38;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Computes sRGB relative luminance as in WCAG. Each channel is linearized and then weighted,
    /// so black gives 0 and white gives 1.
    /// </summary>
    private static double RelativeLuminance(Color color)
    {
        static double Channel(byte value)
        {
            var normalized = value / 255.0;
            return normalized <= 0.04045
                ? normalized / 12.92
                : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    /// <summary>
    /// Writes the chat brushes into application resources. Each key gets one of two fixed colors
    /// depending on ChatUsesLightText, so views that use these keys pick up a contrast change.
    /// </summary>
    private void ApplyChatContrastResources()
    {
        var light = ChatUsesLightText();
        Application.Current.Resources["ChatDefaultTextBrush"] = new SolidColorBrush(light
            ? Color.FromRgb(0xF5, 0xF7, 0xF8)
            : Color.FromRgb(0x11, 0x11, 0x11));
        Application.Current.Resources["ChatTimestampBrush"] = new SolidColorBrush(light
            ? Color.FromRgb(0xBC, 0xCD, 0xD8)
            : Color.FromRgb(0x61, 0x70, 0x79));
        Application.Current.Resources["ChatSystemBrush"] = new SolidColorBrush(light
            ? Color.FromRgb(0xD2, 0xDE, 0xE5)
            : Color.FromRgb(0x50, 0x60, 0x6B));
        Application.Current.Resources["ChatActionBrush"] = new SolidColorBrush(light
            ? Color.FromRgb(0xCA, 0xD8, 0xE0)
            : Color.FromRgb(0x6D, 0x7C, 0x86));
        Application.Current.Resources["ChatActionHoverBrush"] = new SolidColorBrush(light
            ? Color.FromRgb(0x9D, 0xE6, 0xFF)
            : Color.FromRgb(0x2F, 0x65, 0x78));
        Application.Current.Resources["ChatReactionBadgeBrush"] = new SolidColorBrush(light
            ? Color.FromRgb(0x2D, 0x39, 0x42)
            : Color.FromRgb(0xE8, 0xEE, 0xF2));
        Application.Current.Resources["ChatReactionTextBrush"] = new SolidColorBrush(light
            ? Color.FromRgb(0xF5, 0xF7, 0xF8)
            : Color.FromRgb(0x2C, 0x3B, 0x44));
    }

    /// <summary>
    /// Resolves a user-chosen text color. Only an exact #RRGGBB string is parsed; anything else
    /// gets the default chat text brush. In light mode, colors below 0.20 luminance are replaced,
    /// and in dark mode, colors above 0.80 are replaced.
    /// </summary>
    private Brush SafeChatColorBrush(string colorText)
    {
        Color? parsed = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(colorText) && Regex.IsMatch(colorText, "^#[0-9A-Fa-f]{6}$"))
                parsed = (Color)ColorConverter.ConvertFromString(colorText);
        }
        catch
        {
        }

        if (parsed is null)
            return ThemeBrush("ChatDefaultTextBrush", ChatUsesLightText() ? Colors.WhiteSmoke : Color.FromRgb(0x11, 0x11, 0x11));

        var mode = (_settings.ChatContrastMode ?? "auto").ToLowerInvariant();
        if (mode == "light" && RelativeLuminance(parsed.Value) < 0.20)
            return ThemeBrush("ChatDefaultTextBrush", Colors.WhiteSmoke);
        if (mode == "dark" && RelativeLuminance(parsed.Value) > 0.80)
            return ThemeBrush("ChatDefaultTextBrush", Color.FromRgb(0x11, 0x11, 0x11));

        // In auto mode with no background image, the WCAG contrast ratio is checked against the
        // background color. For example, #CCCCCC on white gives 1.05 / 0.654 ≈ 1.6, which is below
        // 2.2, so the default brush is used; #777777 gives about 4.5 and keeps its color.
        if (mode == "auto" && string.IsNullOrWhiteSpace(_settings.ChatBackgroundImagePath))
        {
            try
            {
                var background = (Color)ColorConverter.ConvertFromString(_settings.ChatBackgroundColor ?? "#FFFFFF");
                var textLuminance = RelativeLuminance(parsed.Value) + 0.05;
                var backgroundLuminance = RelativeLuminance(background) + 0.05;
                var contrast = Math.Max(textLuminance, backgroundLuminance) / Math.Min(textLuminance, backgroundLuminance);
                if (contrast < 2.2)
                    return ThemeBrush("ChatDefaultTextBrush", ChatUsesLightText() ? Colors.WhiteSmoke : Color.FromRgb(0x11, 0x11, 0x11));
            }
            catch { }
        }

        return new SolidColorBrush(parsed.Value);
    }

    /// <summary>
    /// Picks a brush in order: the image if the file exists and loads, then the parsed color, then
    /// the fallback. Any load or parse failure falls through to the next choice.
    /// </summary>
    private static Brush BuildSurfaceBrush(string colorText, string imagePath, Brush fallback, double imageOpacity)
    {
        if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // Windows locks the source file until BitmapImage releases the stream. Cache it
                // and close the stream at EndInit, otherwise deleting/replacing a picture later
                // and exiting the app fails with "being used by another process".
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(imagePath, UriKind.Absolute);
                image.EndInit();
                // Freezing makes the bitmap read-only, so WPF can share it without tracking
                // changes.
                image.Freeze();

                return new ImageBrush(image)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center,
                    Opacity = Math.Clamp(imageOpacity, 0.05, 1.0)
                };
            }
            catch { }
        }

        if (!string.IsNullOrWhiteSpace(colorText))
        {
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(colorText.Trim());
                return new SolidColorBrush(color);
            }
            catch { }
        }

        return fallback;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog receives ApplyClientVisualSettings and ApplyBackgroundPreview as callbacks to
        // run against the shared _settings.
        var dialog = new SettingsWindow(_settings, _settingsService, ApplyClientVisualSettings, ApplyBackgroundPreview) { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>
    /// A lighter version of ApplyClientVisualSettings: it refreshes only the contrast resources and
    /// the three background brushes, and skips the theme preset, layout and re-rendering.
    /// </summary>
    private void ApplyBackgroundPreview()
    {
        ApplyChatContrastResources();

        AppBackgroundSurface.Background = BuildSurfaceBrush(
            _settings.ShellBackgroundColor,
            _settings.ShellBackgroundImagePath,
            ThemeBrush("AppBackgroundBrush", Color.FromRgb(0x15, 0x19, 0x1E)),
            _settings.ShellBackgroundImageOpacity);

        var chatBackground = BuildSurfaceBrush(
            _settings.ChatBackgroundColor,
            _settings.ChatBackgroundImagePath,
            ThemeBrush("ChatSurfaceBrush", Colors.White),
            _settings.ChatBackgroundImageOpacity);
        // The same brush is put on both the chat root and the list, so they show one continuous
        // background.
        ChatSurfaceRoot.Background = chatBackground;
        ChatList.Background = chatBackground;

        OnlineSidebar.Background = BuildSurfaceBrush(
            _settings.UserListBackgroundColor,
            _settings.UserListBackgroundImagePath,
            ThemeBrush("SidebarBrush", Color.FromRgb(0x15, 0x1C, 0x23)),
            _settings.UserListBackgroundImageOpacity);
    }

    private void ApplyClientVisualSettings()
    {
        // The preset is applied before the contrast resources and the ThemeBrush lookups that
        // follow.
        ThemePresetService.Apply(_settings.ThemePreset);
        ApplyChatContrastResources();
        AppBackgroundSurface.Background = BuildSurfaceBrush(
            _settings.ShellBackgroundColor,
            _settings.ShellBackgroundImagePath,
            ThemeBrush("AppBackgroundBrush", Color.FromRgb(0x15, 0x19, 0x1E)),
            _settings.ShellBackgroundImageOpacity);

        var chatBackground = BuildSurfaceBrush(
            _settings.ChatBackgroundColor,
            _settings.ChatBackgroundImagePath,
            ThemeBrush("ChatSurfaceBrush", Colors.White),
            _settings.ChatBackgroundImageOpacity);
        ChatSurfaceRoot.Background = chatBackground;
        ChatList.Background = chatBackground;

        OnlineSidebar.Background = BuildSurfaceBrush(
            _settings.UserListBackgroundColor,
            _settings.UserListBackgroundImagePath,
            ThemeBrush("SidebarBrush", Color.FromRgb(0x15, 0x1C, 0x23)),
            _settings.UserListBackgroundImageOpacity);

        // The sidebar width is kept between 230 and 420 pixels, so a stored 500 becomes 420.
        // Setting "left" places the sidebar in a fixed-width first column; any other value places
        // it in the second column, with the tabs taking the remaining star width.
        var configuredWidth = Math.Clamp(_settings.UserListWidth, 230d, 420d);
        if (string.Equals(_settings.UserListPosition, "left", StringComparison.OrdinalIgnoreCase))
        {
            PrimaryColumn.Width = new GridLength(configuredWidth);
            SecondaryColumn.Width = new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(OnlineSidebar, 0);
            Grid.SetColumn(MainTabs, 1);
            OnlineSidebar.Margin = new Thickness(8, 8, 0, 8);
            MainTabs.Margin = new Thickness(8);
        }
        else
        {
            PrimaryColumn.Width = new GridLength(1, GridUnitType.Star);
            SecondaryColumn.Width = new GridLength(configuredWidth);
            Grid.SetColumn(MainTabs, 0);
            Grid.SetColumn(OnlineSidebar, 1);
            OnlineSidebar.Margin = new Thickness(0, 8, 8, 8);
            MainTabs.Margin = new Thickness(8);
        }

        // The protocol debug checkbox is hidden and unchecked here, and API debugging is switched
        // off on every apply.
        if (ProtocolDebugCheckBox is not null)
        {
            ProtocolDebugCheckBox.Visibility = Visibility.Collapsed;
            ProtocolDebugCheckBox.IsChecked = false;
        }
        _api.DebugEnabled = false;
        ApplyApiDebugState();

        if (ScriptsEnabledCheckBox is not null)
            ScriptsEnabledCheckBox.IsChecked = _settings.ScriptsEnabled;

        ApplyResponsiveLayout();

        // Uses the same zoom arithmetic as ApplyZoom, so font sizes agree whichever path last ran.
        var factor = _settings.ChatZoomPercent / 100.0;
        ChatList.FontSize = _settings.ChatFontSize * factor;
        MessageBox.FontSize = Math.Max(12, _settings.ChatFontSize) * factor;
        RenderOnlineUsers(_lastIrcUsers);
        RenderChatHistory();

        foreach (var conversation in _privateConversations.Values)
        {
            conversation.List.FontSize = _settings.ChatFontSize * factor;
            RenderPrivateConversation(conversation);
        }
    }

    /// <summary>
    /// As written, hides the debug button and closes any open debug window, setting the field to
    /// null.
    /// </summary>
    private void ApplyApiDebugState()
    {
        var visible = false;
        if (ApiDebugButton is not null)
            ApiDebugButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        if (visible)
        {
            ShowApiDebugWindow();
        }
        else if (_apiDebugWindow is not null)
        {
            _apiDebugWindow.Close();
            _apiDebugWindow = null;
        }
    }

    /// <summary>
    /// Creates the debug window on first use. Owner is set only once this window is loaded, because
    /// WPF cannot own a window to a parent that has not been shown. The Closed handler clears the
    /// field so the next call builds a new window.
    /// </summary>
    private void ShowApiDebugWindow()
    {
        if (_apiDebugWindow is null)
        {
            _apiDebugWindow = new ApiDebugWindow();
            if (IsLoaded) _apiDebugWindow.Owner = this;
            _apiDebugWindow.Closed += (_, _) => _apiDebugWindow = null;
        }

        if (!_apiDebugWindow.IsVisible)
            _apiDebugWindow.Show();

        _apiDebugWindow.Activate();
    }

    private void ApiDebug_Click(object sender, RoutedEventArgs e)
    {
        ShowApiDebugWindow();
    }

    /// <summary>
    /// Debug lines can arrive on any thread, so the work is queued on the dispatcher. The setting
    /// is read there on the UI thread before the window is shown and the line appended.
    /// </summary>
    private void Api_DebugLine(object? sender, string line)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!_settings.ApiDebugEnabled) return;
            ShowApiDebugWindow();
            _apiDebugWindow?.Append(line);
        });
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await ShowLoginAsync(false);
    }

    private async void Guest_Click(object sender, RoutedEventArgs e)
    {
        await ShowLoginAsync(true);
    }

    /// <summary>
    /// Opens the login dialog, optionally preselecting guest mode, and continues only when a
    /// session is returned. An account login then saves or clears the remembered cookies. A guest
    /// login leaves any stored cookies untouched. IRC is started last.
    /// </summary>
    private async Task ShowLoginAsync(bool guest)
    {
        var loginWindow = new LoginWindow(_api, _settingsService, _settings) { Owner = this };
        if (guest) loginWindow.SelectGuestMode();
        var accepted = loginWindow.ShowDialog() == true;
        if (!accepted || loginWindow.Session is null) return;

        ApplySession(loginWindow.Session, loginWindow.Session.IsGuest ? "Gastlogin gelukt · IRC starten…" : "Accountlogin gelukt · IRC starten…");

        // Guest sessions are never remembered.
        if (loginWindow.RememberRequested && !loginWindow.Session.IsGuest)
            _remember.SaveCookies(_api.ExportCookies());
        else if (!loginWindow.Session.IsGuest)
            _remember.Clear();

        await StartIrcAsync(loginWindow.Session);
    }

    /// <summary>
    /// Resets the chat history, unread counters, reply state and private conversations before
    /// connecting, so nothing from a previous session remains.
    /// </summary>
    private async Task StartIrcAsync(UserSession session)
    {
        _chatHistory.Clear();
        _interactionStates.Clear();
        _requestVoteCards.Clear();
        _requestVoteCardsSince = 0;
        _mainChatUnread = 0;
        _channelConversationUnread = 0;
        _channelMessagesWhileScrolled = 0;
        UpdateUnreadHeaders();
        UpdateChannelNewMessagesButton();
        CancelReply();
        CloseAllPrivateConversations();
        ChatList.Items.Clear();
        AppendSystemLine("NorvoNia · verbinden met #NorvoNia…");

        // The callback lets the IRC client fetch fresh credentials. It returns null when bootstrap
        // fails or the session is no longer authenticated. Otherwise it updates _session and sets
        // the Twitch channel on the UI thread.
        await _irc.StartAsync(session.Irc, async ct =>
        {
            var refreshed = await _api.BootstrapAsync(ct).ConfigureAwait(false);
            if (refreshed is null || !refreshed.IsAuthenticated) return null;
            _session = refreshed;
            Dispatcher.Invoke(() => _twitchWindow.SetChannel(refreshed.TwitchChannel));
            return refreshed.Irc;
        });
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks repeated clicks while logging out. The finally block always
        // clears the remembered login, the session, the profiles and the user list, even when
        // stopping IRC or the network logout throws.
        LogoutButton.IsEnabled = false;
        try
        {
            await _irc.StopAsync();
            await _api.LogoutAsync();
        }
        catch
        {
            // Ignore logout/network errors.
        }
        finally
        {
            _remember.Clear();
            _session = null;
            _profiles.Clear();
            _lastIrcUsers = Array.Empty<IrcUserInfo>();
            CloseAllPrivateConversations();
            ApplyLoggedOutState();
            LogoutButton.IsEnabled = true;
        }
    }
}
