/*
 * Creates and drives the local weather object, which is either a procedural particle system or an
 * instance of an assigned effect prefab. Build adds a particle system, and Configure applies
 * shared settings and then per-kind lifetime, size, spawn box, velocity and follow offsets.
 * BuildPrefab instead parents the prefab under an empty root with its own offsets and turns on
 * facing. Every frame, LateUpdate moves the root to a point ahead of and above the camera along
 * its flattened view direction, so the effect stays around the player's view.
 */
using UnityEngine;
namespace TalbeRen.Biomes
{
    /// <summary>
    /// Hava = PROSEDUREL partikul sistemi ya da atanmis VFX prefabi. Yerelde uretilir (ag bilgisi gerek yok).
    /// Kamerayi takip eder.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BiomeWeather : MonoBehaviour
    {
        /// <summary>
        /// Follow offsets, set per kind by Configure or by BuildPrefab.
        /// </summary>
        private float _fwdOffset = 8f;
        private float _upOffset = 20f;
        /// <summary>
        /// When true, LateUpdate also turns the root toward the camera's horizontal view direction.
        /// </summary>
        private bool _facePrefab;
        private Camera _cam;
        /// <summary>
        /// A single material shared by every procedural weather object, created on first use.
        /// </summary>
        private static Material _particleMat;
        /// <summary>
        /// Hava objesini yerelde kur ve dondur.
        /// BiomeController yeniden uygularken eskiyi Destroy eder.
        /// </summary>
        public static GameObject Build(WeatherKind kind, Color color, float rate, Vector3 wind)
        {
            var go = new GameObject("BiomeWeather");
            var ps = go.AddComponent<ParticleSystem>();
            var bw = go.AddComponent<BiomeWeather>();
            bw.Configure(ps, kind, color, rate, wind);
            return go;
        }

        // Prosedurel hava yerine atanmis VFX prefabini kamerayi takip eden bir kok altinda kurar.
        public static GameObject BuildPrefab(GameObject prefab, float followHeight)
        {
            var go = new GameObject("BiomeWeather");
            var bw = go.AddComponent<BiomeWeather>();
            // The prefab root sits 16 units ahead of and 2 units below the camera and turns with
            // the view.
            bw._fwdOffset = 16f;
            bw._upOffset = -2f;
            bw._facePrefab = true; // kok, kameranin yatay bakis yonune dondurulur
            if (prefab != null)
            {
                var inst = Instantiate(prefab, go.transform);
                inst.transform.localPosition = Vector3.zero;
                inst.transform.localRotation = Quaternion.identity;
            }
            return go;
        }

        private void Configure(ParticleSystem ps, WeatherKind kind, Color color, float rate, Vector3 wind)
        {
            // Stops and clears any running emission, so the system starts fresh with the settings
            // below when Play is called at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // World simulation space leaves already spawned particles in place while the emitter
            // follows the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = true;
            main.maxParticles = 2500;
            main.startColor = color;
            // With a start speed of zero, particle motion comes only from velocity over lifetime.
            main.startSpeed = 0f; // velocity-over-lifetime surukler
            var emission = ps.emission;
            emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box; // kutu icinde dogar
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World; // dunya-uzay ruzgar
            var pr = ps.GetComponent<ParticleSystemRenderer>();
            pr.material = DefaultParticleMaterial();
            switch (kind)
            {
                case WeatherKind.Rain:
                    main.startLifetime = 1.2f;
                    main.startSize = 0.08f;
                    shape.scale = new Vector3(60f, 1f, 60f);
                    vol.x = wind.x;
                    // Rain falls at 32 units per second plus any vertical wind.
                    vol.y = -32f + wind.y;
                    vol.z = wind.z;
                    pr.renderMode = ParticleSystemRenderMode.Stretch;
                    pr.lengthScale = 6f;
                    pr.velocityScale = 0.12f;
                    _fwdOffset = 8f;
                    _upOffset = 22f;
                    break;
                case WeatherKind.Snow:
                    main.startLifetime = 6f;
                    main.startSize = 0.2f;
                    shape.scale = new Vector3(60f, 1f, 60f);
                    vol.x = wind.x + 0.5f;
                    vol.y = -3f;
                    vol.z = wind.z;
                    pr.renderMode = ParticleSystemRenderMode.Billboard;
                    _fwdOffset = 8f;
                    _upOffset = 22f;
                    break;
                case WeatherKind.Dust:
                    main.startLifetime = 4f;
                    main.startSize = 0.14f;
                    // Dust spawns through an 18-unit-tall box near camera height instead of a flat
                    // layer above it.
                    shape.scale = new Vector3(60f, 18f, 60f);
                    vol.x = 4f + wind.x;
                    vol.y = 0.4f;
                    vol.z = wind.z;
                    pr.renderMode = ParticleSystemRenderMode.Billboard;
                    _fwdOffset = 10f;
                    _upOffset = 3f;
                    break;
                case WeatherKind.Wind:
                    main.startLifetime = 1.5f;
                    main.startSize = 0.5f;
                    shape.scale = new Vector3(45f, 22f, 45f);
                    // Wind below a squared length of 0.01 uses a default direction, and horizontal
                    // speed is tripled. Example: (12, 0, 3) gives a velocity of (36, 0, 9).
                    var dir = wind.sqrMagnitude > 0.01f ? wind : new Vector3(12f, 0f, 3f);
                    vol.x = dir.x * 3f;
                    vol.y = dir.y;
                    vol.z = dir.z * 3f;
                    pr.renderMode = ParticleSystemRenderMode.Stretch;
                    pr.lengthScale = 3.5f;
                    pr.velocityScale = 0.35f;
                    _fwdOffset = 6f;
                    _upOffset = 5f;
                    break;
            }
            ps.Play();
        }
        private void LateUpdate()
        {
            var cam = ResolveCamera();
            if (cam == null) return;
            var camT = cam.transform;
            Vector3 f = camT.forward;
            f.y = 0f;
            // A camera looking almost straight up or down has no usable horizontal direction, so
            // world forward is used. Example: rain with the camera at (0, 5, 0) facing +z puts the
            // emitter at (0, 27, 8).
            f = f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
            transform.position = camT.position + f * _fwdOffset + Vector3.up * _upOffset;
            if (_facePrefab) transform.rotation = Quaternion.LookRotation(f, Vector3.up);
        }
        // Camera.main yoksa ilk etkin kamera kullanilir; bulunan kamera onbelleklenir.
        private Camera ResolveCamera()
        {
            // A destroyed cached camera compares equal to null, so it is resolved again.
            if (_cam != null) return _cam;
            if (Camera.main != null) return _cam = Camera.main;
            var all = Camera.allCameras;
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].enabled) return _cam = all[i];
            return null;
        }
        private static Material DefaultParticleMaterial()
        {
            if (_particleMat != null) return _particleMat;
            _particleMat = new Material(Shader.Find("Sprites/Default"));
            return _particleMat;
        }
    }
}
