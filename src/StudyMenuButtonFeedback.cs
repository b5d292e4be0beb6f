/*
 * Scales a menu button up slightly on hover or selection and down while pressed, and plays the
 * click sound on click.
 */
using ObveRa.Audio;
using UnityEngine;
using UnityEngine.EventSystems;

public sealed class StudyMenuButtonFeedback : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
    IPointerUpHandler, IPointerClickHandler, ISelectHandler, IDeselectHandler
{
    private float target = 1f;
    public void OnSelect(BaseEventData e) { target = 1.025f; }
    public void OnDeselect(BaseEventData e) { target = 1f; }
    public void OnPointerEnter(PointerEventData e) { target = 1.025f; }
    public void OnPointerExit(PointerEventData e) { target = 1f; }
    public void OnPointerDown(PointerEventData e) { target = .97f; }
    public void OnPointerUp(PointerEventData e) { target = 1.025f; }
    public void OnPointerClick(PointerEventData e) { AudioManager.PlaySound(CommonSound.ButtonClick); }
    /// <summary>
    /// The reset makes a button hidden mid-press or mid-hover reappear at normal size.
    /// </summary>
    private void OnDisable() { target = 1f; transform.localScale = Vector3.one; }
    /// <summary>
    /// Eases toward target with a frame-rate independent factor on unscaled time, so it still runs
    /// when Time.timeScale is zero. At 60 fps the factor is 1 - e^-0.3, closing about 0.26 of the
    /// gap each frame.
    /// </summary>
    private void Update()
    {
        transform.localScale = Vector3.Lerp(
            transform.localScale, Vector3.one * target,
            1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
    }
}
