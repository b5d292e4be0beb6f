/// <summary>Render budgets for phones: texture widths for the menu previews and a resolution budget.</summary>
public sealed class StudyMobilePerformance
{
    public struct Budget { public int longEdge; public float pixels; }
    public int previewWidth = 1024, portraitWidth = 768;
    public static readonly StudyMobilePerformance Current = new StudyMobilePerformance();
}
