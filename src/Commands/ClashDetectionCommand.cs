using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScanToTopo.Core;
using ScanToTopo.UI;

namespace ScanToTopo.Commands
{
    public class ClashOptions
    {
        public List<string> GroupA = new List<string>(), GroupB = new List<string>();
        public double MinVolumeCm3 = 5, ToleranceMm, MajorThresholdCm3 = 100, CriticalThresholdCm3 = 1000;
        public bool IncludeLinkedModels;
    }

    public enum ClashOutcome { Done, NoElements }

    public class ClashRun
    {
        public ClashOutcome Outcome;
        public int CountA, CountB, CandidatePairs, Clashes, NearMisses, EmptySolidPairs, FailedPairs, NoIntersectionPairs;
        public bool Capped;
        public readonly List<Finding> Findings = new List<Finding>();
    }

    /// <summary>
    /// Clashes between two groups of categories: bounding boxes first, then the Boolean intersection of
    /// the candidate pairs only. Read-only; CSV with coordinates, optional BCF, results window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ClashDetectionCommand : IExternalCommand
    {
        /// <summary>Past this many candidate pairs the run stops, and says that its result is partial.</summary>
        public const int MaxTestedPairs = 20_000;

        private class Item
        {
            public Element Element = null!;
            public Transform Transform = Transform.Identity;
            public string Label = "";
            public bool InHost;
            public XYZ Min = XYZ.Zero, Max = XYZ.Zero;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiApp = commandData.Application;
                var doc = uiApp.ActiveUIDocument.Document;
                var form = new ClashDetectionForm(CategoryScanner.GetCategoriesWithElements(doc, ClashDetectionForm.CandidateCategories));
                new WindowInteropHelper(form).Owner = uiApp.MainWindowHandle;
                if (form.ShowDialog() != true) return Result.Cancelled;

                var options = new ClashOptions
                {
                    GroupA = form.GroupACategories,
                    GroupB = form.GroupBCategories,
                    MinVolumeCm3 = form.MinVolumeCm3,
                    ToleranceMm = form.ToleranceMm,
                    MajorThresholdCm3 = form.MajorThresholdCm3,
                    CriticalThresholdCm3 = form.CriticalThresholdCm3,
                    IncludeLinkedModels = form.IncludeLinkedModels,
                };
                if (options.GroupA.Count == 0 || options.GroupB.Count == 0)
                {
                    TaskDialog.Show("MelmeTra", Localization.T("clash.selectcategory"));
                    return Result.Cancelled;
                }

                var run = Detect(doc, options);
                if (run.Outcome == ClashOutcome.NoElements)
                {
                    TaskDialog.Show("MelmeTra", Localization.T("clash.noelements"));
                    return Result.Failed;
                }

                ModelCheckerCommand.ReportFindings(uiApp, "clash", "clash.csvfail", run.Findings, run.Findings.Select(f => f.Columns), Summary(run, options));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("MelmeTra", ex.Message);
                return Result.Failed;
            }
        }

        public static string Summary(ClashRun run, ClashOptions options)
        {
            string summary = Localization.F("clash.summary", run.CountA, run.CountB, run.CandidatePairs, run.Clashes, options.MinVolumeCm3);
            if (options.ToleranceMm > 0) summary += Localization.F("clash.summary.nearmiss", run.NearMisses, options.ToleranceMm);
            if (run.Capped) summary += Localization.T("clash.summary.capped");
            if (run.Clashes == 0 && run.NoIntersectionPairs > 0)
                summary += Localization.F("clash.diagnostic", run.EmptySolidPairs, run.FailedPairs, run.NoIntersectionPairs);
            return summary;
        }

        public static ClashRun Detect(Document doc, ClashOptions options)
        {
            var run = new ClashRun();
            var groupA = Collect(doc, options.GroupA, options.IncludeLinkedModels);
            var groupB = Collect(doc, options.GroupB, options.IncludeLinkedModels);
            run.CountA = groupA.Count;
            run.CountB = groupB.Count;
            if (groupA.Count == 0 || groupB.Count == 0)
            {
                run.Outcome = ClashOutcome.NoElements;
                return run;
            }

            double toleranceFeet = UnitUtils.ConvertToInternalUnits(options.ToleranceMm, UnitTypeId.Millimeters);
            var seen = new HashSet<(Element, Element)>();
            var geometry = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
            var solids = new Dictionary<Item, List<Solid>>();
            List<Solid> SolidsOf(Item item) => solids.TryGetValue(item, out var s) ? s : solids[item] = Solids(item, geometry);

            foreach (var a in groupA)
            {
                foreach (var b in groupB)
                {
                    if (a.Element == b.Element || !seen.Add((a.Element, b.Element)) || seen.Contains((b.Element, a.Element))) continue;
                    double gap = BoxGap(a, b);
                    if (gap > (options.ToleranceMm > 0 ? toleranceFeet : 0)) continue;

                    if (run.CandidatePairs >= MaxTestedPairs)
                    {
                        run.Capped = true;
                        return run;
                    }
                    run.CandidatePairs++;
                    TestPair(run, options, a, b, gap, SolidsOf(a), SolidsOf(b));
                }
            }
            return run;
        }

