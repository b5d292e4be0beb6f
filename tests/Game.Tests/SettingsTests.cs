using System.Reflection;
using ObveRa.Core;
using ObveRa.Platforms.Steam;
using ObveRa.Save;
using ObveRa.TalbeRen;
using ObveRa.TalbeRen.UI.Settings;
using TalbeRen.Networking;
using TalbeRen.Save;
using TalbeRen.Settings;
using TalbeRen.Systems;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Host = Example.Program;

namespace Game.Tests
{
    public class SettingsTests : EngineTest
    {
        public override void Dispose()
        {
            StudyLocalMode.AutoStart = false;
            // The settings are static, as they are for the life of the game.
            GameSettings.ResetDefaults();
            base.Dispose();
        }

        // A local match running, then the pause key and the pause page's Settings button, as a player does.
        static SettingsPanelController OpenSettingsInMatch()
        {
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.RaceRunning, 1800);
            Press("escape");
            Assert.True(Host.Click("Settings"));
            StandInPlayer.Step();
            var panel = Object.FindFirstObjectByType<SettingsPanelController>();
            Assert.True(panel.isActiveAndEnabled);
            return panel;
        }

        [Fact]
        public void The_settings_panel_from_the_pause_page_changes_the_quality_and_keeps_it()
        {
            var panel = OpenSettingsInMatch();
            Assert.True(Host.Click("Graphic"));
            StandInPlayer.Step();
            // The quality row's next button wraps from High to Low, applies it and shows it.
            Assert.True(Host.Click(">"));
            StandInPlayer.Step();

            Assert.Equal("Low", GameSettings.GraphicsQuality);
            Assert.Equal(0, QualitySettings.GetQualityLevel());
            Assert.Contains("Graphics Quality\n[<]\nLow\n[>]\n", Host.Screen());

            Assert.True(Host.Click("Back"));
            StandInPlayer.Step();
            Assert.False(panel.isActiveAndEnabled);
            Assert.Contains("[Continue]", Host.Screen());

            // The save is written a moment after the last change; a restart reads it back.
            for (int i = 0; i < 40; i++) StandInPlayer.Step();
            StandInPlayer.Reset();
            var save = new SteamCloudSaveSystem(new SteamSystem(0), new PlayerPrefsSaveSystem());
            Assert.Equal("Low", Await(save.Local.LoadAsync<DeviceSettingsData>(PuffSaveKeys.DeviceSettings)).graphicsQuality);
        }

        [Fact]
        public void A_key_binding_row_rebinds_its_own_action_and_the_new_key_steers()
        {
            var panel = OpenSettingsInMatch();
            Assert.True(Host.Click("Control"));
            StandInPlayer.Step();

            // The first row of the keyboard is Move Left; Escape while it waits cancels the rebind, not the panel.
            Assert.Contains("Move Left\nSelect to change the binding\n[A]\n", Host.Screen());
            Assert.True(Host.Click("A"));
            StandInPlayer.Step();
            Assert.True(KeyBindings.IsRebinding);
            Press("escape");
            Assert.True(panel.isActiveAndEnabled);
            Assert.Equal("A", KeyBindings.DisplayName(GameAction.MoveLeft, "Keyboard&Mouse"));

            Assert.True(Host.Click("A"));
            StandInPlayer.Step();
            Press("k");
            StepUntil(() => !KeyBindings.IsRebinding);
            Assert.Equal("K", KeyBindings.DisplayName(GameAction.MoveLeft, "Keyboard&Mouse"));
            Assert.Equal("D", KeyBindings.DisplayName(GameAction.MoveRight, "Keyboard&Mouse"));
            Assert.Contains("Move Left\nSelect to change the binding\n[K]\n", Host.Screen());

            // Escape closes the settings, then the pause page; the new key turns the boat left, the old one no more.
            Press("escape");
            Assert.False(panel.isActiveAndEnabled);
            Assert.Contains("[Continue]", Host.Screen());
            Press("escape");
            var input = CoreSystemHandler.Instance.GetSystem<PlayerInputSystem>();
            StandInInput.PressKey("k");
            StandInPlayer.Step();
            Assert.Equal(1f, input.BuildInput().CircularMovement);
            StandInInput.ReleaseKey("k");
            StandInInput.PressKey("a");
            StandInPlayer.Step();
            Assert.Equal(0f, input.BuildInput().CircularMovement);
        }
    }
}
