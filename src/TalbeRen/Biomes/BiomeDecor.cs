/*
 * Builds a ring of decorative props from a seed. For each prop, Build draws an angle and a
 * distance inside the ring between the two radii. It drops the prop onto the first collider hit by
 * a downward ray and creates it from primitive shapes with a random yaw and a uniform scale. All
 * randomness comes from one System.Random in a fixed draw order, so the same seed and inputs give
 * the same layout. The caller destroys the returned root and rebuilds it on each theme change.
 */
using TalbeRen.Visuals;
using UnityEngine;
namespace TalbeRen.Biomes
{
    /// <summary>
    /// Deterministik cevre dekoru, yerelde uretilir.
    /// Prosedurel primitifler: Reeds = 3-6 dar silindir (kamis kumesi),
    /// Palms = govde + ust kure, Cacti = govde + istege bagli dal. Konumlar halka icinde, zemine oturtulur.
    /// Uretim DETERMINISTIK (ayni seed = ayni dekor). BiomeController her Apply'da eski dekoru temizler + kurar.
    /// </summary>
    public static class BiomeDecor
    {
        public static GameObject Build(DecorKind kind, int count, Color tint, float innerR, float outerR, int seed)
        {
            var root = new GameObject("BiomeDecor");
            // An empty root is still returned, so the caller can treat every result the same way.
            if (kind == DecorKind.None || count <= 0) return root;
            var rnd = new System.Random(seed);
            // If the outer radius is not larger than the inner one, every prop sits exactly on the
            // inner radius.
            float span = Mathf.Max(0f, outerR - innerR);
            for (int i = 0; i < count; i++)
            {
                // The draw order (angle, distance, prop shape, yaw, scale) is part of the
                // determinism. Adding or moving a draw changes every later prop for the same seed.
                double angle = rnd.NextDouble() * System.Math.PI * 2.0;
                // Example: inner 55 and outer 160 give a span of 105, so a draw of 0.5 gives a
                // distance of 55 + 0.5 * 105 = 107.5.
                double dist = innerR + rnd.NextDouble() * span;
                float x = (float)(System.Math.Cos(angle) * dist);
                float z = (float)(System.Math.Sin(angle) * dist);
                float y = GroundY(x, z);
                var go = MakeProp(kind, tint, rnd);
                if (go == null) continue;
                go.transform.SetParent(root.transform, false);
                go.transform.position = new Vector3(x, y, z);
                go.transform.rotation = Quaternion.Euler(0f, (float)(rnd.NextDouble() * 360.0), 0f);
                // Scale lies in [0.8, 1.6).
                float scale = 0.8f + (float)rnd.NextDouble() * 0.8f;
                go.transform.localScale = Vector3.one * scale;
            }
            return root;
        }
        // Yukaridan asagi isin: carpan ilk collider'in yuksekligi, yoksa 0.
        private static float GroundY(float x, float z)
        {
            // The ray starts at height 200 and reaches 400 down, so ground between y 200 and y
            // -200 is found. Trigger colliders are ignored.
            if (Physics.Raycast(new Vector3(x, 200f, z), Vector3.down, out RaycastHit hit, 400f,
                    Physics.AllLayers, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return 0f;
        }
        private static GameObject MakeProp(DecorKind kind, Color tint, System.Random rnd)
        {
            switch (kind)
            {
                case DecorKind.Reeds: return MakeReeds(tint, rnd);
                case DecorKind.Palms: return MakePalm(tint, rnd);
                case DecorKind.Cacti: return MakeCactus(tint, rnd);
                default: return null;
            }
        }
        // 3-6 dar silindir, kume halinde, degisik yukseklik.
        private static GameObject MakeReeds(Color tint, System.Random rnd)
        {
            var root = new GameObject("Reeds");
            // Next(4) returns 0 to 3, giving 3 to 6 stalks.
            int stalks = 3 + rnd.Next(4);
            for (int i = 0; i < stalks; i++)
            {
                float ox = (float)(rnd.NextDouble() * 0.7 - 0.35);
                float oz = (float)(rnd.NextDouble() * 0.7 - 0.35);
                float h = 1.4f + (float)rnd.NextDouble() * 1.6f;
                // Unity's cylinder is two units tall around its centre. Placing it at height h
                // with a y-scale of h therefore puts its base at 0 and its top at 2h.
                Prim(PrimitiveType.Cylinder, root.transform, new Vector3(ox, h, oz),
                    new Vector3(0.12f, h, 0.12f), tint);
            }
            return root;
        }
        private static readonly Color TrunkBrown = new Color(0.42f, 0.30f, 0.18f, 1f);
        private static GameObject MakePalm(Color tint, System.Random rnd)
        {
            var root = new GameObject("Palm");
            float h = 2.4f + (float)rnd.NextDouble() * 1.6f;
            Prim(PrimitiveType.Cylinder, root.transform, new Vector3(0f, h, 0f),
                new Vector3(0.28f, h, 0.28f), TrunkBrown);
            // The crown sits at 2h, the top of the trunk. Example: h of 3 gives a trunk from 0 to
            // 6 with the crown at 6.
            Prim(PrimitiveType.Sphere, root.transform, new Vector3(0f, h * 2f, 0f),
                new Vector3(1.8f, 0.6f, 1.8f), tint);
            return root;
        }
        private static GameObject MakeCactus(Color tint, System.Random rnd)
        {
            var root = new GameObject("Cactus");
            float h = 1.6f + (float)rnd.NextDouble() * 1.4f;
            Prim(PrimitiveType.Capsule, root.transform, new Vector3(0f, h, 0f),
                new Vector3(0.5f, h, 0.5f), tint);
            // About 60% of cacti get an arm, which spans from 0.6h to 1.6h beside the trunk.
            if (rnd.NextDouble() > 0.4)
                Prim(PrimitiveType.Capsule, root.transform, new Vector3(0.5f, h * 1.1f, 0f),
                    new Vector3(0.3f, h * 0.5f, 0.3f), tint);
            return root;
        }
        private static GameObject Prim(PrimitiveType pt, Transform parent, Vector3 localPos,
            Vector3 localScale, Color col)
        {
            var go = GameObject.CreatePrimitive(pt);
            var col1 = go.GetComponent<Collider>();
            // The props are visual only, so their colliders are removed.
            if (col1 != null) Object.Destroy(col1);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            var r = go.GetComponent<Renderer>();
            if (r != null) RendererColorUtility.SetColor(r, col);
            return go;
        }
    }
}
