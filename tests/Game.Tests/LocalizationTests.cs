/*
 * Checks that LocalizationSystem starts in the language saved in PlayerPrefs and that SetLanguage
 * saves each choice. The saved value "pt_br" comes back as "pt-BR", so the stored code is
 * normalized on read. The finally block shuts the system down even when an assert fails.
 */
using ObveRa.Localization;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class LocalizationTests : EngineTest
    {
        [Fact]
        public void Saved_language_opens_with_its_table_and_a_change_is_remembered()
        {
            PlayerPrefs.SetString(LanguageResolver.PrefsKey, "pt_br");
            var system = new LocalizationSystem();
            try
            {
                Assert.Equal("pt-BR", Loc.CurrentLanguage);
                // The name/value tuple fills the named placeholder in the translated text.
                Assert.Equal("Ana foi expulso.", Loc.Get("net.toast.player_kicked", ("name", "Ana")));
                Assert.Equal("Março", LocTime.Month(3));
                // A key in neither table gives the caller's fallback text.
                Assert.Equal("Shop", Loc.Get("hud.shop", "Shop"));

                // Asking for Portugal's Portuguese picks the Brazilian table and saves that choice.
                Assert.True(system.SetLanguage("pt-PT"));
                Assert.Equal("pt-BR", LanguageResolver.SavedLanguage);
                Assert.True(system.SetLanguage("en"));
                Assert.Equal("Settings", Loc.Get("settings.title"));
                Assert.Equal("en", LanguageResolver.SavedLanguage);
            }
            finally
            {
                system.Shutdown();
            }
        }
    }
}
