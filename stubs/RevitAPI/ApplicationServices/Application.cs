// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// The Revit session: version, user, shared parameter file, DocumentChanged.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>Stand-in only: a session with the given version and user.</summary>
        public Application(string versionNumber = "2025", string subVersionNumber = "2025.0", string username = "User")
        {
            VersionNumber = versionNumber;
            SubVersionNumber = subVersionNumber;
            Username = username;
            Create = new Creation.Application();
        }

        public string VersionNumber { get; }
        public string SubVersionNumber { get; }
        public string VersionName => "Autodesk Revit " + VersionNumber;
        public string Username { get; }
        public Creation.Application Create { get; }
        public string SharedParametersFilename { get; set; } = string.Empty;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        /// <summary>Returns null when no file is set or it does not exist.</summary>
        public DefinitionFile OpenSharedParameterFile() => DefinitionFile.Open(SharedParametersFilename);

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    }
}
