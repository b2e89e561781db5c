/*
 * Dialog for picking one of FunCommandService's commands, optionally aimed at a chatter, and
 * returning the resulting command text. The list is filtered by case-insensitive search on the
 * command name or preview text. Selecting an entry shows a non-random expansion of its template
 * using the sender name and the target. BuildCommandText combines the selection and the target
 * into CommandText, and SendImmediately tells the caller whether to send that text at once or only
 * insert it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvoNia.IrcClient.Services;

namespace NorvoNia.IrcClient;

public partial class FunCommandsWindow : Window
{
    private readonly IReadOnlyList<FunCommandDefinition> _all = FunCommandService.Commands;
    private readonly string _senderName;

    public string CommandText { get; private set; } = string.Empty;
    public bool SendImmediately { get; private set; }

    public FunCommandsWindow(IEnumerable<string> userNames, string senderName)
    {
        InitializeComponent();
        // A blank sender name is replaced by a fixed placeholder, so the preview still shows a
        // name.
        _senderName = string.IsNullOrWhiteSpace(senderName) ? "Jij" : senderName;

        // Blank names are dropped, and duplicates that differ only in case are merged, keeping the
        // first spelling; the rest are sorted.
        foreach (var name in userNames.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x))
        {
            TargetBox.Items.Add(name);
        }

        TargetBox.Text = "iedereen";
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var search = (SearchBox.Text ?? string.Empty).Trim();
        // An empty search shows the full list; otherwise a command matches when its name or
        // preview contains the text, ignoring case.
        var filtered = string.IsNullOrWhiteSpace(search)
            ? _all
            : _all.Where(x => x.Command.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Preview.Contains(search, StringComparison.OrdinalIgnoreCase)).ToArray();

        CommandList.ItemsSource = filtered;
        // Selects the first entry when the new list has no selection.
        if (CommandList.Items.Count > 0 && CommandList.SelectedItem == null)
        {
            CommandList.SelectedIndex = 0;
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void CommandList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CommandList.SelectedItem is not FunCommandDefinition selected)
        {
            SelectionInfo.Text = "Kies een commando.";
            PreviewText.Text = string.Empty;
            return;
        }

        // The target box is only usable for commands that take a target.
        TargetBox.IsEnabled = selected.RequiresTarget;
        SelectionInfo.Text = selected.RequiresTarget ? $"{selected.Command} gebruikt een doel/chatter." : $"{selected.Command} heeft geen doel nodig.";
        string target = selected.RequiresTarget ? (TargetBox.Text?.Trim() ?? "iedereen") : "iedereen";
        PreviewText.Text = FunCommandService.ExpandTemplate(selected.Template, _senderName, target, randomize: false);
    }

    private string BuildCommandText()
    {
        if (CommandList.SelectedItem is not FunCommandDefinition selected)
        {
            return string.Empty;
        }

        if (!selected.RequiresTarget)
        {
            return selected.Command;
        }

        var target = (TargetBox.Text ?? string.Empty).Trim();
        // An empty target or the placeholder "iedereen" (in any case) gives the bare command; only
        // a real name is appended after a space.
        return string.IsNullOrWhiteSpace(target) || target.Equals("iedereen", StringComparison.OrdinalIgnoreCase)
            ? selected.Command
            : $"{selected.Command} {target}";
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        CommandText = BuildCommandText();
        // Nothing selected leaves the dialog open.
        if (CommandText.Length == 0)
        {
            return;
        }
        SendImmediately = false;
        DialogResult = true;
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        CommandText = BuildCommandText();
        if (CommandText.Length == 0)
        {
            return;
        }
        SendImmediately = true;
        DialogResult = true;
    }

    private void CommandList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click behaves like Send, returning the command for immediate sending.
        Send_Click(sender, e);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
