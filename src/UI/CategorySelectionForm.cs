/*
 * A modal dialog that lets the user pick project categories, with optional text fields above them.
 * The constructor builds everything in code: the header, the fields, the select-all/none bar,
 * Cancel and action buttons, and one check box per category. When the dialog returns true, the
 * caller reads SelectedCategories and FieldValues. The action button first runs the caller's field
 * validator. Only if that passes does it require at least one checked category, and any message
 * keeps the window open.
 */
using System.Windows;
using System.Windows.Controls;
using ScanToTopo.Core;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace ScanToTopo.UI;

/// <summary>
/// The categories present in the project as check boxes (select all / none), with optional text
/// fields above them; used by Quantity Manager, the copy-value mode and the duplicate detector.
/// </summary>
public class CategorySelectionForm : Window
{
    /// <summary>
    /// Filled once in the constructor, in the order of categories. The select-all and select-none
    /// handlers and SelectedCategories all read this list.
    /// </summary>
    private readonly List<CheckBox> _checkBoxes = new();
    /// <summary>
    /// Holds one box per entry of fields, in the same order, so FieldValues[i] answers fields[i].
    /// </summary>
    private readonly List<TextBox> _fields = new();
    /// <summary>
    /// Shown by OnConfirm when the fields pass but no check box is ticked.
    /// </summary>
    private readonly string _noCategoryText;
    /// <summary>
    /// May be null, and then any field text is accepted.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, string?>? _validateFields;

    /// <summary>
    /// Reads Tag rather than Content, so callers get the raw category strings and not the display
    /// labels. It is rebuilt on each read, in list order, and is empty when nothing is ticked.
    /// </summary>
    public List<string> SelectedCategories => _checkBoxes.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
    /// <summary>
    /// Trimmed on each read: "  12 " gives "12". The validator sees these trimmed values.
    /// </summary>
    public IReadOnlyList<string> FieldValues => _fields.Select(f => f.Text.Trim()).ToList();

    /// <param name="fields">Label and initial text of each field shown above the categories.</param>
    /// <param name="validateFields">Returns the message to show when the fields are not valid, else null.</param>
    public CategorySelectionForm(string title, string subtitle, string categoriesLabel, List<string> categories, string actionText,
        string noCategoryText, IList<(string Label, string Initial)>? fields = null, Func<IReadOnlyList<string>, string?>? validateFields = null)
    {
        _noCategoryText = noCategoryText;
        _validateFields = validateFields;
        Title = "MelmeTra — " + title;
        Width = 460;
        Height = 620;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.ApplyWindowDefaults(this);

        var root = new DockPanel();
        var header = Theme.BuildHeader(title, subtitle);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var top = new StackPanel { Margin = new Thickness(20, 14, 20, 0) };
        // A null fields argument gives no text boxes, only the category section.
        foreach (var (label, initial) in fields ?? new List<(string, string)>())
        {
            top.Children.Add(Theme.SectionLabel(label));
            var box = new TextBox { Text = initial, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 12), BorderBrush = Theme.BorderGrayBrush };
            _fields.Add(box);
            top.Children.Add(box);
        }
        top.Children.Add(Theme.SectionLabel(categoriesLabel));
        var toggles = new StackPanel { Orientation = WpfOrientation.Horizontal, Margin = new Thickness(0, 2, 0, 6) };
        var all = new Button { Content = Localization.T("common.selectall"), Style = Theme.SecondaryButtonStyle, Margin = new Thickness(0, 0, 8, 0) };
        // Only ticks the boxes; the boxes have no handlers of their own, so nothing else runs.
        all.Click += (s, e) => _checkBoxes.ForEach(c => c.IsChecked = true);
        var none = new Button { Content = Localization.T("common.selectnone"), Style = Theme.SecondaryButtonStyle };
        none.Click += (s, e) => _checkBoxes.ForEach(c => c.IsChecked = false);
        toggles.Children.Add(all);
        toggles.Children.Add(none);
        top.Children.Add(toggles);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var actions = new StackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(20, 12, 20, 20)
        };
        var btnCancel = new Button { Content = Localization.T("common.cancel"), Style = Theme.SecondaryButtonStyle, Margin = new Thickness(0, 0, 8, 0) };
        // Setting DialogResult to false ends ShowDialog with false.
        btnCancel.Click += (s, e) => { DialogResult = false; Close(); };
        var btnAction = new Button { Content = actionText, Style = Theme.PrimaryButtonStyle };
        btnAction.Click += (s, e) => OnConfirm();
        actions.Children.Add(btnCancel);
        actions.Children.Add(btnAction);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        var panel = new StackPanel();
        foreach (var cat in categories)
        {
            // The label is for display only, and Tag keeps the category string that
            // SelectedCategories returns.
            var cb = new CheckBox { Content = ClashDetectionForm.CategoryLabel(cat), Tag = cat, Margin = new Thickness(0, 3, 0, 3) };
            _checkBoxes.Add(cb);
            panel.Children.Add(cb);
        }
        // Added last, so the DockPanel's last-child fill gives the scrolling list all the height
        // left between the fields and the buttons. It must stay the last child.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(20, 0, 20, 0),
            Content = new Border
            {
                Background = Theme.WhiteBrush,
                BorderBrush = Theme.BorderGrayBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Child = panel
            }
        });

        Content = root;
    }

    private void OnConfirm()
    {
        string? fieldError = _validateFields?.Invoke(FieldValues);
        // A field error wins over the missing-category message. If the validator returns "X" and
        // no box is ticked, only "X" is shown.
        string? error = fieldError ?? (SelectedCategories.Count == 0 ? _noCategoryText : null);
        // On any error the window stays open with the user's input kept.
        if (error != null)
        {
            MessageBox.Show(error, "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult to true closes a window shown with ShowDialog and makes that call
        // return true.
        DialogResult = true;
        Close();
    }
}
