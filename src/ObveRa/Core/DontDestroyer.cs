/*
 * Marks its GameObject to survive scene loads when it wakes.
 */
using UnityEngine;

namespace ObveRa.Core
{
    public class DontDestroyer : MonoBehaviour
    {
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }
    }
}
