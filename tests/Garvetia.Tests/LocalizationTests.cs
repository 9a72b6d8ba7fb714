/*
 * Checks that LocalizationManager switches the text Strings returns and records the chosen
 * language in the user config file. Every test sets a language first, because the manager is one
 * shared instance whose state carries from test to test. The collection attribute makes these
 * tests run one at a time with the other classes in the same collection.
 */
using CalleBex.Localization;
using DrateNex;
using Xunit;

namespace Garvetia.Tests
{
    [Collection("Garvetia session state")]
    public class LocalizationTests
    {
        [Fact]
        public void TextFollowsTheChosenLanguage()
        {
            LocalizationManager.Instance.SetLanguage("en");
            Assert.Equal("Norwegian (Bokmål)", Strings.Get("Language_Norwegian"));
            Assert.Equal("Run 3", Strings.GetFormat("RunList_Run_Format", 3));

            LocalizationManager.Instance.SetLanguage("nb-NO");
            Assert.Equal("Norsk (bokmål)", Strings.Get("Language_Norwegian"));
            Assert.Equal("Løp 3", Strings.GetFormat("RunList_Run_Format", 3));
        }

        [Fact]
        public void MissingKeyShowsTheKeyItself()
        {
            LocalizationManager.Instance.SetLanguage("en");

            Assert.Equal("No_Such_Key", Strings.Get("No_Such_Key"));
            // A null key gives an empty string rather than the key.
            Assert.Equal(string.Empty, Strings.Get(null));
        }

        [Fact]
        public void ChosenLanguageIsSavedInTheUserConfigFile()
        {
            LocalizationManager.Instance.SetLanguage("en");
            Assert.Equal("en", GarvetiaUserConfigStore.LoadOrCreate().UiLanguage);

            LocalizationManager.Instance.SetLanguage("nb-NO");
            Assert.Equal("nb-NO", GarvetiaUserConfigStore.LoadOrCreate().UiLanguage);
        }

        [Fact]
        public void UnknownLanguageFallsBackToNorwegian()
        {
            LocalizationManager.Instance.SetLanguage("en");
            // Starting from "en" makes the fallback visible: "de" is not supported, and both the
            // current culture and the saved file become nb-NO.
            LocalizationManager.Instance.SetLanguage("de");

            Assert.Equal("nb-NO", LocalizationManager.Instance.CurrentCulture.Name);
            Assert.Equal("nb-NO", GarvetiaUserConfigStore.LoadOrCreate().UiLanguage);
        }
    }
}
