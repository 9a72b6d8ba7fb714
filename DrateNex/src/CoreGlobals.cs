/*
 * Loads the Garvetia.dll functional assembly at run time, calls a static RunExternal method on a
 * named class inside it, and holds the static state the renderer reads. ExecuteExternal picks the
 * dev path or the path next to this add-in, loads the file from its bytes, reloads it when its
 * write time moves forward, finds CalleBex.<className> and invokes RunExternal by reflection,
 * reporting failures through ErrorLog and a TaskDialog. An AssemblyResolve handler, attached on
 * the first call, looks for dependent and satellite assemblies in that DLL's folder.
 * DcRenderCoreServices is a set of static lists, flags and set/clear helpers that other code fills
 * and the renderer reads; the small data classes describe the lines, points and label anchors it
 * stores.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.ExternalService;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Reflection;

namespace DrateNex
{
    /// <summary>
    /// Static state for command dispatch: the functional DLL paths, the cookie of the last pressed
    /// ribbon button, and the loader cache that persists between calls.
    /// </summary>
    public class CoreGlobals
    {
        // Development paths

        private static readonly string assemblyName = $"Garvetia";
        /// <summary>
        /// Namespace prefix for command classes in the loaded DLL; className EditMode is looked up
        /// as CalleBex.EditMode.
        /// </summary>
        private static readonly string funcAssemblyNamespace = $"CalleBex";

        /// <summary>
        /// ExecuteExternal checks this first. An empty value, or a path to a missing file, makes it
        /// fall back to DllPathInstalled.
        /// </summary>
        public static string DllPathDev = "";

        // Default application path (will be set dynamically during runtime)
        public static string DllPathInstalled = GetAssemblyInstallPath_FromExecutingAssembly(assemblyName);

        /// <summary>
        /// Set by App.ComponentManager_PreviewExecute from the ribbon button being executed.
        /// </summary>
        public static string PushedButtonCookie;

        /// <summary>
        /// Guards the one-time AssemblyResolve subscription; the resolver's base path is taken from
        /// the DLL path used on that first call and is not updated afterwards.
        /// </summary>
        private static bool _resolverRegistered = false;
        /// <summary>
        /// The assembly loaded most recently, paired with the DLL write time it was loaded from; a
        /// later write time triggers a fresh load.
        /// </summary>
        private static Assembly _cachedAssembly = null;
        private static DateTime _lastModified = DateTime.MinValue;
        private static string? _resolverBasePath;

        public static bool IsEditModeActive { get; set; } = false;

        /// <summary>
        /// Returns without running anything when neither DLL path exists, the class is missing or
        /// no matching RunExternal is found. Each of these cases shows a TaskDialog first and
        /// leaves message unchanged.
        /// </summary>
        public static void ExecuteExternal(string className, ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                string dllPath = DllPathDev;

                if (string.IsNullOrEmpty(dllPath) || !File.Exists(dllPath))
                {
                    dllPath = DllPathInstalled;
                }

                // DllPathInstalled is computed once when the class is initialised, as this
                // add-in's folder plus Garvetia.dll.
                if (string.IsNullOrEmpty(dllPath) || !File.Exists(dllPath))
                {
                    TaskDialog.Show("Error", "Invalid DLL path or file does not exist.");
                    return;
                }

                // The resolver is attached before the assembly is loaded, so dependencies
                // requested while its types are enumerated or while the command runs can be found
                // next to the DLL.
                if (!_resolverRegistered)
                {
                    _resolverRegistered = true;
                    _resolverBasePath = Path.GetDirectoryName(dllPath);
                    AppDomain.CurrentDomain.AssemblyResolve += ResolveGarvetia;
                }

                DateTime currentModified = File.GetLastWriteTime(dllPath);

                // The first call loads the DLL; later calls reuse the cache unless the file's
                // write time is later than the one recorded. For example, rebuilding the DLL
                // between two button clicks makes the second click load the new bytes.
                if (_cachedAssembly == null || currentModified > _lastModified)
                {
                    // Loading from a byte array reads the file into memory rather than loading it
                    // by path, so this load doesn't hold the file on disk and it can be replaced
                    // while Revit runs.
                    _cachedAssembly = Assembly.Load(File.ReadAllBytes(dllPath));
                    _lastModified = currentModified;
                }

                // Matches on the full type name, so the class must sit directly in the CalleBex
                // namespace.
                Type? type = _cachedAssembly
                    .GetTypes()
                    .ToList()
                    .FirstOrDefault(t => t.FullName == $"{funcAssemblyNamespace}.{className}");

                if (type == null)
                {
                    TaskDialog.Show("Error", $"Class {className} not found in assembly.");
                    return;
                }

                // The signature must be exactly public static RunExternal(ExternalCommandData, ref
                // string, ElementSet); overloads with other parameter types are not matched.
                MethodInfo? method = type.GetMethod(
                    "RunExternal",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(ExternalCommandData), typeof(string).MakeByRefType(), typeof(ElementSet) },
                    null
                );

                if (method == null)
                {
                    TaskDialog.Show("Error", $"Method RunExternal not found in class {className}.");
                    return;
                }

                object[] parameters = new object[] { commandData, message, elements };
                method.Invoke(null, parameters);
                // Reflection writes the ref argument back into the parameters array, so the
                // callee's message is copied out from index 1.
                message = parameters[1] as string;
            }
            catch (Exception ex)
            {
                // The user sees the unwrapped exception's type and message, while ReportError
                // receives the original exception; the string it returns is shown as a log file
                // path when non-empty.
                Exception? inner = ErrorLog.UnwrapTargetInvocation(ex);
                string context = $"ExecuteExternal({className})";
                string logFile = ErrorLog.ReportError("CORE-001", context, ex);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Failed to execute external command '{className}'.");
                sb.AppendLine();
                sb.AppendLine($"{inner.GetType().FullName}: {inner.Message}");
                if (!string.IsNullOrEmpty(logFile))
                {
                    sb.AppendLine();
                    sb.AppendLine("Full details written to:");
                    sb.AppendLine(logFile);
                }
                TaskDialog.Show("Error", sb.ToString());
            }
        }

        /// <summary>
        /// Probes baseDir/culture/name.dll. A neutral-culture request has an empty culture name, so
        /// the path becomes baseDir/name.dll; Garvetia.resources with culture nb gives
        /// baseDir/nb/Garvetia.resources.dll. Returns null when no base path is set, the file is
        /// missing or anything throws.
        /// </summary>
        private static Assembly? ResolveGarvetia(object? sender, ResolveEventArgs args)
        {
            try
            {
                string? baseDir = _resolverBasePath;
                if (string.IsNullOrEmpty(baseDir))
                {
                    return null;
                }

                var req = new AssemblyName(args.Name);
                // A satellite (Garvetia.resources) lies in its culture's subfolder.
                string candidate = Path.Combine(baseDir, req.CultureName ?? string.Empty, req.Name + ".dll");
                if (File.Exists(candidate))
                {
                    return Assembly.LoadFrom(candidate);
                }
            }
            catch
            {
                // ignore and let normal probing continue
            }

            return null;
        }


        /// <summary>
        /// Joins this assembly's folder, a backslash and the name with .dll appended, e.g. Garvetia
        /// gives the add-in folder's Garvetia.dll. It does not check that the file exists.
        /// </summary>
        public static string GetAssemblyInstallPath_FromExecutingAssembly(string functionalDllFileName)
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + functionalDllFileName + ".dll";
        }


        /// <summary>
        /// Reads TARGETDIR under HKLM\SOFTWARE\vendorName\appName and returns TARGETDIR combined
        /// with assemblyName.dll if that file exists. Every failure, whether an older Windows, a
        /// missing key or value, or a missing file, throws into the catch. The catch logs it under
        /// CORE-002, shows a dialog and returns null, so callers only need a null check.
        /// </summary>
        public static string? GetAssemblyInstallPath_FromRegistry(
            string vendorName,
            string appName,
            string assemblyName
        )
        {
            try
            {
                // Cross-platform guard
                if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
                    throw new PlatformNotSupportedException("Registry lookup is supported on Windows 6.1+ only.");

                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                    @$"SOFTWARE\{vendorName}\{appName}"
                );

                if (key == null)
                    throw new Exception($"Registry key not found: SOFTWARE\\{vendorName}\\{appName}");

                object targetDirValue = key.GetValue("TARGETDIR");
                if (targetDirValue == null)
                    throw new Exception($"TARGETDIR value not found in registry.");

                string dllPath = Path.Combine(
                    targetDirValue.ToString()!,
                    assemblyName + ".dll"
                );

                if (!File.Exists(dllPath))
                    throw new Exception($"DLL not found at path: {dllPath}");

                return dllPath;
            }
            catch (Exception ex)
            {
                ErrorLog.ReportError("CORE-002", "GetAssemblyInstallPath_FromRegistry", ex);

                TaskDialog.Show(
                    "Error",
                    $"Failed to locate assembly: {ex.Message}"
                );

                return null;
            }
        }

    }

    // ----------------------------------------------------
    // DATA STRUCT
    // ----------------------------------------------------

    public class RunLabelAnchor
    {
        /// <summary>
        /// Position is the world-space point where Number is drawn as a label, as used with
        /// ShowRunLabels and RunLabelSize; RunId may be null.
        /// </summary>
        public int Number { get; set; }
        public XYZ Position { get; set; }
        public string? RunId { get; set; }
    }

    // ----------------------------------------------------
    // SHARED STATE — read by the renderer
    // ----------------------------------------------------

    // A single colored line segment in world space
    public class ColoredLine
    {
        /// <summary>
        /// Line is a Revit Line in world coordinates; R, G and B are colour channels from 0 to 255.
        /// </summary>
        public Line Line { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public bool IsDimmed { get; set; }
    }

    // A single colored point in world space
    public class ColoredPoint
    {
        /// <summary>
        /// Position is declared nullable, so anything that reads a ColoredPoint must allow for a
        /// point with no position.
        /// </summary>
        public XYZ? Position { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public bool IsDimmed { get; set; }
    }

    /// <summary>
    /// Every list here is get-only and changed in place through the Add, Clear and Set helpers, so
    /// code that holds a list reference sees later changes.
    /// </summary>
    public static class DcRenderCoreServices
    {
        /// <summary>DC3D server used for rendering.</summary>
        public static MyDC3DServer Server { get; internal set; } = null;

        public static bool IsRenderReady { get; set; } = false;

        public static IDc3dRenderer Renderer { get; set; }

        // Selection state for drain points
        public static string SelectedDrainPointId { get; set; } = null;
        public static XYZ SelectedDrainPointPosition { get; set; } = null;

        /// <summary>
        /// Picked points build up in order through AddPickedPoint until ClearPoints is called.
        /// </summary>
        public static List<XYZ> Points { get; } = new List<XYZ>();

        public static List<Line> PreviewLines { get; } = new List<Line>();

        public static void AddPickedPoint(XYZ p) => Points.Add(p);
        public static void ClearPoints() => Points.Clear();

        /// <summary>
        /// Replaces the preview lines; null input leaves the list empty.
        /// </summary>
        public static void SetPreviewLines(IEnumerable<Line> lines)
        {
            PreviewLines.Clear();
            if (lines == null) return;
            PreviewLines.AddRange(lines);
        }
        public static void ClearPreviewLines() => PreviewLines.Clear();

        // Highlight — single highlighted line
        public static Line HighlightLine { get; private set; }

        public static void SetHighlightLine(Line line) => HighlightLine = line;
        public static void ClearHighlightLine() => HighlightLine = null;


        // Hover highlight — single line, only one hover at a time
        // Default color: yellow
        public static Line HoverHighlightLine { get; set; } = null;
        /// <summary>
        /// The default matches SetHoverHighlight's default arguments (255, 220, 0), so a highlight
        /// set without a colour stays yellow. ClearHoverHighlight nulls only the line and keeps the
        /// colour last set.
        /// </summary>
        public static (byte R, byte G, byte B) HoverHighlightColor { get; set; } = (255, 220, 0);

        public static void SetHoverHighlight(Line line, byte r = 255, byte g = 220, byte b = 0)
        {
            HoverHighlightLine = line;
            HoverHighlightColor = (r, g, b);
        }
        public static void ClearHoverHighlight() => HoverHighlightLine = null;

        // Hover highlight — drain point
        public static XYZ HoverDrainPointPosition { get; set; } = null;

        public static void SetHoverDrainPoint(XYZ pos) => HoverDrainPointPosition = pos;
        public static void ClearHoverDrainPoint() => HoverDrainPointPosition = null;

        // Selected run id
        public static string SelectedRunId { get; set; } = null;

        // Colored edge lines — rendered each frame with per-line color
        public static List<ColoredLine> ColoredEdgeLines { get; } = new List<ColoredLine>();

        /// <summary>
        /// Entries persist until ClearColoredEdgeLines runs, so a rebuild has to clear first or the
        /// lines build up.
        /// </summary>
        public static void AddColoredEdgeLine(ColoredLine cl) => ColoredEdgeLines.Add(cl);
        public static void ClearColoredEdgeLines() => ColoredEdgeLines.Clear();

        // Currently hovered colored edge
        public static ColoredLine HighlightedColoredEdge { get; set; } = null;

        // Colored drain points — rendered each frame with per-point color
        public static List<ColoredPoint> ColoredDrainPoints { get; } = new List<ColoredPoint>();

        /// <summary>
        /// Same rule as the edge lines: points build up until ClearColoredDrainPoints runs.
        /// </summary>
        public static void AddColoredDrainPoint(ColoredPoint cp) => ColoredDrainPoints.Add(cp);
        public static void ClearColoredDrainPoints() => ColoredDrainPoints.Clear();

        // HWL debug points — world-space positions to visualise HWL computation
        public static List<XYZ> HighPoints { get; } = new List<XYZ>();
        /// <summary>
        /// ShowHighPoints is the flag that goes with these two lists; neither list is cleared when
        /// it is false.
        /// </summary>
        public static List<XYZ> AbsorbedHighPoints { get; } = new List<XYZ>();
        public static bool ShowHighPoints { get; set; } = false;

        public static void AddHighPoint(XYZ p) => HighPoints.Add(p);
        public static void ClearHighPoints() => HighPoints.Clear();
        public static void AddAbsorbedHighPoint(XYZ p) => AbsorbedHighPoints.Add(p);
        public static void ClearAbsorbedHighPoints() => AbsorbedHighPoints.Clear();

        // Downpipe projection debug — ray used to find wall-aligned elevation
        public static int DownpipeProjectionRevitId { get; set; } = -1;
        public static bool ShowDownpipeProjectionDebug { get; set; }
        public static XYZ DownpipeProjectionRayStart { get; set; }
        public static XYZ DownpipeProjectionRayEnd { get; set; }
        public static XYZ DownpipeProjectionHitPoint { get; set; }

        /// <summary>
        /// Holds one ray and hit point at a time, overwriting any earlier record. After
        /// ClearDownpipeProjectionDebug, an id of -1 and null points mean no data.
        /// ShowDownpipeProjectionDebug is separate, and neither Set nor Clear changes it.
        /// </summary>
        public static void SetDownpipeProjectionDebug(int revitId, XYZ rayStart, XYZ rayEnd, XYZ hitPoint)
        {
            DownpipeProjectionRevitId = revitId;
            DownpipeProjectionRayStart = rayStart;
            DownpipeProjectionRayEnd = rayEnd;
            DownpipeProjectionHitPoint = hitPoint;
        }

        public static void ClearDownpipeProjectionDebug()
        {
            DownpipeProjectionRevitId = -1;
            DownpipeProjectionRayStart = null;
            DownpipeProjectionRayEnd = null;
            DownpipeProjectionHitPoint = null;
        }

        // Downpipe wall-skip debug — viser referansepunkt og vegg som trigge hopp
        public static int DownpipeAutoWallProjectionRevitId { get; set; } = -1;
        public static bool ShowDownpipeAutoWallProjectionDebug { get; set; } = false;
        public static XYZ? DownpipeAutoWallProjectionTargetPoint { get; set; }
        public static XYZ? DownpipeAutoWallProjectionPickedPoint { get; set; }
        public static XYZ? DownpipeAutoWallProjectionWallNormal { get; set; }
        public static double DownpipeAutoWallProjectionReachFeet { get; set; }

        /// <summary>
        /// Same single-record pattern for the wall-skip debug: Clear resets the id to -1, the
        /// points and normal to null and the reach to 0. ShowDownpipeAutoWallProjectionDebug is not
        /// changed by either method.
        /// </summary>
        public static void SetDownpipeAutoWallProjectionDebug(int revitId, XYZ targetPoint, XYZ pickedPoint, XYZ wallNormal, double reachFeet)
        {
            DownpipeAutoWallProjectionRevitId = revitId;
            DownpipeAutoWallProjectionTargetPoint = targetPoint;
            DownpipeAutoWallProjectionPickedPoint = pickedPoint;
            DownpipeAutoWallProjectionWallNormal = wallNormal;
            DownpipeAutoWallProjectionReachFeet = reachFeet;
        }

        public static void ClearDownpipeAutoWallProjectionDebug()
        {
            DownpipeAutoWallProjectionRevitId = -1;
            DownpipeAutoWallProjectionTargetPoint = null;
            DownpipeAutoWallProjectionPickedPoint = null;
            DownpipeAutoWallProjectionWallNormal = null;
            DownpipeAutoWallProjectionReachFeet = 0;
        }

        // Offset curve visualisation — thick tube segments drawn in world space
        public static List<(XYZ A, XYZ B)> OffsetCurveSegments { get; } = new List<(XYZ, XYZ)>();
        public static bool ShowOffsetCurve { get; set; } = false;
        public static double OffsetCurveThickness { get; set; } = 0.15;
        public static int OffsetCurveSides { get; set; } = 6;
        public static (byte R, byte G, byte B) OffsetCurveColor { get; set; } = (0, 140, 135);

        /// <summary>
        /// Segments are stored as endpoint pairs exactly as given, with no check on length or
        /// order.
        /// </summary>
        public static void AddOffsetCurveSegment(XYZ a, XYZ b) => OffsetCurveSegments.Add((a, b));
        public static void ClearOffsetCurveSegments() => OffsetCurveSegments.Clear();

        // Offset curve visualisation — endpoint markers
        public static List<XYZ> OffsetConnectorMarkers { get; } = new List<XYZ>();
        public static void AddOffsetConnectorMarker(XYZ p) => OffsetConnectorMarkers.Add(p);
        public static void ClearOffsetConnectorMarkers() => OffsetConnectorMarkers.Clear();

        // Offset curve visualisation — normal segments
        public static List<(XYZ Start, XYZ End)> OffsetNormalSegments { get; } = new List<(XYZ, XYZ)>();
        public static bool ShowOffsetNormals { get; set; } = false;
        public static void AddOffsetNormalSegment(XYZ a, XYZ b) => OffsetNormalSegments.Add((a, b));
        public static void ClearOffsetNormalSegments() => OffsetNormalSegments.Clear();

        // Slope profile visualisation — thick tube segments drawn in world space
        public static List<(XYZ A, XYZ B)> SlopeProfileSegments { get; } = new List<(XYZ, XYZ)>();
        public static bool ShowSlopeProfile { get; set; } = false;
        public static double SlopeProfileThickness { get; set; } = 0.15;

        public static void AddSlopeProfileSegment(XYZ a, XYZ b) => SlopeProfileSegments.Add((a, b));
        public static void ClearSlopeProfileSegments() => SlopeProfileSegments.Clear();

        // Component pointer — marker at hovered component location
        public static XYZ ComponentPointerPosition { get; set; } = null;

        public static void SetComponentPointer(XYZ position) => ComponentPointerPosition = position;
        public static void ClearComponentPointer() => ComponentPointerPosition = null;

        // High point selected for component placement marker
        public static XYZ SelectedHighPointPosition { get; set; } = null;

        // Flashing chain visualisation — thick tube segments drawn in world space
        public static List<(XYZ A, XYZ B)> FlashingChainSegments { get; } = new List<(XYZ, XYZ)>();
        public static bool ShowFlashingChain { get; set; } = false;
        public static (byte R, byte G, byte B) FlashingChainColor { get; set; } = (0, 188, 188);

        public static void AddFlashingChainSegment(XYZ a, XYZ b) => FlashingChainSegments.Add((a, b));
        public static void ClearFlashingChainSegments() => FlashingChainSegments.Clear();

        public static double LineHalfWidth { get; set; } = 2.0;
        public static double CrossSize { get; set; } = 0.5;
        public static double PointerSize { get; set; } = 1.0;
        public static double CrossHalfWidth { get; set; } = 0.04;

        public static List<RunLabelAnchor> RunLabelAnchors { get; } = new List<RunLabelAnchor>();

        /// <summary>
        /// Replaces all anchors; null input leaves the list empty, the same as SetPreviewLines.
        /// </summary>
        public static void SetRunLabelAnchors(IEnumerable<RunLabelAnchor> anchors)
        {
            RunLabelAnchors.Clear();
            if (anchors != null)
                RunLabelAnchors.AddRange(anchors);
        }

        // Number labels drawn at the run label anchors.
        public static bool ShowRunLabels { get; set; } = true;
        public static double RunLabelSize { get; set; } = 28.0;

        // World-space size of one screen pixel; negative when unknown.
        public static double WorldPerPixel { get; set; } = -1;

        public static bool IsPulseActive { get; set; } = false;
    }
}
