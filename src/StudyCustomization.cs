using UnityEngine;

/// <summary>The chosen boat, kept in PlayerPrefs. Only the classic boat (0) exists so far.</summary>
public static class StudyCustomization
{
    const string Preference = "Study.Customization.Boat";
    public static int Boat => Mathf.Max(0, PlayerPrefs.GetInt(Preference, 0));
    public static void SelectBoat(int boat) { PlayerPrefs.SetInt(Preference, Mathf.Max(0, boat)); PlayerPrefs.Save(); }
}
