/*
 * Plays a one-shot boat destruction effect. If a prefab is given, it is spawned and destroyed
 * after 4 s. Otherwise a temporary root object is built with a debris burst, a smoke burst and a
 * fading point light. A MaterialCleanup component on the root owns the generated materials.
 * Destroying the root after 1.6 s removes the children and frees those materials. On mobile
 * platforms, particle counts and light strength are reduced.
 */
using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// BOT İMHA PATLAMASI. vfxPrefab verilirse o örneklenir ve 4 sn sonra yok edilir;
    /// boşsa PROSEDÜREL: kıvılcım enkazı patlaması + yükselen koyu duman + kısa tint
    /// ışık flaşı, ~1.6 sn sonra söner.
    /// </summary>
    public static class BoatExplosionFx
    {
        /// <summary>
        /// Verilen konumda bot imha patlamasını oynatır.
        /// </summary>
        public static void Play(Vector3 position, Color tint, GameObject vfxPrefab = null)
        {
            // The prefab path returns early, so no procedural parts are built alongside it.
            if (vfxPrefab != null)
            {
                var inst = Object.Instantiate(vfxPrefab, position, Quaternion.identity);
                if (inst != null)
                    Object.Destroy(inst, 4f);
                return;
            }
            // --- prefab yoksa prosedürel patlama ---

            var root = new GameObject("~BoatExplosionFx");
            root.transform.position = position;
            // This must be added before the Build calls, because Paint registers each new material
            // with it. Runtime-created materials are not destroyed with their GameObject, so
            // without it each explosion would leak two materials.
            var cleanup = root.AddComponent<MaterialCleanup>();

            BuildDebris(root.transform, tint, cleanup);
            BuildSmoke(root.transform, cleanup);
            BuildFlash(root.transform, tint);

            // The root's 1.6 s lifetime outlasts every particle. Debris lives at most 0.8 s and
            // smoke at most 1.1 s, all emitted at time 0.
            Object.Destroy(root, 1.6f);
        }

        /// <summary>Kıvılcım enkazı: küresel tek patlama (burst), yerçekimiyle
        /// düşen tint'li parçacıklar.</summary>
        private static void BuildDebris(Transform parent, Color tint, MaterialCleanup cleanup)
        {
            var go = new GameObject("Debris");
            go.transform.SetParent(parent, false);

            var ps = go.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem starts playing by default. Unity rejects changing
            // settings such as duration while the system is playing, so it is stopped and cleared
            // first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 0.4f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 11f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.35f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(1.6f);
            main.startColor = new ParticleSystem.MinMaxGradient(tint, Color.Lerp(tint, Color.white, 0.5f));
            // MOBİL sadeleştirme: mobilde parçacık sayısı düşürülür
            // (Desktop 60 / burst 42).
            bool mobile = Application.isMobilePlatform;
            // The cap stays above the burst size (32 vs 24 on mobile, 60 vs 42 on desktop), so the
            // whole burst is emitted.
            main.maxParticles = mobile ? 32 : 60;

            var emission = ps.emission;
            emission.enabled = true;
            // Zero continuous rate means only the single burst at time 0 emits particles.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(mobile ? 24 : 42)) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.35f;

            Paint(ps, tint, 0.5f, cleanup);
            ps.Play(true);
        }

        /// <summary>Yükselen koyu duman — sade (mobilde maxParticles ~20).</summary>
        private static void BuildSmoke(Transform parent, MaterialCleanup cleanup)
        {
            var go = new GameObject("Smoke");
            go.transform.SetParent(parent, false);

            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 0.5f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            // A negative gravity modifier pushes particles upward, so the smoke drifts up instead
            // of falling like the debris.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.15f); // hafif yüksel
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.7f, 0.7f, 0.72f, 0.75f), new Color(0.45f, 0.45f, 0.47f, 0.6f));
            // MOBİL sadeleştirme (bkz. BuildDebris): Desktop 40 / burst 18.
            bool mobile = Application.isMobilePlatform;
            main.maxParticles = mobile ? 20 : 40;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(mobile ? 10 : 18)) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.5f;

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Size is start size times the curve. A particle that starts at size 1.0 is drawn at
            // 0.4 at birth and grows to 1.5 by the end of its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, SizeGrowCurve()); // büyüyerek dağılır

            Paint(ps, new Color(0.6f, 0.6f, 0.62f), 0.7f, cleanup);
            ps.Play(true);
        }

        /// <summary>Kısa tint'li ışık flaşı — 0.14 sn lineer fade (kod; curve
        /// asset'i yok).</summary>
        private static void BuildFlash(Transform parent, Color tint)
        {
            var go = new GameObject("Flash");
            go.transform.SetParent(parent, false);

            var light = go.AddComponent<Light>();
            // MOBİL sadeleştirme: flaş ışığı mobilde yumuşatılır (forward
            // dinamik ışık pahalı).
            bool mobile = Application.isMobilePlatform;
            light.type = LightType.Point;
            light.color = Color.Lerp(tint, Color.white, 0.6f);
            light.range = mobile ? 6f : 8f;
            light.intensity = mobile ? 3.5f : 6f;

            // AddComponent runs FlashFade.Awake immediately, and Awake captures the current
            // intensity. The light's intensity must therefore be set before this line, or the fade
            // would start from the default value.
            go.AddComponent<FlashFade>();
        }

        /// <summary>Duman boyut büyüme eğrisi: 0.4 → 1.5.</summary>
        private static AnimationCurve SizeGrowCurve()
        {
            return new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(1f, 1.5f));
        }

        /// <summary>Study/RecoveredParticles (yoksa Sprites/Default) shader'ıyla
        /// ortak boya: renk × alpha, gölge yok. Üretilen Material root'taki
        /// MaterialCleanup'a verilir ki root yok edilince o da yok edilsin.</summary>
        private static void Paint(ParticleSystem ps, Color color, float alpha, MaterialCleanup cleanup)
        {
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            // Shader.Find returns null for an unknown name, so the second lookup acts as the
            // fallback.
            Shader shader = Shader.Find("Study/RecoveredParticles") ?? Shader.Find("Sprites/Default");
            var mat = new Material(shader);
            var c = color;
            c.a = alpha;
            mat.color = c;
            // The property is set only when the shader declares it, so the fallback shader works
            // without it.
            if (mat.HasProperty("_SoftDisc"))
                mat.SetFloat("_SoftDisc", 1f);
            renderer.material = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // When cleanup is null, the material is not tracked and is not destroyed with the
            // root.
            cleanup?.Track(mat);
        }

        /// <summary>GameObject yok edilince izlenen Material'leri de yok eder.</summary>
        private sealed class MaterialCleanup : MonoBehaviour
        {
            private readonly System.Collections.Generic.List<Material> _mats =
                new System.Collections.Generic.List<Material>();
            public void Track(Material m) { if (m != null) _mats.Add(m); }
            private void OnDestroy()
            {
                // Entries already destroyed elsewhere compare equal to null in Unity and are
                // skipped.
                for (int i = 0; i < _mats.Count; i++)
                    if (_mats[i] != null) Destroy(_mats[i]);
                _mats.Clear();
            }
        }

        /// <summary>
        /// Fades the light linearly to zero over 0.14 s. For example, a desktop start of 6 reaches
        /// 3 at 0.07 s.
        /// </summary>
        private sealed class FlashFade : MonoBehaviour
        {
            private Light _light;
            private float _t;
            private float _start;

            private void Awake()
            {
                _light = GetComponent<Light>();
                _start = _light != null ? _light.intensity : 0f;
            }

            private void Update()
            {
                _t += Time.deltaTime;
                float p = Mathf.Clamp01(_t / 0.14f);
                if (_light != null)
                    _light.intensity = Mathf.Lerp(_start, 0f, p);
                // Destroying this component leaves the Light in place at intensity 0; it goes away
                // when the root is destroyed.
                if (p >= 1f)
                    Destroy(this);
            }
        }
    }
}
