/*
 * A modal dialog that passes the typed text to the caller's search delegate each time Search is
 * clicked or Enter is pressed. Any parsing of the id is done inside that delegate. If it reports
 * found, its message is kept in FoundMessage and the dialog returns true. Otherwise the message is
 * shown as a warning and the window stays open for another try.
 */
using System.Windows;
using System.Windows.Controls;
using ScanToTopo.Core;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace ScanToTopo.UI;

/// <summary>
/// Small modal window where the user types an ElementId; the search it is given either selects
/// the element (the window closes) or tells why not (the window stays open).
/// </summary>
public class SelectByIdForm : Window
{
    private readonly TextBox _idBox;
    /// <summary>
    /// Receives the text exactly as typed, untrimmed and possibly empty, and may be called many
    /// times per dialog.
    /// </summary>
    private readonly Func<string, (bool Found, string Message)> _search;

    /// <summary>
    /// Stays empty until a search succeeds, so read it only after the dialog returns true.
    /// </summary>
    public string FoundMessage { get; private set; } = "";

    public SelectByIdForm(Func<string, (bool Found, string Message)> search)
    {
        _search = search;
        Title = "MelmeTra — " + Localization.T("selectbyid.title");
        SizeToContent = SizeToContent.Height;
        Width = 420;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.ApplyWindowDefaults(this);

        var root = new DockPanel();
        var header = Theme.BuildHeader(Localization.T("selectbyid.title"), Localization.T("selectbyid.subtitle"));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(Theme.SectionLabel(Localization.T("selectbyid.label")));
        _idBox = new TextBox
        {
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 4, 0, 0),
            BorderBrush = Theme.BorderGrayBrush
        };
        body.Children.Add(_idBox);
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
        btnCancel.Click += (s, e) => { DialogResult = false; Close(); };

        // IsDefault makes Enter run the search.
        var btnSearch = new Button { Content = Localization.T("selectbyid.search"), Style = Theme.PrimaryButtonStyle, IsDefault = true };
        btnSearch.Click += (s, e) => OnSearch();

        actions.Children.Add(btnCancel);
        actions.Children.Add(btnSearch);
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);

        Content = root;
        _idBox.Focus();
    }

    private void OnSearch()
    {
        var (found, message) = _search(_idBox.Text);
        if (!found)
        {
            // A failed search keeps the window and the typed text, so the user can correct it.
            MessageBox.Show(message, "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        FoundMessage = message;
        DialogResult = true;
        Close();
    }
}
