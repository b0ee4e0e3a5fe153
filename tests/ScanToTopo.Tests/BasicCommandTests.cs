/*
 * Checks two commands under the French locale. The search by element id must select and show the
 * element it finds, and must answer with the matching message when the text is blank, not a
 * number, or an id that is not in the document. The help command must write its page to disk as an
 * exact copy of the resource embedded in the command's assembly.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScanToTopo.Commands;
using ScanToTopo.Core;
using Xunit;

namespace ScanToTopo.Tests
{
    public class BasicCommandTests
    {
        /// <summary>
        /// The value of TestEnvironment.AppData is thrown away, so only reading it counts here;
        /// French is set so messages can be compared with literal French text.
        /// </summary>
        public BasicCommandTests() { _ = TestEnvironment.AppData; Localization.Current = "fr"; }

        [Fact]
        public void SelectByIdSelectsAndShowsTheElementOrSaysWhyNot()
        {
            var doc = new Document("Projet");
            var door = doc.Add(new Element(BuiltInCategory.OST_Doors, "Porte 90"));
            var uidoc = new UIDocument(doc);

            // The id is wrapped in spaces, so the search has to trim its input before parsing it
            // as a number.
            var found = SelectByIdCommand.Search(uidoc, " " + door.Id.Value + " ");
            Assert.True(found.Found);
            Assert.Equal("Élément trouvé et sélectionné : Doors Porte 90", found.Message);
            Assert.Equal(new[] { door.Id }, uidoc.Selection.GetElementIds());
            Assert.Equal(new[] { door.Id }, uidoc.ShownElementIds);

            // Expected failures are built through Localization rather than written out, so they
            // follow the locale set in the constructor.
            Assert.Equal((false, Localization.T("selectbyid.invalid")), SelectByIdCommand.Search(uidoc, ""));
            Assert.Equal((false, Localization.T("selectbyid.invalid")), SelectByIdCommand.Search(uidoc, "12a"));
            Assert.Equal((false, Localization.F("selectbyid.notfound", "999999")), SelectByIdCommand.Search(uidoc, "999999"));
        }

        [Fact]
        public void HelpPageIsEmbeddedAndWrittenOut()
        {
            string path = OpenHelpCommand.WriteHelpPage();
            Assert.NotNull(path);
            string html = File.ReadAllText(path);
            using var stream = typeof(OpenHelpCommand).Assembly.GetManifestResourceStream(OpenHelpCommand.HelpResourceName);
            Assert.Equal(new StreamReader(stream).ReadToEnd(), html);
            // Besides matching the resource byte for byte, the page must carry French text,
            // including the clash button tooltip taken from the same translation table.
            Assert.Contains("Rechercher par ID", html);
            Assert.Contains(Localization.T("btn.clash.tip"), html);
        }
    }
}
