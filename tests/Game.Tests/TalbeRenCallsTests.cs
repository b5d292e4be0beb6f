using System.Reflection;
using ObveRa.TalbeRen;
using ObveRa.TalbeRen.UI;
using TalbeRen.Systems;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class TalbeRenCallsTests : EngineTest
    {
        [Fact]
        public void A_player_leaving_shows_a_bad_alert_notification_with_the_players_name()
        {
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => CoreSystemHandler.Instance != null && CoreSystemHandler.Instance.IsInitialized);

            CoreSystemHandler.Instance.GetSystem<ConnectionSystem>()
                .ShowPlayerLeftNotice("Ada", ConnectionSystem.PlayerLeaveReason.Left);
            StandInPlayer.Step();

            var item = Object.FindFirstObjectByType<NotificationItem>();
            Assert.NotNull(item);
            var label = item.GetComponentInChildren<TMP_Text>();
            Assert.Contains("Ada", label.text);
            // One argument means a bad alert: the system's bad colour.
            Assert.Equal(new Color(0.93f, 0.33f, 0.33f), label.color);
        }
    }
}
