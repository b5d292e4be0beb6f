/*
 * Turns the scene's lobby mode-card titles into clickable cards so the host can pick a game mode
 * while in the lobby. Start hides the "coming soon" label and climbs from each matched title to
 * its card under "modes_content". It then wires a Button on that card to Select, which stores the
 * mode, sends it through the lobby system and reconfigures the local rules.
 */
using UnityEngine;
using UnityEngine.UI;
using ObveRa.Core;
using ObveRa.TalbeRen;
using ObveRa.Localization;
using TalbeRen.Systems;
using TalbeRen.Networking;

public sealed class StudyModeCards : MonoBehaviour
{
  void Start()
  {
    foreach (var t in Object.FindObjectsByType<LocalizedText>(FindObjectsInactive.Include, FindObjectsSortMode.None))
    {
      if (t.gameObject.scene != gameObject.scene) continue;
      if (t.Key == "lobby.mode.comingsoon") { t.gameObject.SetActive(false); continue; }
      // Card position is not the mode number: the third card selects mode 3, and any other key
      // gets -1 and is skipped.
      var mode = t.Key == "lobby.modecard.0.title" ? 0 : t.Key == "lobby.modecard.1.title" ? 1 : t.Key == "lobby.modecard.2.title" ? 3 : -1;
      if (mode < 0) continue;
      var card = t.transform.parent;
      while (card.parent && card.parent.name != "modes_content") card = card.parent;
      // A title with no "modes_content" ancestor climbs to the root and is ignored.
      if (!card.parent) continue;
      var blocker = card.GetComponent<Image>();
      // A transparent Image gives the card a raycast surface and a button target without changing
      // its look.
      if (!blocker) { blocker = card.gameObject.AddComponent<Image>(); blocker.color = Color.clear; }
      blocker.raycastTarget = true;
      foreach (var group in card.GetComponentsInChildren<CanvasGroup>(true))
      {
        group.interactable = true;
        group.blocksRaycasts = true;
      }
      var button = card.GetComponent<Button>();
      if (!button) button = card.gameObject.AddComponent<Button>();
      button.targetGraphic = blocker;
      button.interactable = true;
      var selected = mode;
      button.onClick.AddListener(() => Select(selected));
    }
  }

  public void Select(int mode)
  {
    var core = CoreSystemHandler.Instance;
    if (!core) return;
    var rules = RaceState.Instance;
    // Clicks do nothing when the singletons are missing, outside the lobby, or on a non-host.
    if (!rules || !rules.InLobby) return;
    var connection = core.GetSystem<ConnectionSystem>();
    if (!connection.IsHost) return;
    StudyGameModes.SelectedMode = mode;
    var lobby = core.GetSystem<LobbySystem>();
    lobby.SetMode(mode);
    StudyGameModes.ConfigureLocal(rules);
  }
}
