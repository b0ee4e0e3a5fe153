/*
 * A modal picker for one of the given schedules. Each change in the search box refilters the full
 * list into the ListBox. Chosen is set only when the action button or a double-click confirms with
 * a schedule selected.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ScanToTopo.Core;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace ScanToTopo.UI;

/// <summary>Lists the document's schedules, filtered by a search box; the user picks one.</summary>
public class ScheduleChoiceForm : Window
{
    /// <summary>
    /// The unfiltered list. Fill always filters from it, so clearing the search shows every
    /// schedule again.
    /// </summary>
    private readonly List<ViewSchedule> _schedules;
    private readonly ListBox _list;
    private readonly TextBox _search;

    public ViewSchedule? Chosen { get; private set; }

    public ScheduleChoiceForm(List<ViewSchedule> schedules, string subtitle, string actionText)
    {
        _schedules = schedules;
        Title = "MelmeTra — " + Localization.T("schedule.title");
        Width = 460;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.ApplyWindowDefaults(this);

        var root = new DockPanel();
        var header = Theme.BuildHeader(Localization.T("schedule.title"), subtitle);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var searchPanel = new StackPanel { Margin = new Thickness(20, 14, 20, 0) };
        searchPanel.Children.Add(Theme.SectionLabel(Localization.T("schedule.search")));
        _search = new TextBox { Padding = new Thickness(8, 6, 8, 6), BorderBrush = Theme.BorderGrayBrush };
        _search.TextChanged += (s, e) => Fill();
        searchPanel.Children.Add(_search);
        DockPanel.SetDock(searchPanel, Dock.Top);
        root.Children.Add(searchPanel);

        var actions = new StackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(20, 10, 20, 20)
        };
        var btnCancel = new Button
        {
            Content = Localization.T("common.cancel"),
            Style = Theme.SecondaryButtonStyle,
            Margin = new Thickness(0, 0, 8, 0)
        };
        btnCancel.Click += (s, e) => { DialogResult = false; Close(); };
        var btnAction = new Button { Content = actionText, Style = Theme.PrimaryButtonStyle };
        btnAction.Click += (s, e) => OnConfirm();
        actions.Children.Add(btnCancel);
        actions.Children.Add(btnAction);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        // Items are the schedules themselves, shown by their Name.
        _list = new ListBox { Margin = new Thickness(20, 10, 20, 0), BorderBrush = Theme.BorderGrayBrush, DisplayMemberPath = "Name" };
        // A double-click confirms like the action button does. With nothing selected, it only
        // shows the message.
        _list.MouseDoubleClick += (s, e) => OnConfirm();
        root.Children.Add(_list);

        Content = root;
        // The first fill, with an empty search, lists every schedule.
        Fill();
    }

    private void Fill()
    {
        string filter = _search.Text.Trim();
        // A trimmed, case-insensitive substring match in the current culture: "door" matches "Door
        // Schedule". A new list replaces ItemsSource, so any previous selection is lost.
        _list.ItemsSource = _schedules.Where(s => filter.Length == 0 || s.Name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
    }

    private void OnConfirm()
    {
        if (!(_list.SelectedItem is ViewSchedule schedule))
        {
            MessageBox.Show(Localization.T("schedule.selectone"), "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // On cancel, Chosen stays null.
        Chosen = schedule;
        DialogResult = true;
        Close();
    }
}
