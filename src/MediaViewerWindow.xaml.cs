/*
 * Shows an image decoded from a byte array in a window, and uses a fixed title when the given one
 * is null, empty or whitespace.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace NorvoNia.IrcClient;

public partial class MediaViewerWindow : Window
{
    public MediaViewerWindow(byte[] bytes, string title)
    {
        InitializeComponent();
        Title = string.IsNullOrWhiteSpace(title) ? "Afbeelding" : title;
        PreviewImage.Source = Decode(bytes);
    }

    private static BitmapImage Decode(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes, writable: false);
        image.BeginInit();
        // OnLoad reads all the pixel data during EndInit, so the stream can be disposed when
        // Decode returns; without it the bitmap would later read from a closed stream.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
