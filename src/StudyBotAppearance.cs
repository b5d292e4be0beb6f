using UnityEngine;

/// <summary>
/// Capybara looks sent through PirateCosmetics.SkinId. Plain character ids stay below 100000; a
/// bot's coat and variation are sent as 100000 + coat * 100 + variation, a human's chosen coat as
/// 200000 + coat.
/// </summary>
public static class StudyBotAppearance
{
    const int BotBase = 100000, HumanBase = 200000, Span = 100000;
    static int Coats => StudyCapybaraSkin.Names.Length;

    public static int NetworkSkin(int skin, int variation) { return BotBase + Mathf.Clamp(skin, 0, Coats - 1) * 100 + Mathf.Abs(variation) % 6; }

    public static bool DecodeNetworkSkin(int skinId, out int species, out int variation)
    {
        species = variation = 0;
        if (skinId < BotBase || skinId >= BotBase + Span) return false;
        int coat = (skinId - BotBase) / 100, rest = (skinId - BotBase) % 100;
        if (coat >= Coats || rest >= 6) return false;
        species = coat; variation = rest;
        return true;
    }

    public static int HumanNetworkSkin(int skin) { return HumanBase + Mathf.Clamp(skin, 0, Coats - 1); }

    public static bool DecodeHumanNetworkSkin(int skinId, out int skin)
    {
        skin = 0;
        if (skinId < HumanBase || skinId >= HumanBase + Coats) return false;
        skin = skinId - HumanBase;
        return true;
    }

    /// <summary>The free coats are open to everyone, the others only to supporters; anything else falls back to coat 0.</summary>
    public static int AllowedHumanSkin(int requestedSkin, bool supporter)
    {
        if (requestedSkin < 0 || requestedSkin >= Coats) return 0;
        return requestedSkin < StudyCapybaraSkin.FreeColors || supporter ? requestedSkin : 0;
    }
}
