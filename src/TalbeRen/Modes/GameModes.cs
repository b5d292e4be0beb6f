using ObveRa.Localization;

namespace TalbeRen.Modes
{
    /// <summary>
    /// The game modes, identified by a small index (see RaceState.ModeId).
    /// One place that translates an id into words, so a menu, a room listing and a metadata tag can
    /// never disagree about what "2" is called.
    /// </summary>
    public static class GameModes
    {
        /// <summary>
        /// Name and Description send every id other than 1, 2 and 3 to the default entry,
        /// out-of-range ids included.
        /// </summary>
        public const int Count = 4;

        public const int RaftRumble = 3;

        public static string Name(int id)
        {
            switch (id)
            {
                case 1:
                    return "Corrida por tempo";
                case 2:
                    return Loc.Get("lobby.mode.fartball");
                case RaftRumble:
                    return "Arena de competicao";
                default:
                    return Loc.Get("lobby.mode.parkur");
            }
        }

        public static string Description(int id)
        {
            switch (id)
            {
                case 1:
                    return "Até 4 equipes. Vence quem completar mais voltas em 3 minutos. No empate, vale o avanço na pista.";
                case 2:
                    return Loc.Get("mode.desc.fartball");
                case RaftRumble:
                    return "Fure as boias rivais e sobreviva ao gas toxico. A ultima equipe vence!";
                default:
                    return Loc.Get("mode.desc.parkur");
            }
        }

        /// <summary>
        /// Only mode 1 counts laps.
        /// </summary>
        public static bool IsLooping(int id) => id == 1;
        /// <summary>
        /// Mode 2 is the football mode (FutbolRules.MyMode), and it is the only one where boats are
        /// not team-owned.
        /// </summary>
        public static bool BoatsAreTeamOwned(int id) => id != 2;
    }
}
