using System.Diagnostics;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ScanToTopo.Commands
{
    /// <summary>Opens the help page embedded in the assembly in the default browser.</summary>
    [Transaction(TransactionMode.Manual)]
    public class OpenHelpCommand : IExternalCommand
    {
        public const string HelpResourceName = "ScanToTopo.Resources.help.html";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                string? path = WriteHelpPage();
                if (path == null)
                {
                    TaskDialog.Show("MelmeTra", Localization.T("help.notfound"));
                    return Result.Failed;
                }
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("MelmeTra", Localization.F("help.error", ex.Message));
                return Result.Failed;
            }
        }

        /// <summary>Writes the embedded page to the temporary folder; null when the resource is missing.</summary>
        public static string? WriteHelpPage()
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(HelpResourceName);
            if (stream == null) return null;
            string path = Path.Combine(Path.GetTempPath(), "ScanToTopo_Aide.html");
            using (var file = File.Create(path)) stream.CopyTo(file);
            return path;
        }
    }
}
