using TMPro;
using UnityEngine;

/// <summary>Alternates the label of the home support button every three seconds.</summary>
public sealed class StudySupportButtonCycle : MonoBehaviour
{
    static readonly string[] Labels = { "APOIAR", "SEM ANÚNCIOS" };
    TMP_Text label;
    public void Bind(TMP_Text target) { label = target; Update(); }
    void Update()
    {
        if (!label) return;
        // Unscaled time keeps the cycle running while the game is paused.
        string text = Labels[(int)(Time.unscaledTime / 3f) % Labels.Length];
        if (label.text != text) label.text = text;
    }
}
