using System;
using System.IO;
using System.Text.Json;

namespace DrateNex
{
    /// <summary>Per-user settings that the loader needs before Garvetia.dll is loaded.</summary>
    public class GarvetiaUserConfig
    {
        /// <summary>Culture name of the UI language, "en" or "nb-NO"; null until one is chosen.</summary>
        public string UiLanguage { get; set; }
    }

    /// <summary>Reads and writes <see cref="GarvetiaUserConfig"/> as a small JSON file in the user's profile.</summary>
    public static class GarvetiaUserConfigStore
    {
        public static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvetia", "UserConfig.json");

        public static GarvetiaUserConfig LoadOrCreate()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<GarvetiaUserConfig>(File.ReadAllText(FilePath)) ?? new GarvetiaUserConfig();
            }
            catch
            {
                // An unreadable file counts as no settings; the next Save replaces it.
            }
            return new GarvetiaUserConfig();
        }

        public static void Save(GarvetiaUserConfig config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(config));
        }
    }
}
