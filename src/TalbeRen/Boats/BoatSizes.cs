using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>Boat boyut sınıflarından birinin parametreleri.</summary>
    public readonly struct BoatSizeDef
    {
        public readonly string Label;
        /// <summary>Collider/visual çapı (m).</summary>
        public readonly float Diameter;
        /// <summary>Collider/visual yüksekliği (m).</summary>
        public readonly float Height;
        /// <summary>Rigidbody kütlesi (kg).</summary>
        public readonly float Mass;
        /// <summary>Pirate bağlanma yarıçapı (m).</summary>
        public readonly float AttachRadius;
        /// <summary>Yumuşak hız sınırı (m/s).</summary>
        public readonly float MaxSpeed;

        /// <summary>
        /// Values are stored as given, without checks.
        /// </summary>
        public BoatSizeDef(string label, float diameter, float height, float mass, float attachRadius, float maxSpeed)
        {
            Label = label;
            Diameter = diameter;
            Height = height;
            Mass = mass;
            AttachRadius = attachRadius;
            MaxSpeed = maxSpeed;
        }
    }

    /// <summary>5 boyut tablosu + id→def lookup.</summary>
    public static class BoatSizes
    {
        /// <summary>Varsayılan boyut indeksi (M).</summary>
        public const int Default = 2;

        /// <summary>
        /// Array order is the size id, and Default 2 points at M. MaxSpeed falls from 17 to 12 m/s
        /// as size grows.
        /// </summary>
        public static readonly BoatSizeDef[] All = new[]
        {
            new BoatSizeDef("XS · 1.5m", 0.65f, 0.65f, 28f,  0.88f, 17f),
            new BoatSizeDef("S · 1.8m",  0.82f, 0.82f, 38f, 1.07f, 16f),
            new BoatSizeDef("M · 2.2m",  1.00f, 1.00f, 60.2f, 1.27f, 15f),
            new BoatSizeDef("L · 2.8m",  1.25f, 1.25f, 68f, 1.55f, 13.5f),
            new BoatSizeDef("XL · 3.5m", 1.55f, 1.55f, 90f, 1.89f, 12f),
        };

        public static int Count => All.Length;

        /// <summary>Geçersiz id'ler default'a değil en yakın geçerli index'e clamp'lenir.</summary>
        public static BoatSizeDef Get(int id) => All[Mathf.Clamp(id, 0, All.Length - 1)];
        public static string Label(int id) => Get(id).Label;
    }
}
