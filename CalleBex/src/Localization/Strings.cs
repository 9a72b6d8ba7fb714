/*
 * Looks up localized text in the assembly's embedded string resources for the manager's current
 * culture, falling back to the key itself when a string or the resource is missing. The
 * ResourceManager is built once, on first use of the class, from a base name found by searching
 * the manifest. GetFormat adds culture-aware formatting on top of Get.
 */
using System;
using System.Reflection;
using System.Resources;

namespace CalleBex.Localization
{
    public static class Strings
    {
        // Resources.Strings.resx compiles into this assembly's manifest under
        // "<default-namespace>.<path-in-project>" — i.e. "<rootnamespace>.
        // Localization.Strings". We match on the ".Localization.Strings.resources"
        // suffix rather than the full rootnamespace prefix so the code keeps
        // working if the project's AssemblyName or RootNamespace ever diverges
        // from the underlying localization class.
        private const string ResourceNameSuffix = "Localization.Strings.resources";
        private static readonly string ExpectedBaseName =
            typeof(Strings).Namespace + ".Strings";

        /// <summary>
        /// Must stay below ExpectedBaseName: static initializers run in textual order, so moving
        /// this line up would give CreateResourceManager a null base name.
        /// </summary>
        private static readonly ResourceManager _resourceManager = CreateResourceManager();

        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            try
            {
                // The culture is read on each call, so a language switch takes effect on the next
                // lookup; a key absent from every culture comes back unchanged.
                return _resourceManager.GetString(key, LocalizationManager.Instance.CurrentCulture)
                    ?? key;
            }
            catch (MissingManifestResourceException ex)
            {
                DrateNex.ErrorLog.ReportError("LOC-001", $"Strings.Get({key})", ex);
                return key;
            }
        }

        public static string GetFormat(string key, params object?[]? args)
        {
            string text = Get(key);
            // With no arguments the text is returned as is, so literal braces in it are not parsed
            // as placeholders.
            if (args == null || args.Length == 0)
            {
                return text;
            }

            try
            {
                // Formats with the UI language's culture, so with nb-NO the pattern "{0} m" and
                // 1.5 give "1,5 m". A malformed pattern is reported as LOC-002, and the
                // unformatted text is returned.
                return string.Format(LocalizationManager.Instance.CurrentCulture, text, args);
            }
            catch (FormatException ex)
            {
                DrateNex.ErrorLog.ReportError("LOC-002", $"Strings.GetFormat({key})", ex);
                return text;
            }
        }

        private static ResourceManager CreateResourceManager()
        {
            Assembly assembly = typeof(Strings).Assembly;
            string baseName = ExpectedBaseName;

            // Resolve the embedded "<rootnamespace>.Localization.Strings.resources" entry
            // dynamically rather than hardcoding the consuming project's prefix.
            try
            {
                string[] manifestNames = assembly.GetManifestResourceNames();
                // An exact name match is tried first. Otherwise the first name ending in the
                // suffix is used, e.g. "Other.Localization.Strings.resources" gives the base name
                // "Other.Localization.Strings".
                if (!System.Linq.Enumerable.Any(manifestNames, n => string.Equals(n, ExpectedBaseName + ".resources", StringComparison.Ordinal)))
                {
                    string fallback = System.Linq.Enumerable.FirstOrDefault(manifestNames, n => n.EndsWith(ResourceNameSuffix, StringComparison.Ordinal));
                    if (!string.IsNullOrEmpty(fallback))
                    {
                        baseName = fallback.Substring(0, fallback.Length - ".resources".Length);
                    }
                }
            }
            catch
            {
                // Manifest enumeration failure → fall through with the computed base name.
            }

            return new ResourceManager(baseName, assembly);
        }

        /// <summary>
        /// Each property reads anew on access, so it follows the current language.
        /// </summary>
        public static string Common_DialogTitle => Get("Common_DialogTitle");
        public static string EditMode_Title => Get("EditMode_Title");
        public static string EditMode_Header => Get("EditMode_Header");
        public static string Info_RunIdCopied => Get("Info_RunIdCopied");
        public static string Info_FailedCopyRunId => Get("Info_FailedCopyRunId");
        public static string Info_RunNotBuildable => Get("Info_RunNotBuildable");
        public static string Info_RunCannotBeBuilt => Get("Info_RunCannotBeBuilt");
        public static string Info_RunCannotBeRepairedAuto => Get("Info_RunCannotBeRepairedAuto");
        public static string Info_SourceGeometryDeleted => Get("Info_SourceGeometryDeleted");
        public static string Info_DownpipePartOfOtherRun => Get("Info_DownpipePartOfOtherRun");
        public static string Info_NoSlopeEdgesFound => Get("Info_NoSlopeEdgesFound");
    }
}
