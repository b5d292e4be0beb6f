/*
 * Quits the running application through a single static call to Application.Quit.
 */
using UnityEngine;

namespace TalbeRen.Utils
{
    public static class AppQuit
    {
        public static void Now() => Application.Quit();
    }
}
