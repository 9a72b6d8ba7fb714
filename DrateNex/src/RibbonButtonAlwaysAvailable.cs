using Autodesk.Revit.UI;

namespace DrateNex
{
    /// <summary>
    /// A simple Revit API availability class that tells revit CommandManager
    /// to never disable a ribbon button when using
    /// <code>PushButtonData.AvailabilityClassName</code>
    /// </summary>
    public class RibbonButtonAlwaysAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories)
        {
            return true;
        }
    }
}
