using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalleBex
{
    /// <summary>
    /// Session state shared by the add-in. The command entry points assign App and Docu before any
    /// window or config code runs; both stay null until then.
    /// </summary>
    public static class Globals
    {
        public static UIApplication App { get; set; }
        public static Document Docu { get; set; }

        public static string AppName => GarvetiaConfig.AddonName;

        /// <summary>
        /// Prefix of transaction names and dialog titles.
        /// </summary>
        public static string AppOwnerName => GarvetiaConfig.Vendor;
    }
}
