/*
 * Lets the user pick one bulk-delete option or cancel. The window binds to itself, showing the
 * scope text and one button per option, each tagged with the option's Key. The caller reads
 * DialogResult and, when it is true, SelectedActionKey.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RALNERA;

public partial class BulkDeleteDialog : Window
{
    public ObservableCollection<BulkDeleteOption> Options { get; }
    public string ScopeText { get; }
    public string SelectedActionKey { get; private set; }
    public BulkDeleteDialog(string scopeText, IEnumerable<BulkDeleteOption> options)
    {
        InitializeComponent();
        ScopeText = scopeText;
        // A null option list gives a dialog with only the cancel buttons.
        Options = new ObservableCollection<BulkDeleteOption>(options ?? new List<BulkDeleteOption>());
        DataContext = this;
    }

    private void OptionButton_Click(object sender, RoutedEventArgs e)
    {
        // An option whose Key is null leaves Tag non-string, so clicking it does nothing.
        // DialogResult can only be set on a window shown with ShowDialog.
        if (sender is FrameworkElement element && element.Tag is string actionKey)
        {
            SelectedActionKey = actionKey;
            DialogResult = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

public class BulkDeleteOption
{
    public string Key { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string BadgeText { get; set; }
    public Brush BackgroundBrush { get; set; }
    public Brush BorderBrush { get; set; }
    public Brush TitleBrush { get; set; }
    public Brush DescriptionBrush { get; set; }
    public Brush BadgeBackground { get; set; }
    public Brush BadgeForeground { get; set; }
}
