namespace GarvaTra.ElementalVFX
{
    /// <summary>What BaseVfx.Play needs to know about one effect: how long it runs before it stops.</summary>
    [System.Serializable]
    public class VfxData
    {
        public float Duration;
    }
}
