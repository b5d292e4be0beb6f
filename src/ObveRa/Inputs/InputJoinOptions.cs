/*
 * Settings for the join flow; default leaves every flag false and both strings null.
 */
namespace ObveRa.Inputs
{
    public struct InputJoinOptions
    {
        public bool AutoAddPlayer;
        public bool AllowAssignedDevices;
        public string AutoAddControlScheme;
        public string AutoAddActionMap;

        public static InputJoinOptions Default => default;

    }
}
