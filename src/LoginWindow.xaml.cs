/*
 * Runs a modal sign-in dialog with an account tab (index 0) and a guest tab (index 1). Submit
 * validates the fields, calls the matching API method, stores the returned UserSession and closes
 * with DialogResult true. Validation errors and API errors stay in the dialog as text. A guest
 * login also saves the remembered-name preference through the settings service.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using NorvoNia.IrcClient.Services;
using NorvoNia.IrcClient.Models;

namespace NorvoNia.IrcClient;

public partial class LoginWindow : Window
{
    private readonly WebsiteApiClient _api;
    private readonly ClientSettingsService _settingsService;
    private readonly ClientSettings _settings;

    /// <summary>
    /// Null until a login succeeds; callers read it after the dialog returns true.
    /// </summary>
    public UserSession? Session { get; private set; }

    public LoginWindow(WebsiteApiClient api, ClientSettingsService settingsService, ClientSettings settings)
    {
        InitializeComponent();
        _api = api;
        _settingsService = settingsService;
        _settings = settings;
        GuestNameBox.Text = settings.RememberGuestName ? settings.LastGuestName : string.Empty;
        RememberGuestBox.IsChecked = settings.RememberGuestName;
        LoginTabs.SelectionChanged += (_, _) => SubmitButton.Content = LoginTabs.SelectedIndex == 1 ? "Als gast" : "Inloggen";
    }

    public void SelectGuestMode()
    {
        LoginTabs.SelectedIndex = 1;
        // Focus is deferred until the window has loaded; each call adds another handler.
        Loaded += (_, _) =>
        {
            GuestNameBox.Focus();
            GuestNameBox.SelectAll();
        };
    }

    /// <summary>
    /// Only applies on the account tab; guest logins never request it.
    /// </summary>
    public bool RememberRequested => RememberBox.IsChecked == true && LoginTabs.SelectedIndex == 0;

    private async void Submit_Click(object sender, RoutedEventArgs e) => await SubmitAsync();

    private async Task SubmitAsync()
    {
        ErrorText.Text = string.Empty;
        SubmitButton.IsEnabled = false;
        try
        {
            var succeeded = LoginTabs.SelectedIndex == 1 ? await LoginAsGuestAsync() : await LoginAsync();
            // A validation failure returns false, so the dialog stays open and shows its error
            // text.
            if (!succeeded) return;
            DialogResult = true;
            Close();
        }
        catch (WebsiteApiException ex)
        {
            // Messages from the API are shown as they are; any other exception gets the generic
            // text below.
            ErrorText.Text = ex.Message;
        }
        catch
        {
            ErrorText.Text = "NorvoNia is nu niet bereikbaar. Probeer het straks opnieuw.";
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private async Task<bool> LoginAsGuestAsync()
    {
        var nick = GuestNameBox.Text.Trim();
        // The name is checked after trimming, so " ab " becomes "ab" and is rejected.
        if (nick.Length < 3)
        {
            ErrorText.Text = "Vul een geldige gastnaam in.";
            return false;
        }

        Session = await _api.GuestAsync(nick);
        // Settings change only after GuestAsync succeeds; if it throws, they stay as they were.
        _settings.RememberGuestName = RememberGuestBox.IsChecked == true;
        _settings.LastGuestName = _settings.RememberGuestName ? nick : string.Empty;
        _settingsService.Save(_settings);
        return true;
    }

    private async Task<bool> LoginAsync()
    {
        var username = AccountNameBox.Text.Trim();
        // The password is used untrimmed, unlike the username.
        var password = PasswordBox.Password;
        if (username.Length == 0 || password.Length == 0)
        {
            ErrorText.Text = "Vul je gebruikersnaam/e-mail en wachtwoord in.";
            return false;
        }
        Session = await _api.LoginAsync(username, password, RememberRequested);
        return true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
