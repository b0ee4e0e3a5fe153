/*
 * Shows a small fixed-size modal window offering three buttons: open an existing BCF file, create
 * a new one, or cancel. Each button stores the matching BcfChoiceResult in Choice, sets
 * DialogResult and closes the window, so a caller reads Choice after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using ScanToTopo.Core;

namespace ScanToTopo.UI
{
    public enum BcfChoiceResult { OpenExisting, CreateNew, Cancelled }

    /// <summary>
    /// Asks what to do with a BCF file: open an existing one or create a new one.
    /// </summary>
    public class BcfChoiceForm : Window
    {
        /// <summary>
        /// Choice starts at the enum's first value, OpenExisting; only the cancel button sets
        /// Cancelled, so DialogResult is what tells a real choice apart from closing the window by
        /// its title bar.
        /// </summary>
        public BcfChoiceResult Choice { get; private set; }

        public BcfChoiceForm()
        {
            Title = "BimSwift — " + Localization.T("bcf.title");
            Width = 420;
            Height = 340;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Theme.ApplyWindowDefaults(this);

            var root = new StackPanel();
            root.Children.Add(Theme.BuildHeader(Localization.T("bcf.title"), Localization.T("bcf.whattodo")));

            var body = new StackPanel { Margin = new Thickness(20, 16, 20, 20) };

            var openButton = BuildActionButton(Localization.T("bcf.openexisting"));
            // Choice is set before DialogResult, so the value is already in place when ShowDialog
            // returns to the caller.
            openButton.Click += (s, e) => { Choice = BcfChoiceResult.OpenExisting; DialogResult = true; Close(); };
            body.Children.Add(openButton);

            // An empty Border of fixed height serves only as vertical spacing between the buttons.
            body.Children.Add(new Border { Height = 10 });

            var createButton = BuildActionButton(Localization.T("bcf.createnew"));
            createButton.Click += (s, e) => { Choice = BcfChoiceResult.CreateNew; DialogResult = true; Close(); };
            body.Children.Add(createButton);

            body.Children.Add(new Border { Height = 16 });

            var cancelButton = new Button
            {
                Content = Localization.T("common.cancel"),
                Style = Theme.SecondaryButtonStyle,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            cancelButton.Click += (s, e) => { Choice = BcfChoiceResult.Cancelled; DialogResult = false; Close(); };
            body.Children.Add(cancelButton);

            root.Children.Add(body);
            Content = root;
        }

        /// <summary>
        /// Both action buttons share this builder, which gives them the secondary style, an arrow
        /// prefix and left-aligned content with larger padding and font.
        /// </summary>
        private static Button BuildActionButton(string text)
        {
            return new Button
            {
                Content = "→  " + text,
                Style = Theme.SecondaryButtonStyle,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 12, 14, 12),
                FontSize = 14
            };
        }
    }
}
