using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScanToTopo.Core;
using ScanToTopo.UI;

namespace ScanToTopo.Commands
{
    public class ModelCheckReport
    {
        public int Warnings, FarElements, EmptyLevels;
        public readonly List<Finding> Findings = new List<Finding>();
    }

    /// <summary>
    /// Read-only health check: unresolved warnings, physical elements far from the project origin and
    /// levels with no element; CSV, optional BCF, then the results window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ModelCheckerCommand : IExternalCommand
    {
        /// <summary>Beyond any building: an element this far from the project origin has strayed.</summary>
        public const double FarFromOriginMeters = 10_000;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiApp = commandData.Application;
                var doc = uiApp.ActiveUIDocument.Document;
                var report = Analyze(doc);
                string summary = Localization.F("modelchecker.summary", report.Warnings, report.FarElements, report.EmptyLevels);
                ReportFindings(uiApp, "modelchecker", "modelchecker.reportfail", report.Findings, report.Findings.Select(f => f.Columns), summary);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("MelmeTra", Localization.F("modelchecker.error", ex.Message));
                return Result.Failed;
            }
        }

        /// <summary>
        /// The end that Model Checker, the clash and the duplicate detectors share, their texts under
        /// the key prefix given: the CSV report, the optional BCF beside it, the summary, then the
        /// results window.
        /// </summary>
        internal static void ReportFindings(UIApplication uiApp, string keys, string csvFailKey, IList<Finding> findings,
            IEnumerable<IEnumerable<object>> csvRows, string summary)
        {
            string? csvPath = FileDialogs.SaveCsvReport(uiApp.MainWindowHandle, keys + ".csv", "csv." + keys + ".header", csvRows, out var failure);
            if (failure != null) summary += "\n\n" + Localization.F(csvFailKey, failure);
            if (csvPath != null) summary += AskAndExportBcf(uiApp.ActiveUIDocument.Document, findings, csvPath, keys + ".bcffail", keys + ".summary.snapshots");
            TaskDialog.Show("MelmeTra", summary);

            if (findings.Count > 0)
            {
                FindingsWindow.ShowModeless(uiApp, Localization.T(keys + ".results.title"), Localization.F(keys + ".results.subtitle", findings.Count),
                    Localization.T("csv." + keys + ".header").Split(';'), findings);
            }
        }

        /// <summary>
        /// Asks whether to add a BCF file beside the CSV and writes it with the shared export; returns
        /// what the summary gains (the snapshot note, or the failure).
        /// </summary>
        private static string AskAndExportBcf(Document doc, IList<Finding> findings, string csvPath, string failKey, string snapshotsKey)
        {
            if (findings.Count == 0) return "";
            var answer = TaskDialog.Show("MelmeTra", Localization.T("Exporter aussi un fichier BCF (pour zoomer sur les éléments concernés) ?"),
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);
            if (answer != TaskDialogResult.Yes) return "";
            try
            {
                FindingsBcfExport.Export(doc, findings, Path.ChangeExtension(csvPath, ".bcf"));
                return findings.Count > FindingsBcfExport.SnapshotCap ? Localization.F(snapshotsKey, FindingsBcfExport.SnapshotCap) : "";
            }
            catch (Exception ex)
            {
                return "\n\n" + Localization.F(failKey, ex.Message);
            }
        }

        public static ModelCheckReport Analyze(Document doc)
        {
            var report = new ModelCheckReport();
            void Add(string type, string title, string description, List<ElementId> ids)
                => report.Findings.Add(new Finding
                {
                    Title = type + " — " + title,
                    Description = description,
                    ElementIds = ids,
                    Columns = new[] { type, description, string.Join(",", ids.Select(ElementIdCompat.ToLong)) },
                });

            foreach (var warning in doc.GetWarnings())
            {
                report.Warnings++;
                string text = warning.GetDescriptionText();
                Add(Localization.T("Avertissement"), text, text, warning.GetFailingElements().ToList());
            }

            double farFeet = UnitUtils.ConvertToInternalUnits(FarFromOriginMeters, UnitTypeId.Meters);
            foreach (var e in IfcClassification.GetPhysicalElements(doc))
            {
                var box = e.get_BoundingBox(null);
                if (box == null) continue;
                double distance = ((box.Min + box.Max) * 0.5).GetLength();
                if (distance <= farFeet) continue;
                report.FarElements++;
                Add(Localization.T("Élément éloigné"), e.Name,
                    $"{e.Category.Name} « {e.Name} » : {UnitUtils.ConvertFromInternalUnits(distance, UnitTypeId.Meters) / 1000:0.0} km de l'origine du projet",
                    new List<ElementId> { e.Id });
            }

            var usedLevels = new HashSet<ElementId>(new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => !(e is View) && !(e is Level)).Select(e => e.LevelId));
            foreach (var level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
            {
                if (usedLevels.Contains(level.Id)) continue;
                report.EmptyLevels++;
                Add(Localization.T("Niveau vide"), level.Name, $"Niveau « {level.Name} » : aucun élément rattaché", new List<ElementId> { level.Id });
            }
            return report;
        }
    }
}
