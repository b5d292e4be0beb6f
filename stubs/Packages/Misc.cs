// Stand-in for small outside packages the code names: AOT's MonoPInvokeCallback marker and the outline packages (EPOOutline, QuickOutline), whose components keep their settings; nothing is drawn.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}

// QuickOutline's component (global namespace), with the stencil reference the outline helpers set.
public class Outline : UnityEngine.MonoBehaviour
{
    public enum Mode { OutlineAll, OutlineVisible, OutlineHidden, OutlineAndSilhouette, SilhouetteOnly }

    [UnityEngine.SerializeField] Mode outlineMode;
    [UnityEngine.SerializeField] UnityEngine.Color outlineColor = UnityEngine.Color.white;
    [UnityEngine.SerializeField, UnityEngine.Range(0f, 10f)] float outlineWidth = 2f;
    [UnityEngine.SerializeField] int stencilRef = 1;

    public Mode OutlineMode { get => outlineMode; set => outlineMode = value; }
    public UnityEngine.Color OutlineColor { get => outlineColor; set => outlineColor = value; }
    public float OutlineWidth { get => outlineWidth; set => outlineWidth = value; }
    public int StencilRef { get => stencilRef; set => stencilRef = value; }
}

namespace EPOOutline
{
    [Flags]
    public enum OutlinableDrawingMode { Normal = 1, ZOnly = 2, GenericMask = 4, Obstacle = 8, Mask = 16 }

    public class Outliner : UnityEngine.MonoBehaviour { }

    public class Outlinable : UnityEngine.MonoBehaviour
    {
        [UnityEngine.SerializeField] OutlinableDrawingMode drawingMode = OutlinableDrawingMode.Normal;
        public OutlinableDrawingMode DrawingMode { get => drawingMode; set => drawingMode = value; }
    }
}
