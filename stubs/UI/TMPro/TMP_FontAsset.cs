// Stand-in for TextMeshPro: a font asset is a named placeholder with its fallback list; it carries no glyphs, so it reports every character as covered.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    public class TMP_FontAsset : ScriptableObject
    {
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public Material material { get; set; }
        public Font sourceFontFile { get; private set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            var asset = CreateInstance<TMP_FontAsset>();
            asset.sourceFontFile = font;
            asset.atlasPopulationMode = AtlasPopulationMode.Dynamic;
            if (font != null) asset.name = font.name;
            return asset;
        }

        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks, bool tryAddCharacter)
        {
            missingCharacters = new uint[0];
            return true;
        }

        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            missingCharacters = string.Empty;
            return true;
        }
    }
}
