/*
 * Cleans values that arrive over the network: a pirate input whose circular movement is not finite
 * becomes a neutral input that keeps only its tick, and any other value is clamped to -1..1. A
 * player name keeps at most 18 letters, digits, underscores, hyphens or spaces.
 */
using TalbeRen.Networking;
using System;
using System.Text;
using UnityEngine;

public static class StudyNetworkSafety
{
    public static PirateInput Input(PirateInput value)
    {
        if (float.IsNaN(value.CircularMovement) || float.IsInfinity(value.CircularMovement))
        {
            var neutral = new PirateInput();
            neutral.SetTick(value.GetTick());
            return neutral;
        }
        value.CircularMovement = Mathf.Clamp(value.CircularMovement, -1f, 1f);
        return value;
    }

    public static string PlayerName(string value)
    {
        if (string.IsNullOrEmpty(value)) return "Capivara";
        string normalized;
        try { normalized = value.Normalize(NormalizationForm.FormKC); }
        catch { return "Capivara"; }
        var safe = new StringBuilder(18);
        foreach (var character in normalized)
            if (char.IsLetterOrDigit(character) || character == '_' || character == '-' || character == ' ')
            {
                if (safe.Length >= 18) break;
                safe.Append(character);
            }
        var result = safe.ToString().Trim();
        // Example: "a!b" filters to "ab", which is under three characters, so the default name is
        // returned.
        return result.Length < 3 ? "Capivara" : result;
    }
}
