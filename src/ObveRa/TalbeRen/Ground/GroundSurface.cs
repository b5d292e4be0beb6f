using UnityEngine;

namespace ObveRa.TalbeRen.Ground
{
    /// <summary>
    /// The default <see cref="IGround"/> implementation: picks its surface from the inspector.
    /// </summary>
    public class GroundSurface : MonoBehaviour, IGround
    {
        /// <summary>
        /// Left unset in the inspector, it holds the enum's zero value.
        /// </summary>
        [SerializeField] private GroundType _groundType;

        public GroundType GroundType => _groundType;
    }
}
