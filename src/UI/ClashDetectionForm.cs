/*
 * A WPF dialog collects clash detection settings: two category groups, an optional preset, a
 * minimum volume, a tolerance, two severity thresholds and a linked-models flag. The constructor
 * builds the whole layout in code and wires up the preset combo and the two buttons. Each category
 * checkbox stores its raw category name in Tag. The preset handler and the GroupACategories and
 * GroupBCategories properties read that Tag back. OnConfirm parses the four text fields with
 * TryParseDouble and writes the public properties only when every field passes, then closes with
 * DialogResult true. Cancel closes with false and leaves the defaults in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ScanToTopo.Core;

namespace ScanToTopo.UI
{
    /// <summary>
    /// Dialog to select clash detection parameters:
    /// discipline category groups, minimum element volume (cm³), element
    /// tolerance (mm), and volume severity thresholds (cm³).
    /// </summary>
    public class ClashDetectionForm : Window
    {
        /// <summary>
        /// Fallback list for the constructor when the caller passes null or an empty list; its
        /// order becomes the checkbox order in both columns. Every one of these twenty names also
        /// has an entry in CategoryKeys, so each shows its localized text.
        /// </summary>
        public static readonly string[] CandidateCategories =
        {
            "OST_Walls",
            "OST_Floors",
            "OST_Roofs",
            "OST_Columns",
            "OST_StructuralColumns",
            "OST_StructuralFraming",
            "OST_StructuralFoundation",
            "OST_Stairs",
            "OST_Doors",
            "OST_Windows",
            "OST_Furniture",
            "OST_DuctCurves",
            "OST_DuctFitting",
            "OST_PipeCurves",
            "OST_PipeFitting",
            "OST_CableTray",
            "OST_Conduit",
            "OST_MechanicalEquipment",
            "OST_ElectricalEquipment",
            "OST_GenericModel"
        };

        /// <summary>
        /// Every category with a cat.* text, in display order; the Quantity Manager, copy-value and
        /// duplicate windows offer those of them present in the project.
        /// </summary>
        internal static readonly Dictionary<string, string> CategoryKeys = new()
        {
            { "OST_Walls", "cat.walls" },
            { "OST_Floors", "cat.floors" },
            { "OST_Roofs", "cat.roofs" },
            { "OST_Columns", "cat.columns" },
            { "OST_StructuralColumns", "cat.structcolumns" },
            { "OST_StructuralFraming", "cat.framing" },
            { "OST_StructuralFoundation", "cat.foundation" },
            { "OST_Stairs", "cat.stairs" },
            { "OST_Doors", "cat.doors" },
            { "OST_Windows", "cat.windows" },
            { "OST_Furniture", "cat.furniture" },
            { "OST_DuctCurves", "cat.ductcurves" },
            { "OST_DuctFitting", "cat.ductfitting" },
            { "OST_PipeCurves", "cat.pipecurves" },
            { "OST_PipeFitting", "cat.pipefitting" },
            { "OST_CableTray", "cat.cabletray" },
            { "OST_Conduit", "cat.conduit" },
            { "OST_MechanicalEquipment", "cat.mechequip" },
            { "OST_ElectricalEquipment", "cat.elecequip" },
            { "OST_GenericModel", "cat.genericmodel" },
            { "OST_FurnitureSystems", "cat.furnituresystems" },
            { "OST_Casework", "cat.casework" },
            { "OST_SpecialtyEquipment", "cat.specialtyequip" },
            { "OST_ElectricalFixtures", "cat.elecfixtures" },
            { "OST_LightingFixtures", "cat.lightingfixtures" },
            { "OST_PlumbingFixtures", "cat.plumbingfixtures" },
        };

        /// <summary>A category's cat.* text, else its name without the OST_ prefix.</summary>
        internal static string CategoryLabel(string builtInCategoryName)
            => CategoryKeys.TryGetValue(builtInCategoryName, out var key) ? Localization.T(key) : builtInCategoryName.Replace("OST_", "");

        /// <summary>
        /// Each key is a localization key shown in the combo and also the lookup key used by the
        /// selection handler; A sets the group A checkboxes and B the group B ones. A preset
        /// category missing from the available list has no checkbox, so it is simply not ticked.
        /// </summary>
        private static readonly Dictionary<string, (string[] A, string[] B)> Presets = new()
        {
            {
                "preset.structmep",
                (
                    new[] { "OST_StructuralColumns", "OST_StructuralFraming", "OST_StructuralFoundation", "OST_Columns", "OST_Floors", "OST_Walls" },
                    new[] { "OST_DuctCurves", "OST_DuctFitting", "OST_PipeCurves", "OST_PipeFitting", "OST_CableTray", "OST_Conduit" }
                )
            },
            {
                "preset.archstruct",
                (
                    new[] { "OST_Walls", "OST_Floors", "OST_Roofs", "OST_Doors", "OST_Windows" },
                    new[] { "OST_StructuralColumns", "OST_StructuralFraming", "OST_StructuralFoundation", "OST_Columns" }
                )
            },
            {
                "preset.mepmep",
                (
                    new[] { "OST_DuctCurves", "OST_DuctFitting" },
                    new[] { "OST_PipeCurves", "OST_PipeFitting", "OST_CableTray", "OST_Conduit" }
                )
            },
        };

        /// <summary>
        /// Holds the caller's list reference itself when it is non-empty, otherwise a new copy of
        /// CandidateCategories; both columns are built from it.
        /// </summary>
        private readonly List<string> _availableCategories;
        /// <summary>
        /// Filled by BuildCategoryColumn in display order; the group B list is built from the same
        /// categories, so both lists line up entry for entry.
        /// </summary>
        private readonly List<CheckBox> _groupACheckboxes = new();
        private readonly List<CheckBox> _groupBCheckboxes = new();
        /// <summary>
        /// The null! initializers only satisfy nullable analysis; the constructor assigns every one
        /// of these controls before the window can be shown.
        /// </summary>
        private System.Windows.Controls.TextBox _minVolumeInput = null!;
        private System.Windows.Controls.TextBox _toleranceInput = null!;
        private System.Windows.Controls.TextBox _majorThresholdInput = null!;
        private System.Windows.Controls.TextBox _criticalThresholdInput = null!;
        private CheckBox _includeLinksCheckbox = null!;
        private System.Windows.Controls.ComboBox _presetCombo = null!;

        /// <summary>
        /// Recomputed from the live checkbox states on every read, so it is empty when nothing is
        /// ticked. A category ticked in both columns appears in both group lists.
        /// </summary>
        public List<string> GroupACategories =>
            _groupACheckboxes.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();

        public List<string> GroupBCategories =>
            _groupBCheckboxes.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();

        /// <summary>
        /// These defaults match the initial text box contents ("5", "0", "100", "1000") and remain
        /// in effect when the dialog is cancelled.
        /// </summary>
        public double MinVolumeCm3 { get; private set; } = 5.0;
        public double ToleranceMm { get; private set; }
        public double MajorThresholdCm3 { get; private set; } = 100.0;
        public double CriticalThresholdCm3 { get; private set; } = 1000.0;
        public bool IncludeLinkedModels { get; private set; }

        public ClashDetectionForm(List<string>? availableCategories = null)
        {
            // The property pattern is false for null and for Count 0; for example, passing an
            // empty list yields all twenty candidate categories.
            _availableCategories = availableCategories is { Count: > 0 }
                ? availableCategories
                : new List<string>(CandidateCategories);

            Title = "MelmeTra — " + Localization.T("clash.title");
            Width = 560;
            Height = 760;
            MinWidth = 480;
            MinHeight = 500;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            ResizeMode = System.Windows.ResizeMode.CanResize;
            // Window defaults are applied before the content is built, so the controls created
            // below inherit them.
            Theme.ApplyWindowDefaults(this);

            // Root layout
            var root = new Grid();
            // Seven rows, indexed 0 to 6 by the Grid.SetRow calls below. Only the category row is
            // star-sized, so it takes any extra height on resize and its scroll viewers handle
            // long lists.
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });      // Header
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });      // Preset
            root.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); // Category columns
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });      // Volume parameters
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });      // Thresholds
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });      // Include Link Models Checkbox
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });      // Action buttons

            // Header
            var header = Theme.BuildHeader(Localization.T("clash.title"), Localization.T("clash.subtitle"));
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // Preset selector
            var presetRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(20, 12, 20, 0)
            };
            presetRow.Children.Add(new TextBlock
            {
                Text = Localization.T("clash.preset"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });
            // Item order matters: index 0 means no preset, and indexes 1 to 3 must follow the
            // presetKeys order inside PresetCombo_SelectionChanged.
            _presetCombo = new System.Windows.Controls.ComboBox { Width = 260 };
            _presetCombo.Items.Add(Localization.T("clash.preset.none"));
            _presetCombo.Items.Add(Localization.T("preset.structmep"));
            _presetCombo.Items.Add(Localization.T("preset.archstruct"));
            _presetCombo.Items.Add(Localization.T("preset.mepmep"));
            // The index is set before the handler is attached, so no preset logic runs during
            // construction.
            _presetCombo.SelectedIndex = 0;
            _presetCombo.SelectionChanged += PresetCombo_SelectionChanged;
            presetRow.Children.Add(_presetCombo);
            Grid.SetRow(presetRow, 1);
            root.Children.Add(presetRow);

            // Category selection: two side-by-side columns
            var categoryGrid = new Grid { Margin = new Thickness(20, 15, 20, 0) };
            // The middle 16-pixel column is only a gap; the group columns sit in columns 0 and 2
            // and share the remaining width equally.
            categoryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            categoryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(16) });
            categoryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            // Both columns receive the same category list, so group A and group B offer the same
            // choices in the same order.
            var colA = BuildCategoryColumn(Localization.T("clash.groupa"), _groupACheckboxes, _availableCategories);
            Grid.SetColumn(colA, 0);
            categoryGrid.Children.Add(colA);

            var colB = BuildCategoryColumn(Localization.T("clash.groupb"), _groupBCheckboxes, _availableCategories);
            Grid.SetColumn(colB, 2);
            categoryGrid.Children.Add(colB);

            Grid.SetRow(categoryGrid, 2);
            root.Children.Add(categoryGrid);

            // Volume parameters section
            var volumeGrid = new Grid { Margin = new Thickness(20, 14, 20, 0) };
            volumeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            volumeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(16) });
            volumeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            // Min volume input
            var volumePanel = new StackPanel();
            volumePanel.Children.Add(Theme.SectionLabel(Localization.T("clash.minvolume")));
            volumePanel.Children.Add(Theme.HintText(Localization.T("clash.minvolume.hint")));
            // The initial text "5" equals the MinVolumeCm3 default; change the two together.
            _minVolumeInput = new TextBox
            {
                Text = "5",
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 100,
                BorderBrush = Theme.BorderGrayBrush
            };
            volumePanel.Children.Add(_minVolumeInput);
            Grid.SetColumn(volumePanel, 0);
            volumeGrid.Children.Add(volumePanel);

            // Tolerance input
            var tolerancePanel = new StackPanel();
            tolerancePanel.Children.Add(Theme.SectionLabel(Localization.T("clash.tolerance")));
            tolerancePanel.Children.Add(Theme.HintText(Localization.T("clash.tolerance.hint")));
            // The initial text "0" equals the implicit zero default of ToleranceMm.
            _toleranceInput = new TextBox
            {
                Text = "0",
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 100,
                BorderBrush = Theme.BorderGrayBrush
            };
            tolerancePanel.Children.Add(_toleranceInput);
            Grid.SetColumn(tolerancePanel, 2);
            volumeGrid.Children.Add(tolerancePanel);

            Grid.SetRow(volumeGrid, 3);
            root.Children.Add(volumeGrid);

            // Threshold fields
            var thresholdGrid = new Grid { Margin = new Thickness(20, 14, 20, 0) };
            thresholdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            thresholdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(16) });
            thresholdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var majorPanel = new StackPanel();
            majorPanel.Children.Add(Theme.SectionLabel(Localization.T("clash.majorthreshold")));
            // The initial texts "100" and "1000" mirror MajorThresholdCm3 and
            // CriticalThresholdCm3.
            _majorThresholdInput = new TextBox
            {
                Text = "100",
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 100,
                BorderBrush = Theme.BorderGrayBrush
            };
            majorPanel.Children.Add(_majorThresholdInput);
            Grid.SetColumn(majorPanel, 0);
            thresholdGrid.Children.Add(majorPanel);

            var criticalPanel = new StackPanel();
            criticalPanel.Children.Add(Theme.SectionLabel(Localization.T("clash.criticalthreshold")));
            _criticalThresholdInput = new TextBox
            {
                Text = "1000",
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 100,
                BorderBrush = Theme.BorderGrayBrush
            };
            criticalPanel.Children.Add(_criticalThresholdInput);
            Grid.SetColumn(criticalPanel, 2);
            thresholdGrid.Children.Add(criticalPanel);

            Grid.SetRow(thresholdGrid, 4);
            root.Children.Add(thresholdGrid);

            // Include link models checkbox
            _includeLinksCheckbox = new CheckBox
            {
                Content = Localization.T("clash.includelinks"),
                Margin = new Thickness(20, 16, 20, 0)
            };
            Grid.SetRow(_includeLinksCheckbox, 5);
            root.Children.Add(_includeLinksCheckbox);

            // Action buttons
            var btnPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(20, 14, 20, 20)
            };

            var cancelBtn = new Button
            {
                Content = Localization.T("common.cancel"),
                Style = Theme.SecondaryButtonStyle,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // WPF only accepts DialogResult on a window opened with ShowDialog, so the caller must
            // open this dialog that way.
            cancelBtn.Click += (s, e) =>
            {
                DialogResult = false;
                Close();
            };

            var okBtn = new Button
            {
                Content = Localization.T("clash.launch"),
                Style = Theme.PrimaryButtonStyle
            };
            // OnConfirm keeps the window open and shows a warning when a field is invalid, so OK
            // can be pressed again after a correction.
            okBtn.Click += (s, e) => OnConfirm();

            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(okBtn);

            Grid.SetRow(btnPanel, 6);
            root.Children.Add(btnPanel);

            Content = root;
        }

        /// <summary>Builds a header + scrollable checkbox list for one group column.</summary>
        private static Grid BuildCategoryColumn(
            string title,
            List<CheckBox> targetList,
            List<string> categories)
        {
            // Auto row for the title and a star row for the scrollable list, so the list fills
            // whatever height the outer category row gives it.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var titleLabel = Theme.SectionLabel(title);
            Grid.SetRow(titleLabel, 0);
            grid.Children.Add(titleLabel);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 4, 0, 0)
            };

            var border = new Border
            {
                Background = Theme.WhiteBrush,
                BorderBrush = Theme.BorderGrayBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(6),
                Padding = new Thickness(8)
            };

            var panel = new StackPanel();
            foreach (var cat in categories)
            {
                // Same fallback as CategoryLabel: a mapped name shows its localized cat.* text,
                // while an unmapped "OST_Topography" shows "Topography". Replace removes every
                // "OST_" occurrence, not just a leading one.
                string display = CategoryKeys.TryGetValue(cat, out var catKey)
                    ? Localization.T(catKey)
                    : cat.Replace("OST_", "");

                // Tag keeps the raw built-in category name, which the group properties and the
                // preset handler cast back to string.
                var cb = new CheckBox
                {
                    Content = display,
                    Tag = cat,
                    Margin = new Thickness(0, 3, 0, 3)
                };
                // Appending here is what makes the target list's order match the on-screen order.
                targetList.Add(cb);
                panel.Children.Add(cb);
            }

            border.Child = panel;
            scroll.Content = border;
            Grid.SetRow(scroll, 1);
            grid.Children.Add(scroll);

            return grid;
        }

        private void PresetCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var index = _presetCombo.SelectedIndex;
            // Index 0 is the no-preset entry and -1 means no selection; both leave the checkboxes
            // as they are. Going back to the no-preset entry after a preset therefore keeps the
            // preset's ticks.
            if (index <= 0) return; // "None" — keep current checkbox states

            // Position in this array equals combo index minus one; for example, index 2 selects
            // "preset.archstruct".
            var presetKeys = new[] { "preset.structmep", "preset.archstruct", "preset.mepmep" };
            // The lookup result is checked so that a key missing from Presets leaves the
            // checkboxes untouched.
            if (!Presets.TryGetValue(presetKeys[index - 1], out var preset)) return;

            // Every checkbox is set explicitly to true or false, so manual ticks in either column
            // are replaced. With the default list, "preset.structmep" ticks six categories in each
            // group.
            foreach (var cb in _groupACheckboxes)
                cb.IsChecked = preset.A.Contains((string)cb.Tag);
            foreach (var cb in _groupBCheckboxes)
                cb.IsChecked = preset.B.Contains((string)cb.Tag);
        }

        private void OnConfirm()
        {
            // The minimum volume fails only when it does not parse. Empty text fails both culture
            // attempts in TryParseDouble and so shows this warning.
            if (!TryParseDouble(_minVolumeInput.Text, out var volume))
            {
                System.Windows.MessageBox.Show(
                    Localization.T("common.invalidvolume"),
                    "MelmeTra",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The || short-circuits: "-1" parses but is rejected by the sign check, and "abc"
            // never reaches it.
            if (!TryParseDouble(_toleranceInput.Text, out var tolerance) || tolerance < 0)
            {
                System.Windows.MessageBox.Show(
                    Localization.T("clash.invalidtolerance"),
                    "MelmeTra",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // If the major value fails, the critical value is never parsed; one shared message
            // covers both fields.
            if (!TryParseDouble(_majorThresholdInput.Text, out var majorThr) ||
                !TryParseDouble(_criticalThresholdInput.Text, out var criticalThr))
            {
                System.Windows.MessageBox.Show(
                    Localization.T("clash.invalidthreshold"),
                    "MelmeTra",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The properties are assigned only after every check has passed, so a rejected confirm
            // leaves the previous values untouched.
            MinVolumeCm3 = volume;
            ToleranceMm = tolerance;
            MajorThresholdCm3 = majorThr;
            CriticalThresholdCm3 = criticalThr;
            IncludeLinkedModels = _includeLinksCheckbox.IsChecked == true;
            // Setting DialogResult to true is what ShowDialog returns to the caller, which then
            // reads the properties above.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The current culture first, so "3,5" reads 3.5 on a French system; then the invariant one. No
        /// group separator, so "0.5" on a German system is not read as 5.
        /// </summary>
        internal static bool TryParseDouble(string text, out double value)
        {
            // NumberStyles.Float allows surrounding whitespace, a leading sign, a decimal point
            // and an exponent, but not group separators. On an English system, "3,5" fails here
            // and again with the invariant culture, so the method returns false with value left at
            // 0.
            if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out value))
                return true;
            // The invariant culture uses "." as its decimal point, so "3.5" typed on a French
            // system fails the first parse but succeeds here.
            if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value))
                return true;
            return false;
        }
    }
}
