// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(View previousActiveView, View currentActiveView, Document document)
        {
            PreviousActiveView = previousActiveView;
            CurrentActiveView = currentActiveView;
            Document = document;
        }

        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        public Document Document { get; }
    }
}
