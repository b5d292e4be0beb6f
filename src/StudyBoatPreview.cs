using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Boat preview on the profile page. The boat art is missing, so the bound image stays a blank
/// placeholder; it is shown only while the boat category is open.
/// </summary>
public sealed class StudyBoatPreview : MonoBehaviour
{
    RawImage image;
    int boat;
    public void Bind(RawImage target) { image = target; }
    public void SetAppearance(int boat, bool shown)
    {
        this.boat = boat;
        if (image) image.enabled = shown;
    }
}
