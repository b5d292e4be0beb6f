/*
 * Draws a persistent full-screen "preparing" cover above other IMGUI. Begin creates the single
 * instance if needed and shows it. Complete hides it after the next frame has finished. A
 * generation counter stops an earlier Complete from hiding a cover reopened by a later Begin.
 */
using System.Collections;
using UnityEngine;

public sealed class StudyMapLoading : MonoBehaviour
{
    static StudyMapLoading instance;
    bool visible = true;
    int generation;

    /// <summary>
    /// With no instance there is nothing covering the screen, so Ready is true.
    /// </summary>
    public static bool Ready => !instance || !instance.visible;

    public static void Begin()
    {
        if (!instance)
        {
            var go = new GameObject("Carregamento da fase");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<StudyMapLoading>();
        }
        instance.generation++;
        instance.visible = true;
    }

    public static void Complete()
    {
        if (instance) instance.StartCoroutine(instance.Reveal(instance.generation));
    }

    IEnumerator Reveal(int version)
    {
        // Waiting one frame and then for its end lets a full frame render under the cover before
        // it is hidden.
        yield return null;
        yield return new WaitForEndOfFrame();
        // Begin (1), Complete, Begin (2) before this runs: version 1 ≠ 2, so the cover stays.
        if (version == generation) visible = false;
    }

    void OnGUI()
    {
        if (!visible || StudyFrontEnd.Visible) return;
        int oldDepth = GUI.depth;
        // The lowest depth draws this cover over other OnGUI content.
        GUI.depth = -32000;
        var old = GUI.color;
        GUI.color = new Color(.035f, .07f, .08f, 1);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = Color.white;
        var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 26 };
        GUI.Label(new Rect(0, Screen.height * .45f, Screen.width, 80), "Preparando a fase...", style);
        GUI.color = old;
        GUI.depth = oldDepth;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
