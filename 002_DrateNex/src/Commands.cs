using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DrateNex
{
    // The ribbon commands. Each one loads Garvetia.dll through CoreGlobals.ExecuteExternal and
    // runs the static RunExternal of the CalleBex class named here.

    [Transaction(TransactionMode.Manual)]
    public class EditMode : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CoreGlobals.ExecuteExternal("EditModeManager", commandData, ref message, elements);
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class Calculator : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CoreGlobals.ExecuteExternal("Calculator", commandData, ref message, elements);
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class Config : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CoreGlobals.ExecuteExternal("UI_Config", commandData, ref message, elements);
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class About : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CoreGlobals.ExecuteExternal("UI_About", commandData, ref message, elements);
            return Result.Succeeded;
        }
    }
}
