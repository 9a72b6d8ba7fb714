/*
 * Holds the single application-wide UI language and serves localized text by key. The first access
 * to Instance builds the two available languages and resolves the starting culture from the user
 * config, defaulting to nb-NO. SetLanguage later switches the culture, applies it to the thread UI
 * culture and persists it. Setting CurrentCulture raises notices for all properties and for the
 * indexer, so bound text re-reads through Strings.Get, which reads CurrentCulture back from this
 * instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace CalleBex.Localization
{
    public sealed class LocalizationManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy in its default thread-safe mode runs the private constructor at most once, even if
        /// several threads first touch Instance together.
        /// </summary>
        private static readonly Lazy<LocalizationManager> _instance =
            new Lazy<LocalizationManager>(() => new LocalizationManager());

        private CultureInfo? _currentCulture;

        /// <summary>
        /// Set only when reading the config throws; it keeps ResolveInitialCulture from saving the
        /// default over a setting it could not read.
        /// </summary>
        private static bool _settingLoadFailed;

        public static LocalizationManager Instance => _instance.Value;

        private LocalizationManager()
        {
            AvailableLanguages = new List<LanguageOption>
            {
                new LanguageOption("en", "Language_English"),
                new LanguageOption("nb-NO", "Language_Norwegian")
            };

            // Assigned to the field rather than the property, so construction raises no
            // PropertyChanged; ResolveInitialCulture applies the thread culture itself.
            _currentCulture = ResolveInitialCulture();
        }

        public IReadOnlyList<LanguageOption> AvailableLanguages { get; }

        public CultureInfo CurrentCulture
        {
            get => _currentCulture!;
            private set
            {
                if (value == null)
                {
                    return;
                }

                // A name equal ignoring case, such as "NB-no" against "nb-NO", is a no-op, so a
                // repeated choice sends no notifications.
                if (_currentCulture != null && string.Equals(_currentCulture.Name, value.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _currentCulture = value;
                ApplyThreadCulture(value);
                // An empty property name tells WPF that every property changed; "Item[]" targets
                // indexer bindings such as the "[key]" ones LocExtension builds.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string this[string key] => Strings.Get(key);

        /// <summary>
        /// An unknown name such as "de" falls back to nb-NO. The option's own spelling is saved, so
        /// "EN" is stored as "en", and it is saved even when the culture did not change.
        /// </summary>
        public void SetLanguage(string cultureName)
        {
            LanguageOption option = AvailableLanguages
                .FirstOrDefault(l => string.Equals(l.CultureName, cultureName, StringComparison.OrdinalIgnoreCase));

            if (option == null)
            {
                option = AvailableLanguages.First(l => string.Equals(l.CultureName, "nb-NO", StringComparison.OrdinalIgnoreCase));
            }

            CurrentCulture = CreateCulture(option.CultureName);
            SaveSetting(option.CultureName);
        }

        /// <summary>
        /// Matches by full culture name or by two-letter language. If the culture fell back to
        /// invariant, whose two-letter name is "iv", nothing matches and the first option, English,
        /// is returned.
        /// </summary>
        public LanguageOption CurrentLanguage =>
            AvailableLanguages.FirstOrDefault(l => CultureMatches(l.CultureName, _currentCulture!))
            ?? AvailableLanguages.First();

        private CultureInfo ResolveInitialCulture()
        {
            string? saved = LoadSetting();
            if (!string.IsNullOrWhiteSpace(saved))
            {
                LanguageOption? match = AvailableLanguages
                    .FirstOrDefault(l => string.Equals(l.CultureName, saved, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                {
                    CultureInfo cultureInfo = CreateCulture(match.CultureName);
                    ApplyThreadCulture(cultureInfo);
                    return cultureInfo;
                }
            }

            // With no saved value, or an unknown one, the default is Norwegian, and it is
            // persisted, unless reading the setting failed, so the next start reads it back.
            CultureInfo defaultCulture = CreateCulture("nb-NO");
            ApplyThreadCulture(defaultCulture);
            if (!_settingLoadFailed)
            {
                SaveSetting("nb-NO");
            }
            return defaultCulture;
        }

        private static string? LoadSetting()
        {
            try
            {
                return DrateNex.GarvetiaUserConfigStore.LoadOrCreate()?.UiLanguage;
            }
            catch
            {
                _settingLoadFailed = true;
                return null;
            }
        }

        private static void SaveSetting(string cultureName)
        {
            try
            {
                var cfg = DrateNex.GarvetiaUserConfigStore.LoadOrCreate();
                cfg.UiLanguage = cultureName;
                DrateNex.GarvetiaUserConfigStore.Save(cfg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A blank name gives the invariant culture; a name .NET does not recognize is reported as
        /// LOC-004 and also gives invariant.
        /// </summary>
        private static CultureInfo CreateCulture(string cultureName)
        {
            if (string.IsNullOrWhiteSpace(cultureName))
            {
                return CultureInfo.InvariantCulture;
            }

            try
            {
                return CultureInfo.GetCultureInfo(cultureName);
            }
            catch (CultureNotFoundException ex)
            {
                DrateNex.ErrorLog.ReportError("LOC-004", $"CreateCulture({cultureName})", ex);
                return CultureInfo.InvariantCulture;
            }
        }

        private static bool CultureMatches(string cultureName, CultureInfo culture)
        {
            if (culture == null)
            {
                return false;
            }

            string normalizedName = string.IsNullOrWhiteSpace(cultureName)
                ? string.Empty
                : cultureName;

            return string.Equals(culture.Name, normalizedName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(culture.TwoLetterISOLanguageName, normalizedName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the UI culture is set, for this thread and as the default for later threads;
        /// CurrentCulture, which drives number and date formatting, is left unchanged.
        /// </summary>
        private static void ApplyThreadCulture(CultureInfo culture)
        {
            try
            {
                CultureInfo.CurrentUICulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
            catch
            {
            }
        }
    }
}
