/*
 * A modeless table of findings for Revit: each column shows one indexed entry of a finding's
 * Columns. A double-click stores the selected finding's element ids on the zoom handler and raises
 * the external event, so Revit runs the zoom in its API context. ShowModeless creates one handler
 * and event per window, sets Revit's main window as owner and shows the window without blocking.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using ScanToTopo.Core;

namespace ScanToTopo.UI;

/// <summary>
/// Modeless results window shared by Model Checker, the clash and the duplicate detectors: one row
/// per finding; a double-click zooms to its elements in Revit through an external event.
/// </summary>
public class FindingsWindow : Window
{
    private readonly ListView _list;
    private readonly ZoomToElementsEventHandler _zoomHandler;
    private readonly ExternalEvent _zoomEvent;

    public FindingsWindow(string title, string subtitle, string[] headers, IList<Finding> findings,
        ZoomToElementsEventHandler zoomHandler, ExternalEvent zoomEvent)
    {
        _zoomHandler = zoomHandler;
        _zoomEvent = zoomEvent;
        Title = "MelmeTra — " + title;
        Width = 820;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.ApplyWindowDefaults(this);

        var root = new DockPanel();
        var header = Theme.BuildHeader(title, subtitle);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var close = new Button
        {
            Content = Localization.T("common.close"),
            Style = Theme.PrimaryButtonStyle,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(20, 10, 20, 20)
        };
        close.Click += (s, e) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        var grid = new GridView();
        // Column c binds to Columns[c], so headers must match the Columns entries in count and
        // order.
        for (int c = 0; c < headers.Length; c++)
        {
            grid.Columns.Add(new GridViewColumn
            {
                Header = headers[c],
                DisplayMemberBinding = new System.Windows.Data.Binding($"Columns[{c}]")
            });
        }
        // Shows the caller's list itself, with no sorting or filtering of its own.
        _list = new ListView { View = grid, ItemsSource = findings, Margin = new Thickness(20, 14, 20, 0) };
        // Any double-click in the list goes through ZoomToSelected, which checks the selection
        // itself.
        _list.MouseDoubleClick += (s, e) => ZoomToSelected();
        root.Children.Add(_list);

        Content = root;
    }

    private void ZoomToSelected()
    {
        // With no row selected, or a finding without elements, the user is only told to pick a
        // row.
        if (!(_list.SelectedItem is Finding finding) || finding.ElementIds.Count == 0)
        {
            MessageBox.Show(Localization.T("common.selectrow"), "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The ids are stored on the handler before Raise, so they are in place when Revit invokes
        // it. A later double-click replaces them.
        _zoomHandler.PendingElementIds = finding.ElementIds;
        _zoomEvent.Raise();
    }

    /// <summary>Opens the window beside Revit, with the zoom event it needs (created in Revit's API context).</summary>
    public static void ShowModeless(UIApplication uiApp, string title, string subtitle, string[] headers, IList<Finding> findings)
    {
        var handler = new ZoomToElementsEventHandler();
        var window = new FindingsWindow(title, subtitle, headers, findings, handler, ExternalEvent.Create(handler));
        // The owner is a Win32 handle, so the window is tied to Revit's main window.
        new System.Windows.Interop.WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
        window.Show();
    }
}
