using Autodesk.Revit.UI;

namespace DrateNex
{
    /// <summary>
    /// Configuration and Edit Mode both write the document's settings, so Configuration is not
    /// offered while Edit Mode is open.
    /// </summary>
    public class ConfigButtonAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories)
        {
            return !CoreGlobals.IsEditModeActive;
        }
    }
}
