/*
 * Shows a cube without a collider on the boat's rear deck while the boat carries the Plank status.
 * Update polls NetworkBoat.HasStatus every frame, creating the cube when the flag turns on and
 * destroying it when the flag turns off. OnDisable removes the cube, so a later re-enable rebuilds
 * it on demand.
 */
using TalbeRen.Boats;
using TalbeRen.Obstacles;
using UnityEngine;

namespace TalbeRen.Visuals
{
    public class PlankVisual : MonoBehaviour
    {
        [SerializeField] private NetworkBoat _boat;

        [Tooltip("Kalasın bota göre yerel konumu (arka güverte).")]
        [SerializeField] private Vector3 _localOffset = new Vector3(0f, 0.10f, -1.4f);
        [SerializeField] private Vector3 _plankSize = new Vector3(0.5f, 0.15f, 1.6f);

        private GameObject _plank;

        private void Awake()
        {
            // Falls back to the nearest NetworkBoat up the hierarchy when none is assigned; with
            // neither, Update does nothing.
            if (_boat == null)
                _boat = GetComponentInParent<NetworkBoat>();
        }

        private void Update()
        {
            if (_boat == null) return;

            bool should = _boat.HasStatus(BoatStatusFlags.Plank);
            if (should && _plank == null)
                CreatePlank();
            else if (!should && _plank != null)
            {
                Destroy(_plank);
                _plank = null;
            }
        }

        private void CreatePlank()
        {
            _plank = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _plank.name = "~PlankVisual";
            var col = _plank.GetComponent<Collider>();
            // The collider is removed so the purely visual cube takes no part in physics.
            if (col != null) Destroy(col);
            _plank.transform.SetParent(transform, false);
            _plank.transform.localPosition = _localOffset;
            _plank.transform.localRotation = Quaternion.identity;
            _plank.transform.localScale    = _plankSize;
            var rend = _plank.GetComponent<Renderer>();
            // Tinted with the Plank pickup's catalog color through a property block, so the shared
            // material stays untouched.
            if (rend != null)
                RendererColorUtility.SetColor(rend, PickupCatalog.Get(PickupEffectType.Plank).Color);
        }

        private void OnDisable()
        {
            if (_plank != null)
            {
                Destroy(_plank);
                _plank = null;
            }
        }
    }
}
