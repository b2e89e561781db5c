/*
 * Collects a reason and, for timed bans, a duration for a moderation action on one user. The
 * constructor sets the heading and default reason from the action kind. The caller reads Reason
 * and DurationMinutes after the dialog closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorvoNia.IrcClient;

public partial class ModerationActionWindow : Window
{
    private readonly ModerationActionKind _kind;

    /// <summary>
    /// A null Text becomes empty, and surrounding whitespace is trimmed.
    /// </summary>
    public string Reason => (ReasonTextBox.Text ?? string.Empty).Trim();

    public int DurationMinutes
    {
        get
        {
            // The selected item's Tag holds the minutes. For example, a Tag of "60" gives 60,
            // while no selection or a non-numeric Tag gives 30.
            if (DurationComboBox.SelectedItem is ComboBoxItem item
                && int.TryParse(item.Tag?.ToString(), out var minutes))
            {
                return minutes;
            }

            return 30;
        }
    }

    public ModerationActionWindow(string displayName, ModerationActionKind kind)
    {
        InitializeComponent();
        _kind = kind;
        TargetText.Text = $"Gebruiker: {displayName}";

        switch (kind)
        {
            case ModerationActionKind.Kick:
                ActionTitleText.Text = "Gebruiker kicken";
                ReasonTextBox.Text = "Verwijderd door NorvoNia moderator";
                break;
            case ModerationActionKind.TimedBanKick:
                ActionTitleText.Text = "Tijdelijk bannen + kick";
                DurationPanel.Visibility = Visibility.Visible;
                ReasonTextBox.Text = "Tijdelijk geblokkeerd door NorvoNia moderator";
                break;
            case ModerationActionKind.PermanentBanKick:
                ActionTitleText.Text = "Permanent bannen + kick";
                ReasonTextBox.Text = "Geblokkeerd door NorvoNia moderator";
                break;
        }
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // The fallback of 30 passes this check, so only a Tag parsing to zero or less is rejected.
        if (_kind == ModerationActionKind.TimedBanKick && DurationMinutes <= 0)
        {
            MessageBox.Show(this, "Kies een geldige duur.", "Moderatie", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
