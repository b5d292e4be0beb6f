/*
 * Plays a one-shot coloured burst at a goal position each time the scoring event fires. The
 * ParticleSystem is created lazily on the first goal and reused afterwards. It is either an
 * instance of an assigned prefab or one built and configured in code.
 */
using TalbeRen.Modes;
using UnityEngine;

namespace TalbeRen.Football
{
    /// <summary>
    /// Gol olunca ağda patlayan renk parçacıkları. Tüm istemcilerde FutbolRules.GoalScored olayına bağlanır,
    /// particle sistemi koda gömülüdür — sahneye ParticleSystem kurmak gerekmez.
    /// </summary>
    [DisallowMultipleComponent]
    public class GoalFx : MonoBehaviour
    {
        [Tooltip("Kendi patlama prefabın varsa buraya ver; boşsa kod üretir.")]
        [SerializeField] private ParticleSystem _customFx;

        [SerializeField] private Color _redTeam = new Color(1f, 0.3f, 0.25f);
        [SerializeField] private Color _blueTeam = new Color(0.3f, 0.55f, 1f);
        [SerializeField] private int _burstCount = 220;
        [SerializeField] private float _speed = 26f;
        [SerializeField] private float _lifetime = 1.6f;

        private ParticleSystem _fx;

        /// <summary>
        /// The event is static, so the handler is only attached while enabled and must be removed
        /// in OnDisable. Otherwise the event keeps calling a disabled or destroyed component.
        /// </summary>
        private void OnEnable() => FutbolRules.GoalScored += OnGoal;
        private void OnDisable() => FutbolRules.GoalScored -= OnGoal;

        private void OnGoal(int scoringTeam, Vector3 where)
        {
            var fx = EnsureFx();
            if (fx == null) return;
            // The burst is raised 1.5 units above the reported goal point.
            fx.transform.position = where + Vector3.up * 1.5f;

            var main = fx.main;
            // Team 0 gets the red colour; any other team index gets blue. This overrides the start
            // colour of a custom prefab too.
            main.startColor = scoringTeam == 0 ? _redTeam : _blueTeam;

            // Clearing first means a goal during a previous burst restarts it cleanly instead of
            // stacking particles.
            fx.Clear(true);
            fx.Play(true);
        }

        private ParticleSystem EnsureFx()
        {
            // Cached after the first call, so the setup below runs at most once per component.
            if (_fx != null) return _fx;
            if (_customFx != null)
            {
                // A custom prefab is used as it is. None of the settings below are applied to it.
                _fx = Instantiate(_customFx);
                _fx.gameObject.name = "GoalFx";
                return _fx;
            }

            var go = new GameObject("GoalFx");
            _fx = go.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing. Values such as duration can only be
            // changed while it is stopped.
            _fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _fx.main;
            main.duration = 1f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = _lifetime;
            main.startSpeed = _speed;
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 2.2f);
            main.gravityModifier = 0.55f;
            // Capacity is twice the burst size, e.g. 220 gives 440.
            main.maxParticles = _burstCount * 2;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = _fx.emission;
            emission.rateOverTime = 0f;
            // All particles come from a single burst at time 0, since continuous emission is off.
            // The count is cast to short, which is what Burst takes.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)_burstCount) });

            var shape = _fx.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.2f;

            var size = _fx.sizeOverLifetime;
            size.enabled = true;
            // Each particle shrinks along an ease-in-out curve from full size to zero over its
            // life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 1, 1, 0));

            var color = _fx.colorOverLifetime;
            color.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(grad);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Shader.Find returns null when a shader is absent, which lets the second name act as
            // a fallback. If both are missing, the renderer keeps its default material.
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                      ?? Shader.Find("Sprites/Default");
            if (shader != null) renderer.material = new Material(shader);
            return _fx;
        }
    }
}
