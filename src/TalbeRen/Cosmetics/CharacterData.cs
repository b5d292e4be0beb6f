/*
 * Holds per-character cosmetic data (mesh, materials, lobby and game icons, accent colour) in a
 * ScriptableObject asset, which returns an entry by wrapping any integer id onto its array.
 */
using System;
using UnityEngine;

namespace TalbeRen.Cosmetics
{
    [Serializable]
    public class CharacterData
    {
        public int Id;
        public Mesh Mesh;
        public Material[] Materials;
        public Sprite LobbyIcon;
        public Sprite GameIcon;
        public Color AccentColor = Color.white;
    }

    [CreateAssetMenu(fileName = "CharacterDataConfig", menuName = "TalbeRen/Cosmetics/Character Data Config")]
    public class CharacterDataConfig : ScriptableObject
    {
        [SerializeField] private CharacterData[] _characters;

        public int Count => _characters?.Length ?? 0;

        public System.Collections.Generic.IReadOnlyList<CharacterData> All => _characters ?? Array.Empty<CharacterData>();

        public CharacterData Get(int id)
        {
            // With a null or empty array there is nothing to wrap onto, and the modulo below would
            // divide by zero, so null is returned.
            if (_characters == null || _characters.Length == 0) return null;
            int n = _characters.Length;
            // The double modulo keeps negative ids in range: with 3 entries, id -1 gives ((-1 % 3)
            // + 3) % 3 = 2 and id 4 gives 1. The id is used as an array position, not matched
            // against the Id field.
            int safe = ((id % n) + n) % n;
            return _characters[safe];
        }
    }
}
