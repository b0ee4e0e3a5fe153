/*
 * A dockable pane that lists the open projects from ProjectColorState, one row each, with a colour
 * swatch and the active project marked. The list is rebuilt when the pane loads, when
 * ProjectColorState.Changed fires and after a colour is applied. Each row's context menu offers
 * the palette colours plus a custom colour dialog, and ApplyColor stores the choice, rebuilds the
 * list and refreshes the tab overlays. ProjectColorPaneProvider hands this one pane instance to
 * Revit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScanToTopo.Core;

namespace ScanToTopo.UI
{
    /// <summary>
    /// Dockable pane listing the open projects with their colour; right-click on a project to
    /// change its colour (palette or custom), which the document tabs follow.
    /// </summary>
    public class ProjectColorPane : UserControl
    {
        /// <summary>
        /// The only container. It is emptied and refilled on each RefreshList, so rows hold no
        /// lasting state.
        /// </summary>
        private readonly StackPanel _list = new StackPanel { Margin = new Thickness(8) };

        public ProjectColorPane()
        {
            Background = Theme.BgLightBrush;
            FontFamily = new FontFamily("Segoe UI");
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };

            // Changed is raised from Revit's events; the list is rebuilt on the pane's own dispatcher.
            ProjectColorState.Changed += () => Dispatcher.BeginInvoke(new Action(RefreshList));
            // The first fill happens on Loaded, and again each time the pane is loaded.
            Loaded += (s, e) => RefreshList();
        }

        private void RefreshList()
        {
            // Cleared first so a rebuild never adds rows twice.
            _list.Children.Clear();
            foreach (var (title, hex, isActive) in ProjectColorState.GetOpenProjects())
            {
                var row = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 3, 0, 3),
                    Background = Brushes.Transparent,
                    Tag = title
                };
                row.Children.Add(new Border
                {
                    Width = 16,
                    Height = 16,
                    CornerRadius = new CornerRadius(3),
                    Background = ToBrush(hex),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                row.Children.Add(new TextBlock
                {
                    Text = isActive ? "▶ " + title : title,
                    FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = Theme.NavyBrush,
                    VerticalAlignment = VerticalAlignment.Center
                });
                // Each row gets its own menu, built with that row's title, so a choice applies
                // only to that project.
                row.ContextMenu = BuildColorMenu(title);
                _list.Children.Add(row);
            }
        }

        private ContextMenu BuildColorMenu(string title)
        {
            var menu = new ContextMenu();
            foreach (var (name, hex) in ColorPalette.Colors)
            {
                var item = new MenuItem
                {
                    Header = name,
                    Icon = new Border { Width = 14, Height = 14, Background = ToBrush(hex) }
                };
                // The foreach variable is new on each pass, so each item keeps its own colour.
                item.Click += (s, e) => ApplyColor(title, hex);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var custom = new MenuItem { Header = Localization.T("Couleur personnalisée…") };
            custom.Click += (s, e) =>
            {
                using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
                // A cancelled dialog leaves the colour unchanged.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // Formats six uppercase hex digits RRGGBB with no '#' and drops alpha. For
                // example, R=255, G=128, B=0 gives "FF8000".
                ApplyColor(title, $"{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}");
            };
            menu.Items.Add(custom);
            return menu;
        }

        private void ApplyColor(string title, string hex)
        {
            // The colour is saved before both refreshes, so they run after the store holds the new
            // value.
            ProjectColorStore.SetColor(title, hex);
            RefreshList();
            TabOverlayManager.Refresh();
        }

        private static Brush ToBrush(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex.TrimStart('#')));
    }

    /// <summary>Hands Revit the project pane, docked as a tab behind the Project Browser.</summary>
    public class ProjectColorPaneProvider : Autodesk.Revit.UI.IDockablePaneProvider
    {
        private readonly ProjectColorPane _pane;

        /// <summary>
        /// Revit gets the same pane instance that the add-in keeps and refreshes.
        /// </summary>
        public ProjectColorPaneProvider(ProjectColorPane pane) { _pane = pane; }

        public void SetupDockablePane(Autodesk.Revit.UI.DockablePaneProviderData data)
        {
            data.FrameworkElement = _pane;
            data.InitialState = new Autodesk.Revit.UI.DockablePaneState
            {
                DockPosition = Autodesk.Revit.UI.DockPosition.Tabbed,
                TabBehind = Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.ProjectBrowser
            };
        }
    }
}
