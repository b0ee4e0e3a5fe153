/*
 * Checks the BCF round trip and the zoom on a topic read back. A topic captured from a selected
 * wall is titled and written to a .bcf file. When read back, it must keep its text, unresolved
 * state, element ids, snapshot bytes and camera, and the capture must leave no 3D view behind. A
 * topic that also lists an id absent from the model must select and show only the element that
 * exists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScanToTopo.Commands;
using ScanToTopo.Core;
using ScanToTopo.UI;
using Xunit;

namespace ScanToTopo.Tests
{
    public class BcfManagerTests
    {
        public BcfManagerTests() { _ = TestEnvironment.AppData; }

        [Fact]
        public void NewTopicFromTheSelectionSurvivesSaveAndOpen()
        {
            var doc = new Document("Projet");
            var wall = doc.Add(new Element(BuiltInCategory.OST_Walls, "Mur"));
            wall.SetGeometry(new Solid(XYZ.Zero, new XYZ(10, 1, 3)));
            var uidoc = new UIDocument(doc);
            uidoc.Selection.SetElementIds(new List<ElementId> { wall.Id });
            string dir = TestEnvironment.NewTempDir();

            // The capture stores its snapshot image under dir, and the topic keeps that path in
            // SnapshotPath for the byte comparison further down.
            var topic = OpenBcfCommand.CaptureTopic(uidoc, dir);
            topic.Title = "Réservation manquante";
            topic.Description = "Prévoir un passage de gaine.";
            string bcf = Path.Combine(dir, "projet.bcf");
            BcfIo.Write(bcf, doc.Title, new List<BcfTopic> { topic });
            // Reading unpacks into a separate "lu" folder so the read snapshot is a different file
            // from the captured one; Assert.Single fails unless exactly one topic comes back.
            var read = Assert.Single(BcfIo.Read(bcf, Path.Combine(dir, "lu")));

            Assert.Equal(("Réservation manquante", "Prévoir un passage de gaine.", false), (read.Title, read.Description, read.IsResolved));
            Assert.Equal(new[] { wall.Id.Value }, read.RevitElementIds);
            Assert.Equal(File.ReadAllBytes(topic.SnapshotPath), File.ReadAllBytes(read.SnapshotPath));
            // Camera values are compared to nine decimal places rather than exactly.
            Assert.Equal(topic.Camera.ViewX, read.Camera.ViewX, 9);
            Assert.Equal(topic.Camera.DirZ, read.Camera.DirZ, 9);
            Assert.Equal(topic.Camera.UpZ, read.Camera.UpZ, 9);
            // No View3D may remain in the document once the topic has been captured and saved.
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(View3D)));
        }

        [Fact]
        public void ZoomOnAReadTopicSelectsOnlyTheIdsThatExist()
        {
            var doc = new Document("Projet");
            var door = doc.Add(new Element(BuiltInCategory.OST_Doors, "Porte"));
            // 987654 is the id of no element in this document.
            var topic = new BcfTopic { Title = "Porte", RevitElementIds = { door.Id.Value, 987654 } };
            var uiApp = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) };

            // ExistingIds has to drop 987654 and keep the door's id, so the handler gets only ids
            // the document holds.
            var handler = new ZoomToElementsEventHandler { PendingElementIds = OpenBcfCommand.ExistingIds(doc, topic) };
            handler.Execute(uiApp);

            Assert.Equal(new[] { door.Id }, uiApp.ActiveUIDocument.Selection.GetElementIds());
            Assert.Equal(new[] { door.Id }, uiApp.ActiveUIDocument.ShownElementIds);
        }
    }
}
