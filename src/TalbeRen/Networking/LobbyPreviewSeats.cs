using UnityEngine;

namespace TalbeRen.Networking
{
    /// <summary>
    /// Deterministic, off-playfield placement for client-local lobby
    /// previews. Seats sit in a row along X, <see cref="SeatSpacing"/> apart,
    /// at <see cref="StageY"/>.
    /// </summary>
    public static class LobbyPreviewSeats
    {
        public const int SeatCount = 4;
        /// <summary>
        /// Far below the playfield, so previews stay out of the game view.
        /// </summary>
        public const float StageY = -500f;
        public const float SeatSpacing = 2.4f;

        public static Vector3 WorldPosition(int seat)
        {
            // Seats 0 to 3 sit at X 0, 2.4, 4.8 and 7.2.
            return new Vector3(seat * SeatSpacing, StageY, 0f);
        }
    }
}
