using System.Reflection;
using ObveRa.Platforms.Steam;
using ObveRa.TalbeRen;
using TalbeRen.Systems;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class StartTests : EngineTest
    {
        [Fact]
        public void The_start_boots_the_systems_and_opens_the_menu_on_its_first_page()
        {
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => StudyFrontEnd.Instance != null);

            var core = CoreSystemHandler.Instance;
            Assert.True(core.IsInitialized);
            Assert.NotNull(core.GetSystem<ConnectionSystem>().Network);
            // No Steam client runs under test, so the Steam system reports itself unavailable.
            Assert.False(core.GetSystem<SteamSystem>().IsAvailable);
            Assert.Equal("MenuScene", SceneManager.GetActiveScene().name);

            // One more frame is needed before the front end reports that it is updating.
            StandInPlayer.Step();
            Assert.True(StudyFrontEnd.Instance.IsUpdating);
            // No update server runs here, so the check may already have failed within this frame.
            Assert.Matches("Verificando atualizações|Não foi possível atualizar", Example.Program.Screen());
        }
    }
}
