using UnityEngine;
using UnityEngine.UIElements;

namespace TalbeRen.UI
{
    /// <summary>
    /// Alt kenarı üst kenarından dar olan yamuk arka plan; sağ alt köşe <see cref="SlantWidth"/>,
    /// sol alt köşe <see cref="SlantWidthLeft"/> px içeri çekilir. UI Toolkit'in
    /// <see cref="Painter2D"/> API'si ile çizilir.
    /// </summary>
    [UxmlElement]
    public partial class TrapezoidBackground : VisualElement
    {
        /// <summary>
        /// Alt kenarın sol ucunun içeri çekilme miktarı (px).
        /// </summary>
        [UxmlAttribute]
        public float SlantWidthLeft { get; set; } = 0f;

        [UxmlAttribute]
        public Color FillColor { get; set; } = new Color(0f, 0f, 0f, 0.6f);

        /// <summary>
        /// Alt kenarın sağ ucunun içeri çekilme miktarı (px).
        /// </summary>
        [UxmlAttribute]
        public float SlantWidth { get; set; } = 40f;

        public TrapezoidBackground()
        {
            generateVisualContent += OnGenerateVisualContent;
        }

        private void OnGenerateVisualContent(MeshGenerationContext mgc)
        {
            float w = contentRect.width;
            float h = contentRect.height;
            // Before layout, the width or height is 0 and nothing is drawn.
            if (w <= 0f || h <= 0f) return;

            // The right slant is capped at the width and the left slant at what remains, so the
            // bottom edge never gets a negative length. With width 100, SlantWidth 40 and
            // SlantWidthLeft 80, the left slant becomes 60 and the bottom edge shrinks to a point.
            float slant = Mathf.Min(SlantWidth, w);
            float slantLeft = Mathf.Min(SlantWidthLeft, w - slant);

            Painter2D painter = mgc.painter2D;
            painter.fillColor = FillColor;
            painter.BeginPath();
            // UI Toolkit's Y axis points down, so h is the bottom edge. The path runs top-left,
            // top-right, bottom-right pulled in, then bottom-left pulled in.
            painter.MoveTo(new Vector2(0f, 0f));
            painter.LineTo(new Vector2(w, 0f));
            painter.LineTo(new Vector2(w - slant, h));
            painter.LineTo(new Vector2(slantLeft, h));
            painter.ClosePath();
            painter.Fill();
        }
    }
}
