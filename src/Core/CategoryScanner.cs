/*
 * Filters a list of BuiltInCategory names down to those with at least one non-type element in the
 * document, keeping input order and any duplicates. Names that do not parse as the enum are
 * skipped, and a category whose query throws is left out silently.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ScanToTopo.Core
{
    public static class CategoryScanner
    {
        public static List<string> GetCategoriesWithElements(Document doc, IEnumerable<string> candidateBuiltInCategoryNames)
        {
            var result = new List<string>();
            foreach (var name in candidateBuiltInCategoryNames)
            {
                if (Enum.TryParse(name, out BuiltInCategory bic))
                {
                    try
                    {
                        // FirstElement stops at the first match, so the check does not collect the
                        // whole category.
                        var any = new FilteredElementCollector(doc)
                            .OfCategory(bic)
                            .WhereElementIsNotElementType()
                            .FirstElement();
                        if (any != null) result.Add(name);
                    }
                    catch { }
                }
            }
            return result;
        }
    }
}
