/*
 * Builds a full-screen overlay whose buttons write graphics and control settings to
 * StudyGameOptions. Every click goes through Set, which stores the value and then calls Refresh,
 * so all captions, labels and selection marks are redrawn from StudyGameOptions rather than from
 * the menu's own state. The static current field is set while the component is enabled and cleared
 * when it is disabled, which drives both IsOpen and the single-instance check in Open. Closing
 * destroys the GameObject, so the next Open builds the whole overlay again.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The in-game settings overlay, opened from the race HUD: the graphics (quality, frame rate,
/// adaptive quality, the FPS counter) and the controls (camera and zoom sensitivity, inverted
/// camera) kept by StudyGameOptions, in the menu's look. It counts as open while it is enabled.
/// </summary>
public sealed class StudySettingsMenu : MonoBehaviour
{
    static readonly string[] Qualities = { "PADRÃO", "BAIXA", "MÉDIA", "ALTA" };
    static readonly int[] Rates = { 30, 60, 90, 120 };
    static StudySettingsMenu current;
    /// <summary>
    /// Unity's object-to-bool conversion makes this false once current is null or destroyed.
    /// </summary>
    public static bool IsOpen => current;
    Button[] qualities, rates;
    TMP_Text quality, rate, adaptive, showFps, camera, zoom, invert;

    /// <summary>Opens the overlay over the match; it lasts until it is closed or the scene ends.</summary>
    public static void Open()
    {
        // AddComponent on an active object runs Awake and OnEnable immediately, so the UI exists
        // and current is set before Open returns.
        if (!current) new GameObject("Opcoes").AddComponent<StudySettingsMenu>();
    }
    void OnEnable() { current = this; }
    void OnDisable() { if (current == this) current = null; }

    void Awake()
    {
        Canvas canvas = StudyFrontEnd.Overlay("Opcoes do jogo", transform, 110);
        RectTransform window = StudyFrontEnd.R("Janela de opcoes", canvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        Image cover = window.gameObject.AddComponent<Image>();
        cover.color = new Color(0f, .025f, .07f, .70f);
        // The dimmed cover catches clicks so the HUD behind cannot be used while the overlay is open.
        cover.raycastTarget = true;
        Transform panel = StudyFrontEnd.Panel("Opcoes", window, Vector2.one * .5f, Vector2.zero, new Vector2(900, 540), StudyFrontEnd.Navy).transform;
        StudyFrontEnd.Copy(panel, "OPÇÕES", 32, new Vector2(0, 236), new Vector2(850, 46));
        StudyFrontEnd.Copy(panel, "GRÁFICOS", 24, new Vector2(-215, 190), new Vector2(400, 34));
        StudyFrontEnd.Copy(panel, "CONTROLES", 24, new Vector2(215, 190), new Vector2(400, 34));
        quality = Caption(panel, new Vector2(-215, 150));
        rate = Caption(panel, new Vector2(-215, 60));
        qualities = new Button[Qualities.Length];
        rates = new Button[Rates.Length];
        // Four matches the length of both Qualities and Rates; (i - 1.5) * 100 centres each row on
        // x = -215, from -365 for i = 0 to -65 for i = 3.
        for (int i = 0; i < 4; i++)
        {
            // Each lambda captures this per-pass copy; capturing i would leave every button seeing
            // 4 after the loop.
            int index = i;
            qualities[i] = StudyFrontEnd.Choice(panel, Qualities[i], new Vector2(-215 + (i - 1.5f) * 100, 110),
                new Vector2(94, 50), () => Set("Quality", index));
            rates[i] = StudyFrontEnd.Choice(panel, Rates[i] + " FPS", new Vector2(-215 + (i - 1.5f) * 100, 20),
                new Vector2(94, 50), () => Set("Fps", Rates[index]));
        }
        // Toggles are stored as 0 or 1, the opposite of the value read at click time.
        adaptive = Setting(panel, new Vector2(-215, -50), () => Set("Adaptive", StudyGameOptions.Adaptive ? 0 : 1));
        showFps = Setting(panel, new Vector2(-215, -115), () => Set("ShowFps", StudyGameOptions.ShowFps ? 0 : 1));
        // Step snaps to the next quarter: 1.3 gives round(6.2) / 4 = 1.5, 1.75 gives 2, and from
        // 1.99 up it wraps to .25 here or .5 for zoom below.
        camera = Setting(panel, new Vector2(215, 110), () => Set("CameraSensitivity", Step(StudyGameOptions.CameraSensitivity, .25f)));
        zoom = Setting(panel, new Vector2(215, 20), () => Set("ZoomSensitivity", Step(StudyGameOptions.ZoomSensitivity, .5f)));
        invert = Setting(panel, new Vector2(215, -50), () => Set("InvertCamera", StudyGameOptions.InvertCamera ? 0 : 1));
        StudyFrontEnd.Choice(panel, "RESTAURAR GRÁFICOS", new Vector2(-215, -180), new Vector2(400, 50),
            () => { StudyGameOptions.ResetGraphics(); Refresh(); });
        StudyFrontEnd.Choice(panel, "RESTAURAR CONTROLES", new Vector2(215, -180), new Vector2(400, 50),
            () => { StudyGameOptions.ResetControls(); Refresh(); });
        // Destroying the object triggers OnDisable, which clears current so IsOpen turns false.
        StudyFrontEnd.Choice(panel, "FECHAR", new Vector2(0, -240), new Vector2(300, 44), () => Destroy(gameObject), true);
        Refresh();
    }

    static TMP_Text Caption(Transform panel, Vector2 position)
    {
        TMP_Text caption = StudyFrontEnd.Copy(panel, "", 18, position, new Vector2(400, 26), true);
        caption.color = StudyFrontEnd.Muted;
        return caption;
    }

    /// <summary>A button that shows its setting and steps it on each click; it returns the label.</summary>
    static TMP_Text Setting(Transform panel, Vector2 position, UnityAction action)
    {
        // The returned label is the button's child text; fontSizeMax caps it at 22 when
        // auto-sizing is on.
        TMP_Text label = StudyFrontEnd.Choice(panel, "", position, new Vector2(400, 54), action).GetComponentInChildren<TMP_Text>();
        label.fontSizeMax = 22;
        return label;
    }

    /// <summary>The next quarter step up to 2, then back to the lowest value.</summary>
    static float Step(float value, float lowest) => value >= 1.99f ? lowest : Mathf.Round(value * 4 + 1) / 4;

    /// <summary>
    /// Invariant formatting guarantees a '.' to swap for a comma, so 1.5 always shows as 1,50×.
    /// </summary>
    static string Times(float value) => value.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + "×";

    void Set(string key, int value) { StudyGameOptions.Set(key, value); Refresh(); }
    void Set(string key, float value) { StudyGameOptions.Set(key, value); Refresh(); }

    /// <summary>
    /// Every setting is redrawn after each change, including the resets, so no label depends on
    /// which button was pressed.
    /// </summary>
    void Refresh()
    {
        for (int i = 0; i < 4; i++)
        {
            Mark(qualities[i], i == StudyGameOptions.Quality);
            Mark(rates[i], Rates[i] == StudyGameOptions.Fps);
        }
        // Qualities is indexed directly by StudyGameOptions.Quality, so that value must lie
        // between 0 and 3.
        quality.text = "QUALIDADE · " + Qualities[StudyGameOptions.Quality];
        rate.text = "TAXA DE QUADROS · " + StudyGameOptions.Fps + " FPS";
        adaptive.text = "QUALIDADE ADAPTATIVA: " + (StudyGameOptions.Adaptive ? "LIGADA" : "DESLIGADA");
        showFps.text = "MOSTRAR FPS: " + (StudyGameOptions.ShowFps ? "SIM" : "NÃO");
        camera.text = "SENSIBILIDADE DA CÂMERA: " + Times(StudyGameOptions.CameraSensitivity);
        zoom.text = "SENSIBILIDADE DO ZOOM: " + Times(StudyGameOptions.ZoomSensitivity);
        invert.text = "INVERTER CÂMERA: " + (StudyGameOptions.InvertCamera ? "SIM" : "NÃO");
    }

    static void Mark(Button button, bool selected)
    {
        // Each button made by StudyFrontEnd.Choice here is expected to carry a StudyHudRibbon; its
        // vertices are marked dirty so its mesh is rebuilt with the new Selected state.
        StudyHudRibbon ribbon = button.GetComponent<StudyHudRibbon>();
        ribbon.Selected = selected;
        ribbon.SetVerticesDirty();
    }
}
