namespace TalbeRen.Cosmetics
{
    /// <summary>
    /// A cosmetic slot. The numbers are the loadout indexes the backend and the network use, so
    /// they must not change.
    /// </summary>
    public enum CosmeticSlot
    {
        Hat = 0,
        Robe = 1,
        BoatSkin = 2,
        Character = 3,
        CharacterSkin = 4,
        CharacterPalette = 5,
        Clothing = 6,
        ProfileIcon = 7,
        BoatType = 8,
        BoatPalette = 9,
        BoatAccessory = 10,
        Eyewear = 11,
        Top = 12,
        Bottom = 13,
        Shoes = 14
    }

    public enum CurrencyKind
    {
        Coins,
        Diamonds
    }

    /// <summary>Rarity of a cosmetic, from common (Standart) to legendary (Efsanevi).</summary>
    public enum Rarity
    {
        Standart,
        Nadir,
        Epik,
        Efsanevi
    }
}
