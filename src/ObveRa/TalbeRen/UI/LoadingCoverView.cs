/*
 * Toggles a loading cover by activating or deactivating a root object, and forces it hidden on
 * Awake and on each enable, so it only appears after an explicit Show.
 */
using UnityEngine;

namespace ObveRa.TalbeRen.UI
{
    public class LoadingCoverView : MonoBehaviour
    {
        [SerializeField] private GameObject _root;

        public bool Visible => _root && _root.activeInHierarchy;

        private void Awake()
        {
            Hide();
        }

        private void OnEnable()
        {
            Hide();
        }

        public void Show()
        {
            if (_root != null)
            {
                _root.SetActive(true);
            }
        }

        public void Hide()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }
    }
}
