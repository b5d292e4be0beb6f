namespace ObveRa.TalbeRen.Ground
{
    /// <summary>Something boats and bodies hit that has a ground surface type.</summary>
    public interface IGround
    {
        GroundType GroundType { get; }
    }

    /// <summary>The kind of ground surface; each can have its own impact sound.</summary>
    public enum GroundType
    {
        Default
    }
}
