namespace CalleBex
{
    /// <summary>
    /// Build-wide feature flags. They give the starting values before the stored settings are read,
    /// and are off like the defaults of GarvetiaConfig.EnableTelemetry and RegeneratePerElement.
    /// </summary>
    public static class FeatureFlags
    {
        public const bool TelemetryEnabled = false;
        public const bool RegeneratePerElement = false;
    }
}
