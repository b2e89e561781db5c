/*
 * Hosts a WPF settings dialog that edits a caller-supplied ClientSettings object in place.
 * Background colour, image and opacity edits are written into that shared object as soon as they
 * change, and the preview callback is invoked so the owner can render them before anything is
 * saved. Apply and OK read every control back into the settings, persist them through the service,
 * run the apply callback and record the background values as the new committed state. Cancel, or
 * closing the window any other way, puts back the committed backgrounds and any settings
 * overwritten by Reset, then runs the preview callback again.
 */
using System;
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorvoNia.IrcClient.Services;

namespace NorvoNia.IrcClient;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The caller's settings instance, modified directly by the preview, reset and restore paths,
    /// not a private copy.
    /// </summary>
    private readonly ClientSettings _settings;
    private readonly ClientSettingsService _service;
    /// <summary>
    /// Invoked at the end of each successful SaveToSettings, after the service has saved.
    /// </summary>
    private readonly Action _applyCallback;
    /// <summary>
    /// Invoked after background fields are written during live preview and after they are restored
    /// on cancel or close.
    /// </summary>
    private readonly Action _backgroundPreviewCallback;
    /// <summary>
    /// True while LoadFromSettings assigns control values, so slider change events do not push
    /// half-loaded values into the shared settings.
    /// </summary>
    private bool _loadingControls;
    /// <summary>
    /// Set by OK and Cancel before they set DialogResult, so the Closing handler skips its own
    /// restore.
    /// </summary>
    private bool _closeCommitted;
    /// <summary>
    /// Background values as they were when the window opened, or as of the last successful Apply or
    /// OK; the target for undoing live previews.
    /// </summary>
    private BackgroundSnapshot _committedBackground;
    /// <summary>
    /// Full copy of the settings taken at the first Reset since the last save; null means no reset
    /// is pending.
    /// </summary>
    private ClientSettings? _settingsBeforeReset;

    public SettingsWindow(ClientSettings settings, ClientSettingsService service, Action applyCallback, Action backgroundPreviewCallback)
    {
        _settings = settings;
        _service = service;
        _applyCallback = applyCallback;
        _backgroundPreviewCallback = backgroundPreviewCallback;
        // Captured before any control exists or raises events, so it holds the background values
        // exactly as passed in.
        _committedBackground = CaptureBackground();
        InitializeComponent();

        // The technical panel is hidden and both debug flags are switched off in the shared
        // settings on open; SaveToSettings also writes false for them whatever the checkboxes
        // show.
        TechnicalSettingsPanel.Visibility = Visibility.Collapsed;
        _settings.ProtocolDebugEnabled = false;
        _settings.ApiDebugEnabled = false;
        ThemePresetBox.ItemsSource = ThemePresetService.Presets;
        ThemePresetBox.SelectionChanged += (_, _) =>
        {
            UpdatePreview();
            UpdateBackgroundColorPreviews();
        };
        // Label handlers are attached before loading so they already fire as LoadFromSettings sets
        // the slider values.
        UserListWidthSlider.ValueChanged += (_, _) => UserListWidthText.Text = $"{UserListWidthSlider.Value:0} px";
        ChatFontSizeSlider.ValueChanged += (_, _) => ChatFontSizeText.Text = $"{ChatFontSizeSlider.Value:0} px";
        LoadFromSettings();
        // Opacity handlers are attached only after the first load, so the initial slider
        // assignments trigger no preview; later reloads from Reset rely on _loadingControls
        // instead.
        ShellBackgroundOpacitySlider.ValueChanged += (_, _) => PreviewBackgroundsFromControls();
        ChatBackgroundOpacitySlider.ValueChanged += (_, _) => PreviewBackgroundsFromControls();
        UserListBackgroundOpacitySlider.ValueChanged += (_, _) => PreviewBackgroundsFromControls();
        Closing += SettingsWindow_Closing;
    }

    private void LoadFromSettings()
    {
        // Controls are filled from the shared settings under the loading flag; stored values
        // outside the allowed ranges are shown clamped but not written back until a save.
        _loadingControls = true;
        try
        {
            ThemePresetBox.SelectedItem = ThemePresetService.Get(_settings.ThemePreset);
            SelectByTag(UiDensityBox, _settings.UiDensity);
            SelectByTag(UserListPositionBox, _settings.UserListPosition);
            // A stored width of 500 shows as 420, and 100 shows as 230.
            UserListWidthSlider.Value = Math.Clamp(_settings.UserListWidth, 230, 420);
            UserListWidthText.Text = $"{UserListWidthSlider.Value:0} px";
            ShowAvatarsCheckBox.IsChecked = _settings.ShowUserAvatars;
            ShowTimeCheckBox.IsChecked = _settings.ShowChatTimestamps;
            ShowSystemMessagesCheckBox.IsChecked = _settings.ShowSystemMessages;
            CompactActionsCheckBox.IsChecked = _settings.CompactMessageActions;
            ChatFontSizeSlider.Value = Math.Clamp(_settings.ChatFontSize, 11, 22);
            ChatFontSizeText.Text = $"{ChatFontSizeSlider.Value:0} px";
            SelectByTag(ChatDensityBox, _settings.ChatDensity);
            SelectByTag(ChatContrastBox, _settings.ChatContrastMode);
            ProtocolDebugCheckBox.IsChecked = _settings.ProtocolDebugEnabled;
            ApiDebugCheckBox.IsChecked = _settings.ApiDebugEnabled;
            RememberGuestCheckBox.IsChecked = _settings.RememberGuestName;
            ScriptsEnabledCheckBox.IsChecked = _settings.ScriptsEnabled;
            RestoreTwitchCheckBox.IsChecked = _settings.RestoreTwitchWindow;
            RememberMainWindowCheckBox.IsChecked = _settings.RememberMainWindowPlacement;
            ShellBackgroundColorBox.Text = _settings.ShellBackgroundColor;
            ShellBackgroundImageBox.Text = _settings.ShellBackgroundImagePath;
            // Opacity is held to 0.05–1.0, so a stored 0 shows as 0.05.
            ShellBackgroundOpacitySlider.Value = Math.Clamp(_settings.ShellBackgroundImageOpacity, 0.05, 1.0);
            ChatBackgroundColorBox.Text = _settings.ChatBackgroundColor;
            ChatBackgroundImageBox.Text = _settings.ChatBackgroundImagePath;
            ChatBackgroundOpacitySlider.Value = Math.Clamp(_settings.ChatBackgroundImageOpacity, 0.05, 1.0);
            UserListBackgroundColorBox.Text = _settings.UserListBackgroundColor;
            UserListBackgroundImageBox.Text = _settings.UserListBackgroundImagePath;
            UserListBackgroundOpacitySlider.Value = Math.Clamp(_settings.UserListBackgroundImageOpacity, 0.05, 1.0);
            // Runs after the theme preset is selected, so the theme-following swatches use the
            // preset just loaded.
            UpdateBackgroundColorPreviews();
            UpdatePreview();
        }
        finally
        {
            // Cleared in finally so a failing assignment cannot leave previews permanently
            // suppressed.
            _loadingControls = false;
        }
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag text equals the value, ignoring case, so "Right"
    /// matches a tag of "right"; an unknown value selects the first item, and an empty box is left
    /// untouched.
    /// </summary>
    private static void SelectByTag(ComboBox box, string tag)
    {
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }

        if (box.Items.Count > 0) box.SelectedIndex = 0;
    }

    /// <summary>
    /// Paints the accent swatch from the selected preset's Accent colour string; with no preset
    /// selected nothing changes, and a colour that cannot be parsed leaves the old brush.
    /// </summary>
    private void UpdatePreview()
    {
        if (ThemePresetBox.SelectedItem is not ThemePreset preset) return;
        try
        {
            ThemePreviewAccent.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(preset.Accent));
        }
        catch
        {
            // Previews mogen tijdens opstarten niet het venster laten vallen.
        }
    }

    /// <summary>
    /// Copies every control into the shared settings, then saves and runs the apply callback.
    /// NormalizeColor can throw InvalidOperationException for an unparseable colour; fields
    /// assigned before that point stay written, while Save and the callback are skipped. Apply and
    /// OK catch the exception and show its message.
    /// </summary>
    private void SaveToSettings()
    {
        if (ThemePresetBox.SelectedItem is ThemePreset preset) _settings.ThemePreset = preset.Key;
        // Each combo box falls back to a fixed value when nothing is selected or the item has no
        // tag.
        _settings.UiDensity = (UiDensityBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "normal";
        _settings.UserListPosition = (UserListPositionBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "right";
        _settings.UserListWidth = UserListWidthSlider.Value;
        _settings.ShowUserAvatars = ShowAvatarsCheckBox.IsChecked == true;
        _settings.ShowChatTimestamps = ShowTimeCheckBox.IsChecked == true;
        _settings.ShowSystemMessages = ShowSystemMessagesCheckBox.IsChecked == true;
        _settings.CompactMessageActions = CompactActionsCheckBox.IsChecked == true;
        // Font size is clamped to 11–22 px again on the way out.
        _settings.ChatFontSize = Math.Clamp(ChatFontSizeSlider.Value, 11, 22);
        _settings.ChatDensity = (ChatDensityBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "compact";
        _settings.ChatContrastMode = (ChatContrastBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
        _settings.ProtocolDebugEnabled = false;
        _settings.ApiDebugEnabled = false;
        _settings.RememberGuestName = RememberGuestCheckBox.IsChecked == true;
        _settings.ScriptsEnabled = ScriptsEnabledCheckBox.IsChecked == true;
        _settings.RestoreTwitchWindow = RestoreTwitchCheckBox.IsChecked == true;
        _settings.RememberMainWindowPlacement = RememberMainWindowCheckBox.IsChecked == true;
        // Turning off placement memory also clears the flag saying a placement is stored.
        if (!_settings.RememberMainWindowPlacement) _settings.HasMainWindowPlacement = false;
        // Shell and user-list colours may be empty, meaning the theme colour is used; the chat
        // colour cannot be empty and becomes #FFFFFF.
        _settings.ShellBackgroundColor = NormalizeColor(ShellBackgroundColorBox.Text, allowEmpty: true);
        _settings.ShellBackgroundImagePath = ShellBackgroundImageBox.Text.Trim();
        _settings.ShellBackgroundImageOpacity = Math.Clamp(ShellBackgroundOpacitySlider.Value, 0.05, 1.0);
        _settings.ChatBackgroundColor = NormalizeColor(ChatBackgroundColorBox.Text, allowEmpty: false, fallback: "#FFFFFF");
        _settings.ChatBackgroundImagePath = ChatBackgroundImageBox.Text.Trim();
        _settings.ChatBackgroundImageOpacity = Math.Clamp(ChatBackgroundOpacitySlider.Value, 0.05, 1.0);
        _settings.UserListBackgroundColor = NormalizeColor(UserListBackgroundColorBox.Text, allowEmpty: true);
        _settings.UserListBackgroundImagePath = UserListBackgroundImageBox.Text.Trim();
        _settings.UserListBackgroundImageOpacity = Math.Clamp(UserListBackgroundOpacitySlider.Value, 0.05, 1.0);
        _service.Save(_settings);
        _applyCallback();
    }


    /// <summary>
    /// Only the nine background fields are captured; all other settings are covered by
    /// _settingsBeforeReset.
    /// </summary>
    private BackgroundSnapshot CaptureBackground() => new(
        _settings.ShellBackgroundColor, _settings.ShellBackgroundImagePath, _settings.ShellBackgroundImageOpacity,
        _settings.ChatBackgroundColor, _settings.ChatBackgroundImagePath, _settings.ChatBackgroundImageOpacity,
        _settings.UserListBackgroundColor, _settings.UserListBackgroundImagePath, _settings.UserListBackgroundImageOpacity);

    /// <summary>
    /// Writes the snapshot back into the shared settings only; the text boxes and sliders are not
    /// updated.
    /// </summary>
    private void RestoreBackground(BackgroundSnapshot snapshot)
    {
        _settings.ShellBackgroundColor = snapshot.ShellColor;
        _settings.ShellBackgroundImagePath = snapshot.ShellImage;
        _settings.ShellBackgroundImageOpacity = snapshot.ShellOpacity;
        _settings.ChatBackgroundColor = snapshot.ChatColor;
        _settings.ChatBackgroundImagePath = snapshot.ChatImage;
        _settings.ChatBackgroundImageOpacity = snapshot.ChatOpacity;
        _settings.UserListBackgroundColor = snapshot.UserListColor;
        _settings.UserListBackgroundImagePath = snapshot.UserListImage;
        _settings.UserListBackgroundImageOpacity = snapshot.UserListOpacity;
    }

    /// <summary>
    /// Writes the current background controls straight into the shared settings and asks the owner
    /// to redraw. Fields are assigned in order, so an invalid chat colour throws after the shell
    /// values are already written, and the callback is skipped for that attempt.
    /// </summary>
    private void PreviewBackgroundsFromControls()
    {
        if (_loadingControls) return;
        try
        {
            _settings.ShellBackgroundColor = NormalizeColor(ShellBackgroundColorBox.Text, allowEmpty: true);
            _settings.ShellBackgroundImagePath = ShellBackgroundImageBox.Text.Trim();
            _settings.ShellBackgroundImageOpacity = Math.Clamp(ShellBackgroundOpacitySlider.Value, 0.05, 1.0);
            _settings.ChatBackgroundColor = NormalizeColor(ChatBackgroundColorBox.Text, allowEmpty: false, fallback: "#FFFFFF");
            _settings.ChatBackgroundImagePath = ChatBackgroundImageBox.Text.Trim();
            _settings.ChatBackgroundImageOpacity = Math.Clamp(ChatBackgroundOpacitySlider.Value, 0.05, 1.0);
            _settings.UserListBackgroundColor = NormalizeColor(UserListBackgroundColorBox.Text, allowEmpty: true);
            _settings.UserListBackgroundImagePath = UserListBackgroundImageBox.Text.Trim();
            _settings.UserListBackgroundImageOpacity = Math.Clamp(UserListBackgroundOpacitySlider.Value, 0.05, 1.0);
            _backgroundPreviewCallback();
        }
        catch
        {
            // Tijdens het slepen kunnen tussenliggende velden tijdelijk ongeldig zijn; definitieve validatie gebeurt bij Toepassen.
        }
    }

    /// <summary>
    /// The pre-reset copy goes back first, and then the committed snapshot overwrites the
    /// background fields. The pre-reset copy may hold uncommitted preview values, so this order
    /// leaves backgrounds at their last saved state.
    /// </summary>
    private void RestoreCommittedBackgroundPreview()
    {
        if (_settingsBeforeReset is not null) CopySettings(_settingsBeforeReset, _settings);
        RestoreBackground(_committedBackground);
        _backgroundPreviewCallback();
    }

    private void SettingsWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Covers closing from the title bar or system menu, where neither OK nor Cancel has run.
        if (!_closeCommitted) RestoreCommittedBackgroundPreview();
    }

    /// <summary>
    /// Empty or whitespace input returns an empty string or the fallback. Otherwise the text must
    /// parse as a WPF colour: hex text is uppercased, so " #15191e " becomes "#15191E", and named
    /// colours such as "white" are kept as typed. Anything else throws with a message meant for the
    /// user.
    /// </summary>
    private static string NormalizeColor(string value, bool allowEmpty, string fallback = "")
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return allowEmpty ? string.Empty : fallback;
        }

        try
        {
            _ = (Color)ColorConverter.ConvertFromString(trimmed);
            return trimmed.StartsWith('#') ? trimmed.ToUpperInvariant() : trimmed;
        }
        catch
        {
            throw new InvalidOperationException("Ongeldige kleur: " + trimmed + ". Gebruik bijvoorbeeld #15191E.");
        }
    }

    /// <summary>
    /// Returns an empty string when the dialog is cancelled; otherwise it returns whatever path the
    /// service's import gives for the selected file and slot name.
    /// </summary>
    private string PickBackground(string slot)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Kies achtergrondafbeelding",
            Filter = "Afbeeldingen|*.jpg;*.jpeg;*.png;*.bmp;*.gif|Alle bestanden|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return string.Empty;
        return _service.ImportBackgroundImage(dialog.FileName, slot);
    }

    /// <summary>
    /// An empty result leaves the current image untouched; any other result is shown and previewed
    /// at once.
    /// </summary>
    private void ShellBackgroundImage_Click(object sender, RoutedEventArgs e)
    {
        var path = PickBackground("shell");
        if (path.Length > 0) { ShellBackgroundImageBox.Text = path; PreviewBackgroundsFromControls(); }
    }

    private void ChatBackgroundImage_Click(object sender, RoutedEventArgs e)
    {
        var path = PickBackground("chat");
        if (path.Length > 0) { ChatBackgroundImageBox.Text = path; PreviewBackgroundsFromControls(); }
    }

    private void UserListBackgroundImage_Click(object sender, RoutedEventArgs e)
    {
        var path = PickBackground("userlist");
        if (path.Length > 0) { UserListBackgroundImageBox.Text = path; PreviewBackgroundsFromControls(); }
    }

    /// <summary>
    /// Clearing empties the path and previews immediately; it is saved only by Apply or OK.
    /// </summary>
    private void ShellBackgroundClear_Click(object sender, RoutedEventArgs e)
    {
        ShellBackgroundImageBox.Text = string.Empty;
        PreviewBackgroundsFromControls();
    }

    private void ChatBackgroundClear_Click(object sender, RoutedEventArgs e)
    {
        ChatBackgroundImageBox.Text = string.Empty;
        PreviewBackgroundsFromControls();
    }

    private void UserListBackgroundClear_Click(object sender, RoutedEventArgs e)
    {
        UserListBackgroundImageBox.Text = string.Empty;
        PreviewBackgroundsFromControls();
    }

    /// <summary>
    /// The palette writes each colour it shows into the text box and previews it. Cancelling
    /// returns null, so the previous text is put back and previewed again to undo the live changes.
    /// With allowTheme the palette may return an empty value, meaning the theme colour.
    /// </summary>
    private void ShellColorPicker_Click(object sender, RoutedEventArgs e)
    {
        var previous = ShellBackgroundColorBox.Text;
        var selected = PickColor(previous, allowTheme: true, fallbackColor: SelectedThemeColor(sidebar: false), liveColor =>
        {
            ShellBackgroundColorBox.Text = liveColor;
            UpdateBackgroundColorPreviews();
            PreviewBackgroundsFromControls();
        });

        if (selected is null)
        {
            ShellBackgroundColorBox.Text = previous;
            UpdateBackgroundColorPreviews();
            PreviewBackgroundsFromControls();
            return;
        }

        ShellBackgroundColorBox.Text = selected;
        UpdateBackgroundColorPreviews();
        PreviewBackgroundsFromControls();
    }

    private void ChatColorPicker_Click(object sender, RoutedEventArgs e)
    {
        var previous = ChatBackgroundColorBox.Text;
        // Chat is opened without the theme option and with white as its fallback, matching
        // NormalizeColor's chat default.
        var selected = PickColor(previous, allowTheme: false, fallbackColor: "#FFFFFF", liveColor =>
        {
            ChatBackgroundColorBox.Text = liveColor;
            UpdateBackgroundColorPreviews();
            PreviewBackgroundsFromControls();
        });

        if (selected is null)
        {
            ChatBackgroundColorBox.Text = previous;
            UpdateBackgroundColorPreviews();
            PreviewBackgroundsFromControls();
            return;
        }

        ChatBackgroundColorBox.Text = selected;
        UpdateBackgroundColorPreviews();
        PreviewBackgroundsFromControls();
    }

    private void UserListColorPicker_Click(object sender, RoutedEventArgs e)
    {
        var previous = UserListBackgroundColorBox.Text;
        // The user-list picker falls back to the selected preset's sidebar colour instead of its
        // app background.
        var selected = PickColor(previous, allowTheme: true, fallbackColor: SelectedThemeColor(sidebar: true), liveColor =>
        {
            UserListBackgroundColorBox.Text = liveColor;
            UpdateBackgroundColorPreviews();
            PreviewBackgroundsFromControls();
        });

        if (selected is null)
        {
            UserListBackgroundColorBox.Text = previous;
            UpdateBackgroundColorPreviews();
            PreviewBackgroundsFromControls();
            return;
        }

        UserListBackgroundColorBox.Text = selected;
        UpdateBackgroundColorPreviews();
        PreviewBackgroundsFromControls();
    }

    /// <summary>
    /// Opens the palette modally, owned by this window; SelectedColor is returned only when its
    /// DialogResult is true, and null is returned otherwise.
    /// </summary>
    private string? PickColor(string currentColor, bool allowTheme, string fallbackColor, Action<string> livePreview)
    {
        var palette = new ColorPaletteWindow(currentColor, allowTheme, fallbackColor, livePreview)
        {
            Owner = this
        };

        return palette.ShowDialog() == true ? palette.SelectedColor : null;
    }

    /// <summary>
    /// Empty text means the shell follows the theme's app background.
    /// </summary>
    private void ShellThemeColor_Click(object sender, RoutedEventArgs e)
    {
        ShellBackgroundColorBox.Text = string.Empty;
        UpdateBackgroundColorPreviews();
        PreviewBackgroundsFromControls();
    }

    /// <summary>
    /// Chat resets to explicit white rather than empty, because an empty chat colour would be saved
    /// as #FFFFFF anyway.
    /// </summary>
    private void ChatDefaultColor_Click(object sender, RoutedEventArgs e)
    {
        ChatBackgroundColorBox.Text = "#FFFFFF";
        UpdateBackgroundColorPreviews();
        PreviewBackgroundsFromControls();
    }

    private void UserListThemeColor_Click(object sender, RoutedEventArgs e)
    {
        UserListBackgroundColorBox.Text = string.Empty;
        UpdateBackgroundColorPreviews();
        PreviewBackgroundsFromControls();
    }

    /// <summary>
    /// Refreshes all three swatches and their labels from the current text. Shell and user list
    /// fall back to the selected theme's colours; chat falls back to white.
    /// </summary>
    private void UpdateBackgroundColorPreviews()
    {
        SetColorPreview(
            ShellColorPreview,
            ShellColorDescription,
            ShellBackgroundColorBox.Text,
            SelectedThemeColor(sidebar: false),
            "Volgt het gekozen thema");

        SetColorPreview(
            ChatColorPreview,
            ChatColorDescription,
            ChatBackgroundColorBox.Text,
            "#FFFFFF",
            IsWhite(ChatBackgroundColorBox.Text) ? "Wit" : "Eigen kleur");

        SetColorPreview(
            UserListColorPreview,
            UserListColorDescription,
            UserListBackgroundColorBox.Text,
            SelectedThemeColor(sidebar: true),
            "Volgt het gekozen thema");
    }

    /// <summary>
    /// A blank value draws the fallback colour and shows emptyDescription. A value that fails to
    /// parse draws a transparent swatch. Otherwise the swatch shows the value, labelled "Wit" when
    /// IsWhite matches.
    /// </summary>
    private static void SetColorPreview(Border preview, TextBlock description, string value, string fallbackColor, string emptyDescription)
    {
        var resolved = string.IsNullOrWhiteSpace(value) ? fallbackColor : value.Trim();

        try
        {
            var color = (Color)ColorConverter.ConvertFromString(resolved);
            preview.Background = new SolidColorBrush(color);
        }
        catch
        {
            preview.Background = Brushes.Transparent;
        }

        description.Text = string.IsNullOrWhiteSpace(value)
            ? emptyDescription
            : IsWhite(value) ? "Wit" : "Eigen kleur";
    }

    /// <summary>
    /// Only "#FFFFFF" and "White", ignoring case and surrounding spaces, count; "#FFF" and
    /// "#FFFFFFFF" do not.
    /// </summary>
    private static bool IsWhite(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.Equals(normalized, "#FFFFFF", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "White", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the preset currently chosen in the box, so swatches follow a theme change before it is
    /// saved; with no selection it looks up the saved preset key.
    /// </summary>
    private string SelectedThemeColor(bool sidebar)
    {
        if (ThemePresetBox.SelectedItem is ThemePreset preset)
        {
            return sidebar ? preset.Sidebar : preset.AppBackground;
        }

        var fallback = ThemePresetService.Get(_settings.ThemePreset);
        return sidebar ? fallback.Sidebar : fallback.AppBackground;
    }



    /// <summary>
    /// On success the committed snapshot is advanced and the pending reset copy is dropped, so a
    /// later Cancel returns to these values. On failure the message is shown and the window stays
    /// open with the previous commit point.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveToSettings();
            _committedBackground = CaptureBackground();
            _settingsBeforeReset = null;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Instellingen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// _closeCommitted is set before DialogResult, because setting DialogResult closes the window
    /// and raises Closing straight away.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveToSettings();
            _committedBackground = CaptureBackground();
            _settingsBeforeReset = null;
            _closeCommitted = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Instellingen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Restores first, then marks the close as handled so the Closing handler does not restore a
    /// second time.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        RestoreCommittedBackgroundPreview();
        _closeCommitted = true;
        DialogResult = false;
    }

    /// <summary>
    /// Overwrites the shared settings with a fresh ClientSettings' values, including the stored
    /// main-window placement. ??= keeps the copy from the first reset, so after two resets Cancel
    /// still returns to the values before the first. LoadFromSettings then refills the controls
    /// with previews suppressed, and the final call pushes the default backgrounds, normalized from
    /// the controls, to the owner. Nothing is saved until Apply or OK.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        var defaults = new ClientSettings();
        _settingsBeforeReset ??= CopySettings(_settings, new ClientSettings());
        _settings.ThemePreset = defaults.ThemePreset;
        _settings.UiDensity = defaults.UiDensity;
        _settings.UserListPosition = defaults.UserListPosition;
        _settings.UserListWidth = defaults.UserListWidth;
        _settings.ShowUserAvatars = defaults.ShowUserAvatars;
        _settings.ShowChatTimestamps = defaults.ShowChatTimestamps;
        _settings.ShowSystemMessages = defaults.ShowSystemMessages;
        _settings.CompactMessageActions = defaults.CompactMessageActions;
        _settings.ChatFontSize = defaults.ChatFontSize;
        _settings.ChatDensity = defaults.ChatDensity;
        _settings.ChatContrastMode = defaults.ChatContrastMode;
        _settings.ProtocolDebugEnabled = defaults.ProtocolDebugEnabled;
        _settings.ApiDebugEnabled = defaults.ApiDebugEnabled;
        _settings.RememberGuestName = defaults.RememberGuestName;
        _settings.ScriptsEnabled = defaults.ScriptsEnabled;
        _settings.RestoreTwitchWindow = defaults.RestoreTwitchWindow;
        _settings.RememberMainWindowPlacement = defaults.RememberMainWindowPlacement;
        _settings.HasMainWindowPlacement = defaults.HasMainWindowPlacement;
        _settings.MainWindowLeft = defaults.MainWindowLeft;
        _settings.MainWindowTop = defaults.MainWindowTop;
        _settings.MainWindowWidth = defaults.MainWindowWidth;
        _settings.MainWindowHeight = defaults.MainWindowHeight;
        _settings.MainWindowMaximized = defaults.MainWindowMaximized;
        _settings.ShellBackgroundColor = defaults.ShellBackgroundColor;
        _settings.ShellBackgroundImagePath = defaults.ShellBackgroundImagePath;
        _settings.ShellBackgroundImageOpacity = defaults.ShellBackgroundImageOpacity;
        _settings.ChatBackgroundColor = defaults.ChatBackgroundColor;
        _settings.ChatBackgroundImagePath = defaults.ChatBackgroundImagePath;
        _settings.ChatBackgroundImageOpacity = defaults.ChatBackgroundImageOpacity;
        _settings.UserListBackgroundColor = defaults.UserListBackgroundColor;
        _settings.UserListBackgroundImagePath = defaults.UserListBackgroundImagePath;
        _settings.UserListBackgroundImageOpacity = defaults.UserListBackgroundImageOpacity;
        LoadFromSettings();
        PreviewBackgroundsFromControls();
    }

    // Standaardwaarden gaan meteen in de gedeelde instellingen; Annuleren of sluiten zet de waarden van vóór de reset terug.
    private static ClientSettings CopySettings(ClientSettings from, ClientSettings to)
    {
        // Copies every public property by reflection; reference-typed values are assigned as
        // references, not cloned.
        foreach (var property in typeof(ClientSettings).GetProperties()) property.SetValue(to, property.GetValue(from));
        return to;
    }

    /// <summary>
    /// Immutable holder for the nine background values, captured and restored as one unit.
    /// </summary>
    private sealed record BackgroundSnapshot(
        string ShellColor,
        string ShellImage,
        double ShellOpacity,
        string ChatColor,
        string ChatImage,
        double ChatOpacity,
        string UserListColor,
        string UserListImage,
        double UserListOpacity);
}
