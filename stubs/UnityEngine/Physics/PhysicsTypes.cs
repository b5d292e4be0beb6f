// Stand-in for UnityEngine physics value types: enums, RaycastHit, Collision/ContactPoint, LayerMask (a fixed layer table), PhysicsMaterial.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex { get; internal set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        /// <summary>
        /// Always the collider's transform here, unlike Unity, whose hit gives the attached
        /// rigidbody's transform when there is one.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public struct ContactPoint
    {
        internal Collider m_This, m_Other;
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider => m_This;
    }

    // What a collision message hands over (the physics step fills it with one contact point; an exit has none).
    public class Collision
    {
        internal ContactPoint[] m_Contacts = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        /// <summary>
        /// Both gameObject and transform come from the collider here, while Unity's return the
        /// rigidbody's object and transform when the other collider has one.
        /// </summary>
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public int contactCount => m_Contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    [Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // Unity's built-in layers, plus the project's named layers on free user slots.
        static readonly string[] Names = BuildNames();
        /// <summary>
        /// NameToLayer reads this fixed table, unlike Unity, which takes the layer names set in the
        /// project.
        /// </summary>
        static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[8] = "RippleFX";
            return n;
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (Names[i] != null && Names[i] == layerName) return i;
            return -1;
        }
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }
}
