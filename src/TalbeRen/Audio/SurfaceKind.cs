namespace TalbeRen.Audio
{
    /// <summary>What a surface sounds like when a boat bumps it; Material is the fallback.</summary>
    public enum SurfaceKind
    {
        Material,
        Stone,
        Soil
    }
}
