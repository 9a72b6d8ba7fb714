// The start: does Revit's part only. It reads DrateNex.addin, creates the application class the
// manifest names, calls OnStartup with the stand-in UIControlledApplication, then runs the command
// of the ribbon button named on the command line, and the external events that command raised.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

// With no argument the command behind the "Edit Mode" button runs; otherwise the first argument
// must equal a button's text exactly.
string buttonText = args.Length > 0 ? args[0] : "Edit Mode";
string baseDir = AppContext.BaseDirectory;

// The AddIn element supplies the assembly path, taken relative to the base directory, and the
// application class; a missing element makes these lines throw before startup.
XElement addIn = XDocument.Load(Path.Combine(baseDir, "DrateNex.addin")).Root!.Element("AddIn")!;
Assembly addInAssembly = Assembly.LoadFrom(Path.Combine(baseDir, addIn.Element("Assembly")!.Value));
var application = (IExternalApplication)Activator.CreateInstance(addInAssembly.GetType(addIn.Element("FullClassName")!.Value, true)!)!;

var revit = new Autodesk.Revit.ApplicationServices.Application();
var uiApp = new UIApplication(revit);
var document = new Document("Project1", revit);
uiApp.StandInActivate(new UIDocument(document));
var controlled = new UIControlledApplication(uiApp);

try
{
    // Any result other than Succeeded, or an exception from OnStartup, ends the run with exit code
    // 1.
    Result started = application.OnStartup(controlled);
    Console.WriteLine($"OnStartup: {started}");
    if (started != Result.Succeeded)
        return 1;
}
catch (Exception ex)
{
    Console.WriteLine($"Revit could not start the add-in {addIn.Element("Name")!.Value}: {ex.GetType().Name}: {ex.Message}");
    return 1;
}

// Of the visible push buttons on the panels returned for "Garvetia", the first whose text matches
// wins.
PushButton button = controlled.GetRibbonPanels("Garvetia").SelectMany(p => p.GetItems()).OfType<PushButton>()
    .FirstOrDefault(b => b.Visible && b.ItemText == buttonText);
if (button == null)
{
    Console.WriteLine($"No ribbon button \"{buttonText}\".");
    return 1;
}

Assembly commandAssembly = Assembly.LoadFrom(button.AssemblyName);
// A button that names no availability class is treated as available.
if (!string.IsNullOrEmpty(button.AvailabilityClassName))
{
    var availability = (IExternalCommandAvailability)Activator.CreateInstance(commandAssembly.GetType(button.AvailabilityClassName, true)!)!;
    if (!availability.IsCommandAvailable(uiApp, new CategorySet()))
    {
        Console.WriteLine($"\"{buttonText}\" is not available now.");
        return 1;
    }
}

var command = (IExternalCommand)Activator.CreateInstance(commandAssembly.GetType(button.ClassName, true)!)!;
string message = "";
Result result = command.Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());
Console.WriteLine($"{button.ClassName}: {result} {message}");
// External events raised during Execute run only now, after the command's result is printed, and
// the count of events run is reported.
int ran = ExternalEvent.RunPending(uiApp);
Console.WriteLine($"External events run: {ran}");
// Only this path calls OnShutdown; the earlier returns with exit code 1 skip it.
application.OnShutdown(controlled);
return 0;
