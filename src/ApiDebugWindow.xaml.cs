/*
 * Shows an append-only, auto-scrolling text log that callers on any thread can add to, with
 * buttons to clear it or copy everything to the clipboard.
 */
using System;
using System.Windows;

namespace NorvoNia.IrcClient;

public partial class ApiDebugWindow : Window
{
    public ApiDebugWindow()
    {
        InitializeComponent();
    }

    public void Append(string text)
    {
        // Calls from other threads are re-run synchronously on the UI thread, because the text box
        // may only be touched there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => Append(text));
            return;
        }

        if (DebugText.Text.Length > 0)
        {
            DebugText.AppendText(Environment.NewLine);
        }

        DebugText.AppendText(text);
        DebugText.ScrollToEnd();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        DebugText.Clear();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(DebugText.Text))
        {
            Clipboard.SetText(DebugText.Text);
        }
    }
}
