namespace ObveRa.Particles
{
    /// <summary>The quality channel an effect belongs to; each has its own intensity and mute.</summary>
    public enum ParticleType
    {
        Default
    }

    /// <summary>Effects the ParticleLibrary maps to ParticleData assets.</summary>
    public enum CommonParticle
    {
        CollisionParticle
    }

    [System.Serializable]
    public struct CommonParticleEntry
    {
        public CommonParticle type;
        public ParticleData data;
    }
}
