// Stand-in for UnityEngine's immediate-mode GUI, clipboard and cursor: nothing is drawn and no pointer acts on the controls, so they answer as untouched controls do; the clipboard and cursor state keep the values set.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        static GUISkin defaultSkin;
        public static GUISkin skin { get => defaultSkin ? defaultSkin : (defaultSkin = ScriptableObject.CreateInstance<GUISkin>()); set => defaultSkin = value; }
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        // No pointer moves the slider or presses the button.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static bool Button(Rect position, string text) => false;
    }

    public static class GUIUtility
    {
        // The player's clipboard, kept in the process.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class TextEditor
    {
        int selectStart, selectEnd;
        public string text { get; set; } = "";
        public void SelectAll() { selectStart = 0; selectEnd = text.Length; }
        public void Copy()
        {
            if (selectEnd > selectStart) GUIUtility.systemCopyBuffer = text.Substring(selectStart, selectEnd - selectStart);
        }
    }

    public static class Cursor
    {
        static Cursor() { StandInPlayer.OnReset += () => { lockState = CursorLockMode.None; visible = true; }; }
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
