/*
 * Modal dialog that creates a person through PeopleStore from a typed name and email, allowing Add
 * only when the trimmed name is non-empty and PeopleMatcher.ExtractEmail finds an email. Text
 * changes recompute that gate. Enter and the Add button both run OnAdd, which awaits the store,
 * closes with Result set on success, and shows ErrorText on a null result or exception.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;
using ValbeLix.Core.Stores;

namespace ValbeLix.App.Views;

/// <summary>
/// Manual "add a person" modal — picks a name (required) + email (required
/// + validated against PeopleMatcher.ExtractEmail rules).
/// </summary>
public partial class AddPersonWindow : Window
{
    private readonly PeopleStore _people;
    /// <summary>
    /// True only while CreatePersonAsync is awaited; it is part of CanAdd, so Enter or a click
    /// cannot start a second save.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Stays null if the dialog is cancelled or the store returns null.
    /// </summary>
    public Person? Result { get; private set; }

    public AddPersonWindow(PeopleStore people)
    {
        _people = people;
        InitializeComponent();
        Loaded += (_, _) => NameBox.Focus();
    }

    private bool CanAdd =>
        !_saving &&
        NameBox.Text.Trim().Length > 0 &&
        PeopleMatcher.ExtractEmail(EmailBox.Text) != null;

    private void OnChanged(object sender, TextChangedEventArgs e)
    {
        AddButton.IsEnabled = CanAdd;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && CanAdd)
        {
            OnAdd(sender, e);
            e.Handled = true;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnAdd(object sender, RoutedEventArgs e)
    {
        if (!CanAdd) return;
        _saving = true;
        ErrorText.Visibility = Visibility.Collapsed;
        AddButton.Content = "Saving…";
        AddButton.IsEnabled = false;
        try
        {
            var created = await _people.CreatePersonAsync(NameBox.Text, EmailBox.Text);
            Result = created;
            if (created is not null)
            {
                Close();
            }
            else
            {
                ErrorText.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            _saving = false;
            AddButton.Content = "Add";
            // Re-evaluated rather than set true, because OnChanged keeps the button disabled while
            // saving even if the fields were edited.
            AddButton.IsEnabled = CanAdd;
        }
    }
}
