using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ScanToTopo.UI
{
    /// <summary>
    /// ExternalEventHandler invoqué par une fenêtre non-modale qui veut zoomer
    /// vers un set d'éléments via le flux ExternalEvent de Revit.
    ///
    /// Workflow caller :
    ///   1. Construire la List<ElementId> des IDs cibles.
    ///   2. `_zoomHandler.PendingElementIds = myList;`
    ///   3. `_zoomEvent.Raise();` <- Revit invoque Execute() plus tard.
    /// </summary>
    public class ZoomToElementsEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Liste des ElementId à zoomer. Renseignée par la window avant Raise().
        /// </summary>
        public List<ElementId> PendingElementIds;

        public void Execute(UIApplication app)
        {
            // With nothing pending this returns silently. The list is not cleared afterwards, so a
            // later Raise without a new assignment zooms to the same elements again.
            if (PendingElementIds == null || PendingElementIds.Count == 0) return;
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) return;
            try
            {
                // Sélectionne les éléments, puis demande au viewer de les afficher.
                uidoc.Selection.SetElementIds(PendingElementIds);
                // This runs inside Revit's API context, which is why the modeless window has to go
                // through ExternalEvent instead of calling it directly.
                uidoc.ShowElements(PendingElementIds);
            }
            catch
            {
                // No UI — silencieux, jamais d'exception qui remonte a Revit.
            }
        }

        public string GetName() => "MelmeTra - Zoom vers éléments";
    }
}
