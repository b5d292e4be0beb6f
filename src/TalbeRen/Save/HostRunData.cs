/*
 * Serializable state of one hosted run: id, Unix-millisecond timestamps, elapsed time, map, and
 * checkpoint and death counts indexed by boat.
 */
using System;

namespace TalbeRen.Save
{
    [Serializable]
    public sealed class HostRunData
    {
        public string id = "";
        public long createdAt;
        public long updatedAt;
        public float elapsedSeconds;
        public int mapId;
        public int[] checkpoints = Array.Empty<int>();
        public int[] deaths = Array.Empty<int>();
    }
}
