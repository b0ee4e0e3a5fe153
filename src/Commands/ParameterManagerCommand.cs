using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using ScanToTopo.Core;
using ScanToTopo.UI;

namespace ScanToTopo.Commands
{
    public class ParameterAuditReport
    {
        public int Bindings, DuplicateNames, WithoutValue;
        public readonly List<object[]> Rows = new List<object[]>();
    }

    /// <summary>Counts of a rename or copy run, with one report line per element.</summary>
    public class ParameterCopyReport
    {
        public int Copied, WithoutSource, Failed;
        public readonly List<object[]> Rows = new List<object[]>();
    }

    /// <summary>Parameter audit, bulk rename via Excel, or copy of values between parameters.</summary>
    [Transaction(TransactionMode.Manual)]
    public class ParameterManagerCommand : IExternalCommand
    {
        /// <summary>Elements read per category to tell whether a parameter is used anywhere.</summary>
        public const int SampleSizePerCategory = 50;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            var form = new ParameterManagerForm();
            new WindowInteropHelper(form).Owner = uiApp.MainWindowHandle;
            if (form.ShowDialog() != true) return Result.Cancelled;

            switch (form.Mode)
            {
                case ParameterManagerMode.RenameBulk: return RunRename(uiApp);
                case ParameterManagerMode.CopyValue: return RunCopyValue(uiApp);
                default: return RunAudit(uiApp, ref message);
            }
        }

        private static Result RunAudit(UIApplication uiApp, ref string message)
        {
            try
            {
                var report = Audit(uiApp.ActiveUIDocument.Document);
                string summary = Localization.F("parammanager.auditsummary", report.Bindings, report.DuplicateNames, report.WithoutValue);
                bool saved = FileDialogs.SaveCsvReport(uiApp.MainWindowHandle, "AuditParametres.csv", "csv.parammanager.audit.header", report.Rows, out _) != null;
                TaskDialog.Show("MelmeTra", summary + (saved ? "" : Localization.T("parammanager.nosave")));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        private static Result RunRename(UIApplication uiApp)
        {
            string? path = FileDialogs.AskOpenPath(uiApp.MainWindowHandle, FileDialogs.ExcelFilter);
            if (path == null) return Result.Cancelled;

            List<(string Old, string New)> pairs;
            try { pairs = ReadRenamePairs(path); }
            catch (Exception ex)
            {
                TaskDialog.Show("MelmeTra", Localization.F("parammanager.readfail", ex.Message));
                return Result.Failed;
            }
            if (pairs.Count == 0)
            {
                TaskDialog.Show("MelmeTra", Localization.T("parammanager.nopairs"));
                return Result.Failed;
            }

            try
            {
                var report = Rename(uiApp.ActiveUIDocument.Document, pairs);
                CsvReport.Write(Path.ChangeExtension(path, null) + "_rapport.csv", Localization.T("csv.parammanager.rename.header"), report.Rows);
                TaskDialog.Show("MelmeTra", Localization.F("parammanager.renamesummary", report.Copied, report.Failed));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("MelmeTra", Localization.F("parammanager.renameerror", ex.Message));
                return Result.Failed;
            }
        }

        private static Result RunCopyValue(UIApplication uiApp)
        {
            try
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var present = CategoryScanner.GetCategoriesWithElements(doc, ClashDetectionForm.CategoryKeys.Keys);
                var form = new CategorySelectionForm(Localization.T("parammanager.title"), Localization.T("parammanager.copyvalue.desc"),
                    Localization.T("Catégories"), present, Localization.T("common.ok"), Localization.T("parammanager.copyvalue.nocategory"),
                    new List<(string, string)> { (Localization.T("parammanager.copyvalue.source"), ""), (Localization.T("parammanager.copyvalue.target"), "") },
                    values => values.Any(v => v.Length == 0) ? Localization.T("parammanager.copyvalue.emptyfields") : null);
                new WindowInteropHelper(form).Owner = uiApp.MainWindowHandle;
                if (form.ShowDialog() != true) return Result.Cancelled;

                var report = CopyValue(doc, form.FieldValues[0], form.FieldValues[1], form.SelectedCategories);
                FileDialogs.SaveCsvReport(uiApp.MainWindowHandle, "CopieValeurs.csv", "csv.parammanager.copyvalue.header", report.Rows, out var failure);
                if (failure != null) throw new IOException(failure);
                TaskDialog.Show("MelmeTra", Localization.F("parammanager.copyvalue.summary", report.Copied, report.WithoutSource, report.Failed));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("MelmeTra", Localization.F("parammanager.copyvalue.error", ex.Message));
                return Result.Failed;
            }
        }

        private static List<(InternalDefinition Definition, ElementBinding Binding)> Bindings(Document doc)
        {
            var result = new List<(InternalDefinition, ElementBinding)>();
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                if (it.Key is InternalDefinition def && it.Current is ElementBinding binding) result.Add((def, binding));
            }
            return result;
        }

