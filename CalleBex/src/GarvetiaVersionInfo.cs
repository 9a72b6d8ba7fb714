/// <summary>
/// Single source of truth for the Garvetia Gutter Revit add-in's product
/// version, as reported in telemetry.
/// </summary>
internal static class GarvetiaVersionInfo
{
    /// <summary>
    /// Sent as GarvetiaAddinVersion in error reports. Raise it with each release.
    /// </summary>
    internal const string Value = "1.0.1";
}
