/*
 * Lets the user pick an RGB colour from a grid of swatches or with three sliders, and returns it
 * as a "#RRGGBB" string in SelectedColor. Swatch clicks and the starting colour both go through
 * SetRgb, which moves the sliders and then refreshes the preview once. UpdatePreview rebuilds the
 * hex string from the slider values and, once construction has finished, passes it to an optional
 * live-preview callback. When theme use is allowed, a separate button returns an empty string
 * instead of a colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorvoNia.IrcClient;

public partial class ColorPaletteWindow : Window
{
    /// <summary>
    /// 72 hex strings, eight shades per row; BuildPalette parses each one and skips any that fail.
    /// </summary>
    private static readonly string[] PaletteColors =
    {
        "#FFFFFF", "#F2F2F2", "#D9D9D9", "#BFBFBF", "#8C8C8C", "#595959", "#333333", "#111111",
        "#FFE4E6", "#FFB3B8", "#FF7A83", "#E64E59", "#C9303C", "#A61F2A", "#7A1520", "#4D0D14",
        "#FFF0D9", "#FFD59A", "#FFB347", "#F28C28", "#D96B12", "#B54E08", "#7F3505", "#4A1E03",
        "#FFF8CC", "#FFEA80", "#FFD84D", "#F5C518", "#D6A900", "#A67C00", "#735700", "#403000",
        "#E2F7E9", "#A9E6BA", "#70D28A", "#34B968", "#199A50", "#0F7A3E", "#0A572D", "#06331B",
        "#DDF7F7", "#A5E8E8", "#69D2D5", "#2AB7BC", "#15969C", "#0E747A", "#095357", "#053235",
        "#E1F0FF", "#A9D4FF", "#72B5F5", "#3A96E8", "#2277C5", "#185B99", "#103F6B", "#0A2844",
        "#EAE4FF", "#C8B8FF", "#A78BFA", "#8B5CF6", "#7041D8", "#552DAE", "#3C207A", "#241348",
        "#F9E3F5", "#F0B6E5", "#E681D2", "#D94FBC", "#BA349D", "#932477", "#681851", "#3D0E30"
    };

    /// <summary>
    /// Set while SetRgb moves all three sliders, so the slider handler does not run and the preview
    /// is refreshed once instead of once per slider.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Stays false during construction, so the starting colour is not pushed to the live-preview
    /// callback.
    /// </summary>
    private bool _livePreviewReady;
    private readonly bool _allowTheme;
    private readonly Action<string>? _livePreview;

    public string SelectedColor { get; private set; } = string.Empty;

    public ColorPaletteWindow(string? currentColor, bool allowTheme, string fallbackColor, Action<string>? livePreview = null)
    {
        InitializeComponent();

        _allowTheme = allowTheme;
        _livePreview = livePreview;
        ThemeButton.Visibility = allowTheme ? Visibility.Visible : Visibility.Collapsed;

        BuildPalette();

        // The starting colour is the current colour if it parses, otherwise the fallback,
        // otherwise white.
        Color color = TryParseColor(currentColor, out var parsedCurrent) ? parsedCurrent
            : TryParseColor(fallbackColor, out var parsedFallback) ? parsedFallback : Colors.White;
        SetRgb(color);
        _livePreviewReady = true;
    }

    private void BuildPalette()
    {
        foreach (var hex in PaletteColors)
        {
            if (!TryParseColor(hex, out var color))
            {
                continue;
            }

            var button = new Button
            {
                Width = 42,
                Height = 42,
                Margin = new Thickness(4),
                Padding = new Thickness(0),
                Background = new SolidColorBrush(color),
                BorderBrush = new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Tag = hex,
                ToolTip = "Kies deze kleur"
            };
            button.Click += PaletteColor_Click;
            PalettePanel.Children.Add(button);
        }
    }

    private void PaletteColor_Click(object sender, RoutedEventArgs e)
    {
        // Each swatch carries its hex string in Tag, so the clicked button alone identifies the
        // colour.
        if (sender is Button { Tag: string hex } && TryParseColor(hex, out var color))
        {
            SetRgb(color);
        }
    }

    private void SetRgb(Color color)
    {
        _updating = true;
        RedSlider.Value = color.R;
        GreenSlider.Value = color.G;
        BlueSlider.Value = color.B;
        _updating = false;
        UpdatePreview();
    }

    private void RgbSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_updating)
        {
            UpdatePreview();
        }
    }

    private void UpdatePreview()
    {
        // Returns early if the preview element has not been created yet.
        if (SelectedColorPreview == null)
        {
            return;
        }

        // Slider values are doubles and are rounded before the byte cast, e.g. 127.6 becomes 128,
        // written as "80" in the hex string.
        byte r = (byte)Math.Round(RedSlider.Value);
        byte g = (byte)Math.Round(GreenSlider.Value);
        byte b = (byte)Math.Round(BlueSlider.Value);
        Color color = Color.FromRgb(r, g, b);

        SelectedColorPreview.Background = new SolidColorBrush(color);
        SelectedColor = $"#{r:X2}{g:X2}{b:X2}";
        SelectedColorText.Text = "Eigen kleur geselecteerd";
        RedValueText.Text = r.ToString();
        GreenValueText.Text = g.ToString();
        BlueValueText.Text = b.ToString();

        if (_livePreviewReady)
        {
            _livePreview?.Invoke(SelectedColor);
        }
    }

    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_allowTheme)
        {
            return;
        }

        // An empty SelectedColor stands for the theme colour, and the live-preview callback
        // receives it as well.
        SelectedColor = string.Empty;
        _livePreview?.Invoke(SelectedColor);
        DialogResult = true;
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        // Re-reads the sliders so that SelectedColor matches what is shown when the dialog closes.
        UpdatePreview();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private static bool TryParseColor(string? value, out Color color)
    {
        // On failure the out value is white, so callers always get a usable colour.
        color = Colors.White;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            // ColorConverter accepts any WPF colour string, such as named colours; any exception
            // it throws is swallowed and reported as false.
            if (ColorConverter.ConvertFromString(value.Trim()) is Color parsed)
            {
                color = parsed;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }
}
