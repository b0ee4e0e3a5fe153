using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ScanToTopo.UI
{
    /// <summary>
    /// Borderless, topmost, non-activating and click-through window that TabOverlayManager lays
    /// over a document tab it cannot paint directly.
    /// </summary>
    public class TabOverlayWindow : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public TabOverlayWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Focusable = false;
            IsHitTestVisible = false;
            Background = Brushes.Transparent;

            // Clicks go through to the real tab underneath, and the overlay never takes focus.
            SourceInitialized += (s, e) =>
            {
                var handle = new WindowInteropHelper(this).Handle;
                SetWindowLong(handle, GWL_EXSTYLE,
                    GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
            };
        }

        /// <summary>Takes the tab's rectangle in screen pixels, as UI Automation gives it.</summary>
        public void UpdateBounds(double left, double top, double width, double height)
        {
            var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topLeft = fromDevice.Transform(new Point(left, top));
            var size = fromDevice.Transform(new Vector(width, height));
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = size.X;
            Height = size.Y;
        }

        /// <summary>Semi-transparent fill, so the tab's text stays readable.</summary>
        public void UpdateColor(string hex)
        {
            var color = (Color)ColorConverter.ConvertFromString("#" + hex.TrimStart('#'));
            color.A = 0x66;
            Background = new SolidColorBrush(color);
        }
    }
}
