using TalbeRen.Networking;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The maps each mode offers, in menu order. A variant is an index into its mode's list. Mode 0
/// (adventure) runs the study's river (map 1), mode 1 (competition) the two timed team loops on map 5 and
/// the sprints on maps 6 and 7, mode 2 (football) and mode 3 (rumble) the arena.
/// </summary>
public static class StudyMapCatalog
{
    public const int TimedMap = 5;
    static readonly int[][] maps = { new[] { 1 }, new[] { 5, 5, 6, 7 }, new[] { 4 }, new[] { 4, 4 } };
    static readonly string[][] names =
    {
        new[] { "Rio da aventura" },
        new[] { "Circuito da serra", "Circuito do vale", "Travessia do deserto", "Corrida do rio" },
        new[] { "Arena" },
        new[] { "Grande baia", "Baia das ilhas" },
    };

    static int Mode(int mode) { return Mathf.Clamp(mode, 0, maps.Length - 1); }
    public static int Count(int mode) { return maps[Mode(mode)].Length; }
    public static int Clamp(int mode, int index) { return Mathf.Clamp(index, 0, Count(mode) - 1); }
    public static int MapId(int mode, int variant) { return maps[Mode(mode)][Clamp(mode, variant)]; }
    public static string Name(int mode, int variant) { return names[Mode(mode)][Clamp(mode, variant)]; }

    /// <summary>The competition mode: team races that are decided on the water, timed or sprint.</summary>
    public static bool Competition(RaceState race) { return race && race.IsRace; }
    /// <summary>Competition maps other than the timed loop: the first crew over the line wins.</summary>
    public static bool Sprint(RaceState race) { return Competition(race) && race.MapId != TimedMap; }

    /// <summary>Crops the picture so it fills its frame without stretching.</summary>
    public static void FitPhoto(RawImage image)
    {
        if (!image || !image.texture) return;
        Rect frame = image.rectTransform.rect;
        float texture = image.texture.width / (float)Mathf.Max(1, image.texture.height);
        float box = frame.height > 0 ? frame.width / frame.height : texture;
        // A wider picture keeps its full height and loses its sides; a taller one keeps its width.
        image.uvRect = texture > box ? new Rect((1 - box / texture) * .5f, 0, box / texture, 1) : new Rect(0, (1 - texture / box) * .5f, 1, texture / box);
    }
}
