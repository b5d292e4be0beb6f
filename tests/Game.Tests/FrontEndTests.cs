/*
 * Builds the menu front end directly on a GameObject and drives it through its buttons, checking
 * three flows. The content-update gate keeps the menu on its updating page when no update server
 * answers. The profile page saves a free coat to PlayerPrefs and only previews a locked one. The
 * support panel's donation reaches the store without unlocking anything. Buttons are found by
 * object name with Named or by visible text with Labelled, so the tests are tied to those texts.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class FrontEndTests : EngineTest
    {
        /// <summary>
        /// Passing true includes inactive children, so buttons on pages not yet shown can be found.
        /// First throws if no button has the name.
        /// </summary>
        static Button Named(StudyFrontEnd menu, string name) => menu.GetComponentsInChildren<Button>(true).First(b => b.name == name);

        [Fact]
        public void Bare_menu_builds_its_pages_and_offers_a_retry_when_no_update_server_answers()
        {
            // Starting the check before the menu exists makes the new menu open on its updating
            // page.
            StudyContentUpdates.BeginCheck();
            var menu = new GameObject("Menu").AddComponent<StudyFrontEnd>();
            Assert.Same(menu, StudyFrontEnd.Instance);
            StandInPlayer.Step();
            Assert.True(menu.IsUpdating);
            Assert.True(StudyFrontEnd.Visible);

            // The retry button appearing while the menu stays updating and content is not Ready is
            // how a failed check shows.
            StepFor(() => Labelled(menu, "TENTAR NOVAMENTE") is Button b && Open(b));
            Assert.True(menu.IsUpdating);
            Assert.False(StudyContentUpdates.Ready);
            // Sign-in stays shut while the content check has not passed.
            menu.ContinueAsGuest();
            // Runs 100 frames with a 1 ms sleep each, giving any pending guest sign-in time to
            // act. The menu must still be updating afterwards.
            for (int i = 0; i < 100; i++) { StandInPlayer.Step(); Thread.Sleep(1); }
            Assert.True(menu.IsUpdating);
        }

        [Fact]
        public void Profile_saves_a_free_coat_and_refuses_a_locked_one()
        {
            // As after a restart for updated content: the menu opens at login.
            StudyContentUpdates.AllowLogin();
            var menu = new GameObject("Menu").AddComponent<StudyFrontEnd>();
            StandInPlayer.Step();
            Assert.True(menu.IsLogin);
            // No accounts server answers, so play goes on as an offline guest.
            Click(Labelled(menu, "JOGAR COMO CONVIDADO"));
            // The guest click needs frames to pass before the customize button becomes open.
            StepFor(() => Open(Labelled(menu, "PERSONALIZAR")));
            Click(Labelled(menu, "PERSONALIZAR"));
            Button done = Labelled(menu, "CONCLUÍDO");
            Assert.True(Open(done));

            // Coat 1 is free, so clicking it saves index 1 under the skin key at once and shows
            // the auto-save message.
            Click(Named(menu, StudyCapybaraSkin.Names[1]));
            Assert.Equal(1, PlayerPrefs.GetInt("Study.Capybara.Skin", 0));
            Assert.True(Shows(menu, "Alterações salvas automaticamente"));

            // Coat 6 needs the donation licence: it is only previewed and the done button asks for
            // a donation instead of applying it.
            Click(Named(menu, StudyCapybaraSkin.Names[6]));
            // Previewing coat 6 leaves the saved index at 1.
            Assert.Equal(1, PlayerPrefs.GetInt("Study.Capybara.Skin", 0));
            Assert.Equal("FAÇA UMA DOAÇÃO", done.GetComponentInChildren<TMP_Text>().text);
            Assert.True(Shows(menu, "Prévia: faça uma doação para usar."));
            Click(done);
            // One frame after clicking the donation-labelled button, nothing is saved and the page
            // is still open.
            StandInPlayer.Step();
            Assert.Equal(1, PlayerPrefs.GetInt("Study.Capybara.Skin", 0));
            Assert.True(Open(done));

            // Leaving drops the preview; the saved free coat is what comes back.
            Click(Labelled(menu, "VOLTAR"));
            Click(Labelled(menu, "PERSONALIZAR"));
            // Reopening the page resets the button label to its normal text, and the saved index
            // is still the free coat.
            Assert.Equal("CONCLUÍDO", done.GetComponentInChildren<TMP_Text>().text);
            Assert.Equal(1, PlayerPrefs.GetInt("Study.Capybara.Skin", 0));
        }

        [Fact]
        public void Donating_from_the_support_panel_reaches_the_store_and_unlocks_nothing()
        {
            StudyContentUpdates.AllowLogin();
            var menu = new GameObject("Menu").AddComponent<StudyFrontEnd>();
            StandInPlayer.Step();
            Click(Labelled(menu, "JOGAR COMO CONVIDADO"));
            StepFor(() => Open(Named(menu, "Apoiar o jogo")));
            Click(Named(menu, "Apoiar o jogo"));
            // The test takes the panel through Ensure and checks that the support button left it
            // open.
            StudySupportAds panel = StudySupportAds.Ensure();
            Assert.True(panel.IsOpen);
            // Single requires exactly one button whose text starts with the label. StartsWith lets
            // "DOAR" still match after the button's text becomes "DOAR R$ 10,00".
            Button PanelButton(string label) => panel.GetComponentsInChildren<Button>()
                .Single(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith(label));
            bool PanelShows(string text) => panel.GetComponentsInChildren<TMP_Text>().Any(t => t.text == text);

            Click(PanelButton("R$ 10,00"));
            Click(PanelButton("DOAR"));
            StudyRemoveAdsStore store = StudyRemoveAdsStore.Instance;
            // Choosing the R$ 10,00 amount sets the store's selected support to index 1, and the
            // donate button then shows that amount.
            Assert.Equal(1, store.SelectedSupport);
            Assert.Equal("DOAR R$ 10,00", PanelButton("DOAR").GetComponentInChildren<TMP_Text>().text);
            // This player has no store of its own: the store says so, and the panel shows it.
            Assert.True(PanelShows("A loja está disponível nas versões para celular e web."));
            Click(PanelButton("RESTAURAR COMPRAS"));
            Assert.True(PanelShows("A loja ainda não está disponível."));
            // After both store messages, ads are still on and coat 6 stays locked: the failed
            // donation and restore changed nothing.
            Assert.False(store.NoAds);
            Assert.False(StudyCapybaraSkin.IsUnlocked(6));

            Click(PanelButton("FECHAR"));
            Assert.False(panel.IsOpen);
            // Closing the panel brings back the main page with JOGAR open.
            Assert.True(Open(Labelled(menu, "JOGAR")));
        }
    }
}