        private static Guid? GuidOf(Document doc, InternalDefinition def)
            => (doc.GetElement(def.Id) as SharedParameterElement)?.GuidValue;

        /// <summary>The placed elements (instance binding) or element types (type binding) of the binding's categories.</summary>
        private static IEnumerable<Element> Owners(Document doc, ElementBinding binding, int? perCategory = null)
        {
            foreach (Category category in binding.Categories)
            {
                var collector = new FilteredElementCollector(doc).OfCategoryId(category.Id);
                IEnumerable<Element> owners = binding is TypeBinding ? collector.WhereElementIsElementType() : collector.WhereElementIsNotElementType();
                foreach (var e in perCategory.HasValue ? owners.Take(perCategory.Value) : owners) yield return e;
            }
        }

        /// <summary>
        /// One line per binding: name, GUID, scope, categories, group, whether another binding has the
        /// same name with another definition, and whether a sample of its elements holds a value.
        /// </summary>
        public static ParameterAuditReport Audit(Document doc)
        {
            var report = new ParameterAuditReport();
            var bindings = Bindings(doc);
            var duplicateNames = new HashSet<string>();
            foreach (var (def, binding) in bindings)
            {
                Guid? guid = GuidOf(doc, def);
                bool duplicate = bindings.Any(o => o.Definition != def && o.Definition.Name == def.Name
                                                   && (GuidOf(doc, o.Definition) != guid || o.Definition.GetDataType() != def.GetDataType()));
                if (duplicate) duplicateNames.Add(def.Name);
                bool valueFound = Owners(doc, binding, SampleSizePerCategory).Any(e => ParameterExcel.IsFilled(e.get_Parameter(def)));
                if (!valueFound) report.WithoutValue++;

                report.Rows.Add(new object[]
                {
                    def.Name, guid?.ToString() ?? "", Localization.T(binding is TypeBinding ? "Type" : "Instance"),
                    string.Join(", ", binding.Categories.Cast<Category>().Select(c => c.Name)),
                    LabelUtils.GetLabelForGroup(def.GetGroupTypeId()),
                    Localization.T(duplicate ? "Oui" : "Non"), Localization.T(valueFound ? "Oui" : "Non"),
                });
            }
            report.Bindings = bindings.Count;
            report.DuplicateNames = duplicateNames.Count;
            return report;
        }

        /// <summary>
        /// The old / new name pairs of the workbook's first sheet, under the column names of the current
        /// language (the first two of csv.parammanager.rename.header), else AncienNom / NouveauNom.
        /// </summary>
        public static List<(string Old, string New)> ReadRenamePairs(string xlsxPath)
        {
            var names = Localization.T("csv.parammanager.rename.header").Split(';');
            static string Read(Func<string, string> cell, string name, string french) => cell(name) is { Length: > 0 } text ? text : cell(french);
            return ParameterExcel.ReadNamedRows(xlsxPath)
                .Select(cell => (Read(cell, names[0], "AncienNom"), Read(cell, names[1], "NouveauNom")))
                .Where(p => p.Item1.Length > 0 && p.Item2.Length > 0)
                .ToList();
        }

