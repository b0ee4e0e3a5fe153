/*
 * Modal dialog that collects a title and an optional multi-line description for a new topic. The
 * caller shows it with ShowDialog and reads TitleText and DescriptionText only when that returns
 * true; both return the box contents trimmed of surrounding whitespace. The Add button refuses an
 * empty or whitespace-only title, and Cancel returns false.
 */
using System.Windows;
using System.Windows.Controls;
using ScanToTopo.Core;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace ScanToTopo.UI;

public class NewBcfTopicForm : Window
{
    private readonly TextBox _titleBox;
    private readonly TextBox _descriptionBox;

    /// <summary>
    /// Trimmed on every read, so whitespace-only input comes back as an empty string.
    /// </summary>
    public string TitleText => _titleBox.Text.Trim();
    public string DescriptionText => _descriptionBox.Text.Trim();

    public NewBcfTopicForm()
    {
        Title = "MelmeTra — " + Localization.T("newtopic.header");
        SizeToContent = SizeToContent.Height;
        Width = 440;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.ApplyWindowDefaults(this);

        var root = new DockPanel();

        var header = Theme.BuildHeader(Localization.T("newtopic.header"), Localization.T("newtopic.subtitle"));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(Theme.SectionLabel(Localization.T("newtopic.title")));
        _titleBox = new TextBox
        {
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 4, 0, 14),
            BorderBrush = Theme.BorderGrayBrush
        };
        body.Children.Add(_titleBox);

        body.Children.Add(Theme.SectionLabel(Localization.T("newtopic.description")));
        // AcceptsReturn lets Enter insert line breaks, and the fixed height of 70 scrolls once the
        // text grows past it.
        _descriptionBox = new TextBox
        {
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 4, 0, 0),
            BorderBrush = Theme.BorderGrayBrush,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 70,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        body.Children.Add(_descriptionBox);

        DockPanel.SetDock(body, Dock.Top);
        root.Children.Add(body);

        var actions = new StackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(20, 0, 20, 20)
        };
        var btnCancel = new Button
        {
            Content = Localization.T("common.cancel"),
            Style = Theme.SecondaryButtonStyle,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Assigning DialogResult only works when the window was opened with ShowDialog; WPF throws
        // otherwise.
        btnCancel.Click += (s, e) => { DialogResult = false; Close(); };

        var btnAdd = new Button { Content = Localization.T("newtopic.add"), Style = Theme.PrimaryButtonStyle };
        btnAdd.Click += (s, e) =>
        {
            // Only the title is required, and the description may stay empty. The warning returns
            // before DialogResult is set, so the dialog stays open for correction.
            if (string.IsNullOrWhiteSpace(_titleBox.Text))
            {
                MessageBox.Show(Localization.T("newtopic.emptytitle"), "MelmeTra",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
            Close();
        };

        actions.Children.Add(btnCancel);
        actions.Children.Add(btnAdd);
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);

        Content = root;
        // Puts the cursor in the title box so the user can type right away.
        _titleBox.Focus();
    }
}