        private static void TestPair(ClashRun run, ClashOptions options, Item a, Item b, double gapFeet, List<Solid> solidsA, List<Solid> solidsB)
        {
            if (solidsA.Count == 0 || solidsB.Count == 0)
            {
                run.EmptySolidPairs++;
                run.NoIntersectionPairs++;
                return;
            }

            double volume = 0;
            Solid? largest = null;
            try
            {
                foreach (var sa in solidsA)
                {
                    foreach (var sb in solidsB)
                    {
                        var inter = BooleanOperationsUtils.ExecuteBooleanOperation(sa, sb, BooleanOperationsType.Intersect);
                        if (inter == null || inter.Volume <= 0) continue;
                        volume += inter.Volume;
                        if (largest == null || inter.Volume > largest.Volume) largest = inter;
                    }
                }
            }
            catch
            {
                run.FailedPairs++;
                run.NoIntersectionPairs++;
                return;
            }

            double volumeCm3 = UnitUtils.ConvertFromInternalUnits(volume, UnitTypeId.CubicCentimeters);
            if (largest != null && volumeCm3 >= options.MinVolumeCm3)
            {
                run.Clashes++;
                string severity = volumeCm3 >= options.CriticalThresholdCm3 ? "clash.severity.critical"
                    : volumeCm3 >= options.MajorThresholdCm3 ? "clash.severity.major" : "clash.severity.minor";
                AddFinding(run, a, b, Localization.T(severity), volumeCm3, 0, largest.ComputeCentroid());
            }
            else if (largest == null)
            {
                run.NoIntersectionPairs++;
                if (options.ToleranceMm > 0)
                {
                    run.NearMisses++;
                    var centre = ((a.Min + a.Max) * 0.5 + (b.Min + b.Max) * 0.5) * 0.5;
                    AddFinding(run, a, b, Localization.T("clash.severity.nearmiss"), 0, UnitUtils.ConvertFromInternalUnits(gapFeet, UnitTypeId.Millimeters), centre);
                }
            }
        }

        private static void AddFinding(ClashRun run, Item a, Item b, string severity, double volumeCm3, double gapMm, XYZ location)
        {
            string id = (run.Findings.Count + 1).ToString();
            double M(double feet) => Math.Round(UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters), 3);
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            run.Findings.Add(new Finding
            {
                Title = $"{severity} — {a.Label} / {b.Label}",
                Description = $"{a.Label} (id {ElementIdCompat.ToLong(a.Element.Id)}) / {b.Label} (id {ElementIdCompat.ToLong(b.Element.Id)}) : {volumeCm3:0.#} cm³",
                ElementIds = new[] { a, b }.Where(i => i.InHost).Select(i => i.Element.Id).ToList(),
                Columns = new[]
                {
                    id, severity, ElementIdCompat.ToLong(a.Element.Id).ToString(), a.Label, ElementIdCompat.ToLong(b.Element.Id).ToString(), b.Label,
                    Math.Round(volumeCm3, 1).ToString(ic), Math.Round(gapMm, 1).ToString(ic),
                    M(location.X).ToString(ic), M(location.Y).ToString(ic), M(location.Z).ToString(ic),
                },
            });
        }

        /// <summary>The placed elements of the categories, with those of loaded links moved by the link's transform.</summary>
        private static List<Item> Collect(Document doc, List<string> categories, bool includeLinks)
        {
            var sources = new List<(Document Doc, Transform Transform, string Suffix, bool InHost)> { (doc, Transform.Identity, "", true) };
            if (includeLinks)
            {
                foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    var linkDoc = link.GetLinkDocument();
                    if (linkDoc != null) sources.Add((linkDoc, link.GetTotalTransform(), " [" + linkDoc.Title + "]", false));
                }
            }

            var items = new List<Item>();
            foreach (var (source, transform, suffix, inHost) in sources)
            {
                foreach (var name in categories)
                {
                    if (!Enum.TryParse(name, out BuiltInCategory bic)) continue;
                    foreach (var e in new FilteredElementCollector(source).OfCategory(bic).WhereElementIsNotElementType())
                    {
                        var box = e.get_BoundingBox(null);
                        if (box == null) continue;
                        var p = new[] { transform.OfPoint(box.Min), transform.OfPoint(box.Max) };
                        items.Add(new Item
                        {
                            Element = e,
                            Transform = transform,
                            Label = $"{e.Category.Name} : {e.Name}{suffix}",
                            InHost = inHost,
                            Min = new XYZ(Math.Min(p[0].X, p[1].X), Math.Min(p[0].Y, p[1].Y), Math.Min(p[0].Z, p[1].Z)),
                            Max = new XYZ(Math.Max(p[0].X, p[1].X), Math.Max(p[0].Y, p[1].Y), Math.Max(p[0].Z, p[1].Z)),
                        });
                    }
                }
            }
            return items;
        }

        /// <summary>The distance between two boxes; zero when they touch or overlap.</summary>
        private static double BoxGap(Item a, Item b)
        {
            double dx = Math.Max(0, Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X));
            double dy = Math.Max(0, Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y));
            double dz = Math.Max(0, Math.Max(a.Min.Z - b.Max.Z, b.Min.Z - a.Max.Z));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>The element's solids of positive volume, family geometry included, moved by the link's transform.</summary>
        private static List<Solid> Solids(Item item, Options options)
        {
            var result = new List<Solid>();
            var geometry = item.Element.get_Geometry(options);
            if (geometry == null) return result;
            foreach (var obj in geometry)
            {
                IEnumerable<GeometryObject> parts = obj is GeometryInstance gi ? gi.GetInstanceGeometry() : new[] { obj };
                foreach (var solid in parts.OfType<Solid>().Where(s => s.Volume > 0))
                    result.Add(item.Transform.IsIdentity ? solid : SolidUtils.CreateTransformed(solid, item.Transform));
            }
            return result;
        }
    }
}
