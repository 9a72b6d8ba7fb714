// Stand-in for the Revit API (AdWindows), written from this project's calls (not Autodesk's code).
using System;

namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public string Cookie { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
    }

    public static class ComponentManager
    {
        public static event EventHandler PreviewExecute;

        /// <summary>Stand-in only: the host reports a ribbon item being run, before its command executes.</summary>
        public static void StandInRaisePreviewExecute(RibbonItem item) => PreviewExecute?.Invoke(item, EventArgs.Empty);
    }
}
