// Stand-in for Autodesk's Revit API (RevitAPI.dll): views, 3D views and their section box, image export, warnings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        /// <summary>Stand-in only.</summary>
        public View(string name, ViewType viewType = ViewType.FloorPlan) : base(BuiltInCategory.OST_Views, name) { ViewType = viewType; }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;

        internal virtual bool Shows(Element e) => true;
    }

    public class ViewFamilyType : ElementType
    {
        /// <summary>Stand-in only.</summary>
        public ViewFamilyType(string name, ViewFamily viewFamily) : base(BuiltInCategory.OST_Views, name) { ViewFamily = viewFamily; }
        public ViewFamily ViewFamily { get; }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        private BoundingBoxXYZ _sectionBox;
        private ViewOrientation3D _orientation;

        private View3D(string name) : base(name, ViewType.ThreeD) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.EnsureModifiable();
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var view = new View3D("{3D} " + Guid.NewGuid().ToString("N").Substring(0, 6));
            // Revit's isometric looks down from the south-east corner.
            var forward = new XYZ(-1, 1, -1).Normalize();
            var up = new XYZ(-1, 1, 2).Normalize();
            view._orientation = new ViewOrientation3D(XYZ.Zero - forward * 100, up, forward);
            return document.Add(view);
        }

        public bool IsSectionBoxActive { get; set; }

        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            Document.EnsureModifiable();
            _sectionBox = boundingBox;
        }

        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D newViewOrientation3D) => _orientation = newViewOrientation3D;
    }

    public class ImageExportOptions
    {
        private IList<ElementId> _views = new List<ElementId>();

        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public string FilePath { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ExportRange ExportRange { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => _views = viewsAndSheets.ToList();
        public IList<ElementId> GetViewsAndSheets() => _views.ToList();
    }

    public partial class Document
    {
        /// <summary>A 1×1 white PNG: the stand-in renders nothing, it writes a blank image per exported view.</summary>
        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");

        /// <summary>
        /// Whatever the options say, this stub writes one blank PNG named FilePath plus ".png" once
        /// every view checks out, ignoring pixel size, file type and resolution, whereas Revit
        /// renders each chosen view into an image of the requested format.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (string.IsNullOrEmpty(options.FilePath)) throw new Autodesk.Revit.Exceptions.ArgumentException("FilePath is empty.");
            var views = options.ExportRange == ExportRange.SetOfViews ? options.GetViewsAndSheets() : new List<ElementId> { ActiveView?.Id };
            foreach (var id in views)
            {
                if (id == null || !(GetElement(id) is View))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The export range names no view of the document.");
            }
            File.WriteAllBytes(options.FilePath + ".png", BlankPng);
        }
    }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public class FailureDefinition
    {
        internal static readonly Dictionary<Guid, (FailureSeverity Severity, string Message)> Registry
            = new Dictionary<Guid, (FailureSeverity, string)>();

        private FailureDefinition() { }

        /// <summary>
        /// A reused id silently replaces the earlier entry in this stub, whereas Revit refuses a
        /// second definition with an id it already holds.
        /// </summary>
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            Registry[id.Guid] = (severity, messageString);
            return new FailureDefinition();
        }
    }

    public class FailureMessageKey
    {
        internal FailureMessageKey() { }
    }

    public class FailureMessage
    {
        private readonly FailureDefinitionId _id;
        private ICollection<ElementId> _failing = new List<ElementId>();

        public FailureMessage(FailureDefinitionId id) { _id = id; }

        public FailureMessage SetFailingElements(ICollection<ElementId> idsToReport)
        {
            _failing = idsToReport.ToList();
            return this;
        }

        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        public string GetDescriptionText() => FailureDefinition.Registry.TryGetValue(_id.Guid, out var d) ? d.Message : "";
        public FailureSeverity GetSeverity() => FailureDefinition.Registry.TryGetValue(_id.Guid, out var d) ? d.Severity : FailureSeverity.Warning;
        public FailureDefinitionId GetFailureDefinitionId() => _id;
    }
}
