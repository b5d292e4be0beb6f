/*
 * Each frame, reconciles a fixed array of seats with PiratePlayer.Active. Views whose pirate is no
 * longer spawned are destroyed. Then each spawned pirate without a seat gets a new view at the
 * lowest free seat, and every view is refreshed. Awake must run first: it fills the seat points,
 * generating a row if none are assigned, and sizes the view array to match them. It also stores
 * the cosmetics system once that system is ready. _seated is rebuilt by ReleaseEmptiedSeats and
 * read by SeatNewPlayers, so those two calls must stay in that order.
 */
using System.Collections.Generic;
using ObveRa.Core;
using TalbeRen.Players;
using TalbeRen.Systems;
using UnityEngine;

namespace ObveRa.TalbeRen.UI.Lobby
{
    /// <summary>
    /// The lobby's character line-up: characters standing in seat points, one
    /// per connected player, each in that player's skin.
    ///
    /// Seat points are laid out by hand in the scene. No seat points assigned →
    /// the fallback count is generated in a row, which is only a debug fallback.
    /// </summary>
    public class LobbyCharacterStage : MonoBehaviour
    {
        #region HOOKS
        [Header("Character shown on an occupied seat (lobby_character prefab)")]
        [SerializeField]
        private LobbyCharacterView _characterPrefab;

        [Header("Seat points — 8 of them, placed by hand in the scene")]
        [SerializeField]
        private Transform[] _seatPoints;

        [Header("Fallback layout — only used when no seat point is assigned above")]
        [SerializeField]
        private int _fallbackSeatCount = 8;
        [SerializeField]
        private float _fallbackSpacing = 1.1f;
        [Tooltip("Y rotation given to generated seats. The character model faces +Z, the lobby camera looks from -Z -> 180.")]
        [SerializeField]
        private float _fallbackFacing = 180f;
        #endregion

        /// <summary>
        /// Null until CosmeticRelaySystem is ready; each view receives whatever value this holds at
        /// the moment of its Bind call.
        /// </summary>
        private CosmeticRelaySystem _cosmetics;
        /// <summary>
        /// Indexed in step with _seatPoints; a null entry marks a free seat.
        /// </summary>
        private LobbyCharacterView[] _seatViews;
        /// <summary>
        /// Cleared and refilled every frame by ReleaseEmptiedSeats.
        /// </summary>
        private readonly List<PiratePlayer> _seated = new();

        private void Awake()
        {
            BuildFallbackSeatsIfNeeded();
            // Sized after the fallback so generated seats are counted; with no seats and a
            // fallback count of 0, the array is empty and Update returns at once.
            _seatViews = new LobbyCharacterView[_seatPoints != null ? _seatPoints.Length : 0];

            // Without the core handler, players are still seated, but every view is bound with a
            // null cosmetics system.
            if (CoreSystemHandler.Instance == null)
            {
                return;
            }

            this.WhenSystemReady<CosmeticRelaySystem, CoreSystemHandler>(system =>
            {
                // The ready callback can arrive after this component was destroyed; Unity's
                // overloaded == reports a destroyed object as null.
                if (this == null)
                {
                    return;
                }

                _cosmetics = system;
            });
        }

        private void Update()
        {
            if (_characterPrefab == null || _seatViews == null || _seatViews.Length == 0)
            {
                return;
            }

            // Release must run first because it rebuilds _seated, which SeatNewPlayers uses to
            // skip pirates that already have a character.
            ReleaseEmptiedSeats();
            SeatNewPlayers();

            for (int i = 0; i < _seatViews.Length; i++)
            {
                if (_seatViews[i] != null)
                {
                    _seatViews[i].Refresh();
                }
            }
        }

        /// <summary>
        /// Frees a seat whose player left and collects the players still seated.
        /// </summary>
        private void ReleaseEmptiedSeats()
        {
            _seated.Clear();
            for (int i = 0; i < _seatViews.Length; i++)
            {
                LobbyCharacterView view = _seatViews[i];
                if (view == null)
                {
                    continue;
                }

                // A pirate that despawned loses its view here, and its seat is free for
                // SeatNewPlayers in the same frame.
                if (IsLive(view.Pirate))
                {
                    _seated.Add(view.Pirate);
                    continue;
                }

                Destroy(view.gameObject);
                _seatViews[i] = null;
            }
        }

        /// <summary>
        /// Seats every connected player that has no character, up to the seat cap.
        /// </summary>
        private void SeatNewPlayers()
        {
            List<PiratePlayer> pirates = PiratePlayer.Active;
            for (int i = 0; i < pirates.Count; i++)
            {
                PiratePlayer pirate = pirates[i];
                // Contains is a linear scan, bounded by the number of seats.
                if (!IsLive(pirate) || _seated.Contains(pirate))
                {
                    continue;
                }

                int seat = FirstFreeSeat();
                // -1 means every usable seat is taken; the remaining pirates are picked up on a
                // later frame once a seat frees.
                if (seat < 0)
                {
                    break;
                }

                Transform point = _seatPoints[seat];
                // Parented to the seat point, so the character follows that point's transform.
                LobbyCharacterView view = Instantiate(_characterPrefab, point.position, point.rotation, point);
                view.Bind(pirate, _cosmetics);
                _seatViews[seat] = view;
                _seated.Add(pirate);
            }
        }

        /// <summary>
        /// A pirate counts as present only while it is spawned on the network —
        /// <c>== null</c> alone would keep a leaver's character.
        /// </summary>
        private static bool IsLive(PiratePlayer pirate)
        {
            return pirate != null && pirate.IsSpawned;
        }

        private int FirstFreeSeat()
        {
            for (int i = 0; i < _seatViews.Length; i++)
            {
                // A seat whose point is null is never handed out.
                if (_seatViews[i] == null && _seatPoints[i] != null)
                {
                    return i;
                }
            }

            return -1;
        }

        #region FALLBACK
        private void BuildFallbackSeatsIfNeeded()
        {
            if (_seatPoints == null || _seatPoints.Length == 0)
            {
                // Negative counts clamp to zero, which yields an empty seat array.
                int count = Mathf.Max(0, _fallbackSeatCount);
                _seatPoints = new Transform[count];
                // Centres the row on the stage origin: with 8 seats and spacing 1.1, start is
                // -3.85 and the last seat lands at +3.85.
                float start = -(count - 1) * 0.5f * _fallbackSpacing;
                for (int i = 0; i < count; i++)
                {
                    GameObject point = new GameObject($"seat_{i}");
                    // worldPositionStays false, so the localPosition below is relative to this
                    // stage.
                    point.transform.SetParent(transform, false);
                    point.transform.localPosition = new Vector3(start + i * _fallbackSpacing, 0f, 0f);
                    point.transform.localRotation = Quaternion.Euler(0f, _fallbackFacing, 0f);
                    _seatPoints[i] = point.transform;
                }
            }
        }
        #endregion
    }
}
