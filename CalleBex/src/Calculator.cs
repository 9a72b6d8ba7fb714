using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalleBex
{
    /// <summary>
    /// Ribbon "Calculator": opens the gutter capacity calculator page in the default browser.
    /// </summary>
    public static class Calculator
    {
        public static void RunExternal(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Process.Start(new ProcessStartInfo(GarvetiaConfig.CalculatorLink) { UseShellExecute = true });
        }
    }
}
