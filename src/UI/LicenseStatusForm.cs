/*
 * Builds a fixed-width window that reports the current licensing state, lets the user switch the
 * interface language, shows the machine identifier and installs a licence file. The constructor
 * computes the state once, in a fixed cascade: an installed licence is checked first, then an app
 * store entitlement, then a trial. The status box's colours and text follow from those flags.
 * Nothing refreshes after construction, and a successful install closes the window, so reopening
 * the form recomputes the status. A language change is stored at once, but the ribbon only picks
 * it up after a restart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ScanToTopo.Core;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace ScanToTopo.UI;

public class LicenseStatusForm : Window
{
    public LicenseStatusForm()
    {
        Title = "MelmeTra — Licence";
        // Height follows the content while the width stays fixed at 460, so wrapped status text
        // makes the window taller instead of wider.
        SizeToContent = SizeToContent.Height;
        Width = 460;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.ApplyWindowDefaults(this);

        var root = new DockPanel();

        var header = Theme.BuildHeader("MelmeTra", "Accelerate your BIM workflow.");
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var body = new StackPanel { Margin = new Thickness(20) };

        // Sélecteur de langue
        var langPanel = new StackPanel { Orientation = WpfOrientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        langPanel.Children.Add(new TextBlock
        {
            Text = Localization.T("about.language") + " : ",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.NavyBrush,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 8, 0)
        });
        var langCombo = new ComboBox { Width = 160, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var code in Localization.AvailableLanguages)
        {
            langCombo.Items.Add(new ComboBoxItem { Content = Localization.LanguageDisplayName(code), Tag = code });
        }
        // Index 0 is the fallback when the stored language code matches none of the listed codes;
        // the loop below overrides it on a match.
        langCombo.SelectedIndex = 0;
        foreach (var item in langCombo.Items)
        {
            if ((string)((ComboBoxItem)item).Tag == Localization.Current)
            {
                langCombo.SelectedItem = item;
                break;
            }
        }
        // The handler is subscribed only after the initial selection is set, so building the list
        // neither stores a language nor shows the restart notice when the window opens.
        langCombo.SelectionChanged += (s, e) =>
        {
            if (langCombo.SelectedItem is ComboBoxItem sel)
            {
                // The new code is saved as soon as the selection changes. The notice is written in
                // both languages because the ribbon keeps its old language until the restart.
                Localization.Current = (string)sel.Tag;
                MessageBox.Show("Ferme et relance Revit pour que le ruban s'affiche dans la nouvelle langue.\n\nClose and restart Revit for the ribbon to show in the new language.",
                    "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        };
        langPanel.Children.Add(langCombo);
        body.Children.Add(langPanel);

        // The flags form a priority chain. A wrong-machine licence beats expiry, a valid licence
        // needs both to be false, and && short-circuiting queries each later source only when
        // every earlier one failed. Example: an expired licence on the right machine gives
        // isExpired true and isValid false, so the entitlement check then runs.
        var info = LicenseValidator.TryGetLicense(out var lic);
        var isWrongMachine = info && lic!.IsWrongMachine;
        var isExpired = info && !isWrongMachine && lic!.IsExpired;
        var isValid = info && !isExpired && !isWrongMachine;
        var isEntitled = !isValid && EntitlementValidator.IsAppStoreEntitled();
        var trialActive = !isValid && !isEntitled && TrialState.IsTrialActive();
        // daysLeft stays 0 unless a trial is active, and the trial query is skipped otherwise.
        var daysLeft = trialActive ? TrialState.DaysRemaining() : 0;

        // Three colour sets are used: one for a valid licence or entitlement, one for an active
        // trial, and one for every other case, including wrong-machine and expired.
        var statusBorder = new Border
        {
            Background = isValid || isEntitled   ? new SolidColorBrush(Color.FromRgb(230, 247, 236))
                       : trialActive             ? new SolidColorBrush(Color.FromRgb(255, 244, 224))
                       :                          new SolidColorBrush(Color.FromRgb(253, 236, 236)),
            BorderBrush = isValid || isEntitled  ? new SolidColorBrush(Color.FromRgb(46, 160, 92))
                       : trialActive             ? new SolidColorBrush(Color.FromRgb(201, 138, 30))
                       :                          new SolidColorBrush(Color.FromRgb(217, 75, 75)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14)
        };
        // Empty when no licence was found or it has no expiry date; the leading newline attaches
        // it below the issued line in the valid-licence text.
        var expiryLine = !string.IsNullOrEmpty(lic?.ExpiryDate)
            ? "\n" + Localization.T("license.expiry") + " : " + lic!.ExpiryDate
            : "";
        // Messages are chosen in the order wrong machine, expired, valid, entitlement, trial, then
        // invalid. The lic! dereferences are only reached when TryGetLicense returned true,
        // because all three of those flags require info.
        statusBorder.Child = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = isValid || isEntitled   ? new SolidColorBrush(Color.FromRgb(30, 107, 60))
                       : trialActive             ? new SolidColorBrush(Color.FromRgb(138, 94, 10))
                       :                          new SolidColorBrush(Color.FromRgb(153, 42, 42)),
            Text = isWrongMachine
                ? Localization.F("license.wrongmachinemsg", lic!.CustomerName)
                : isExpired
                    ? Localization.F("license.expiredmsg", lic!.CustomerName, lic!.ExpiryDate!)
                    : isValid
                        ? $"{Localization.T("license.active")}\n\n{Localization.T("license.holder")} : {lic!.CustomerName}\n{Localization.T("license.type")} : {lic!.LicenseType}\n{Localization.T("license.issued")} : {lic!.IssueDate}{expiryLine}\n{Localization.T("license.reference")} : {lic!.LicenseId}"
                        : isEntitled
                            ? Localization.T("license.appstoreactive")
                            : trialActive
                                ? Localization.F("license.trialactive", daysLeft)
                                : Localization.T("license.invalid")
        };
        body.Children.Add(statusBorder);

        // Machine locking
        var machinePanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        machinePanel.Children.Add(new TextBlock
        {
            Text = Localization.T("license.machineid.label"),
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.NavyBrush,
            Margin = new Thickness(0, 0, 0, 4)
        });
        machinePanel.Children.Add(Theme.HintText(Localization.T("license.machineid.hint")));
        // The box is read-only but still a TextBox, so the user can select and copy the machine
        // identifier.
        var machineBox = new TextBox
        {
            Text = MachineId.GetCurrent(),
            IsReadOnly = true,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(8, 6, 8, 6),
            BorderBrush = Theme.BorderGrayBrush,
            Background = Theme.WhiteBrush
        };
        machinePanel.Children.Add(machineBox);
        body.Children.Add(machinePanel);

        DockPanel.SetDock(body, Dock.Top);
        root.Children.Add(body);

        var actions = new StackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(20, 0, 20, 20)
        };
        var btnActivate = new Button
        {
            Content = Localization.T("license.activatebutton"),
            Style = Theme.SecondaryButtonStyle,
            Margin = new Thickness(0, 0, 8, 0)
        };
        btnActivate.Click += (s, e) => OnActivateClick();

        var btnClose = new Button { Content = Localization.T("common.close"), Style = Theme.PrimaryButtonStyle };
        btnClose.Click += (s, e) => Close();
        actions.Children.Add(btnActivate);
        actions.Children.Add(btnClose);
        // All three parts dock to the top, so they stack in the order they were added.
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);

        Content = root;
    }

    private void OnActivateClick()
    {
        // A Windows Forms file dialog, disposed by the using declaration when the method returns.
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Filter = Localization.T("license.filefilter"),
            Title = Localization.T("license.selectfile")
        };

        // The WPF window's native handle is wrapped so the dialog opens owned by this window;
        // cancelling returns without touching the licence.
        var handle = new WindowInteropHelper(this).Handle;
        if (dialog.ShowDialog(new Win32Window(handle)) != System.Windows.Forms.DialogResult.OK) return;

        try
        {
            // The licence is read again after installing, so the message reflects whether the
            // copied file actually validates.
            LicenseValidator.InstallLicenseFile(dialog.FileName);
            var ok = LicenseValidator.TryGetLicense(out var newLic);
            if (ok)
            {
                MessageBox.Show(Localization.F("license.activated", newLic!.CustomerName),
                    "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(Localization.T("license.notvalid"),
                    "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Reached after either message, so the form closes whether or not the new licence
            // validated.
            Close();
        }
        catch (Exception ex)
        {
            // An install or read failure leaves the window open and shows the exception message to
            // the user.
            MessageBox.Show(Localization.F("license.activatefail", ex.Message),
                "MelmeTra", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
