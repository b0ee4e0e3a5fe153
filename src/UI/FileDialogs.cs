using ScanToTopo.Core;

namespace ScanToTopo.UI
{
    /// <summary>Windows Forms file dialogs owned by Revit's main window, as LicenseStatusForm does.</summary>
    public static class FileDialogs
    {
        public const string CsvFilter = "CSV (*.csv)|*.csv";
        public const string ExcelFilter = "Excel (*.xlsx)|*.xlsx";
        public const string BcfFilter = "BCF (*.bcf)|*.bcf";

        /// <summary>The chosen path, or null when the user cancels.</summary>
        public static string? AskSavePath(IntPtr owner, string fileName, string filter)
        {
            using var dialog = new System.Windows.Forms.SaveFileDialog { FileName = fileName, Filter = filter, OverwritePrompt = true };
            return dialog.ShowDialog(new Win32Window(owner)) == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
        }

        /// <summary>
        /// Asks where to save a CSV report and writes it: the path written, or null when the user
        /// cancels or the writing fails (failure then holds the reason).
        /// </summary>
        public static string? SaveCsvReport(IntPtr owner, string fileName, string headerKey, IEnumerable<IEnumerable<object>> rows, out string? failure)
        {
            failure = null;
            string? path = AskSavePath(owner, fileName, CsvFilter);
            if (path == null) return null;
            try
            {
                CsvReport.Write(path, Localization.T(headerKey), rows);
                return path;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return null;
            }
        }

        /// <summary>The chosen path, or null when the user cancels.</summary>
        public static string? AskOpenPath(IntPtr owner, string filter)
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog { Filter = filter, CheckFileExists = true };
            return dialog.ShowDialog(new Win32Window(owner)) == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
        }
    }
}
