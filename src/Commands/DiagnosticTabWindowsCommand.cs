using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ScanToTopo.Commands
{
    /// <summary>
    /// Read-only dump of Revit's window structure (Win32 child windows, WPF visual tree, UI
    /// Automation tree) to a text file, to prepare the colouring of document tabs. Windows only.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class DiagnosticTabWindowsCommand : IExternalCommand
    {
        /// <summary>Bounds the tree walks, so a very deep or cyclic tree cannot run forever.</summary>
        private const int MaxDepth = 60;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                IntPtr handle = commandData.Application.MainWindowHandle;
                if (handle == IntPtr.Zero)
                {
                    TaskDialog.Show("MelmeTra", Localization.T("diagnostic.nohandle"));
                    return Result.Failed;
                }

                var lines = new List<string>();
                DumpChildWindows(handle, lines);
                DumpWpfTree(handle, lines);
                DumpAutomationTree(handle, lines);

                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    $"MelmeTra_Diagnostic_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                File.WriteAllLines(path, lines, Encoding.UTF8);

                TaskDialog.Show("MelmeTra", Localization.F("diagnostic.summary", lines.Count) + "\n\n" + path);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("MelmeTra", Localization.F("diagnostic.error", ex.Message));
                return Result.Failed;
            }
        }

        private static void DumpChildWindows(IntPtr mainHandle, List<string> lines)
        {
            EnumChildWindows(mainHandle, (hWnd, _) =>
            {
                var cls = new StringBuilder(256);
                var text = new StringBuilder(512);
                GetClassName(hWnd, cls, cls.Capacity);
                GetWindowText(hWnd, text, text.Capacity);
                GetWindowRect(hWnd, out var r);
                lines.Add($"[HWND] 0x{hWnd.ToInt64():X}\tclass={cls}\ttext={text}\trect=({r.Left},{r.Top},{r.Right - r.Left}x{r.Bottom - r.Top})");
                return true;
            }, IntPtr.Zero);
        }

        private static void DumpWpfTree(IntPtr mainHandle, List<string> lines)
        {
            var root = HwndSource.FromHwnd(mainHandle)?.RootVisual;
            if (root != null) WalkVisual(root, 0, lines);
        }

        private static void WalkVisual(DependencyObject node, int depth, List<string> lines)
        {
            string size = node is FrameworkElement fe ? $"\tname={fe.Name}\tsize={fe.ActualWidth:0}x{fe.ActualHeight:0}" : "";
            lines.Add($"[WPF] {new string(' ', depth * 2)}{node.GetType().FullName}{size}");
            if (depth >= MaxDepth) return;
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++) WalkVisual(VisualTreeHelper.GetChild(node, i), depth + 1, lines);
        }

        private static void DumpAutomationTree(IntPtr mainHandle, List<string> lines)
        {
            var main = AutomationElement.FromHandle(mainHandle);
            if (main != null) WalkAutomation(main, TreeWalker.RawViewWalker, 0, lines);
        }

        private static void WalkAutomation(AutomationElement element, TreeWalker walker, int depth, List<string> lines)
        {
            try
            {
                var c = element.Current;
                lines.Add($"[UIA] {new string(' ', depth * 2)}{c.ControlType?.ProgrammaticName}\tclass={c.ClassName}\tname={c.Name}\thelp={c.HelpText}\trect={c.BoundingRectangle}");
            }
            catch (ElementNotAvailableException)
            {
                return;
            }
            if (depth >= MaxDepth) return;
            var child = walker.GetFirstChild(element);
            while (child != null)
            {
                WalkAutomation(child, walker, depth + 1, lines);
                child = walker.GetNextSibling(child);
            }
        }
    }
}
