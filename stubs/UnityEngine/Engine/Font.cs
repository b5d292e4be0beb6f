// Stand-in for UnityEngine.Font: a named font asset with no glyph data (missing art).
namespace UnityEngine
{
    public sealed class Font : Object
    {
    }
}
