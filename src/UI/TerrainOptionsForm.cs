/*
 * A modal dialog that asks for two positive values in metres: the analysis cell size and the noise
 * threshold. Both boxes are prefilled from GroundDetectionOptions defaults, divided by
 * FeetPerMeter to show metres. Confirming parses each box with ClashDetectionForm.TryParseDouble
 * and requires a value above zero. The metre values are then exposed through the two properties,
 * and the dialog returns true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ScanToTopo.Core;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace ScanToTopo.UI;

/// <summary>Asks the analysis cell size and the noise threshold, in metres.</summary>
public class TerrainOptionsForm : Window
{
    /// <summary>Feet in one metre, as GroundDetectionOptions.FromMeters uses.</summary>
    private const double FeetPerMeter = 3.28083989501;

    private readonly TextBox _cellSizeBox;
    private readonly TextBox _outlierBox;

    /// <summary>
    /// In metres. Set only by a valid confirm, so both stay 0 after Cancel.
    /// </summary>
    public double CellSizeMeters { get; private set; }
    public double OutlierThresholdMeters { get; private set; }

    public TerrainOptionsForm()
    {
        Title = "MelmeTra — " + Localization.T("terrain.title");
        SizeToContent = SizeToContent.Height;
        Width = 440;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.ApplyWindowDefaults(this);

        var root = new DockPanel();
        var header = Theme.BuildHeader(Localization.T("terrain.title"), Localization.T("terrain.subtitle"));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Prefilled with the detector's defaults, converted back to metres (1 m, 0.5 m).
        var defaults = new GroundDetectionOptions();
        var body = new StackPanel { Margin = new Thickness(20) };
        // The default is held in feet. Dividing by FeetPerMeter gives metres for display.
        _cellSizeBox = AddField(body, "terrain.cellsize", "terrain.cellsize.hint", defaults.CellSize / FeetPerMeter);
        _outlierBox = AddField(body, "terrain.outlier", "terrain.outlier.hint", defaults.OutlierThreshold / FeetPerMeter);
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
        var btnLaunch = new Button { Content = Localization.T("terrain.launch"), Style = Theme.PrimaryButtonStyle };
        btnLaunch.Click += (s, e) => OnConfirm();
        actions.Children.Add(btnCancel);
        actions.Children.Add(btnLaunch);
        // Header, fields and buttons stack from the top, and the window height follows them.
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);

        Content = root;
    }

    private static TextBox AddField(StackPanel body, string labelKey, string hintKey, double value)
    {
        body.Children.Add(Theme.SectionLabel(Localization.T(labelKey)));
        body.Children.Add(Theme.HintText(Localization.T(hintKey)));
        var box = new TextBox
        {
            Text = value.ToString("0.##", CultureInfo.CurrentCulture),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 6, 0, 14),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Width = 100,
            BorderBrush = Theme.BorderGrayBrush
        };
        body.Children.Add(box);
        return box;
    }

    private void OnConfirm()
    {
        // The cell size is checked first, so when both boxes are wrong only its message appears.
        if (!TryParsePositive(_cellSizeBox.Text, out var cellSize))
        {
            MessageBox.Show(Localization.T("common.invalidcellsize"), "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!TryParsePositive(_outlierBox.Text, out var outlier))
        {
            MessageBox.Show(Localization.T("common.invalidoutlier"), "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Both values are stored only after both checks pass.
        CellSizeMeters = cellSize;
        OutlierThresholdMeters = outlier;
        DialogResult = true;
        Close();
    }

    private static bool TryParsePositive(string text, out double value)
        => ClashDetectionForm.TryParseDouble(text, out value) && value > 0;
}
