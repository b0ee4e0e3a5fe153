/*
 * Runs clash detection on small documents made of axis-aligned box solids, always with walls as
 * group A, and checks the counts, severities, columns and summary text it returns. The cases are:
 * real clashes together with near misses inside a millimetre tolerance; two elements whose boxes
 * overlap but which have no solid; an element of a linked model placed by its transform; and a run
 * stopped by the pair cap. Model coordinates are in feet, while the expected columns show
 * millimetres and metres.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ScanToTopo.Commands;
using ScanToTopo.Core;
using Xunit;

namespace ScanToTopo.Tests
{
    public class ClashTests
    {
        public ClashTests() { _ = TestEnvironment.AppData; Localization.Current = "fr"; }

        private static Element Box(Document doc, BuiltInCategory category, string name, XYZ min, XYZ max)
        {
            var e = doc.Add(new Element(category, name));
            e.SetGeometry(new Solid(min, max));
            return e;
        }

        /// <summary>
        /// Categories are passed by their BuiltInCategory names as strings; tolerance defaults to
        /// zero and linked models are left out unless asked for.
        /// </summary>
        private static ClashOptions WallsAgainst(string groupB, double toleranceMm = 0, bool links = false)
            => new ClashOptions { GroupA = new List<string> { "OST_Walls" }, GroupB = new List<string> { groupB }, ToleranceMm = toleranceMm, IncludeLinkedModels = links };

        [Fact]
        public void WallsCrossingADuctClashBySeverityAndANearMissIsReported()
        {
            var doc = new Document("Projet");
            var thick = Box(doc, BuiltInCategory.OST_Walls, "Mur épais", new XYZ(5, -5, 0), new XYZ(5.5, 5, 12));      // 0.125 ft³ ≈ 3540 cm³
            var thin = Box(doc, BuiltInCategory.OST_Walls, "Mur fin", new XYZ(10, -5, 0), new XYZ(10.1, 5, 12));       // 0.025 ft³ ≈ 708 cm³
            Box(doc, BuiltInCategory.OST_Walls, "Voile", new XYZ(15, -5, 0), new XYZ(15.0005, 5, 11));                  // ≈ 3.5 cm³
            var duct = Box(doc, BuiltInCategory.OST_DuctCurves, "Gaine", new XYZ(0, -0.25, 9.75), new XYZ(20, 0.25, 10.25));
            Box(doc, BuiltInCategory.OST_DuctCurves, "Gaine haute", new XYZ(0, -0.25, 12.02), new XYZ(20, 0.25, 12.5));   // 6 mm above the walls

            // The low duct crosses all three walls, but the voile's overlap is only 0.0005 × 0.5 ×
            // 0.5 = 0.000125 ft³, about 3.5 cm³. The high duct floats 0.02 ft, or 6.1 mm, above
            // the two walls that reach 12 ft, and 1.02 ft above the voile. With a 10 mm tolerance
            // this gives two clashes and two near misses, so the voile counts as neither.
            var options = WallsAgainst("OST_DuctCurves", toleranceMm: 10);
            var run = ClashDetectionCommand.Detect(doc, options);

            Assert.Equal((2, 2, 2), (run.Clashes, run.NearMisses, run.CountB));
            // Real clashes are the findings whose distance column reads "0".
            var clashes = run.Findings.Where(f => f.Columns[7] == "0").ToList();
            Assert.Equal(new[] { "Critique", "Majeur" }, clashes.Select(f => f.Columns[1]));
            Assert.Equal(new[] { thick.Id, duct.Id }, clashes[0].ElementIds);
            // The thick wall's overlap with the duct spans x 5 to 5.5, y −0.25 to 0.25 and z 9.75
            // to 10.25, so its centre (5.25, 0, 10) ft is written in metres as 1.6, 0 and 3.048.
            Assert.Equal(new[] { "1.6", "0", "3.048" }, clashes[0].Columns.Skip(8));
            var nearMiss = run.Findings.Where(f => f.Columns[1] == "Quasi-collision").ToList();
            Assert.Equal(2, nearMiss.Count);
            Assert.Equal(6.1, double.Parse(nearMiss[0].Columns[7], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Contains("Quasi-collisions détectées (proximité) : 2", ClashDetectionCommand.Summary(run, options));
        }

        [Fact]
        public void PairsWithoutSolidAreCountedForTheDiagnostic()
        {
            var doc = new Document("Projet");
            // The two bounding boxes overlap from 0.5 to 1 ft on every axis, which makes one
            // candidate pair. Neither element has a solid, so the pair lands in EmptySolidPairs
            // instead of Clashes.
            doc.Add(new Element(BuiltInCategory.OST_Walls, "Mur sans solide")).SetBoundingBox(XYZ.Zero, new XYZ(1, 1, 1));
            doc.Add(new Element(BuiltInCategory.OST_PipeCurves, "Tuyau sans solide")).SetBoundingBox(new XYZ(0.5, 0.5, 0.5), new XYZ(2, 2, 2));

            var options = WallsAgainst("OST_PipeCurves");
            var run = ClashDetectionCommand.Detect(doc, options);

            Assert.Equal((1, 1, 0), (run.CandidatePairs, run.EmptySolidPairs, run.Clashes));
            Assert.Contains("1 paire(s) écartée(s) faute de géométrie exploitable", ClashDetectionCommand.Summary(run, options));
        }

        [Fact]
        public void LinkedElementClashesWhereItsTransformPutsIt()
        {
            var linked = new Document("Lot CVC");
            var pipe = Box(linked, BuiltInCategory.OST_PipeCurves, "Tuyau", XYZ.Zero, new XYZ(10, 0.5, 0.5));
            var doc = new Document("Projet");
            // The translation moves the pipe from x 0–10 to x 100–110. The wall at 5–5.5 would hit
            // the pipe where it lies in its own file, and the wall at 105–105.5 hits it where the
            // link puts it.
            doc.Add(new RevitLinkInstance(linked, Transform.CreateTranslation(new XYZ(100, 0, 0))));
            Box(doc, BuiltInCategory.OST_Walls, "Mur à l'origine", new XYZ(5, -1, 0), new XYZ(5.5, 1, 3));
            var wall = Box(doc, BuiltInCategory.OST_Walls, "Mur", new XYZ(105, -1, 0), new XYZ(105.5, 1, 3));

            // Without links the host has no pipes at all, so the run ends with NoElements instead
            // of an empty result.
            Assert.Equal(ClashOutcome.NoElements, ClashDetectionCommand.Detect(doc, WallsAgainst("OST_PipeCurves")).Outcome);
            var run = ClashDetectionCommand.Detect(doc, WallsAgainst("OST_PipeCurves", links: true));

            // Exactly one finding proves the transform is applied: ElementIds holds only the host
            // wall, while the linked pipe appears by id in column 4 and its document title in
            // column 5.
            var clash = Assert.Single(run.Findings);
            Assert.Equal(new[] { wall.Id }, clash.ElementIds);
            Assert.Equal(pipe.Id.ToString(), clash.Columns[4]);
            Assert.EndsWith("[Lot CVC]", clash.Columns[5]);
        }

        [Fact]
        public void PairCapStopsTheRunAndMarksItPartial()
        {
            var doc = new Document("Projet");
            // 150 walls and 150 ducts all share the same unit cube, so every one of the 22,500
            // wall–duct pairs overlaps. The test relies on MaxTestedPairs being reached before all
            // of them are tested.
            for (int i = 0; i < 150; i++)
            {
                Box(doc, BuiltInCategory.OST_Walls, "Mur", XYZ.Zero, new XYZ(1, 1, 1));
                Box(doc, BuiltInCategory.OST_DuctCurves, "Gaine", XYZ.Zero, new XYZ(1, 1, 1));
            }

            var options = WallsAgainst("OST_DuctCurves");
            var run = ClashDetectionCommand.Detect(doc, options);

            Assert.True(run.Capped);
            Assert.Equal(ClashDetectionCommand.MaxTestedPairs, run.CandidatePairs);
            Assert.Contains("résultat est partiel", ClashDetectionCommand.Summary(run, options));
        }
    }
}
