/*
 * Modal dialog that asks the user to pick one of three parameter operations before continuing.
 * Each choice is a radio button in a shared group, wrapped in a bordered card with a title and a
 * description, and Audit starts checked. The caller reads Mode after ShowDialog returns true. Mode
 * derives its result from the radio states at that moment rather than from a stored value.
 */
using System.Windows;
using System.Windows.Controls;
using ScanToTopo.Core;

namespace ScanToTopo.UI;

/// <summary>
/// The three operations the dialog can return; Audit is also the fallback value in Mode.
/// </summary>
public enum ParameterManagerMode { Audit, RenameBulk, CopyValue }

public class ParameterManagerForm : Window
{
    /// <summary>
    /// Declared with null! and assigned in the constructor, so they are set before Mode can be
    /// read.
    /// </summary>
    private RadioButton _auditRadio = null!;
    private RadioButton _renameRadio = null!;
    private RadioButton _copyRadio = null!;

    /// <summary>
    /// Rename is checked first, then copy, and Audit is the fallback. Audit is therefore returned
    /// both when its own radio is checked and when neither of the other two is.
    /// </summary>
    public ParameterManagerMode Mode =>
        _renameRadio.IsChecked == true ? ParameterManagerMode.RenameBulk
        : _copyRadio.IsChecked == true ? ParameterManagerMode.CopyValue
        : ParameterManagerMode.Audit;

    public ParameterManagerForm()
    {
        Title = "MelmeTra — " + Localization.T("parammanager.title");
        SizeToContent = SizeToContent.Height;
        Width = 460;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.ApplyWindowDefaults(this);

        var root = new DockPanel();

        var header = Theme.BuildHeader(Localization.T("parammanager.title"), Localization.T("parammanager.subtitle"));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var body = new StackPanel { Margin = new Thickness(20) };
        _auditRadio = BuildOptionCard(Localization.T("parammanager.audit"), Localization.T("parammanager.audit.desc"), isChecked: true);
        body.Children.Add(WrapCard(_auditRadio));
        // An empty fixed-height border serves as a 10-unit gap between cards.
        body.Children.Add(new Border { Height = 10 });

        _renameRadio = BuildOptionCard(Localization.T("parammanager.rename"), Localization.T("parammanager.rename.desc"), isChecked: false);
        body.Children.Add(WrapCard(_renameRadio));
        body.Children.Add(new Border { Height = 10 });

        _copyRadio = BuildOptionCard(Localization.T("parammanager.copyvalue"), Localization.T("parammanager.copyvalue.desc"), isChecked: false);
        body.Children.Add(WrapCard(_copyRadio));

        DockPanel.SetDock(body, Dock.Top);
        root.Children.Add(body);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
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

        var btnOk = new Button { Content = Localization.T("parammanager.continue"), Style = Theme.PrimaryButtonStyle };
        // Continue does no validation; Mode returns Audit whenever no other radio is checked.
        btnOk.Click += (s, e) => { DialogResult = true; Close(); };

        actions.Children.Add(btnCancel);
        actions.Children.Add(btnOk);
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);

        Content = root;
    }

    /// <summary>
    /// The whole title-and-description panel is the radio's content, so clicking the text selects
    /// the option. The shared GroupName keeps the three radios mutually exclusive, and top
    /// alignment keeps the bullet beside the title rather than centred on both lines.
    /// </summary>
    private static RadioButton BuildOptionCard(string title, string description, bool isChecked)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = Theme.NavyBrush
        });
        content.Children.Add(new TextBlock
        {
            Text = description,
            FontSize = 11,
            Foreground = Theme.TextGrayBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0)
        });

        var radio = new RadioButton
        {
            Content = content,
            IsChecked = isChecked,
            GroupName = "ParamManagerMode",
            VerticalContentAlignment = VerticalAlignment.Top
        };
        return radio;
    }

    /// <summary>
    /// Only the border goes into the layout; the radio inside it stays reachable through the fields
    /// that Mode reads.
    /// </summary>
    private static Border WrapCard(RadioButton radio)
    {
        return new Border
        {
            Background = Theme.WhiteBrush,
            BorderBrush = Theme.BorderGrayBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = radio
        };
    }
}
