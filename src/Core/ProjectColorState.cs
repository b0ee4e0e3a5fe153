using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ScanToTopo.Core
{
    /// <summary>
    /// Shared static state between the Revit application hooks and the colour UI; listeners
    /// subscribe to Changed.
    /// </summary>
    public static class ProjectColorState
    {
        public static Application? RevitApp;
        public static DockablePaneId? PaneId;
        public static string? ActiveDocumentTitle;

        public static event Action? Changed;

        /// <summary>
        /// Handlers run synchronously on the caller's thread; with no subscriber nothing happens.
        /// </summary>
        public static void RaiseChanged() => Changed?.Invoke();

        /// <summary>
        /// The projects open in RevitApp (linked models left out), each with its stored or newly
        /// assigned colour, and whether it is the active one: what the pane lists.
        /// </summary>
        public static List<(string Title, string Hex, bool IsActive)> GetOpenProjects()
        {
            var result = new List<(string Title, string Hex, bool IsActive)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (RevitApp == null) return result;
            foreach (Document doc in RevitApp.Documents)
            {
                if (doc.IsLinked || !seen.Add(doc.Title)) continue;
                result.Add((doc.Title, ProjectColorStore.GetOrAssignColor(doc.Title),
                    string.Equals(doc.Title, ActiveDocumentTitle, StringComparison.OrdinalIgnoreCase)));
            }
            return result;
        }
    }
}
