using ObveRa.TalbeRen;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The race scene's result page, built in code like the menu. Once the local boat is out, or the
/// match has a winner or a draw, the HUD gives way to it: it says the player is out, or which team
/// won and whether it is the player's, and its button leaves the session as the pause page's Leave
/// does, so the menu comes back on its home page.
/// </summary>
public sealed class StudyEliminationScreen : MonoBehaviour
{
    /// <summary>The local player is out once their boat is dead for good; a boat waiting to respawn is not.</summary>
    public static bool LocalEliminated
    {
        get { NetworkBoat boat = LocalBoat; return boat && boat.IsDead && !boat.IsRespawning; }
    }

    static NetworkBoat LocalBoat
    {
        get { foreach (NetworkBoat boat in NetworkBoat.All) if (boat && boat.IsLocalBoat) return boat; return null; }
    }

    GameObject page;
    TMP_Text title, detail;
    bool left;

    void Awake()
    {
        Canvas canvas = StudyFrontEnd.Overlay("Resultado", transform, 90);
        RectTransform root = (RectTransform)canvas.transform;
        page = root.gameObject;
        // The race stays in sight under the dim backdrop, which keeps clicks off the game.
        Image backdrop = StudyFrontEnd.R("Fundo", root, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
        backdrop.color = new Color(.01f, .07f, .15f, .82f);
        backdrop.raycastTarget = true;
        GameObject panel = StudyFrontEnd.Panel("Placar", root, Vector2.one * .5f, new Vector2(0, 40), new Vector2(720, 300), StudyFrontEnd.Navy);
        title = StudyFrontEnd.Text(panel.transform, "", 54, Vector2.one * .5f, new Vector2(0, 55), new Vector2(660, 90));
        detail = StudyFrontEnd.Text(panel.transform, "", 26, Vector2.one * .5f, new Vector2(0, -60), new Vector2(640, 90));
        detail.color = StudyFrontEnd.Muted;
        StudyFrontEnd.ActionButton(root, "VOLTAR AO MENU", Vector2.one * .5f, new Vector2(0, -200), new Vector2(380, 74), Leave, StudyFrontEnd.Amber);
        page.SetActive(false);
    }

    void Update()
    {
        RaceState race = RaceState.Instance;
        bool shown = race && !race.InLobby && (race.HasWinner || LocalEliminated);
        if (page.activeSelf != shown) page.SetActive(shown);
        if (!shown) return;
        if (!race.HasWinner)
        {
            title.text = "VOCÊ FOI ELIMINADO";
            title.color = Color.white;
            detail.text = "Seu bote saiu da disputa.";
        }
        else if (race.WinnerTeam == RaceState.DrawWinner)
        {
            title.text = "EMPATE";
            title.color = Color.white;
            detail.text = "Nenhuma equipe venceu desta vez.";
        }
        else
        {
            // WinnerTeam is stored one higher than the team index, which boats carry as OwnerTeam.
            int team = Mathf.Abs(race.WinnerTeam - 1);
            title.text = "EQUIPE " + StudyArenaTeamColors.Names[team % StudyArenaTeamColors.Names.Length].ToUpper() + " VENCEU!";
            title.color = StudyArenaTeamColors.Colors[team % StudyArenaTeamColors.Colors.Length];
            NetworkBoat boat = LocalBoat;
            detail.text = !boat ? "" : boat.OwnerTeam == race.WinnerTeam - 1 ? "Sua equipe venceu!" : "Sua equipe perdeu. Fica para a próxima!";
        }
    }

    /// <summary>Leaves the session once; the menu sees it end and opens its home page.</summary>
    void Leave()
    {
        if (left) return;
        left = true;
        if (CoreSystemHandler.HasInstance && CoreSystemHandler.Instance.TryGetSystem(out ConnectionSystem connection))
            connection.Leave();
    }
}
