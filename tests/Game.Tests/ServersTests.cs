using System;
using System.Diagnostics;
using System.Threading;
using Servers;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The game's own client code against the stand-in servers, started in this process: at the
    /// addresses the game's settings name where the client reads them there, else on a free port.
    /// </summary>
    public class ServersTests : EngineTest
    {
        /// <summary>Steps frames until the condition holds, giving real requests up to ten seconds.</summary>
        static void StepFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10)) { StandInPlayer.Step(); Thread.Sleep(1); }
            Assert.True(done(), "the client did not get there in time");
        }

        [Fact]
        public void Update_check_accepts_the_signed_manifest_and_opens_sign_in()
        {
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
        public void Guest_sign_in_gets_an_account_session()
        {
            using var servers = new StandInServers(StudyServiceEndpoints.Accounts);
            StudyContentUpdates.AllowLogin();
            var menu = new GameObject("Menu").AddComponent<StudyFrontEnd>();
            StandInPlayer.Step();
            menu.ContinueAsGuest();

            StepFor(() => !menu.IsLogin);
            Assert.NotEqual("", menu.RelayAccessToken);
            Assert.NotEqual("", menu.BillingAccountId);
            Assert.NotEqual("", StudyFrontEnd.PlayerIdentity);
            Assert.False(menu.BillingCanBuy);
        }

        [Fact]
        public void Relay_queue_seats_the_player_as_host_of_a_match()
        {
            Relay.SearchSeconds = 0;
            using var servers = new StandInServers("http://127.0.0.1:0");
            string relay = "ws" + servers.Addresses[0].Substring(4);
            StudyOnlineLink link = StudyOnlineLink.Open(relay, 1, 2);

            StepFor(() => link.Assigned || link.Failed);
            Assert.False(link.Failed, link.Status);
            Assert.Equal(0, link.Slot);
            Assert.Equal(new[] { 0 }, link.HumanSlots);
            Assert.Equal(1, StudyGameModes.SelectedMode);
            Assert.Equal(2, StudyModeCourses.Variant);
        }
    }
}
