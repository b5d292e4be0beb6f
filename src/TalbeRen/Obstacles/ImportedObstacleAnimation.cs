/*
 * Plays an imported clip by sampling it at an absolute time instead of letting Unity advance it.
 * In play mode, each physics tick passes the shared time to OnTick. OnTick samples the pose and
 * then fires any clip events crossed since the previous tick. Sampling takes the first available
 * route: a hinged-door player chosen by object name, a curve player from the catalog, direct
 * SampleAnimation in edit mode or for legacy clips, or a manually evaluated PlayableGraph. Speed
 * and phase map absolute time into clip time.
 */
using System;
using TalbeRen.Obstacles.Physics;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// FBX Unity Animation Clip'i transform hiyerarsisinden bagimsiz calistirir.
    /// Oyunda Animator Playables ile sabit-dt fizik tick'i boyunca zamani ilerletir;
    /// editor onizlemesinde ise clip binding'lerini dogrudan ayni zaman degerinde okur.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class ImportedObstacleAnimation : PhysicsObstacleBase
    {
        [Header("FBX Animasyonu")]
        [SerializeField] private AnimationClip _clip;
        [Tooltip("Clip binding yollarinin kok olarak kullandigi ic FBX nesnesi.")]
        [SerializeField] private GameObject _animationRoot;
        [SerializeField, Min(0.01f)] private float _playbackSpeed = 1f;
        [Tooltip("Ayni tip engellerin ayni anda donmemesi icin saniye cinsinden deterministik faz.")]
        [SerializeField, Min(0f)] private float _phaseSeconds;

        [Header("Animation Events")]
        [Tooltip("The clip is sampled manually, so Unity never fires its Animation Events; this component fires them itself via SendMessage on this GameObject (e.g. AnimationSoundEmitter.PlaySound). Runs on every peer.")]
        [SerializeField] private bool _fireAnimationEvents = true;

        /// <summary>
        /// The largest gap between ticks for which skipped events are still fired; a longer jump
        /// fires none.
        /// </summary>
        private const float MaxEventCatchUpSeconds = 0.25f;

        private AnimationEvent[] _events;
        private AnimationClip _eventsClip;
        /// <summary>
        /// Last time events were processed up to; negative infinity marks that no tick has been
        /// seen yet.
        /// </summary>
        private float _eventWatermark = float.NegativeInfinity;

        private PlayableGraph _graph;
        private AnimationClipPlayable _playable;
        private AnimationClip _graphClip;

        private float _studyTickTime;
        private float _studyTickFrameTime;
        private bool _studyHasTick;
        private StudyObstacleCurveCatalog.Player _studyCurvePlayer;
        private bool _studyCurvesChecked;
        private StudyHingedDoors _studyDoors;
        private bool _studyDoorsChecked;

        public AnimationClip Clip => _clip;
        public GameObject AnimationRoot => _animationRoot;
        public float PlaybackSpeed => _playbackSpeed;
        public float PhaseSeconds => _phaseSeconds;

        protected override void Awake()
        {
            base.Awake();
            if (_animationRoot == null)
                _animationRoot = gameObject;
            // Poses the object at time zero so it starts from the same frame before any tick
            // arrives.
            SampleAt(0f);
        }

        /// <summary>
        /// Registration for ticks happens in the base class, so in edit mode the object is only
        /// posed and never ticked.
        /// </summary>
        protected override void OnEnable()
        {
            // Tick kaydı yalnız oyun modunda yapılır.
            if (Application.isPlaying)
                base.OnEnable();
        }

        protected override void OnDisable()
        {
            if (Application.isPlaying)
                base.OnDisable();
        }

        /// <summary>
        /// Stores the tick time and the frame time it arrived at, so LateUpdate can sample slightly
        /// ahead of it.
        /// </summary>
        protected override void OnTick(int tick, float dt, float time)
        {
            _studyTickTime = time;
            _studyTickFrameTime = Time.time;
            _studyHasTick = true;
            SampleAt(time);
            FireEvents(time);
        }

        /// <summary>
        /// Example: tick time 2.0 and 0.03 s since that tick gives a sample at 2.03; after 0.2 s
        /// the clamp holds it at 2.05.
        /// </summary>
        private void LateUpdate()
        {
            // Yerel modda son tick'ten bu yana geçen kısa süre kadar ileri örneklenir.
            if (Application.isPlaying && StudyLocalMode.Enabled && IsActive && _studyHasTick)
                SampleAt(_studyTickTime + Mathf.Clamp(Time.time - _studyTickFrameTime, 0f, 0.05f));
        }

        private void FireEvents(float time)
        {
            if (!_fireAnimationEvents || _clip == null || _clip.length <= 0.0001f)
                return;

            float previous = _eventWatermark;
            if (time <= previous)
                return;
            // The watermark moves before the catch-up check, so a skipped gap is never fired
            // later.
            _eventWatermark = time;

            // Ilk tick'te veya buyuk zaman sicramalarinda kacan event'ler toplu tetiklenmez.
            if (float.IsNegativeInfinity(previous) || time - previous > MaxEventCatchUpSeconds)
                return;

            // The clip's event array is read once per clip and cached.
            if (_eventsClip != _clip)
            {
                _events = _clip.events;
                _eventsClip = _clip;
            }
            if (_events.Length == 0)
                return;

            float length = _clip.length;
            // Example: length 2, speed 1, phase 0.5, previous 1.4, time 1.5 gives from 1.9 and to
            // 2.0. An event at 0.0 fires through its wrapped copy at 2.0.
            float from = Mathf.Repeat(previous * _playbackSpeed + _phaseSeconds, length);
            float to = from + (time - previous) * _playbackSpeed;
            foreach (var animationEvent in _events)
            {
                float eventTime = animationEvent.time;
                // The second test catches events just past the loop point, because to may run past
                // the clip length while from stays inside it.
                if ((eventTime > from && eventTime <= to) ||
                    (eventTime + length > from && eventTime + length <= to))
                    gameObject.SendMessage(animationEvent.functionName, animationEvent,
                        SendMessageOptions.DontRequireReceiver);
            }
        }

        private void OnDestroy() => DestroyGraph();

        public void Configure(AnimationClip clip, GameObject animationRoot,
            float playbackSpeed = 1f, float phaseSeconds = 0f)
        {
            _clip = clip;
            _animationRoot = animationRoot != null ? animationRoot : gameObject;
            _playbackSpeed = Mathf.Max(0.01f, playbackSpeed);
            _phaseSeconds = Mathf.Max(0f, phaseSeconds);
            // Clearing these cached references and the watermark makes the next tick re-read
            // events and rebuild the curve player for the new clip.
            _eventsClip = null;
            _studyCurvesChecked = false;
            _studyCurvePlayer = null;
            _eventWatermark = float.NegativeInfinity;
            SampleAt(0f);
        }

        private void SampleAt(float time)
        {
            if (_clip == null || _animationRoot == null || _clip.length <= 0.0001f)
                return;

            // Clip-local time, for example time 3, speed 1, phase 0.5 on a 2 s clip gives 1.5.
            float localTime = Mathf.Repeat(
                time * _playbackSpeed + _phaseSeconds,
                _clip.length);

            if (Application.isPlaying && StudyLocalMode.Enabled)
            {
                if (!_studyDoorsChecked)
                {
                    _studyDoorsChecked = true;
                    if (name.StartsWith("ft_animated_obstacle_f3"))
                        _studyDoors = new StudyHingedDoors(_animationRoot.transform, "GM_3D_ObstacleF3");
                    else if (name.StartsWith("ft_animated_obstacle_f23"))
                        _studyDoors = new StudyHingedDoors(_animationRoot.transform, "GM_3D_ObstacleF23");
                }
                if (_studyDoors != null)
                {
                    // The door player gets the unwrapped scaled time, not localTime.
                    _studyDoors.Sample(time * _playbackSpeed + _phaseSeconds);
                    return;
                }
            }

            if (Application.isPlaying && StudyLocalMode.Enabled)
            {
                if (!_studyCurvesChecked)
                {
                    _studyCurvePlayer = StudyObstacleCurveCatalog.Create(_clip, _animationRoot.transform);
                    _studyCurvesChecked = true;
                }
                if (_studyCurvePlayer != null)
                {
                    _studyCurvePlayer.Sample(localTime);
                    return;
                }
            }

            // Outside play mode, or for legacy clips, sample the clip's bindings directly.
            if (!Application.isPlaying || _clip.legacy)
            {
                // This route needs no Animator or graph, which is what lets edit-mode preview
                // work.
                _clip.SampleAnimation(_animationRoot, localTime);
                return;
            }

            // The graph is set to manual update, so it moves only when Evaluate runs here.
            if (!EnsureGraph())
                return;

            // In play mode the manual graph is evaluated at the tick's time.
            _playable.SetTime(localTime);
            _graph.Evaluate();
        }

        /// <summary>
        /// Reuses the graph while it is valid and built for the current clip; otherwise it
        /// rebuilds. An Animator is added to the root if it has none. Animator events are switched
        /// off, so events come only from FireEvents.
        /// </summary>
        private bool EnsureGraph()
        {
            if (_graph.IsValid() && _graphClip == _clip)
                return true;

            DestroyGraph();

            if (!_animationRoot.TryGetComponent(out Animator animator))
                animator = _animationRoot.AddComponent<Animator>();

            animator.enabled = true;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.fireEvents = false;

            _graph = PlayableGraph.Create(name + ".ImportedObstacleAnimation");
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            _playable = AnimationClipPlayable.Create(_graph, _clip);
            _playable.SetApplyFootIK(false);

            var output = AnimationPlayableOutput.Create(_graph, "Obstacle", animator);
            output.SetSourcePlayable(_playable);
            _graph.Play();
            _graphClip = _clip;
            return true;
        }

        private void DestroyGraph()
        {
            if (_graph.IsValid())
                _graph.Destroy();
            // Clearing _graphClip makes the next EnsureGraph rebuild even if the same clip is set
            // again.
            _graphClip = null;
        }
    }
}
