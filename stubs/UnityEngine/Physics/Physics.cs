// Stand-in for UnityEngine.Physics: scene queries (ray and sphere casts, sphere overlaps) answered against the colliders in the world,
// layer and collision-ignore tables, and Simulate, the physics step (Simulation.cs); the player runs it in its fixed update
// while simulationMode is FixedUpdate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SimulationMode { FixedUpdate = 0, Script = 2 }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly uint[] ignoredLayers = new uint[32];
        static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);

        static Physics() { StandInPlayer.OnReset += Reset; }

        static void Reset()
        {
            lock (colliders) colliders.Clear();
            lock (bodies) bodies.Clear();
            Simulation.Reset();
            simulationMode = SimulationMode.FixedUpdate;
            Array.Clear(ignoredLayers, 0, ignoredLayers.Length);
            ignoredPairs.Clear();
            gravity = DefaultGravity;
            queriesHitTriggers = true;
        }

        public static Vector3 gravity { get; set; } = DefaultGravity;
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;

        internal static void Register(Collider c) { lock (colliders) colliders.Add(c); }
        internal static void Register(Rigidbody b) { lock (bodies) bodies.Add(b); }

        // The bodies in the world: alive, on active objects.
        internal static List<Rigidbody> Bodies()
        {
            lock (bodies)
            {
                bodies.RemoveAll(b => !b);
                return bodies.FindAll(b => b.gameObject != null && b.gameObject.activeInHierarchy);
            }
        }

        // The colliders a query sees: alive, enabled, active, on a layer in the mask, triggers as asked.
        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            var result = new List<Collider>();
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            lock (colliders)
            {
                colliders.RemoveAll(c => !c);
                foreach (var c in colliders)
                {
                    if (!c || !c.InWorld) continue;
                    if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                    if (c.isTrigger && !hitTriggers) continue;
                    result.Add(c);
                }
            }
            return result;
        }

        static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude == 0f) return hits;
            direction = direction.normalized;
            foreach (var c in Candidates(layerMask, triggers))
                if (c.Cast(origin, direction, radius, maxDistance, out var hit)) hits.Add(hit);
            // Hits are sorted nearest first here, so RaycastAll and the NonAlloc calls return them
            // in distance order and a full results array keeps the nearest ones; Unity gives no
            // order for these hits.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) list.Add(c);
            return list.ToArray();
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) { ignoredLayers[layer1] |= 1u << layer2; ignoredLayers[layer2] |= 1u << layer1; }
            else { ignoredLayers[layer1] &= ~(1u << layer2); ignoredLayers[layer2] &= ~(1u << layer1); }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (ignoredLayers[layer1] & (1u << layer2)) != 0;

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignoredPairs.Add((collider1, collider2)); ignoredPairs.Add((collider2, collider1)); }
            else { ignoredPairs.Remove((collider1, collider2)); ignoredPairs.Remove((collider2, collider1)); }
        }

        // Transforms are read directly by the queries, so there is nothing to push.
        public static void SyncTransforms() { }
        public static void Simulate(float step) => Simulation.Step(step);

        internal static bool Ignored(Collider a, Collider b) =>
            GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer) || ignoredPairs.Contains((a, b));
    }
}
