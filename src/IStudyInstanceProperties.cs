using UnityEngine;

/// <summary>
/// Per-instance shader data of a batch: Add copies instance sourceIndex into draw slot drawIndex of
/// the current draw, Apply hands the filled arrays to the draw's property block.
/// </summary>
public interface IStudyInstanceProperties
{
    void Add(int sourceIndex, int drawIndex);
    void Apply(MaterialPropertyBlock properties);
}
