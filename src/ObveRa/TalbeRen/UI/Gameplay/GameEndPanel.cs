#nullable enable
#pragma warning disable CS1591
using UnityEngine;

namespace ObveRa.TalbeRen.UI.Gameplay
{
    /// <summary>
    /// Legacy end-of-game screen. It is never shown: every entry point hides its
    /// root, and both open flags always report false.
    /// </summary>
    public class GameEndPanel : MonoBehaviour
    {
        [SerializeField] private GameObject _root;

        /// <summary>
        /// Fixed at false, whatever the state of _root.
        /// </summary>
        public bool IsOpen => false;

        public static bool IsShown => false;

        private void Awake()
        {
            HideLegacyScreen();
        }

        /// <summary>
        /// Runs on every enable, so re-enabling the object hides the root again.
        /// </summary>
        private void OnEnable()
        {
            HideLegacyScreen(); 
        }

        public void Open()
        {
            HideLegacyScreen();
        }

        private void HideLegacyScreen()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }
    }
}
