/*
 * A modal dialog with one check box and Cancel/Launch buttons. After the dialog returns true, the
 * caller reads ApplyCorrections to choose between audit only and audit with corrections.
 */
using System.Windows;
using System.Windows.Controls;
using ScanToTopo.Core;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace ScanToTopo.UI;

/// <summary>Chooses audit only, or audit with automatic corrections.</summary>
public class IfcClassifyForm : Window
{
    private readonly CheckBox _applyBox;

    /// <summary>
    /// IsChecked is a nullable bool, so anything but a tick, including null, gives false.
    /// </summary>
    public bool ApplyCorrections => _applyBox.IsChecked == true;

    public IfcClassifyForm()
    {
        Title = "MelmeTra — " + Localization.T("ifc.title");
        // The height follows the content, while the width stays fixed.
        SizeToContent = SizeToContent.Height;
        Width = 460;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.ApplyWindowDefaults(this);

        var root = new DockPanel();
        var header = Theme.BuildHeader(Localization.T("ifc.title"), Localization.T("ifc.subtitle"));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        _applyBox = new CheckBox
        {
            Content = new TextBlock { Text = Localization.T("ifc.applycorrections"), TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(20)
        };
        DockPanel.SetDock(_applyBox, Dock.Top);
        root.Children.Add(_applyBox);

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
        var btnLaunch = new Button { Content = Localization.T("ifc.launch"), Style = Theme.PrimaryButtonStyle };
        // There is no validation: the state of the box is the whole answer.
        btnLaunch.Click += (s, e) => { DialogResult = true; Close(); };
        actions.Children.Add(btnCancel);
        actions.Children.Add(btnLaunch);
        // Header, box and buttons all dock at the top in that order, and the last one fills
        // whatever height is left.
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);

        Content = root;
    }
}
