/*
 * Plays an animation clip once, locally, the first time any boat's position lies inside a trigger
 * collider. Update polls every boat each frame rather than using trigger callbacks. ClosestPoint
 * returns the position itself when it is inside, so a squared gap under 1e-6 counts as inside. The
 * PlayableGraph is destroyed on disable, and re-enabling clears the played flag so the clip can
 * fire again.
 */
using TalbeRen.Boats;
using UnityEngine;
using UnityEngine.Playables;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Object animasyon scripti: bot trigger bölgesine girince klip <b>bir kez</b> oynar; geri sarılmaz.
    /// Tamamen CLIENT-LOCAL — hiçbir state sync'lenmez/RPC yok.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public class TriggeredRoad : MonoBehaviour
    {
        [SerializeField] private AnimationClip _clip;
        [Tooltip("Clip'in yollarının göreceli olduğu Animator (FBX modelin kökü). Boşsa bu objedeki Animator.")]
        [SerializeField] private Animator _animator;
        [SerializeField] private Collider _trigger;

        private PlayableGraph _graph;
        private bool _played;

        private void OnEnable() => _played = false;

        private void OnDisable()
        {
            if (_graph.IsValid()) _graph.Destroy();
        }

        private void Update()
        {
            if (_played || _clip == null || _trigger == null) return;
            var boats = NetworkBoat.All;
            for (int i = 0; i < boats.Count; i++)
            {
                var b = boats[i];
                if (b == null) continue;
                if ((_trigger.ClosestPoint(b.transform.position) - b.transform.position).sqrMagnitude <= 1e-6f)
                {
                    _played = true;
                    // Falls back to the Animator on this object, which RequireComponent
                    // guarantees.
                    var anim = _animator != null ? _animator : GetComponent<Animator>();
                    AnimationPlayableUtilities.PlayClip(anim, _clip, out _graph);
                    return;
                }
            }
        }
    }
}
