/*
 * Reports clicks on TextMeshPro link tags by raising a UnityEvent with the clicked link's ID, and
 * wraps common text, size and color access. Initialize runs lazily from Awake and from every
 * public accessor, caching the TMP_Text, the nearest parent Canvas and the camera used for hit
 * testing. Callers can therefore use the component before its Awake has run.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using TMPro;

namespace ObveRa.UI
{
    [RequireComponent(typeof(TMP_Text))]
    public class HyperLinkText : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField]
        private UnityEvent<string> _linkClicked;

        public TMP_Text TMP {get; private set;}
        private bool _isInitalized = false;

        private Canvas _canvasToCheck;
        private Camera _cameraToUse;

        private void Awake()
        {
            Initialize();
        }

        private void Initialize()
        {
            if(!_isInitalized)
            {
                TMP = GetComponent<TMP_Text>();
                // The true argument includes inactive parents, so a Canvas is found while the
                // hierarchy is still disabled.
                _canvasToCheck = GetComponentInParent<Canvas>(true);

                // Screen Space Overlay canvases are hit-tested with a null camera; other render
                // modes use the canvas's world camera.
                _cameraToUse = _canvasToCheck.renderMode == RenderMode.ScreenSpaceOverlay 
                    ? null 
                    : _canvasToCheck.worldCamera;

                _isInitalized = true;
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Initialize();
            Vector2 mousePos = eventData.position;

            // Returns the index into textInfo.linkInfo of the link under the screen-space pointer
            // position, or -1 when the click misses every link.
            int link = TMP_TextUtilities.FindIntersectingLink(TMP, mousePos, _cameraToUse);

            if (link != -1)
            {
                var linkInfo = TMP.textInfo.linkInfo[link];
                _linkClicked.Invoke(linkInfo.GetLinkID());
            }
        }

        public void AddListener(UnityAction<string> listener)
        {
            _linkClicked.AddListener(listener);
        }

        public void RemoveListener(UnityAction<string> listener)
        {
            _linkClicked.RemoveListener(listener);
        }

        public void RemoveAllListeners()
        {
            _linkClicked.RemoveAllListeners();
        }

        public void SetText(string text)
        {
            Initialize();
            TMP.text = text;
        }

        public string GetText()
        {
            Initialize();
            return TMP.text;
        }

        public void SetFontSize(float size)
        {
            Initialize();
            TMP.fontSize = size;
        }

        public float GetFontSize()
        {
            Initialize();
            return TMP.fontSize;
        }

        public void SetColor(Color color)
        {
            Initialize();
            TMP.color = color;
        }

        public Color GetColor()
        {
            Initialize();
            return TMP.color;
        }
    }
}
