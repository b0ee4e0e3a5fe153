using System.Globalization;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace ScanToTopo.Core
{
    /// <summary>Where a workbook column's values go: a parameter of the element, or of its type.</summary>
    public class ColumnTarget
    {
        public string ParameterName = "";
        public bool TypeScope;

        /// <summary>The parameter behind a schedule field (built-in or shared); null: looked up by name.</summary>
        public ElementId? ParameterId;

        /// <summary>Set when the column can never be written (a calculated or combined field).</summary>
        public string? FailureReason;
    }

    /// <summary>A workbook read back: its columns, each column's cell type, and its rows by element id.</summary>
    public class ParameterSheet
    {
        public readonly List<string> Columns = new List<string>();
        public readonly Dictionary<string, XLDataType> ColumnTypes = new Dictionary<string, XLDataType>();
        public readonly List<(string IdText, Dictionary<string, string> Values)> Rows = new List<(string, Dictionary<string, string>)>();
        public bool HasElementId;
    }

    public class ParameterImportReport
    {
        public int Modified, NewParameters, Unchanged, Failed, NotFound;
        public readonly List<object[]> Rows = new List<object[]>();
    }

    /// <summary>
    /// The rules that the parameter and schedule exports and imports share: how a parameter's value
    /// is written to a cell, how a workbook is read back, and how its values go back into the model.
    /// </summary>
    public static class ParameterExcel
    {
        public const string ElementIdColumn = "ElementId";
        public const string TypePrefix = "[Type] ";

        /// <summary>Numbers as numbers, yes/no as booleans, the rest as text; no value leaves the cell empty.</summary>
        public static void WriteValue(IXLCell cell, Parameter p)
        {
            if (!p.HasValue) return;
            switch (p.StorageType)
            {
                case StorageType.Double: cell.Value = p.AsDouble(); break;
                case StorageType.Integer when IsYesNo(p): cell.Value = p.AsInteger() != 0; break;
                case StorageType.Integer: cell.Value = p.AsInteger(); break;
                case StorageType.String: cell.Value = p.AsString() ?? ""; break;
                default: cell.Value = p.AsValueString() ?? ""; break;
            }
        }

        private static bool IsYesNo(Parameter p) => p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo;

        /// <summary>Holds a value: a number or yes/no that is set, or text that is not blank.</summary>
        public static bool IsFilled(Parameter? p)
            => p != null && p.HasValue && (p.StorageType != StorageType.String || !string.IsNullOrWhiteSpace(p.AsString()));

        /// <summary>The value as the export writes it and the import reads it back (numbers to the 15 significant digits that a workbook keeps), to tell unchanged values.</summary>
        public static string ValueText(Parameter p)
        {
            if (!p.HasValue) return "";
            switch (p.StorageType)
            {
                case StorageType.Double: return p.AsDouble().ToString("G15", CultureInfo.CurrentCulture);
                case StorageType.Integer when IsYesNo(p): return p.AsInteger() != 0 ? "true" : "false";
                case StorageType.Integer: return p.AsInteger().ToString(CultureInfo.CurrentCulture);
                case StorageType.String: return p.AsString() ?? "";
                default: return p.AsValueString() ?? "";
            }
        }

        private static string CellText(IXLCell cell)
        {
            switch (cell.DataType)
            {
                case XLDataType.Number: return cell.GetDouble().ToString("G15", CultureInfo.CurrentCulture);
                case XLDataType.Boolean: return cell.GetBoolean() ? "true" : "false";
                default: return cell.GetString();
            }
        }

        /// <summary>
        /// The rows under the first sheet's header, each cell's trimmed text by its column's name (in
        /// any case); a column that the sheet lacks reads as "".
        /// </summary>
        public static List<Func<string, string>> ReadNamedRows(string xlsxPath)
        {
            using var workbook = new XLWorkbook(xlsxPath);
            var ws = workbook.Worksheets.First();
            var header = ws.FirstRowUsed();
            if (header == null) return new List<Func<string, string>>();
            var columns = header.CellsUsed().ToDictionary(c => c.GetString().Trim(), c => c.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
            return ws.RowsUsed().Where(r => r.RowNumber() > header.RowNumber())
                .Select(r => columns.ToDictionary(kv => kv.Key, kv => r.Cell(kv.Value).GetString().Trim(), StringComparer.OrdinalIgnoreCase))
                .Select(cells => (Func<string, string>)(name => cells.TryGetValue(name, out var text) ? text : ""))
                .ToList();
        }

        /// <summary>The first sheet: header row, then one row per element; empty cells are left out.</summary>
        public static ParameterSheet ReadSheet(string xlsxPath)
        {
            var sheet = new ParameterSheet();
            using var workbook = new XLWorkbook(xlsxPath);
            var ws = workbook.Worksheets.First();
            var header = ws.FirstRowUsed();
            if (header == null) return sheet;

            var columnNumbers = new Dictionary<string, int>();
            foreach (var cell in header.CellsUsed())
            {
                string name = cell.GetString().Trim();
                if (name.Length == 0 || columnNumbers.ContainsKey(name)) continue;
                columnNumbers[name] = cell.Address.ColumnNumber;
                if (name == ElementIdColumn) sheet.HasElementId = true;
                else sheet.Columns.Add(name);
            }
            if (!sheet.HasElementId) return sheet;

            foreach (var row in ws.RowsUsed().Where(r => r.RowNumber() > header.RowNumber()))
            {
                var values = new Dictionary<string, string>();
                foreach (var name in sheet.Columns)
                {
                    var cell = row.Cell(columnNumbers[name]);
                    if (cell.IsEmpty()) continue;
                    // A column's type is that of its first filled cell.
                    if (!sheet.ColumnTypes.ContainsKey(name)) sheet.ColumnTypes[name] = cell.DataType;
                    values[name] = CellText(cell);
                }
                sheet.Rows.Add((row.Cell(columnNumbers[ElementIdColumn]).GetString().Trim(), values));
            }
            return sheet;
        }

        /// <summary>
        /// In one transaction, each filled cell of the given columns goes to its element's (or
        /// type's) parameter: unchanged when equal to the value it had before the import (so a type
        /// edited on one row is not set back by another row), written with ParameterValueWriter otherwise. A
        /// column whose parameter does not exist gets one (text, number or yes/no, from its cells),
        /// bound to the element's category. A failure rolls the whole import back and is rethrown.
        /// </summary>
        public static ParameterImportReport Apply(Document doc, ParameterSheet sheet, IList<string> columns, Func<string, ColumnTarget> targetOf)
        {
            var report = new ParameterImportReport();
            var definitions = new Dictionary<string, Definition>();
            var created = new HashSet<string>();
            var valuesBefore = new Dictionary<(ElementId, string), string>();
            var targets = columns.ToDictionary(c => c, targetOf);

            using var tx = new Transaction(doc, "Réimport Excel");
            tx.Start();
            try
            {
                foreach (var (idText, values) in sheet.Rows)
                {
                    Element? element = long.TryParse(idText, out long id) ? doc.GetElement(ElementIdCompat.FromLong(id)) : null;
                    if (element == null)
                    {
                        report.NotFound++;
                        report.Rows.Add(new object[] { idText, "", "", "", "", Localization.T("Élément introuvable") });
                        continue;
                    }

                    foreach (var column in columns)
                    {
                        if (!values.TryGetValue(column, out var text)) continue;
                        var target = targets[column];
                        string scope = Localization.T(target.TypeScope ? "Type" : "Instance");
                        void Line(string before, string status) => report.Rows.Add(new object[] { idText, column, scope, before, text, status });

                        if (target.FailureReason != null)
                        {
                            report.Failed++;
                            Line("", target.FailureReason);
                            continue;
                        }

                        var owner = target.TypeScope ? IfcClassification.TypeOf(element) : element;
                        if (owner == null)
                        {
                            report.Failed++;
                            Line("", Localization.T("Échec (pas de type)"));
                            continue;
                        }

                        var p = FindParameter(doc, owner, target);
                        bool isNew = false;
                        if (p == null)
                        {
                            p = CreateParameter(doc, definitions, sheet.ColumnTypes, column, target, element, owner);
                            if (p == null)
                            {
                                report.Failed++;
                                Line("", Localization.T("Échec (paramètre non créé)"));
                                continue;
                            }
                            isNew = true;
                            if (created.Add(column)) report.NewParameters++;
                        }

                        string current = ValueText(p);
                        if (!isNew && !valuesBefore.ContainsKey((owner.Id, column))) valuesBefore[(owner.Id, column)] = current;
                        if (!isNew && valuesBefore[(owner.Id, column)] == text)
                        {
                            report.Unchanged++;
                            continue;
                        }
                        if (p.IsReadOnly)
                        {
                            report.Failed++;
                            Line(current, Localization.T("Échec (lecture seule)"));
                            continue;
                        }
                        if (ParameterValueWriter.SetParameterValue(p, text, sheet.ColumnTypes, column))
                        {
                            report.Modified++;
                            Line(current, Localization.T(isNew ? "Nouveau paramètre" : "Modifié"));
                        }
                        else
                        {
                            report.Failed++;
                            Line(current, Localization.T("Échec (valeur refusée)"));
                        }
                    }
                }
                tx.Commit();
            }
            catch
            {
                if (tx.HasStarted()) tx.RollBack();
                throw;
            }
            return report;
        }

        /// <summary>The parameter behind the target on this element or type: by id when it has one, else by name.</summary>
        public static Parameter? FindParameter(Document doc, Element owner, ColumnTarget target)
        {
            var id = target.ParameterId;
            if (id != null && id != ElementId.InvalidElementId)
            {
                if (id.Value < 0) return owner.get_Parameter((BuiltInParameter)(int)id.Value);
                if (doc.GetElement(id) is ParameterElement pe) return owner.get_Parameter(pe.GetDefinition());
            }
            return owner.LookupParameter(target.ParameterName);
        }

        private static Parameter? CreateParameter(Document doc, Dictionary<string, Definition> definitions,
            Dictionary<string, XLDataType> columnTypes, string column, ColumnTarget target, Element element, Element owner)
        {
            if (element.Category == null) return null;
            try
            {
                var spec = ParameterValueWriter.DetectSpecType(columnTypes, column);
                var def = SharedParameterHelper.GetOrCreateDefinition(doc.Application, definitions, target.ParameterName, spec);
                if (!SharedParameterHelper.EnsureBound(doc, def, element.Category, !target.TypeScope)) return null;
                return owner.get_Parameter(def);
            }
            catch
            {
                return null;
            }
        }
    }
}
