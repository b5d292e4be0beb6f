/*
 * Each test raises StandInServers in a using block so they stop when the test ends. Tests drive
 * the real front end by stepping frames and clicking buttons found by label, and StepFor waits on
 * a visible state change rather than a fixed frame count. The content-update tests check the
 * signed manifest cached after the check through Verify. The account test runs the email flow
 * twice against one server, and the relay test opens a link directly without any menu.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Servers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The game's own client code against the stand-in servers, started in this process: at the
    /// addresses the game's settings name where the client reads them there, else on a free port.
    /// </summary>
    public class ServersTests : EngineTest
    {
        [Fact]
        public void Update_check_accepts_the_signed_manifest_and_opens_sign_in()
        {
            // BeginCheck runs before the menu is created, and a single step is then enough for the
            // menu to report IsUpdating.
            using var servers = new StandInServers(StudyContentUpdates.Settings.api);
            StudyContentUpdates.BeginCheck();
            var menu = new GameObject("Menu").AddComponent<StudyFrontEnd>();
            StandInPlayer.Step();
            Assert.True(menu.IsUpdating);
            StepFor(() => menu.IsLogin);
            Assert.True(StudyContentUpdates.Ready);
            Assert.True(StudyContentUpdates.Verify(StudyContentUpdates.CachedEnvelope(), out StudyContentUpdates.Release release));
            Assert.Equal(StudyContentUpdates.Settings.bundledRevision, release.revision);
        }

        [Fact]
        public void Published_bundle_is_downloaded_applied_and_its_art_replaces_the_shipped_one_until_restart()
        {
            using var servers = new StandInServers(StudyContentUpdates.Settings.api);
            var bundle = new MemoryStream();
            // The true argument keeps the memory stream open when the archive is disposed, and the
            // archive must be disposed before ToArray so the zip is complete; the PNG is an 8 by 4
            // texture whose size is checked after loading.
            using (var zip = new ZipArchive(bundle, ZipArchiveMode.Create, true))
            using (var entry = zip.CreateEntry("Mode0Art.png").Open()) entry.Write(new Texture2D(8, 4).EncodeToPNG());
            // Publishes the bundle with a map from the asset path MenuModes/Mode0 to the entry
            // Mode0Art; the returned revision is what the cached release must carry after the
            // restart.
            int revision = servers.Updates.Publish(bundle.ToArray(), new Dictionary<string, string> { ["MenuModes/Mode0"] = "Mode0Art" });

            StudyContentUpdates.BeginCheck();
            StandInPlayer.Boot(Assembly.Load("Game"));
            // Waits until the front end offers the update button, found by its label text.
            StepFor(() => StudyFrontEnd.Instance && StudyFrontEnd.Instance.GetComponentsInChildren<Button>().Any(b => b.GetComponentInChildren<TMP_Text>().text == "ATUALIZAR"));
            StudyFrontEnd first = StudyFrontEnd.Instance;
            Click(first, "ATUALIZAR");
            // Unity objects compare false once destroyed, so !first waits for the original front
            // end to be torn down and a new one to reach login after the update is applied.
            StepFor(() => !first && StudyFrontEnd.Instance && StudyFrontEnd.Instance.IsLogin);
            Texture2D art = StudyContentUpdates.Load<Texture2D>("MenuModes/Mode0");
            Assert.Equal(("Mode0Art", 8, 4), (art.name, art.width, art.height));

            // A restart finds the revision cached and applies it with no prompt.
            StandInPlayer.Reset();
            StudyContentUpdates.BeginCheck();
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepFor(() => StudyFrontEnd.Instance && StudyFrontEnd.Instance.IsLogin);
            Assert.Equal("Mode0Art", StudyContentUpdates.Load<Texture2D>("MenuModes/Mode0").name);
            Assert.True(StudyContentUpdates.Verify(StudyContentUpdates.CachedEnvelope(), out StudyContentUpdates.Release release));
            Assert.Equal(revision, release.revision);
        }

        [Fact]
        public void Guest_gets_a_session_and_the_preparation_room_gets_its_code_from_the_relay()
        {
            using var servers = new StandInServers(StudyContentUpdates.Settings.api, "http" + StudyServiceEndpoints.Rooms.Substring(2));
            StudyFrontEnd menu = StartAsGuest();
            // A guest session gets a relay token but is not allowed to buy.
            Assert.NotEqual("", menu.RelayAccessToken);
            Assert.False(menu.BillingCanBuy);

            Click(menu, "JOGAR");
            StepFor(() => menu.FriendsRoomCode != "");
            Assert.Matches("^[A-HJ-NP-Z2-9]{6}$", menu.FriendsRoomCode);
            Assert.Equal(1, menu.FriendsMemberCount);
        }

        /// <summary>
        /// First throws if no input field has that name, so a renamed field fails the test at this
        /// point.
        /// </summary>
        static void Fill(StudyFrontEnd menu, string field, string text) =>
            menu.GetComponentsInChildren<TMP_InputField>().First(f => f.name == field).text = text;

        static StudyFrontEnd EmailSignIn(string button, string password)
        {
            var menu = new GameObject("Menu").AddComponent<StudyFrontEnd>();
            StandInPlayer.Step();
            Click(menu, "ENTRAR COM E-MAIL");
            // Account creation first goes through the CRIAR UMA CONTA link, so the same helper
            // serves both registering and signing in.
            if (button == "CRIAR CONTA") Click(menu, "CRIAR UMA CONTA");
            Fill(menu, "E-mail da conta", "ana@example.com");
            Fill(menu, "Senha da conta", password);
            Click(menu, button);
            return menu;
        }

        [Fact]
        public void Email_account_registers_then_refuses_a_wrong_password_and_signs_in()
        {
            using var servers = new StandInServers(StudyServiceEndpoints.Accounts);
            StudyContentUpdates.AllowLogin();
            StudyFrontEnd menu = EmailSignIn("CRIAR CONTA", "uma senha bem longa");
            StepFor(() => !menu.IsLogin);
            Assert.True(menu.BillingCanBuy);
            string account = menu.BillingAccountId;
            // Destroyed at once so the second sign-in builds a fresh front end instead of sharing
            // one with the first.
            UnityEngine.Object.DestroyImmediate(menu.gameObject);

            menu = EmailSignIn("ENTRAR", "uma senha errada qualquer");
            StepFor(() => menu.GetComponentsInChildren<TMP_Text>().Any(t => t.text == "E-mail ou senha incorretos."));
            // A refused password leaves the menu on the login page with the error text shown.
            Assert.True(menu.IsLogin);

            Fill(menu, "Senha da conta", "uma senha bem longa");
            Click(menu, "ENTRAR");
            StepFor(() => !menu.IsLogin);
            Assert.Equal(account, menu.BillingAccountId);
        }

        [Fact]
        public void Relay_queue_seats_the_player_as_host_of_a_match()
        {
            // A static setting, so it is changed before the servers start; port 0 lets the servers
            // take a free port.
            Relay.SearchSeconds = 0;
            using var servers = new StandInServers("http://127.0.0.1:0");
            // Addresses[0] reports where the servers actually listen; its first four characters
            // are swapped for ws to form the relay address.
            string relay = "ws" + servers.Addresses[0].Substring(4);
            // The 1 and 2 come back as the selected mode and course variant once the link is
            // assigned.
            StudyOnlineLink link = StudyOnlineLink.Open(relay, 1, 2);

            StepFor(() => link.Assigned || link.Failed);
            // Status is the failure message, so a refused link reports why.
            Assert.False(link.Failed, link.Status);
            Assert.Equal(0, link.Slot);
            Assert.Equal(new[] { 0 }, link.HumanSlots);
            Assert.Equal(1, StudyGameModes.SelectedMode);
            Assert.Equal(2, StudyModeCourses.Variant);
        }
    }
}
