using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScanToTopo.Core;
using ScanToTopo.UI;

namespace ScanToTopo.Commands
{
    public class PropertySetCheckReport
    {
        public int Elements, Filled, Empty, Absent, WithoutTable;
        public readonly List<object[]> Rows = new List<object[]>();
    }

    /// <summary>Read-only check of the common IFC properties of a few well-established classes.</summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CheckIfcPropertySetsCommand : IExternalCommand
    {
        /// <summary>The common properties checked per IFC class; other classes have no table.</summary>
        public static readonly Dictionary<string, string[]> CommonProperties = new Dictionary<string, string[]>
        {
            ["IfcWall"] = new[] { "IsExternal", "LoadBearing", "FireRating" },
            ["IfcDoor"] = new[] { "IsExternal", "FireRating" },
            ["IfcSlab"] = new[] { "IsExternal", "LoadBearing", "FireRating" },
            ["IfcColumn"] = new[] { "IsExternal", "LoadBearing", "FireRating" },
            ["IfcBeam"] = new[] { "IsExternal", "LoadBearing", "FireRating" },
            ["IfcRoof"] = new[] { "IsExternal", "FireRating" },
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiApp = commandData.Application;
                var report = Check(uiApp.ActiveUIDocument.Document);
                string summary = Localization.F("pset.summary", report.Elements, report.Filled, report.Empty, report.Absent, report.WithoutTable);

                FileDialogs.SaveCsvReport(uiApp.MainWindowHandle, "VerificationPropertySets.csv", "csv.pset.header", report.Rows, out var failure);
                if (failure != null) summary += "\n\n" + Localization.F("pset.csvfail", failure);
                TaskDialog.Show("MelmeTra", summary);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// For each physical element, its IFC class (the exported one, else the recommended one) and,
        /// where the class has a table, each property found on the instance, then on its type.
        /// </summary>
        public static PropertySetCheckReport Check(Document doc)
        {
            var report = new PropertySetCheckReport();
            foreach (var element in IfcClassification.GetPhysicalElements(doc))
            {
                report.Elements++;
                var type = IfcClassification.TypeOf(element);
                string ifcClass = IfcClassification.EffectiveValue(
                    IfcClassification.FindExportParameter(element), IfcClassification.FindExportParameter(type));
                if (ifcClass.Length == 0) ifcClass = IfcClassification.RecommendedClass(element);

                long id = ElementIdCompat.ToLong(element.Id);
                if (!CommonProperties.TryGetValue(ifcClass, out var properties))
                {
                    report.WithoutTable++;
                    report.Rows.Add(new object[] { id, element.Category.Name, ifcClass, "", Localization.T("Sans table de vérification") });
                    continue;
                }

                foreach (var name in properties)
                {
                    var onInstance = element.LookupParameter(name);
                    var onType = type?.LookupParameter(name);
                    string status;
                    if (ParameterExcel.IsFilled(onInstance) || ParameterExcel.IsFilled(onType)) { report.Filled++; status = Localization.T("Renseignée"); }
                    else if (onInstance != null || onType != null) { report.Empty++; status = Localization.T("Présente mais vide"); }
                    else { report.Absent++; status = Localization.T("Absente"); }
                    report.Rows.Add(new object[] { id, element.Category.Name, ifcClass, name, status });
                }
            }
            return report;
        }
    }
}
