using Autodesk.Revit.DB;

namespace ScanToTopo.Core
{
    /// <summary>
    /// What both IFC buttons rest on: which elements are physical, their recommended class, and
    /// their IFC export parameter ("Exporter au format IFC sous" / IfcExportAs) on the instance and
    /// on its type.
    /// </summary>
    public static class IfcClassification
    {
        public const string ExportParameterName = "IfcExportAs";

        /// <summary>Placed elements of a model category that the IFC map does not leave out.</summary>
        public static List<Element> GetPhysicalElements(Document doc)
        {
            return new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Where(e => e.Category is Category c
                            && c.CategoryType == CategoryType.Model
                            && !IfcCategoryMap.ExcludedCategoryIds.Contains(c.Id)
                            && !IfcCategoryMap.IsExcludedByName(c.Name))
                .ToList();
        }

        public static string RecommendedClass(Element element)
        {
            string byCategory = IfcCategoryMap.MappingByCategoryId.TryGetValue(element.Category.Id, out var cls)
                ? cls
                : IfcCategoryMap.FallbackClass;
            return IfcCategoryMap.GetRecommendedIfcClass(element, byCategory);
        }

        public static Element? TypeOf(Element element)
        {
            var typeId = element.GetTypeId();
            return typeId == null || typeId == ElementId.InvalidElementId ? null : element.Document.GetElement(typeId);
        }

        /// <summary>Revit's built-in IFC export parameter, else one named IfcExportAs.</summary>
        public static Parameter? FindExportParameter(Element? element)
            => element == null ? null
               : element.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS) ?? element.LookupParameter(ExportParameterName);

        /// <summary>The class the element exports as: the instance's value, else its type's.</summary>
        public static string EffectiveValue(Parameter? instance, Parameter? type)
        {
            string inst = instance?.AsString() ?? "";
            return inst.Trim().Length > 0 ? inst.Trim() : (type?.AsString() ?? "").Trim();
        }
    }
}
