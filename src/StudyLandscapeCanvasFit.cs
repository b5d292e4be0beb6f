/*
 * Keeps a CanvasScaler's 1280×720 layout inside the screen's safe area, recomputing in Awake and
 * whenever the screen size or safe area changes.
 */
using UnityEngine;
using UnityEngine.UI;

[DefaultExecutionOrder(-100)]
public sealed class StudyLandscapeCanvasFit : MonoBehaviour
{
    private CanvasScaler scaler;
    private Rect previous;
    private int width, height;
    public static Rect SafeArea => Screen.safeArea;

    public static void Attach(CanvasScaler target)
    {
        if (!target.GetComponent<StudyLandscapeCanvasFit>())
            target.gameObject.AddComponent<StudyLandscapeCanvasFit>();
    }

    private void Awake()
    {
        scaler = GetComponent<CanvasScaler>();
        Apply();
    }

    private void Update()
    {
        Rect area = SafeArea;
        if (width != Screen.width || height != Screen.height || area != previous) Apply();
    }

    private void Apply()
    {
        if (!scaler || Screen.width < 1 || Screen.height < 1) return;
        Rect area = SafeArea;
        if (area.width < 1f || area.height < 1f) return;
        width = Screen.width;
        height = Screen.height;
        previous = area;
        // Grows the reference so 1280×720 maps onto the safe area; for example, a 2400×1080 screen
        // with a safe width of 2200 gives 1396×720. Safe areas wider than 16:9 match height, and
        // narrower ones match width.
        scaler.referenceResolution = new Vector2(
            1280f * width / area.width,
            720f * height / area.height);
        scaler.matchWidthOrHeight = area.width / area.height < 16f / 9f ? 0f : 1f;
    }
}
