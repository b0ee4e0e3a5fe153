using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using ScanToTopo.Core;
using ScanToTopo.UI;

namespace ScanToTopo.Commands
{
    /// <summary>
    /// The selected elements' parameters to Excel: one row per element, one column per parameter
    /// met (type parameters prefixed "[Type] "), after ElementId and a few identifying columns.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ExportParametersCommand : IExternalCommand
    {
        /// <summary>Identifying columns after ElementId; the import leaves them alone.</summary>
        public static readonly string[] FixedColumns = { "Categorie", "Famille", "Type" };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiApp = commandData.Application;
                var uidoc = uiApp.ActiveUIDocument;
                var selected = uidoc.Selection.GetElementIds().Select(uidoc.Document.GetElement).Where(e => e != null).ToList();
                if (selected.Count == 0)
                {
                    TaskDialog.Show("MelmeTra", Localization.T("exportparams.noselection"));
                    return Result.Cancelled;
                }

                XLWorkbook workbook;
                int columns;
                try { workbook = BuildWorkbook(uidoc.Document, selected, out columns); }
                catch (Exception ex)
                {
                    TaskDialog.Show("MelmeTra", Localization.F("exportparams.readfail", ex.Message));
                    return Result.Failed;
                }

                using (workbook)
                {
                    string? path = FileDialogs.AskSavePath(uiApp.MainWindowHandle, "Parametres.xlsx", FileDialogs.ExcelFilter);
                    if (path == null) return Result.Cancelled;
                    try { workbook.SaveAs(path); }
                    catch (Exception ex)
                    {
                        TaskDialog.Show("MelmeTra", Localization.F("exportparams.writefail", ex.Message));
                        return Result.Failed;
                    }
                }
                TaskDialog.Show("MelmeTra", Localization.F("exportparams.success", selected.Count, columns));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("MelmeTra", Localization.F("exportparams.error", ex.Message));
                return Result.Failed;
            }
        }

        public static XLWorkbook BuildWorkbook(Document doc, IList<Element> elements, out int parameterColumns)
        {
            var rows = new List<(Element Element, Element? Type, Dictionary<string, Parameter> Values)>();
            var instanceColumns = new SortedSet<string>(StringComparer.Ordinal);
            var typeColumns = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var e in elements)
            {
                var type = IfcClassification.TypeOf(e);
                var values = new Dictionary<string, Parameter>();
                Collect(e, "", values, instanceColumns);
                if (type != null) Collect(type, ParameterExcel.TypePrefix, values, typeColumns);
                rows.Add((e, type, values));
            }

            var columns = instanceColumns.Concat(typeColumns).ToList();
            parameterColumns = columns.Count;

            var workbook = new XLWorkbook();
            var ws = workbook.AddWorksheet("Parametres");
            var headers = new[] { ParameterExcel.ElementIdColumn }.Concat(FixedColumns).Concat(columns).ToList();
            for (int c = 0; c < headers.Count; c++) ws.Cell(1, c + 1).Value = headers[c];
            ws.Row(1).Style.Font.Bold = true;

            int r = 2;
            foreach (var (e, type, values) in rows)
            {
                ws.Cell(r, 1).Value = ElementIdCompat.ToLong(e.Id);
                ws.Cell(r, 2).Value = e.Category?.Name ?? "";
                ws.Cell(r, 3).Value = (type as ElementType)?.FamilyName ?? "";
                ws.Cell(r, 4).Value = type?.Name ?? "";
                for (int c = 0; c < columns.Count; c++)
                {
                    if (values.TryGetValue(columns[c], out var p)) ParameterExcel.WriteValue(ws.Cell(r, 5 + c), p);
                }
                r++;
            }
            return workbook;
        }

        private static void Collect(Element owner, string prefix, Dictionary<string, Parameter> values, SortedSet<string> columns)
        {
            foreach (Parameter p in owner.Parameters)
            {
                string column = prefix + p.Definition.Name;
                if (values.ContainsKey(column)) continue;
                values[column] = p;
                columns.Add(column);
            }
        }
    }
}
