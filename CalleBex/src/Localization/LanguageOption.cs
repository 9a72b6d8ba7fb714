/*
 * Pairs a culture name with a resource key; DisplayName is looked up on every read, so list
 * entries show text in the current language.
 */
namespace CalleBex.Localization
{
    public sealed class LanguageOption
    {
        public LanguageOption(string cultureName, string displayKey)
        {
            CultureName = cultureName;
            DisplayKey = displayKey;
        }

        public string CultureName { get; }

        public string DisplayKey { get; }

        public string DisplayName => Strings.Get(DisplayKey);

        public override string ToString() => DisplayName;
    }
}
