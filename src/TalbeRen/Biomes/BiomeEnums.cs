namespace TalbeRen.Biomes
{
    /// <summary>The weather effect a biome theme shows.</summary>
    public enum WeatherKind
    {
        None,
        Rain,
        Snow,
        Dust,
        Wind
    }

    /// <summary>The plants a biome theme scatters along the course.</summary>
    public enum DecorKind
    {
        None,
        Reeds,
        Palms,
        Cacti
    }
}