        /// <summary>
        /// For each pair, a parameter of the same data type, scope and categories under the new name,
        /// and every element's (or type's) value of the old one copied to it; old parameters stay.
        /// </summary>
        public static ParameterCopyReport Rename(Document doc, List<(string Old, string New)> pairs)
        {
            var report = new ParameterCopyReport();
            var definitions = new Dictionary<string, Definition>();
            var bindings = Bindings(doc);
            using var tx = new Transaction(doc, "Renommer des paramètres");
            tx.Start();
            foreach (var (oldName, newName) in pairs)
            {
                var source = bindings.FirstOrDefault(b => b.Definition.Name == oldName);
                if (source.Definition == null)
                {
                    report.Failed++;
                    report.Rows.Add(new object[] { oldName, newName, "", "", Localization.T("Paramètre introuvable") });
                    continue;
                }

                bool instance = !(source.Binding is TypeBinding);
                string scope = Localization.T(instance ? "Instance" : "Type");
                var newDef = SharedParameterHelper.GetOrCreateDefinition(doc.Application, definitions, newName, source.Definition.GetDataType());
                foreach (Category category in source.Binding.Categories) SharedParameterHelper.EnsureBound(doc, newDef, category, instance);

                foreach (var owner in Owners(doc, source.Binding))
                {
                    var from = owner.get_Parameter(source.Definition);
                    if (!ParameterExcel.IsFilled(from)) continue;
                    bool copied = CopyRaw(from!, owner.get_Parameter(newDef));
                    if (copied) report.Copied++;
                    else report.Failed++;
                    report.Rows.Add(new object[] { oldName, newName, ElementIdCompat.ToLong(owner.Id), scope, Localization.T(copied ? "Copié" : "Échec") });
                }
            }
            tx.Commit();
            return report;
        }

        private static bool CopyRaw(Parameter from, Parameter? to)
        {
            if (to == null || to.IsReadOnly || to.StorageType != from.StorageType) return false;
            switch (from.StorageType)
            {
                case StorageType.Double: return to.Set(from.AsDouble());
                case StorageType.Integer: return to.Set(from.AsInteger());
                case StorageType.ElementId: return to.Set(from.AsElementId());
                default: return to.Set(from.AsString() ?? "");
            }
        }

        /// <summary>
        /// On the placed elements of the categories, the source value (instance, else type) is written to
        /// the target by ParameterValueWriter's rules; no source value: skipped.
        /// </summary>
        public static ParameterCopyReport CopyValue(Document doc, string sourceName, string targetName, IEnumerable<string> builtInCategoryNames)
        {
            var report = new ParameterCopyReport();
            using var tx = new Transaction(doc, "Copier une valeur entre paramètres");
            tx.Start();
            foreach (var name in builtInCategoryNames)
            {
                if (!Enum.TryParse(name, out BuiltInCategory bic)) continue;
                foreach (var e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
                {
                    var type = IfcClassification.TypeOf(e);
                    var source = e.LookupParameter(sourceName) ?? type?.LookupParameter(sourceName);
                    if (!ParameterExcel.IsFilled(source))
                    {
                        report.WithoutSource++;
                        continue;
                    }
                    var target = e.LookupParameter(targetName) ?? type?.LookupParameter(targetName);
                    string status;
                    if (target == null) status = "Échec (paramètre cible introuvable)";
                    else if (target.IsReadOnly) status = "Échec (lecture seule)";
                    else
                    {
                        var columnType = source!.StorageType == StorageType.Integer && source.Definition.GetDataType() == SpecTypeId.Boolean.YesNo
                            ? XLDataType.Boolean
                            : source.StorageType == StorageType.String ? XLDataType.Text : XLDataType.Number;
                        var types = new Dictionary<string, XLDataType> { [sourceName] = columnType };
                        status = ParameterValueWriter.SetParameterValue(target, ParameterExcel.ValueText(source), types, sourceName) ? "Copié" : "Échec (valeur refusée)";
                    }
                    if (status == "Copié") report.Copied++;
                    else report.Failed++;
                    report.Rows.Add(new object[] { e.Category.Name, ElementIdCompat.ToLong(e.Id), sourceName, targetName, Localization.T(status) });
                }
            }
            tx.Commit();
            return report;
        }
    }
}
