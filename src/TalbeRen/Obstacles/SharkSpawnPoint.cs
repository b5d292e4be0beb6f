using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Köpek balığı konumlama işareti (sahnede gizmo ile gösterilir).
    /// </summary>
    public class SharkSpawnPoint : MonoBehaviour
    {
        /// <summary>
        /// This is a marker only, with no runtime behaviour. The line shows which way it faces.
        /// </summary>
        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.3f, 0.2f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, 0.8f);
            Gizmos.DrawLine(transform.position, transform.position + transform.forward * 2f);
        }
    }
}
