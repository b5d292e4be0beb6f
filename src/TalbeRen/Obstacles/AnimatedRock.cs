/*
 * Plays a single AnimationClip on a rock model through a PlayableGraph and then deactivates the
 * whole object once the clip's length has elapsed. Playback starts as soon as the object is
 * enabled when there is no start trigger; otherwise it starts once a boat's position is inside
 * that trigger. OnEnable resets the state and hides the body, Update polls boats until playback
 * starts and then waits for the end time, and OnDisable destroys the graph, so each enable builds
 * a fresh one.
 */
using TalbeRen.Boats;
using UnityEngine;
using UnityEngine.Playables;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Animate kaya: FBX rigli & animasyonlu, hareketsiz gövde (startTrigger atanmışsa) bu
    /// trigger'a teknenin fiziği girince (veya trigger yoksa sahne açılışında) kendi tek
    /// AnimationClip'ini oynatır, bitince obje kapatılır. Fiziksiz/triggersiz (NetworkObject yok).
    /// Clip'i nesneye bire bir oynatmak için PlayableGraph — AnimatorController gerekmez.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public class AnimatedRock : MonoBehaviour
    {
        [SerializeField] private AnimationClip _clip;
        [Tooltip("Clip'in yollarının göreceli olduğu Animator (FBX modelin kökü). Boşsa bu objedeki Animator.")]
        [SerializeField] private Animator _animator;
        [Tooltip("Başlatan alan (opsiyonel). Boşsa animasyon obje açılınca başlar.")]
        [SerializeField] private Collider _startTrigger;
        [Tooltip("Animasyon başlayana kadar gizli olan taş gövdesi (mesh + collider).")]
        [SerializeField] private GameObject _body;

        private PlayableGraph _graph;
        private float _endTime;
        private bool _playing;

        private void OnEnable()
        {
            // Reset so that re-enabling the object starts the sequence over instead of acting on
            // an old end time.
            _playing = false;
            if (_startTrigger == null)
            {
                Play();
                return;
            }
            // The body stays hidden until Play shows it.
            if (_body != null) _body.SetActive(false);
        }

        private void OnDisable()
        {
            if (_graph.IsValid()) _graph.Destroy();
        }

        private void Play()
        {
            if (_clip == null)
            {
                // Without a clip there is nothing to play or time, so the rock is removed right
                // away.
                gameObject.SetActive(false);
                return;
            }
            if (_body != null) _body.SetActive(true);
            var anim = _animator != null ? _animator : GetComponent<Animator>();
            AnimationPlayableUtilities.PlayClip(anim, _clip, out _graph);
            // E.g. started at Time.time 10 with a 2.5 s clip, the object is disabled on the first
            // frame at or after 12.5.
            _endTime = Time.time + _clip.length;
            _playing = true;
        }

        private void Update()
        {
            if (_playing)
            {
                if (Time.time >= _endTime) gameObject.SetActive(false);
                return;
            }
            // Polled every frame instead of using trigger events; a boat counts as inside when
            // ClosestPoint returns its own position (squared distance below 0.000001, i.e. under 1
            // mm), which happens for points inside the collider.
            foreach (var b in NetworkBoat.All)
            {
                if (b != null
                    && (_startTrigger.ClosestPoint(b.transform.position) - b.transform.position).sqrMagnitude < 0.000001f)
                {
                    Play();
                    return;
                }
            }
        }
    }
}
