// Stand-in for Autodesk's Revit API (RevitAPI.dll): the application, its open documents, shared-parameter file and events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private DefinitionFile _sharedFile;

        /// <summary>Stand-in only: a Revit session with no document open.</summary>
        public Application() { Documents = new DocumentSet(this); }

        public DocumentSet Documents { get; }
        public string SharedParametersFilename { get; set; } = "";
        /// <summary>
        /// Always empty in this stub, unlike Revit, which gives the signed-in user's id.
        /// </summary>
        public string LoginUserId => "";
        /// <summary>
        /// Always false in this stub, whereas Revit reports whether a user is signed in.
        /// </summary>
        public static bool IsLoggedIn => false;
        /// <summary>
        /// Fixed in this stub, whereas Revit gives the running release's version.
        /// </summary>
        public string VersionNumber => "2024";

        /// <summary>Null when no file is set, it does not exist or it is not a shared-parameter file.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            if (_sharedFile?.Filename == SharedParametersFilename) return _sharedFile;
            return _sharedFile = DefinitionFile.Load(SharedParametersFilename);
        }
    }

    public class ControlledApplication
    {
        /// <summary>Stand-in only.</summary>
        public ControlledApplication() { }

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
    }
}

namespace Autodesk.Revit.DB
{
    public class DocumentSet : IEnumerable
    {
        private readonly List<Document> _items = new List<Document>();
        private readonly Autodesk.Revit.ApplicationServices.Application _application;
        internal DocumentSet(Autodesk.Revit.ApplicationServices.Application application) { _application = application; }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public bool Insert(Document document)
        {
            if (_items.Contains(document)) return false;
            _items.Add(document);
            document.Application = _application;
            return true;
        }

        public bool Contains(Document document) => _items.Contains(document);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs
    {
    }

    public class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentClosingEventArgs : EventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}
