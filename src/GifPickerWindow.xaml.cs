/*
 * Paged GIF browser backed by WebsiteApiClient.SearchGifsAsync. When the window opens it loads
 * results for an empty query, each new search reloads from offset zero, and the More button
 * appends further pages. Each result becomes a button; clicking it stores its URL in
 * SelectedGifUrl and ends the dialog. LoadAsync runs only one request at a time and queues a reset
 * that arrives during a load, so a search typed mid-load is not lost.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;

namespace NorvoNia.IrcClient;

public partial class GifPickerWindow : Window
{
    private readonly WebsiteApiClient _api;
    private string _query = "";
    /// <summary>
    /// Offset of the next page, taken from the last response; it stays unchanged when the response
    /// gives none.
    /// </summary>
    private int _nextOffset;
    private bool _hasMore;
    private bool _loading;
    /// <summary>
    /// Set when a reset load is requested while another load is running. The running load then
    /// discards its results and starts the reset once it finishes.
    /// </summary>
    private bool _searchPending;

    public string? SelectedGifUrl { get; private set; }

    public GifPickerWindow(WebsiteApiClient api)
    {
        InitializeComponent();
        _api = api;
        Loaded += async (_, _) => await LoadAsync(true);
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await StartSearchAsync();
    private async void More_Click(object sender, RoutedEventArgs e) => await LoadAsync(false);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        await StartSearchAsync();
    }

    private async Task StartSearchAsync()
    {
        _query = SearchBox.Text.Trim();
        _nextOffset = 0;
        GifPanel.Children.Clear();
        await LoadAsync(true);
    }

    private async Task LoadAsync(bool reset)
    {
        if (_loading)
        {
            // A concurrent More request is dropped, while a reset is remembered and run from the
            // finally block.
            _searchPending |= reset;
            return;
        }
        _loading = true;
        MoreButton.IsEnabled = false;
        StatusText.Text = string.IsNullOrWhiteSpace(_query) ? "Populaire GIFs laden…" : $"Zoeken naar ‘{_query}’…";
        try
        {
            if (reset) _nextOffset = 0;
            var page = await _api.SearchGifsAsync(_query, _nextOffset);
            // Results for an outdated query are discarded instead of being added to the panel that
            // the new search has already cleared.
            if (_searchPending) return;
            foreach (var gif in page.Items)
                GifPanel.Children.Add(CreateGifCard(gif));
            _hasMore = page.HasMore;
            _nextOffset = page.NextOffset ?? _nextOffset;
            MoreButton.Visibility = _hasMore ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = GifPanel.Children.Count == 0
                ? "Geen GIFs gevonden."
                : _hasMore ? "Klik op een GIF om hem direct naar de chat te sturen." : "Alle beschikbare GIFs zijn geladen.";
        }
        catch (Exception ex)
        {
            // On error the message appears in the status line, and the paging state and More
            // button visibility stay as they were.
            StatusText.Text = ex.Message;
        }
        finally
        {
            _loading = false;
            MoreButton.IsEnabled = true;
            // The pending search starts only after _loading is cleared, so the recursive call is
            // not itself treated as concurrent.
            if (_searchPending)
            {
                _searchPending = false;
                await LoadAsync(true);
            }
        }
    }

    private FrameworkElement CreateGifCard(GifSearchResult gif)
    {
        var img = new System.Windows.Controls.Image { Width = 150, Height = 112, Stretch = System.Windows.Media.Stretch.UniformToFill };
        // A preview URL that is not a valid absolute URI leaves the image empty; the card still
        // shows its title.
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new System.Uri(gif.PreviewUrl, System.UriKind.Absolute);
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            img.Source = bitmap;
        }
        catch { }

        var title = new TextBlock
        {
            Text = gif.Title,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 11,
            Margin = new Thickness(4, 5, 4, 2),
            MaxWidth = 150
        };
        var stack = new StackPanel();
        stack.Children.Add(img);
        stack.Children.Add(title);
        var button = new Button
        {
            Tag = gif.Url,
            Content = stack,
            Width = 166,
            Height = 152,
            Margin = new Thickness(4),
            Padding = new Thickness(4),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 42, 49)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 74, 86))
        };
        button.Click += (_, _) =>
        {
            SelectedGifUrl = button.Tag as string;
            // Setting DialogResult ends the dialog: true with a usable URL, false when the URL is
            // blank.
            DialogResult = !string.IsNullOrWhiteSpace(SelectedGifUrl);
        };
        return button;
    }
}
