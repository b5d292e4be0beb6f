/*
 * Builds a child particle emitter on the ripple layer when the component is enabled and destroys
 * it when disabled, so each enable creates a fresh one. Every frame, Update emits at the
 * configured rate only while the BuoyantBody reports InWater, and stops emitting otherwise.
 * Particles stay where they spawn and fade their alpha from 1 to 0 over their lifetime, drawn with
 * a generated soft-dot texture.
 */
using TalbeRen.Water;
using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Tekne suda iken arkasında yumuşak daire parçacıkları bırakan iz.
    /// Parçacıklar kendi RippleFX katmanına çizilir; bu katmana bakan su dalga kamerası tarafından okunur.
    /// </summary>
    [RequireComponent(typeof(TalbeRen.Boats.NetworkBoat))]
    [DisallowMultipleComponent]
    public sealed class BoatRippleTrail : MonoBehaviour
    {
        [Tooltip("Parçacıkların bulunduğu katman — WaterRippleCam'in kamerası da aynı katmana bakmalı.")]
        [SerializeField] private string _rippleLayerName = "RippleFX";
        [SerializeField, Min(0.1f)] private float _particleWorldSize = 3f;
        [SerializeField, Min(0.1f)] private float _particleLifetime = 2.5f;
        [SerializeField, Min(0f)] private float _emissionRate = 14f;

        private BuoyantBody _buoy;
        private ParticleSystem _ps;
        private ParticleSystem.EmissionModule _emission;

        private void OnEnable()
        {
            // The BuoyantBody may sit on a child object; if none is found, the trail never emits.
            _buoy = GetComponentInChildren<BuoyantBody>();

            int rippleLayer = LayerMask.NameToLayer(_rippleLayerName);
            // NameToLayer returns -1 for an unknown name; disabling the component here stops
            // Update from ever running.
            if (rippleLayer < 0)
            {
                Debug.LogWarning($"BoatRippleTrail ({name}): '{_rippleLayerName}' katmanı Project Settings > Tags and Layers'ta yok — iz devre dışı kaldı.");
                enabled = false;
                return;
            }

            GameObject go = new GameObject("RippleEmitter");
            go.layer = rippleLayer;
            go.transform.SetParent(transform, false);
            _ps = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = _ps.main;
            main.loop = true;
            // World space leaves particles behind as the boat moves, which is what forms the
            // trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = _particleLifetime;
            main.startSize = _particleWorldSize;
            // With zero speed, no gravity and the shape module off, every particle spawns at the
            // emitter position and stays there.
            main.startSpeed = 0f;
            main.startColor = Color.white;
            main.gravityModifier = 0f;
            main.maxParticles = 1024;

            _emission = _ps.emission;
            // Emission starts at zero; Update switches the rate each frame.
            _emission.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = _ps.shape;
            shape.enabled = false;

            ParticleSystem.ColorOverLifetimeModule col = _ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }
            );
            col.color = g;

            ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            // If the shader cannot be found, no material is assigned.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                Material mat = new Material(shader) { name = "RippleParticleMat" };
                mat.mainTexture = BuildSoftDotTexture(64);
                psr.sharedMaterial = mat;
            }

            go.SetActive(true);
        }

        private void Update()
        {
            if (_ps == null) return;
            bool inWater = _buoy != null && _buoy.InWater;
            _emission.rateOverTime = inWater ? _emissionRate : 0f;
        }

        private static Texture2D BuildSoftDotTexture(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[size * size];
            // The centre sits at (size-1)/2 so the dot is symmetric across pixels. Brightness
            // falls off with the square of the remaining radius: at size 64, a pixel 16 away from
            // the centre gets 0.25 × 255 = 63, stored in all four channels.
            Vector2 c = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);
            float r = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), c) / r;
                    float v = Mathf.Clamp01(1f - dist);
                    byte gray = (byte)(v * v * 255);
                    pixels[y * size + x] = new Color32(gray, gray, gray, gray);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        private void OnDisable()
        {
            // Destroying the emitter here means the next OnEnable builds a new one rather than
            // reusing it.
            if (_ps != null) Destroy(_ps.gameObject);
        }
    }
}
