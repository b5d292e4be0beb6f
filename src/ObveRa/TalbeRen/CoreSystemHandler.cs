/*
 * Builds the game's system collection at startup by constructing each system and registering it.
 * Shared instances such as the resource, Steam, cloud save, input and scene systems are passed
 * into the systems that depend on them. The static ApplicaitonInfo string joins the app version
 * with the "build_number" resource, e.g. "v1.2 - 45"; a missing key gives 0 after a warning.
 * ExternalLinkHelper reads its link targets from the same resource system each time it is called.
 */
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Inputs;
using ObveRa.Platforms.Steam;
using ObveRa.Resource;
using global::TalbeRen.Input;
using global::TalbeRen.Save;
using global::TalbeRen.Steam;
using global::TalbeRen.Systems;
using ObveRa.Localization;
using ObveRa.Save;
using UnityEngine;
using UnityEngine.InputSystem;
using ObveRa.Scene;

namespace ObveRa.TalbeRen
{
  public class CoreSystemHandler : CoreCoordinator<CoreSystemHandler>
  {
    /// <summary>
    /// Passed to the Steam system as is.
    /// </summary>
    const uint SteamAppId = 0;

    [Tooltip("PuffInputActions (Assets/TalbeRen/Input). Every player gets its own copy of it.")]
    [SerializeField] private InputActionAsset _inputActions;
    [Tooltip("Icons for button prompts (ObveRa/UI/InputPrompts/GlyphConfigs). Empty = prompts show text.")]
    [SerializeField] private InputGlyphConfig _inputGlyphConfig;

    // Resoucre datasheet versionizing
    public static string ApplicaitonInfo => $"v{Application.version} - {Singleton<CoreSystemHandler>.Instance.GetSystem<ResourceSystem>().GetInt("build_number")}";

    /// <summary>
    /// Systems are registered in the order listed; the base implementation is called last with the
    /// filled collection.
    /// </summary>
    protected override UniTask SetupSystemsAsync(SystemCollection systems)
    {
      ResourceSystem resources = new ResourceSystem();
      systems.AddSystem(resources);

      systems.AddSystem(new LocalizationSystem());

      SteamSystem steam = new SteamSystem(SteamAppId);
      systems.AddSystem(steam);
      systems.AddSystem(new SteamAuthSystem(steam));
      systems.AddSystem(new SteamStatsSystem(steam));
      systems.AddSystem(new SteamLeaderboardSystem(steam));
      SteamPresenceSystem presence = new SteamPresenceSystem(steam);
      systems.AddSystem(presence);
      systems.AddSystem(new PuffSteamPresence(presence));
      systems.AddSystem(new SteamAvatarSystem(steam));
      systems.AddSystem(new SteamOverlaySystem(steam));
      systems.AddSystem(new SteamDeckSystem(steam));
      systems.AddSystem(new SteamDlcSystem(steam));
      systems.AddSystem(new SteamMicroTxnSystem(steam));
      SteamTimelineSystem steamTimeline = new SteamTimelineSystem(steam);
      systems.AddSystem(steamTimeline);

      // This PlayerPrefsSaveSystem is not registered in the collection itself; only the Steam
      // cloud system that holds it is.
      SteamCloudSaveSystem cloud = new SteamCloudSaveSystem(steam, new PlayerPrefsSaveSystem());
      systems.AddSystem(cloud);
      systems.AddSystem(new SettingsPersistenceSystem(cloud));
      systems.AddSystem(new HostRunSystem(cloud));
      systems.AddSystem(new MatchConfigSystem());

      InputCoreSystem inputCore = new InputCoreSystem(_inputActions, InputPlayerMode.SinglePlayer, PuffInputNames.ALL_ACTION_MAPS, 4);
      systems.AddSystem(inputCore);

      systems.AddSystem(new PlayerInputSystem(inputCore, steam));
      InputPrompts.SetGlyphConfig(_inputGlyphConfig);

      // When no ConnectionSystem has been registered, LobbySystem is skipped, but whatever value
      // TryGetSystem left in connection is still passed to the next two systems.
      if (systems.TryGetSystem(out ConnectionSystem connection))
        systems.AddSystem(new LobbySystem(connection));
      systems.AddSystem(new SteamTimelineTracker(steamTimeline, connection));
      systems.AddSystem(new SurveySystem(resources, connection, steam));

      // Built without a SceneTransitionSystem, so its load transitions finish at once.
      SceneSystem scene = new SceneSystem();
      PreloadSystem preload = new PreloadSystem();
      SceneFlowSystem sceneFlow = new SceneFlowSystem(null, scene, preload);
      systems.AddSystem(scene);
      systems.AddSystem(preload);
      systems.AddSystem(sceneFlow);

      return base.SetupSystemsAsync(systems);
    }
  }

  /// <summary>
  /// This class is used to redirect the external links where are you wanna show in game as URL.
  /// </summary>
  public static class ExternalLinkHelper
  {
    // Redirects the player to the Puff & Pirates Discord server.
    public static void OpenDiscord() => OpenLink(Singleton<CoreSystemHandler>.Instance.GetSystem<ResourceSystem>().GetString("dc_link"));
    // Opens a bug report email.
    public static void OpenBugReport() => OpenLink($"mailto:{Singleton<CoreSystemHandler>.Instance.GetSystem<ResourceSystem>().GetString("bug_report_mail")}");

    /// <summary>
    /// With a missing resource key, GetString returns an empty string, so the URL is "" for
    /// OpenDiscord and just "mailto:" for OpenBugReport.
    /// </summary>
    static void OpenLink(string url)
    {
      Application.OpenURL(url);
    }
  }
}
