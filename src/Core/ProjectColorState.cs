using System;
using Autodesk.Revit.ApplicationServices;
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
    }
}
