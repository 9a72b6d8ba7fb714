/*
 * Ribbon commands that pass Revit's Execute arguments, with a fixed class name, to
 * CoreGlobals.ExecuteExternal. Each subclass differs only in the name it hands to the base
 * constructor.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DrateNex
{
    /// <summary>
    /// A ribbon command: it loads Garvetia.dll through CoreGlobals.ExecuteExternal and runs the
    /// static RunExternal of the CalleBex class it names.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public abstract class GarvetiaCommand : IExternalCommand
    {
        /// <summary>
        /// Set once, by the subclass constructor, and passed unchanged on every Execute.
        /// </summary>
        private readonly string _className;

        protected GarvetiaCommand(string className) { _className = className; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // message is passed by ref, so any text ExecuteExternal writes reaches Revit.
            CoreGlobals.ExecuteExternal(_className, commandData, ref message, elements);
            // Succeeded is returned whenever ExecuteExternal returns without throwing.
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class EditMode : GarvetiaCommand { public EditMode() : base("EditModeManager") { } }

    [Transaction(TransactionMode.Manual)]
    public class Calculator : GarvetiaCommand { public Calculator() : base("Calculator") { } }

    [Transaction(TransactionMode.Manual)]
    public class Config : GarvetiaCommand { public Config() : base("UI_Config") { } }

    [Transaction(TransactionMode.Manual)]
    public class About : GarvetiaCommand { public About() : base("UI_About") { } }
}
